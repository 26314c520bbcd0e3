/*
 * Drives the chat service through whole tasks against a local backend, signed in once per test
 * before any message is sent. SendAsync subscribes a handler that answers each question raised
 * during one send, and removes that handler afterwards. The recording handler keeps every
 * completion request, in order, so tests can check the model tier and tools each one carried. The
 * snapshot mode is read through a delegate, so a test can change it between sends. Assertions
 * cover session properties, snapshot state sequences, plan and question fields, the task history
 * file, and a folder lock held by a second provider.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.AI;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using ObtaRix.AppCore.Models;
using ObtaRix.AppCore.Services;
using ObtaRix.AppCore.Services.Implementation;
using ObtaRix.Shared.Api;

namespace ObtaRix.Tests;

/// <summary>Keeps the chat completions that the program sends to the backend.</summary>
internal sealed class RecordingHandler : DelegatingHandler
{
    /// <summary>
    /// Wraps a real socket handler, so requests still reach the local backend after being
    /// inspected.
    /// </summary>
    public RecordingHandler() : base(new SocketsHttpHandler()) { }

    public List<ChatCompletionRequest> Completions { get; } = new();

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        // Only completion calls are kept; sign-in and other requests pass through unrecorded.
        if (request.RequestUri!.AbsolutePath == "/api/chat/complete")
        {
            // Each kept request carries its ModelTier and tool options, which the tests check by
            // position, with the analysis request first.
            Completions.Add((await request.Content!.ReadFromJsonAsync<ChatCompletionRequest>(cancellationToken))!);
        }
        return await base.SendAsync(request, cancellationToken);
    }
}

/// <summary>
/// Sending tasks through the composed ChatService, signed in at the stand-in backend server, whose model calls the tools that the message names.
/// </summary>
public class ChatServiceTests : IAsyncLifetime
{
    /// <summary>
    /// A tool line that has the script write 'changed' into a.txt, so the run modifies exactly one
    /// existing file.
    /// </summary>
    private const string ChangeA = """ExecuteScript {"jsCode":"Deno.writeTextFileSync(safePath('a.txt'), 'changed');"}""";
    /// <summary>
    /// A question with two options, which makes the run wait for an answer; tests use that wait as
    /// the point at which to stop the run or break the server.
    /// </summary>
    private const string AskStyle = """AskUser {"question":"Pick a style","options":["dates","titles"]}""";

    private WebApplication _server = null!;
    private ServiceProvider _services = null!;
    private readonly RecordingHandler _recorder = new();
    private readonly TestDialogService _dialogs = new();
    /// <summary>
    /// Read through the lambda passed to BuildServices, so setting it between sends changes the
    /// snapshot mode of the next run.
    /// </summary>
    private SnapshotMode _mode = SnapshotMode.Never;
    /// <summary>
    /// Holds two files, a.txt and b.csv, and is created fresh for each test, because xUnit builds a
    /// new class instance per test.
    /// </summary>
    private readonly string _folder = TestEnvironment.CreateFolder(("a.txt", "alpha"), ("b.csv", "x,y"));

    private IChatService Chat => _services.GetRequiredService<IChatService>();
    private ITaskHistoryService History => _services.GetRequiredService<ITaskHistoryService>();
    private static string HistoryFile => Path.Combine(TestEnvironment.LocalAppData, "ObtaRix", "task-history.json");

    public async Task InitializeAsync()
    {
        AuthOptions options;
        (_server, options) = await TestEnvironment.StartBackendAsync();
        _services = TestEnvironment.BuildServices(() => _mode, options, _dialogs, new HttpClient(_recorder));
        Directory.CreateDirectory(Path.GetDirectoryName(HistoryFile)!);
        // Deleting the history file makes each test start with no recorded tasks.
        File.Delete(HistoryFile);
        await _services.GetRequiredService<ITokenStorageService>().ClearTokensAsync();
        // Sign-in has to succeed here; otherwise every send would only get the not-authenticated
        // reply.
        Assert.True(await _services.GetRequiredService<IAuthenticationService>().LoginAsync());
    }

    public async Task DisposeAsync() => await _server.DisposeAsync();

    private ChatSession NewSession(string? folder = null) => new() { FolderPath = folder ?? _folder };

    /// <summary>Sends a message; each question the model asks is answered by <paramref name="answer"/>.</summary>
    private async Task<ChatSession> SendAsync(string message, Func<ChatSession, QuestionAskedEventArgs, string>? answer = null, ChatSession? session = null, CancellationToken ct = default)
    {
        session ??= NewSession();
        // Task.Run moves the reply off the event call, so it never runs inside the code that
        // raised the question; answer is only called when a question is actually raised.
        EventHandler<QuestionAskedEventArgs> handler = (_, e) => Task.Run(() => session.RespondToQuestion(answer!(session, e)));
        Chat.QuestionAsked += handler;
        try
        {
            await Chat.SendMessageAsync(session, message, ct);
        }
        finally
        {
            // Unsubscribing in finally stops a later send from being answered by this call's
            // handler, even when the send throws.
            Chat.QuestionAsked -= handler;
        }
        return session;
    }

    /// <summary>
    /// Collects each new SnapshotState in order, so an empty list means the state never changed.
    /// </summary>
    private static List<SnapshotState> TrackStates(ChatSession session)
    {
        var states = new List<SnapshotState>();
        session.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(ChatSession.SnapshotState))
            {
                states.Add(session.SnapshotState);
            }
        };
        return states;
    }

    [Fact]
    public async Task SendMessage_RunsTheNamedToolAndShowsTheAnswer()
    {
        var session = NewSession();
        session.SelectedFiles = new[] { "a.txt" };
        var busy = new List<bool>();
        session.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(ChatSession.IsBusy))
            {
                busy.Add(session.IsBusy);
            }
        };

        await SendAsync("""
            Merge the selected files
            ListFiles {"selectedOnly":true,"includeSubfolders":false,"pattern":"*"}
            """, session: session);

        // IsBusy has to go true and then false exactly once over the whole send.
        Assert.Equal(new[] { true, false }, busy);
        Assert.Equal("Merge the selected files", session.Title);
        Assert.Equal(new[] { "user", "assistant" }, session.Messages.Select(m => m.Role));
        var answer = session.Messages[1].Content;
        // The reply starts with the ListFiles result; a.txt is in it and b.csv is not, because
        // selectedOnly limits the listing to the selected file.
        Assert.StartsWith("The tools answered:\nListFiles: {", answer);
        Assert.Contains("\"a.txt\"", answer);
        Assert.DoesNotContain("b.csv", answer);
        Assert.Null(session.ErrorMessage);

        // The analysis asks the low tier; the task goes to the tier its medium complexity maps to
        Assert.Equal(ModelTier.Low, _recorder.Completions[0].ModelTier);
        Assert.All(_recorder.Completions.Skip(1), c => Assert.Equal(ModelTier.Medium, c.ModelTier));
        // The task request must offer ExecuteScript among its tools.
        Assert.Contains(_recorder.Completions[1].Options!.Tools!, t => t.Name == "ExecuteScript");
    }

    [Fact]
    public async Task Snapshot_AlwaysAndNever()
    {
        _mode = SnapshotMode.Always;
        var always = await SendAsync($"Look at a.txt\n{ChangeA}");

        // Always mode takes a snapshot, and the one changed file turns its state into HasChanges.
        Assert.Equal(SnapshotState.HasChanges, always.SnapshotState);
        Assert.NotNull(always.ActiveSnapshotId);
        var change = Assert.Single(always.PendingChanges);
        Assert.Equal(("a.txt", FileChangeType.Modified), (change.FilePath, change.ChangeType));
        // Discarded before the Never half of the test runs.
        await _services.GetRequiredService<ISnapshotService>().DiscardSnapshotAsync(always.ActiveSnapshotId!);

        _mode = SnapshotMode.Never;
        var never = NewSession();
        var states = TrackStates(never);
        await SendAsync($"Change a.txt again\n{ChangeA}", session: never);
        // Never mode must not touch SnapshotState at all, not even for a moment.
        Assert.Empty(states);
        Assert.Equal(SnapshotState.None, never.SnapshotState);
    }

    [Fact]
    public async Task Snapshot_AutoFollowsTheAnalysis()
    {
        _mode = SnapshotMode.Auto;

        var required = NewSession();
        var requiredStates = TrackStates(required);
        // This message names no tool, so nothing changes; the expected sequence shows that the
        // analysis asked for a snapshot, which became active and was then dropped.
        await SendAsync("Rename the files", session: required);
        Assert.Equal(new[] { SnapshotState.Active, SnapshotState.None }, requiredStates); // no change: discarded
        Assert.Null(required.ActiveSnapshotId);

        var notRequired = NewSession();
        var notRequiredStates = TrackStates(notRequired);
        // A listing task is expected to need no snapshot, so no state change is raised.
        await SendAsync("List the files", session: notRequired);
        Assert.Empty(notRequiredStates);

        string? asked = null;
        // When Auto mode asks the user, picking the first option must produce a snapshot, which
        // HasChanges after the edit confirms.
        var ask = await SendAsync($"Process the files\n{ChangeA}", (_, e) => { asked = e.Question; return e.Options[0]; });
        Assert.Equal("This task might modify existing files. Do you want to create a safety snapshot first?", asked);
        Assert.Equal(SnapshotState.HasChanges, ask.SnapshotState);
    }

    [Fact]
    public async Task Snapshot_AskTakesTheUsersAnswer()
    {
        _mode = SnapshotMode.Ask;

        // The answer text has to match the option that the service offers for yes.
        var yes = await SendAsync($"Look at a.txt\n{ChangeA}", (_, e) => "Yes, create snapshot");
        Assert.Equal(SnapshotState.HasChanges, yes.SnapshotState);

        var no = NewSession();
        var states = TrackStates(no);
        await SendAsync($"Look at a.txt\n{ChangeA}", (_, e) => "No, skip snapshot", no);
        Assert.Empty(states);
        // After the answer no, the question must also be cleared from the session.
        Assert.False(no.IsAskingQuestion);
    }

    [Fact]
    public async Task SendMessage_ToAFolderLockedByAnotherInstance_WarnsAndSendsNothing()
    {
        // A second service provider plays another program instance, which takes the folder lock
        // first.
        var otherInstance = TestEnvironment.BuildServices().GetRequiredService<ISnapshotService>();
        otherInstance.AcquireFolderLock(_folder);
        // Cleared so that only completions made by the locked send could show up.
        _recorder.Completions.Clear();

        var session = await SendAsync("List the files");

        Assert.StartsWith("Warning: Folder Locked: Another ObtaRix instance is currently working on this folder.", Assert.Single(_dialogs.Shown));
        Assert.Equal("Folder locked by another ObtaRix instance", session.ErrorMessage);
        // Not a single completion was sent, so the lock check runs before task analysis.
        Assert.Empty(_recorder.Completions);
        Assert.Empty(session.Messages);
        otherInstance.ReleaseAllLocks();
    }

    [Fact]
    public async Task Stop_AddsStoppedAndKeepsTheChanges()
    {
        _mode = SnapshotMode.Always;
        using var cts = new CancellationTokenSource();
        var session = NewSession();
        // Cancelling when the question arrives stops the run after the ChangeA script has already
        // written, so the change stays in the snapshot.
        EventHandler<QuestionAskedEventArgs> stop = (_, _) => cts.Cancel();
        Chat.QuestionAsked += stop;

        // Called directly rather than through SendAsync, so no answer is ever given and only the
        // cancellation ends the wait.
        await Chat.SendMessageAsync(session, $"Look at a.txt\n{ChangeA}\n{AskStyle}", cts.Token);

        Assert.Equal("Stopped.", session.Messages[^1].Content);
        Assert.Equal(SnapshotState.HasChanges, session.SnapshotState);
        Assert.Equal("a.txt", Assert.Single(session.PendingChanges).FilePath);
        Assert.False(session.IsBusy);
    }

    [Fact]
    public async Task ServerError_EndsInErrorAndKeepsTheSnapshotOfChangedFiles()
    {
        _mode = SnapshotMode.Always;

        var session = await SendAsync($"Look at a.txt\n{ChangeA}\n{AskStyle}", (_, e) =>
        {
            // Stopping the server while answering makes the next backend call fail after a.txt has
            // already been changed.
            _server.StopAsync().Wait();
            return "dates";
        });

        Assert.StartsWith("Error: ", session.Messages[^1].Content);
        Assert.NotNull(session.ErrorMessage);
        // A failure with pending changes gives ErrorWithSnapshot rather than HasChanges.
        Assert.Equal(SnapshotState.ErrorWithSnapshot, session.SnapshotState);
        Assert.Single(session.PendingChanges);
    }

    [Fact]
    public async Task SendMessage_NotSignedIn_SaysToLogIn()
    {
        // Signing out removes the tokens, so the send has to fail before it reaches the model.
        await _services.GetRequiredService<IAuthenticationService>().LogoutAsync();

        var session = await SendAsync("List the files");

        Assert.Equal("Error: Not authenticated. Please login first.", session.Messages[^1].Content);
    }

    [Fact]
    public async Task Plan_IsShownWhileItRunsAndClearedAfter()
    {
        var planEvents = new List<PlanChangedEventArgs>();
        Chat.PlanChanged += (_, e) => planEvents.Add(e);
        (string[] Steps, int? Current) whileRunning = default;

        var session = await SendAsync("""
            Organize the files
            SetPlan {"steps":["Look at the files","Sort them"]}
            SetCurrentStep {"stepNumber":1}
            AskUser {"question":"Go on?","options":["yes","no"]}
            """, (s, e) =>
        {
            // Captured while the AskUser question waits, the only point at which the plan is still
            // set.
            whileRunning = (s.PlanSteps.Select(p => p.Description).ToArray(), s.CurrentPlanStepNumber);
            return "yes";
        });

        Assert.Equal(new[] { "Look at the files", "Sort them" }, whileRunning.Steps);
        Assert.Equal(1, whileRunning.Current);
        Assert.Equal(3, planEvents.Count); // set, step 1, cleared
        Assert.Empty(session.PlanSteps);
        Assert.Null(session.CurrentPlanStepNumber);
        // The final reply lists each tool result, and the SetCurrentStep result includes the text
        // of the step.
        Assert.Contains("SetCurrentStep: Now executing step 1: Look at the files", session.Messages[^1].Content);
    }

    [Fact]
    public async Task AskUser_ShowsTheQuestionAndTheAnswerReachesTheReply()
    {
        (bool Asking, string? Text, IReadOnlyList<string>? Options) shown = default;

        var session = await SendAsync($"Which naming should I use?\n{AskStyle}", (s, e) =>
        {
            // Read inside the handler, while the question is still pending.
            shown = (s.IsAskingQuestion, s.CurrentQuestionText, s.CurrentQuestionOptions);
            return "titles";
        });

        Assert.True(shown.Asking);
        Assert.Equal("Pick a style", shown.Text);
        Assert.Equal(new[] { "dates", "titles" }, shown.Options);
        // The chosen option comes back as the AskUser tool result.
        Assert.Equal("The tools answered:\nAskUser: titles", session.Messages[^1].Content);
        Assert.False(session.IsAskingQuestion);
        Assert.Null(session.CurrentQuestionText);
        Assert.Empty(session.CurrentQuestionOptions);
    }

    [Fact]
    public async Task TaskAnalysis_WithAFieldOfAnotherType_FallsBackToTheDefaults()
    {
        // Wraps the resolved chat client so that every call returns this fixed JSON, in which
        // requires_plan is a string rather than a boolean.
        var answer = _services.GetRequiredService<IChatClient>().AsBuilder()
            .Use((_, _, _, _) => Task.FromResult(new ChatResponse(new ChatMessage(ChatRole.Assistant, """{"title": "Rename", "requires_plan": "true"}"""))), null)
            .Build();

        var analysis = await new TaskAnalyzer(answer, NullLogger<TaskAnalyzer>.Instance).AnalyzeAsync("Rename the files");

        // The one wrongly typed field discards the whole answer, valid title included: no title, a
        // task that is not clear, and a required snapshot.
        Assert.Equal((null, false, SnapshotNeed.Required), (analysis.Title, analysis.IsTaskClear, analysis.SnapshotNeed));
    }

    [Fact]
    public async Task TaskHistory_RecordsActionableTasksAndReusesSameAndSimilarOnes()
    {
        var other = TestEnvironment.CreateFolder(("z.txt", "z"));

        // A question is not an actionable task, so it is expected to leave no history record.
        await SendAsync("What files are here?");
        await SendAsync("Rename the files by date");
        // Differs only in case and leading spaces, so it counts as the same task.
        await SendAsync("  rename the files by date", session: NewSession(other));
        // The same words in another order count as a similar task, which adds a usage but no new
        // task.
        await SendAsync("By date, rename the files", session: NewSession(other));

        var saved = JsonSerializer.Deserialize<TaskHistoryData>(File.ReadAllText(HistoryFile))!;
        Assert.Equal("Rename the files by date", Assert.Single(saved.Tasks).Description);
        // One usage for each run of the rename task: the first folder once, the other folder
        // twice.
        Assert.Equal(new[] { _folder, other, other }, saved.Usages.Select(u => u.FolderPath));
        Assert.Equal(new TaskHistoryItem("Rename the files by date", true), Assert.Single(History.GetRecentTasks(other)));
    }

    [Fact]
    public async Task TaskHistory_RecentTasksLoadAndPrune()
    {
        var here = TestEnvironment.CreateFolder();
        var there = TestEnvironment.CreateFolder();
        // Marked folder-specific, so it must not be offered in any other folder.
        await History.RecordTaskAsync("Merge report.txt into notes.txt", there, isFolderSpecific: true);
        await History.RecordTaskAsync("Sort photos into folders", there);
        await History.RecordTaskAsync("Convert images to png", there);
        await History.RecordTaskAsync("Delete empty files", here);

        // The flag is true for Delete empty files, recorded in this folder, and false for Convert
        // images, recorded elsewhere.
        Assert.Equal(
            new[] { new TaskHistoryItem("Delete empty files", true), new TaskHistoryItem("Convert images to png", false) },
            History.GetRecentTasks(here, 2));
        Assert.DoesNotContain(History.GetRecentTasks(here), t => t.Description.StartsWith("Merge"));
        // The expected order puts this folder's tasks first, newest first, so Convert, Sort and
        // then Merge at index 2, with Delete empty files after them.
        Assert.Equal(new TaskHistoryItem("Merge report.txt into notes.txt", true), History.GetRecentTasks(there, 10)[2]);

        // A new provider loads the saved file, and its lists must match the in-memory ones.
        var reloaded = TestEnvironment.BuildServices().GetRequiredService<ITaskHistoryService>();
        reloaded.Load();
        Assert.Equal(History.GetRecentTasks(here, 10), reloaded.GetRecentTasks(here, 10));

        // The recent tasks are read while the records add and prune
        var recording = Task.Run(async () =>
        {
            // The four earlier tasks plus these 97 make 101; the cap of 100 prunes one, and the
            // asserts below require it to be the oldest, the merge task.
            for (var i = 0; i < 97; i++)
            {
                await History.RecordTaskAsync($"Task number {i}", here);
            }
        });
        // Reads in a tight loop while the writes run, so any exception from concurrent access
        // fails the test.
        while (!recording.IsCompleted)
        {
            History.GetRecentTasks(here, 10);
        }
        await recording;
        var data = JsonSerializer.Deserialize<TaskHistoryData>(File.ReadAllText(HistoryFile))!;
        Assert.Equal(100, data.Tasks.Count);
        Assert.DoesNotContain(data.Tasks, t => t.Description.StartsWith("Merge"));
    }
}
