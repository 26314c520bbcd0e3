/*
 * Runs one chat turn against a session's folder. It checks for and takes a folder lock held across
 * app instances, records the user message, and asks TaskAnalyzer for a title, a complexity and a
 * snapshot need. It may then snapshot the folder and streams the model's reply, with the file,
 * directory, scripting, plan and ask-user tools bound to that folder. The per-call tools, session
 * and snapshot id live in fields only while SendMessageAsync runs. Plan and question events are
 * copied onto the session on the UI thread. After the reply, a cancellation or an error, the
 * folder is compared with the snapshot so the user can review or undo changes.
 */
using Microsoft.Extensions.AI;
using Microsoft.Extensions.Logging;
using ObtaRix.AppCore.Models;
using ObtaRix.AppCore.ViewModels;
using ObtaRix.Shared.Api;

namespace ObtaRix.AppCore.Services.Implementation;

public class ChatService : IChatService
{
    private readonly IChatClient _chatClient;
    private readonly TaskAnalyzer _taskAnalyzer;
    private readonly ISnapshotService _snapshotService;
    private readonly IUIDispatcher _dispatcher;
    private readonly IDialogService _dialogService;
    private readonly IDiagnosticsService _diagnosticsService;
    private readonly ILogger<ChatService> _logger;
    private readonly ILoggerFactory _loggerFactory;
    private readonly FileTools _fileTools;
    private readonly DirectoryTools _directoryTools;
    private readonly ScriptingTools _scriptingTools;
    /// <summary>
    /// Read once per turn, so a changed snapshot setting takes effect from the next message.
    /// </summary>
    private readonly Func<SnapshotMode> _getSnapshotMode;
    private readonly ITaskHistoryService _taskHistoryService;
    /// <summary>
    /// The four fields below describe the call in progress: they are set near the start of
    /// SendMessageAsync and reset to null in its finally block.
    /// </summary>
    private PlanTools? _currentPlanTools;
    private AskUserTools? _currentAskUserTools;
    private ChatSession? _currentSession;
    /// <summary>
    /// Set only when a snapshot was created successfully. Its non-null value is what the success,
    /// cancel and error paths test before comparing the folder against the snapshot.
    /// </summary>
    private string? _currentSnapshotId;

    public ChatService(
        IChatClient chatClient,
        TaskAnalyzer taskAnalyzer,
        ISnapshotService snapshotService,
        IUIDispatcher dispatcher,
        IDialogService dialogService,
        IDiagnosticsService diagnosticsService,
        FileTools fileTools,
        DirectoryTools directoryTools,
        ScriptingTools scriptingTools,
        ILogger<ChatService> logger,
        ILoggerFactory loggerFactory,
        Func<SnapshotMode> getSnapshotMode,
        ITaskHistoryService taskHistoryService)
    {
        _chatClient = chatClient;
        _taskAnalyzer = taskAnalyzer;
        _snapshotService = snapshotService;
        _dispatcher = dispatcher;
        _dialogService = dialogService;
        _diagnosticsService = diagnosticsService;
        _fileTools = fileTools;
        _directoryTools = directoryTools;
        _scriptingTools = scriptingTools;
        _logger = logger;
        _loggerFactory = loggerFactory;
        _getSnapshotMode = getSnapshotMode;
        _taskHistoryService = taskHistoryService;
    }

    public event EventHandler<PlanChangedEventArgs>? PlanChanged;

    public event EventHandler<QuestionAskedEventArgs>? QuestionAsked;

    public async Task SendMessageAsync(ChatSession session, string userMessage, CancellationToken ct = default)
    {
        _logger.LogInformation(
            "SendMessageAsync started. SessionId={SessionId}, Folder={Folder}, MessageLength={Length}, HistoryCount={HistoryCount}",
            session.Id,
            session.FolderPath,
            userMessage.Length,
            session.ApiChatHistory.Count);

        // Thrown before IsBusy is set and before the try, so no lock, tool or busy state needs
        // undoing.
        if (string.IsNullOrEmpty(session.FolderPath))
        {
            throw new InvalidOperationException("Session has no folder assigned.");
        }

        session.IsBusy = true;
        session.ErrorMessage = null;
        _currentSession = session;

        // Create plan and ask user tools
        _currentPlanTools = new PlanTools(_loggerFactory.CreateLogger<PlanTools>());
        // New plan and ask-user tools are created for every turn and unsubscribed in finally, so
        // handlers from an earlier turn never stay attached.
        _currentPlanTools.PlanChanged += OnPlanToolsChanged;

        _currentAskUserTools = new AskUserTools(_loggerFactory.CreateLogger<AskUserTools>());
        // The ask-user tool gets the same token that later cancels snapshot creation and
        // streaming.
        _currentAskUserTools.CancellationToken = ct;
        _currentAskUserTools.QuestionAsked += OnQuestionAsked;
        _currentAskUserTools.QuestionDismissed += OnQuestionDismissed;

        // Snapshot the selected files and build chat context
        var chatContext = new ChatContext(
            session.FolderPath,
            session.SelectedFiles);
        // The tools resolve paths through this context, and DirectoryTools throws when it is null.
        // The context must therefore be set before any tool runs, and finally clears it again.
        _fileTools.Context = chatContext;
        _directoryTools.Context = chatContext;
        _scriptingTools.Context = chatContext;

        _logger.LogInformation(
            "Chat context captured: {WorkingFolder}, {SelectedFileCount} files selected",
            chatContext.WorkingFolder,
            chatContext.SelectedFiles.Count);

        // Records whether this call owns the lock, so finally releases it only in that case. The
        // two early returns below leave it false.
        var lockAcquired = false;

        try
        {
            // Check for multi-instance lock
            _logger.LogDebug("Checking folder lock for {Folder}", session.FolderPath);
            // A lock already held by another instance gets a dialog naming the holder. An acquire
            // that fails without a known holder only sets ErrorMessage.
            var lockStatus = _snapshotService.CheckFolderLock(session.FolderPath);
            if (lockStatus.IsLocked)
            {
                _logger.LogWarning(
                    "Folder is locked by another instance. InstanceId={InstanceId}, ProcessId={ProcessId}, AcquiredAt={AcquiredAt}",
                    lockStatus.LockingInstanceId,
                    lockStatus.LockingProcessId,
                    lockStatus.LockAcquiredAt);

                var message =
                    $"Another ObtaRix instance is currently working on this folder.\n\n" +
                    $"Please wait for it to complete or close the other instance.\n\n" +
                    $"Instance: {lockStatus.LockingInstanceId}\n" +
                    $"Process ID: {lockStatus.LockingProcessId}\n" +
                    $"Started: {lockStatus.LockAcquiredAt?.ToLocalTime():HH:mm:ss}";

                session.ErrorMessage = "Folder locked by another ObtaRix instance";
                _dialogService.ShowWarning("Folder Locked", message);
                // Returning inside the try still runs finally. IsBusy is cleared and the tool
                // handlers are detached, but the lock is not released because lockAcquired is
                // still false.
                return;
            }

            // Try to acquire lock
            if (!_snapshotService.AcquireFolderLock(session.FolderPath))
            {
                _logger.LogWarning("Failed to acquire folder lock for {Folder}", session.FolderPath);
                session.ErrorMessage = "Failed to acquire folder lock";
                return;
            }

            lockAcquired = true;
            _logger.LogDebug("Folder lock acquired for {Folder}", session.FolderPath);

            // Add user message to UI display
            _dispatcher.Invoke(() =>
            {
                session.Messages.Add(new ChatMessageViewModel("user", userMessage));
            });

            // Add user message to API history
            session.ApiChatHistory.Add(new ChatMessage(ChatRole.User, userMessage));

            // Run task analysis
            _logger.LogDebug("Starting task analysis (HistoryCount={HistoryCount})", session.ApiChatHistory.Count);

            TaskAnalysisResult analysis;
            // The user message was just added, so a count of 1 means this is the session's first
            // message and the analysis runs without history. Later turns pass the whole history,
            // including the new message.
            if (session.ApiChatHistory.Count <= 1)
            {
                analysis = await _taskAnalyzer.AnalyzeAsync(userMessage, chatContext.SelectedFiles.ToList());
            }
            else
            {
                analysis = await _taskAnalyzer.AnalyzeAsync(userMessage, session.ApiChatHistory, chatContext.SelectedFiles.ToList());
            }

            _logger.LogInformation(
                "Task analysis complete: Title={Title}, Clear={IsTaskClear}, Complexity={Complexity}, RequiresPlan={RequiresPlan}",
                analysis.Title,
                analysis.IsTaskClear,
                analysis.Complexity,
                analysis.RequiresPlan);

            // Update session title if analysis provides one and it's the first message
            if (!string.IsNullOrWhiteSpace(analysis.Title) && session.Messages.Count <= 1)
            {
                session.Title = analysis.Title;
                _logger.LogInformation("Session title set to: {Title}", analysis.Title);
            }

            // Record task in global task history if it's the first message and it's an actionable task
            if (session.Messages.Count <= 1 && analysis.IsActionableTask && !string.IsNullOrWhiteSpace(analysis.Summary))
            {
                // Written only once per session, on the first message, and only when the analysis
                // marks the task actionable and gives a non-blank summary.
                await _taskHistoryService.RecordTaskAsync(analysis.Summary, session.FolderPath, analysis.IsFolderSpecific);
            }

            // Determine model tier based on analysis
            var selectedTier = analysis.IsTaskClear
                ? TaskAnalyzer.GetModelTierForComplexity(analysis.Complexity)
                : ModelTier.Advanced; // If not clear, use strong model (shouldn't happen, but fallback)

            _logger.LogInformation(
                "Model selection: TaskClear={IsTaskClear}, Complexity={Complexity}, Tier={Tier}, RequiresPlan={RequiresPlan}",
                analysis.IsTaskClear,
                analysis.Complexity,
                selectedTier,
                analysis.RequiresPlan);

            // Determine if we should create snapshot based on mode and analysis
            var snapshotMode = _getSnapshotMode();
            // In Ask mode, or in Auto mode with an undecided need, this awaits the user's answer.
            // The turn can pause here before any snapshot is taken or the model is called.
            var shouldCreateSnapshot = await ShouldCreateSnapshotAsync(snapshotMode, analysis);

            _logger.LogInformation(
                "Snapshot decision: Mode={Mode}, SnapshotNeed={SnapshotNeed}, ShouldCreate={ShouldCreate}",
                snapshotMode,
                analysis.SnapshotNeed,
                shouldCreateSnapshot);

            // Create snapshot if needed
            if (shouldCreateSnapshot)
            {
                // The snapshot is labelled with the analysis title, or with the raw user message
                // when the title is null.
                var snapshotResult = await _snapshotService.CreateSnapshotAsync(
                    session.FolderPath,
                    session.Id,
                    analysis.Title ?? userMessage,
                    ct);

                // A failed snapshot is only logged. _currentSnapshotId stays null, so the turn
                // runs on and no change check happens afterwards.
                if (snapshotResult.Success)
                {
                    _currentSnapshotId = snapshotResult.SnapshotId;
                    _dispatcher.Invoke(() =>
                    {
                        session.ActiveSnapshotId = snapshotResult.SnapshotId;
                        session.SnapshotState = SnapshotState.Active;
                    });
                    _logger.LogInformation(
                        "Snapshot created: {SnapshotId} ({FilesTracked} files)",
                        snapshotResult.SnapshotId,
                        snapshotResult.FilesTracked);
                }
                else
                {
                    _logger.LogInformation("Snapshot skipped: {ErrorMessage}", snapshotResult.ErrorMessage);
                    // Continue without snapshot - not a fatal error
                }
            }
            else
            {
                _logger.LogInformation("Snapshot skipped by {Mode} mode", snapshotMode);
            }

            // Combines the shared file, directory and scripting tools with this turn's plan and
            // ask-user instances.
            var tools = ToolSetFactory.Create(
                _fileTools,
                _scriptingTools,
                _currentPlanTools,
                _directoryTools,
                _currentAskUserTools);

            _logger.LogDebug(
                "Tool set created with {ToolCount} tools: {ToolNames}",
                tools.Count,
                string.Join(", ", tools.Select(t => t.Name)));

            // Build dynamic instructions
            var fileExtensions = GetFileExtensions(session.FolderPath);
            _logger.LogDebug("Detected file extensions: {Extensions}", string.Join(", ", fileExtensions));

            // ModelId carries the tier's enum name, for example "Advanced" when the task is not
            // clear. The detected extensions reach the chat client through AdditionalProperties.
            var options = new ChatOptions
            {
                Tools = tools,
                ModelId = selectedTier.ToString(),
                AdditionalProperties = new AdditionalPropertiesDictionary
                {
                    ["FileExtensions"] = fileExtensions
                }
            };

            _logger.LogInformation(
                "Starting streaming response. Model={ModelId}", options.ModelId);

            var sw = System.Diagnostics.Stopwatch.StartNew();
            var response = new System.Text.StringBuilder();
            // Cancelling ct ends this loop with OperationCanceledException, which is handled by
            // the cancel branch below.
            await foreach (var update in _chatClient.GetStreamingResponseAsync(session.ApiChatHistory, options, ct))
            {
                // When a new assistant turn starts, reset the response accumulator.
                // This ensures only the final assistant message is captured, excluding
                // intermediate content from previous turns (status updates, plan text, etc.)
                if (update.Role == ChatRole.Assistant)
                {
                    response.Clear();
                }
                _logger.LogTrace("{Token}", update.Text);

                response.Append(update.Text);
            }

            sw.Stop();
            _logger.LogInformation(
                "Streaming response complete. Duration={ElapsedMs}ms, ResponseLength={Length}",
                sw.ElapsedMilliseconds,
                response.Length);

            // Holds only the text appended since the last assistant-role update. That text is
            // stored in the API history here and shown in the UI after the snapshot check.
            var fullResponse = response.ToString();
            var assistantMsg = new ChatMessage(ChatRole.Assistant, fullResponse);
            session.ApiChatHistory.Add(assistantMsg);

            // Self-check for file changes if snapshot exists
            if (_currentSnapshotId != null)
            {
                _logger.LogInformation("Getting snapshot changes");

                // Any change marks the session HasChanges and stores the list for review. An empty
                // result discards the snapshot and clears ActiveSnapshotId, so a turn that changed
                // no files leaves no snapshot behind.
                var changes = await _snapshotService.GetChangesAsync(_currentSnapshotId);
                if (changes.Count > 0)
                {
                    _dispatcher.Invoke(() =>
                    {
                        session.SnapshotState = SnapshotState.HasChanges;
                        session.PendingChanges = changes;
                    });
                    _logger.LogInformation("Detected {ChangeCount} file changes", changes.Count);
                }
                else
                {
                    // No changes - discard empty snapshot
                    await _snapshotService.DiscardSnapshotAsync(_currentSnapshotId);
                    _dispatcher.Invoke(() =>
                    {
                        session.SnapshotState = SnapshotState.None;
                        session.ActiveSnapshotId = null;
                    });
                    _logger.LogInformation("No file changes detected, snapshot discarded");
                }
            }

            // Update UI
            _dispatcher.Invoke(() =>
            {
                // The reply is added after the snapshot check, so PendingChanges is already set
                // when the message appears.
                session.Messages.Add(new ChatMessageViewModel("assistant", fullResponse));
            });
        }
        catch (OperationCanceledException)
        {
            _logger.LogInformation("Chat cancelled by user");

            // Text streamed before the cancellation is not stored in ApiChatHistory. The history
            // then ends with the user message, and the UI shows "Stopped.".
            _dispatcher.Invoke(() =>
            {
                session.Messages.Add(new ChatMessageViewModel("assistant", "Stopped."));
            });

            // Check for changes even on cancellation
            if (_currentSnapshotId != null)
            {
                _logger.LogDebug("Checking for changes after cancellation. SnapshotId={SnapshotId}", _currentSnapshotId);

                // _currentSnapshotId is still set here because finally runs only after this catch
                // completes.
                var changes = await _snapshotService.GetChangesAsync(_currentSnapshotId);
                if (changes.Count > 0)
                {
                    _logger.LogInformation("Found {ChangeCount} changes after cancellation", changes.Count);

                    _dispatcher.Invoke(() =>
                    {
                        session.SnapshotState = SnapshotState.HasChanges;
                        session.PendingChanges = changes;
                    });
                }
                else
                {
                    _logger.LogDebug("No changes found after cancellation");
                }
            }
        }
        catch (Exception ex)
        {
            // Catches everything else, including failures in the lock calls, task analysis,
            // snapshot creation and streaming. The exception message goes both to ErrorMessage and
            // into the chat.
            _logger.LogError(ex, "Error in ChatService. ExceptionType={ExceptionType}", ex.GetType().Name);

            _diagnosticsService.ReportException(ex);
            session.ErrorMessage = ex.Message;
            _dispatcher.Invoke(() =>
            {
                session.Messages.Add(new ChatMessageViewModel("assistant", $"Error: {ex.Message}"));
            });

            // Check for changes after error - preserve them for user
            if (_currentSnapshotId != null)
            {
                _logger.LogDebug("Checking for changes after error. SnapshotId={SnapshotId}", _currentSnapshotId);

                var changes = await _snapshotService.GetChangesAsync(_currentSnapshotId);
                if (changes.Count > 0)
                {
                    _logger.LogInformation("Found {ChangeCount} changes after error, preserving snapshot", changes.Count);

                    // Keep the snapshot so user can undo partial work
                    _dispatcher.Invoke(() =>
                    {
                        // ErrorWithSnapshot sets a turn that failed partway apart from a normal
                        // one, and the snapshot is kept so that partial work can be undone.
                        session.SnapshotState = SnapshotState.ErrorWithSnapshot;
                        session.PendingChanges = changes;
                    });
                }
                else
                {
                    _logger.LogDebug("No changes found after error");
                }
            }
        }
        finally
        {
            _logger.LogDebug(
                "Cleaning up. SessionId={SessionId}, LockAcquired={LockAcquired}",
                session.Id, lockAcquired);

            // Reset tool states
            if (_currentPlanTools != null)
            {
                // Reset plan state: clear steps and current step number
                _currentPlanTools.ClearPlan();

                // Unsubscribe and cleanup
                _currentPlanTools.PlanChanged -= OnPlanToolsChanged;
                // Clearing the plan before unsubscribing lets the reset plan state go through
                // OnPlanToolsChanged to the session and to outside subscribers.
                _currentPlanTools = null;
            }

            if (_currentAskUserTools != null)
            {
                _currentAskUserTools.QuestionAsked -= OnQuestionAsked;
                _currentAskUserTools.QuestionDismissed -= OnQuestionDismissed;
                _currentAskUserTools = null;
            }

            // With the contexts nulled, any DirectoryTools call made outside a turn fails with "No
            // context set".
            _fileTools.Context = null;
            _directoryTools.Context = null;
            _scriptingTools.Context = null;
            _currentSession = null;
            _currentSnapshotId = null;

            session.IsBusy = false;

            // Release folder lock
            if (lockAcquired)
            {
                // The lock is released last, after every per-turn field has been reset.
                _snapshotService.ReleaseFolderLock(session.FolderPath);
                _logger.LogDebug("Folder lock released for {Folder}", session.FolderPath);
            }

            _logger.LogInformation("SendMessageAsync finished. SessionId={SessionId}", session.Id);
        }
    }

    /// <summary>
    /// Copies the tool's plan steps and current step onto the active session on the UI thread, then
    /// re-raises the same args from this service. Steps may be null, which the log reports as 0
    /// steps.
    /// </summary>
    private void OnPlanToolsChanged(object? sender, PlanChangedEventArgs e)
    {
        _logger.LogDebug(
            "Plan changed: CurrentStep={CurrentStep}, TotalSteps={TotalSteps}",
            e.CurrentStepNumber,
            e.Steps?.Count ?? 0);

        // Update session on UI thread
        if (_currentSession != null)
        {
            _dispatcher.Invoke(() =>
            {
                _currentSession.PlanSteps = e.Steps;
                _currentSession.CurrentPlanStepNumber = e.CurrentStepNumber;
            });
        }

        // Forward event to consumers
        PlanChanged?.Invoke(this, e);
    }

    /// <summary>
    /// Passes the question's ResponseSource, text and options to the session and raises
    /// IsAskingQuestion, so the UI side can answer the pending AskQuestionAsync call. The event is
    /// then forwarded.
    /// </summary>
    private void OnQuestionAsked(object? sender, QuestionAskedEventArgs e)
    {
        _logger.LogDebug(
            "Question asked: {Question} with {OptionCount} options",
            e.Question,
            e.Options.Count);

        // Update session on UI thread
        if (_currentSession != null)
        {
            _dispatcher.Invoke(() =>
            {
                _currentSession.QuestionResponseSource = e.ResponseSource;
                _currentSession.CurrentQuestionText = e.Question;
                _currentSession.CurrentQuestionOptions = e.Options;
                _currentSession.IsAskingQuestion = true;
            });
        }

        // Forward event to consumers
        QuestionAsked?.Invoke(this, e);
    }

    /// <summary>
    /// Restores the four question properties to their idle values. Unlike the other two handlers,
    /// it forwards nothing to outside subscribers.
    /// </summary>
    private void OnQuestionDismissed(object? sender, EventArgs e)
    {
        _logger.LogDebug("Question dismissed");

        // Clear question state on session
        if (_currentSession != null)
        {
            _dispatcher.Invoke(() =>
            {
                _currentSession.IsAskingQuestion = false;
                _currentSession.CurrentQuestionText = null;
                _currentSession.CurrentQuestionOptions = Array.Empty<string>();
                _currentSession.QuestionResponseSource = null;
            });
        }
    }

    /// <summary>
    /// Never gives false and Always gives true; Ask always puts the question to the user. Auto, and
    /// any mode not listed, gives true for Required and false for NotRequired and asks for any
    /// other need. The answer must equal "Yes, create snapshot" exactly, and any other reply means
    /// no snapshot. The ! relies on SendMessageAsync having created the ask-user tool first.
    /// </summary>
    private async Task<bool> ShouldCreateSnapshotAsync(SnapshotMode mode, TaskAnalysisResult analysis)
    {
        switch (mode)
        {
            case SnapshotMode.Never:
                return false;
            case SnapshotMode.Always:
                return true;
            case SnapshotMode.Ask:
                return await _currentAskUserTools!.AskQuestionAsync(
                    "Do you want to create a safety snapshot before proceeding? This allows you to undo changes later.",
                    new[] { "Yes, create snapshot", "No, skip snapshot" }) == "Yes, create snapshot";
            case SnapshotMode.Auto:
            default:
                // For Required tasks, always create
                if (analysis.SnapshotNeed == SnapshotNeed.Required)
                {
                    return true;
                }

                // For NotRequired tasks, never create
                if (analysis.SnapshotNeed == SnapshotNeed.NotRequired)
                {
                    return false;
                }

                // For Ask tasks, ask user
                return await _currentAskUserTools!.AskQuestionAsync(
                    "This task might modify existing files. Do you want to create a safety snapshot first?",
                    new[] { "Yes, create snapshot", "No, skip snapshot" }) == "Yes, create snapshot";
        }
    }

    /// <summary>
    /// Gets the unique file extensions found in the folder and its immediate subfolders.
    /// </summary>
    private static List<string> GetFileExtensions(string folderPath)
    {
        // Case-insensitive matching plus lowercasing means ".TXT" and ".txt" are stored once, as
        // ".txt".
        var extensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        try
        {
            // For example, root files "a.TXT" and "b" plus "sub/c.txt" and "sub/deep/d.md" give
            // only ".txt". "b" has no extension, and "deep" lies two levels down, so it is never
            // scanned.
            foreach (var file in Directory.EnumerateFiles(folderPath))
            {
                var ext = Path.GetExtension(file);
                if (!string.IsNullOrEmpty(ext))
                {
                    extensions.Add(ext.ToLowerInvariant());
                }
            }

            // Scans only one level of subfolders. An unreadable subfolder is skipped, while an
            // unreadable root ends the scan with what was collected so far.
            foreach (var subDir in Directory.EnumerateDirectories(folderPath))
            {
                try
                {
                    foreach (var file in Directory.EnumerateFiles(subDir))
                    {
                        var ext = Path.GetExtension(file);
                        if (!string.IsNullOrEmpty(ext))
                        {
                            extensions.Add(ext.ToLowerInvariant());
                        }
                    }
                }
                catch (UnauthorizedAccessException)
                {
                    // Skip inaccessible subdirectories
                }
            }
        }
        catch (UnauthorizedAccessException)
        {
            // Return what we have
        }

        // The order comes from the HashSet and is not sorted.
        return extensions.ToList();
    }
}
