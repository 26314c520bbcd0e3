/*
 * Backs the main window: the chosen folder and its filtered file list, a script editor with its
 * output, chat and plan-step state, snapshot flags and a pending question. Commands generated from
 * the [RelayCommand] methods load the file list through DirectoryTools, run the editor's script
 * through ScriptingTools, and read bundled scripts from the application's Scripts directory. Each
 * command reports failures through ErrorMessage instead of throwing, and busy flags are reset in
 * finally blocks. Dispose cancels and releases any pending task cancellation source.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DotNetIsolator;
using LibGit2Sharp;
using Microsoft.Extensions.AI;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using ObtaRix.AppCore.Models;
using ObtaRix.AppCore.Services;
using ObtaRix.AppCore.Services.Implementation;

namespace ObtaRix.AppCore.ViewModels;

public partial class MainWindowViewModel : ObservableObject, IDisposable
{
    private readonly ISnapshotService _snapshotService;
    private readonly Func<SnapshotMode> _getSnapshotMode;
    private readonly DirectoryTools _directoryTools;
    private readonly ScriptingTools _scriptingTools;
    private readonly FileTools _fileTools;
    private readonly TaskAnalyzer _taskAnalyzer;
    private readonly IChatService _chatService;
    private readonly ITaskHistoryService _taskHistoryService;
    private readonly IAuthenticationService _authService;
    private readonly ILogger<MainWindowViewModel> _logger;

    /// <summary>
    /// Changing FolderPath raises notifications for HasFolder, DisplayPath and Title, all of which
    /// are derived from it.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasFolder))]
    [NotifyPropertyChangedFor(nameof(DisplayPath))]
    [NotifyPropertyChangedFor(nameof(Title))]
    private string? _folderPath;

    public bool HasFolder => !string.IsNullOrEmpty(FolderPath);
    public string DisplayPath => FolderPath ?? "No folder selected";

    /// <summary>
    /// DirectoryInfo.Name takes the last path segment, so a folder such as C:\src\demo gives the
    /// title "ObtaRix - demo".
    /// </summary>
    public string Title => string.IsNullOrEmpty(FolderPath)
        ? "ObtaRix"
        : $"ObtaRix - {new DirectoryInfo(FolderPath).Name}";

    [ObservableProperty]
    private string _fileFilter = string.Empty;

    [ObservableProperty]
    private ObservableCollection<FileTreeItem>? _files;

    [ObservableProperty]
    private bool _isBusy;

    [ObservableProperty]
    private string? _errorMessage;

    [ObservableProperty]
    private string? _scriptContent;

    [ObservableProperty]
    private string? _scriptOutput;

    [ObservableProperty]
    private bool _isScriptRunning;

    // Chat and planning properties
    public ObservableCollection<ChatMessageViewModel> ChatHistory { get; } = new();

    /// <summary>
    /// Read through to the authentication service on each access; the property has no change
    /// notification of its own.
    /// </summary>
    public bool IsAuthenticated => _authService.IsAuthenticated;

    private CancellationTokenSource? _currentTaskCancellation;

    // Plan step properties
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasActivePlan))]
    private ObservableCollection<PlanStep>? _planSteps;

    /// <summary>
    /// A null or empty PlanSteps collection gives false, because the lifted comparison of a null
    /// count is false.
    /// </summary>
    public bool HasActivePlan => PlanSteps?.Count > 0;

    [ObservableProperty]
    private int _currentPlanStepNumber;

    // Snapshot mode properties
    [ObservableProperty]
    private string? _activeSnapshotId;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasActiveSnapshot))]
    [NotifyPropertyChangedFor(nameof(CanUndo))]
    [NotifyPropertyChangedFor(nameof(CanViewChanges))]
    [NotifyPropertyChangedFor(nameof(PendingChanges))]
    private SnapshotState _snapshotState;

    public bool HasActiveSnapshot => SnapshotState is not SnapshotState.None;
    /// <summary>
    /// Undo is offered in both the Active and HasChanges states, so it stays available before any
    /// change has been counted.
    /// </summary>
    public bool CanUndo => SnapshotState is SnapshotState.Active or SnapshotState.HasChanges;
    /// <summary>
    /// Both conditions must hold: HasChanges with PendingChanges 0 gives CanUndo true but
    /// CanViewChanges false, and state None makes all three flags false.
    /// </summary>
    public bool CanViewChanges => SnapshotState is SnapshotState.HasChanges && PendingChanges > 0;

    /// <summary>
    /// PendingChanges notifies CanViewChanges because that flag depends on the count as well as the
    /// state.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanViewChanges))]
    private int _pendingChanges;

    // Selected files for chat context
    public ObservableCollection<FileTreeItem> SelectedFiles { get; } = new();

    [ObservableProperty]
    private bool _isAskingQuestion;

    [ObservableProperty]
    private string _currentQuestionText = string.Empty;

    [ObservableProperty]
    private ObservableCollection<string> _currentQuestionOptions = new();

    public MainWindowViewModel(
        ISnapshotService snapshotService,
        Func<SnapshotMode> getSnapshotMode,
        DirectoryTools directoryTools,
        ScriptingTools scriptingTools,
        FileTools fileTools,
        TaskAnalyzer taskAnalyzer,
        IChatService chatService,
        ITaskHistoryService taskHistoryService,
        IAuthenticationService authService,
        ILogger<MainWindowViewModel> logger)
    {
        _snapshotService = snapshotService;
        _getSnapshotMode = getSnapshotMode;
        _directoryTools = directoryTools;
        _scriptingTools = scriptingTools;
        _fileTools = fileTools;
        _taskAnalyzer = taskAnalyzer;
        _chatService = chatService;
        _taskHistoryService = taskHistoryService;
        _authService = authService;
        _logger = logger;
    }

    [RelayCommand]
    public async Task ReloadFilesAsync()
    {
        // Without a folder there is nothing to list, so the error is shown and IsBusy is never
        // set.
        if (string.IsNullOrEmpty(FolderPath))
        {
            ErrorMessage = "No folder selected. Use File > Open Folder to select a folder.";
            return;
        }

        IsBusy = true;
        // The old message is cleared first so an error from an earlier command does not remain
        // after a successful load.
        ErrorMessage = null;

        try
        {
            // An empty filter is passed as null, so DirectoryTools receives no filter at all, and
            // the log shows "(none)".
            var effectiveFilter = string.IsNullOrEmpty(FileFilter) ? null : FileFilter;

            _logger.LogInformation("Loading files from '{Path}' with filter '{Filter}'",
                FolderPath, effectiveFilter ?? "(none)");
            var fileList = await _directoryTools.ListFilesAsync(FolderPath, effectiveFilter);
            // The collection is replaced as a whole, so the bound list receives a single change
            // notification for Files.
            Files = new ObservableCollection<FileTreeItem>(fileList);
            _logger.LogInformation("Loaded {Count} files", fileList.Length);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error loading files");
            // Errors go to the UI rather than being rethrown, and the previous Files list stays in
            // place because it is assigned only on success.
            ErrorMessage = ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task RunScriptAsync()
    {
        // Whitespace-only scripts are rejected as well as empty ones.
        if (string.IsNullOrWhiteSpace(ScriptContent))
        {
            ErrorMessage = "Please enter a script to run.";
            return;
        }

        IsScriptRunning = true;
        ErrorMessage = null;
        // Old output is cleared so a failed run does not leave the previous run's output on
        // screen.
        ScriptOutput = null;

        try
        {
            // With no folder selected, an empty string is passed in place of the folder path.
            var result = await _scriptingTools.RunScriptAsync(ScriptContent, FolderPath ?? string.Empty);
            if (result.Success)
            {
                // A successful run whose result is null shows "(no output)" instead of an empty
                // box.
                ScriptOutput = result.Result?.ToString() ?? "(no output)";
            }
            else
            {
                ErrorMessage = $"Error: {result.Error}";
            }
        }
        catch (Exception ex)
        {
            // The "Exception:" prefix separates thrown exceptions from failed results, which show
            // "Error:".
            ErrorMessage = $"Exception: {ex.Message}";
        }
        finally
        {
            IsScriptRunning = false;
        }
    }

    [RelayCommand]
    public void LoadScript(string? scriptFileName)
    {
        // Null, empty or whitespace names are ignored silently, without setting an error.
        if (string.IsNullOrWhiteSpace(scriptFileName))
        {
            return;
        }

        try
        {
            // Suppress warning as scriptFileName is validated above
#pragma warning disable CS8604
            var scriptPath = Path.Combine(AppContext.BaseDirectory, "Scripts", scriptFileName);
#pragma warning restore CS8604
            if (File.Exists(scriptPath))
            {
                ScriptContent = File.ReadAllText(scriptPath);
            }
            else
            {
                // A missing file sets an error and leaves ScriptContent unchanged; read failures
                // are caught below with their own message.
                ErrorMessage = $"Script file not found: {scriptFileName}";
            }
        }
        catch (Exception ex)
        {
            ErrorMessage = $"Error loading script: {ex.Message}";
        }
    }

    public void Dispose()
    {
        // Cancel runs before Dispose so any task watching the token sees the cancellation, and
        // nulling the field makes a second Dispose call do nothing.
        _currentTaskCancellation?.Cancel();
        _currentTaskCancellation?.Dispose();
        _currentTaskCancellation = null;
    }
}
