/*
 * Drives the main window's view model end to end. Each test starts a backend through
 * TestEnvironment, builds the service container around it with recording doubles for updates,
 * settings dialogs and confirmations, and signs in. It then sends chat messages whose later lines
 * each carry a tool name with JSON arguments (ListFiles, AskUser, SetPlan, ExecuteScript). The
 * checks cover the session, tabs, explorer navigation, snapshot and task history that result.
 * xUnit creates a fresh instance for every test and runs InitializeAsync and DisposeAsync around
 * it, so no fields are shared between tests.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using ObtaRix.AppCore.Models;
using ObtaRix.AppCore.Services;
using ObtaRix.AppCore.Services.Implementation;
using ObtaRix.AppWindow.Services;
using ObtaRix.AppWindow.ViewModels;

namespace ObtaRix.Tests;

/// <summary>
/// The main window's view model over the services composed as App composes them, signed in at the stand-in backend server.
/// </summary>
public class MainViewModelTests : IAsyncLifetime
{
    /// <summary>
    /// An AskUser call with two options; handlers that answer it pick index 1, so the chat's last
    /// message then ends with "AskUser: titles".
    /// </summary>
    private const string AskStyle = """AskUser {"question":"Pick a style","options":["dates","titles"]}""";

    private WebApplication _server = null!;
    private ServiceProvider _services = null!;
    private MainViewModel _viewModel = null!;
    private readonly TestNavigator _navigator = new();
    private readonly TestUpdateService _updates = new();
    private readonly TestSettingsDialogService _settingsDialogs = new();
    private readonly TestDialogService _dialogs = new();
    /// <summary>
    /// Read through the delegate handed to BuildServices rather than copied, so a test can switch
    /// it to Always after the container exists and before it sends.
    /// </summary>
    private SnapshotMode _mode = SnapshotMode.Never;
    /// <summary>
    /// "alpha" is 5 bytes, which is where the snapshot test's "5 B" size comes from.
    /// </summary>
    private readonly string _folder = TestEnvironment.CreateFolder(("a.txt", "alpha"), ("b.txt", "beta"));

    private IChatService Chat => _services.GetRequiredService<IChatService>();

    public async Task InitializeAsync()
    {
        AuthOptions options;
        (_server, options) = await TestEnvironment.StartBackendAsync();
        // MainViewModel is registered as a singleton so that this one resolved instance is what
        // the tests drive.
        _services = TestEnvironment.BuildServices(() => _mode, options, _dialogs, configure: services =>
        {
            services.AddSingleton<IUpdateService>(_updates);
            services.AddSingleton<ISettingsDialogService>(_settingsDialogs);
            services.AddSingleton<MainViewModel>();
        });
        var auth = _services.GetRequiredService<IAuthenticationService>();
        // Clearing stored tokens first means the login that follows starts with no tokens saved.
        await _services.GetRequiredService<ITokenStorageService>().ClearTokensAsync();
        Assert.True(await auth.LoginAsync());
        _viewModel = _services.GetRequiredService<MainViewModel>();
        // Explorer navigation then lands in _navigator.Calls as strings such as "to {path}", which
        // the tab tests compare against.
        _viewModel.Explorer.SetNavigator(_navigator);
    }

    public async Task DisposeAsync() => await _server.DisposeAsync();

    /// <summary>
    /// Asserting the command is enabled before running it makes a disabled send (no folder, blank
    /// text, busy tab) fail the test here.
    /// </summary>
    private async Task SendAsync(string message)
    {
        _viewModel.CurrentMessage = message;
        Assert.True(_viewModel.SendMessageCommand.CanExecute(null));
        await _viewModel.SendMessageCommand.ExecuteAsync(null);
    }

    [Fact]
    public async Task SendMessage_SendsTheInputWithTheTabsSelectionAndClearsIt()
    {
        _viewModel.CurrentMessage = "List the files";
        Assert.False(_viewModel.SendMessageCommand.CanExecute(null)); // no folder yet

        // Giving the tab a folder is what enables sending; a whitespace-only message must still
        // keep it disabled.
        _viewModel.OnNavigated(_folder);
        _viewModel.OnSelectionChanged(new[] { "b.txt" });
        _viewModel.CurrentMessage = "  ";
        Assert.False(_viewModel.SendMessageCommand.CanExecute(null));

        // The first line becomes the task's description, as the history check below shows;
        // ListFiles with selectedOnly true should report only the selected b.txt.
        await SendAsync("""
            Copy the selected file
            ListFiles {"selectedOnly":true,"includeSubfolders":false,"pattern":"*"}
            """);

        Assert.Equal(_folder, _viewModel.Session!.FolderPath);
        Assert.Equal(new[] { "b.txt" }, _viewModel.Session.SelectedFiles);
        Assert.Equal("", _viewModel.CurrentMessage);
        // One user message plus one reply, so the reply is at index 1.
        Assert.Equal(2, _viewModel.Messages!.Count);
        Assert.Contains("\"b.txt\"", _viewModel.Messages[1].Content);
        Assert.DoesNotContain("a.txt", _viewModel.Messages[1].Content);
        Assert.False(_viewModel.IsBusy);
        Assert.Equal("Copy the selected file", Assert.Single(_viewModel.TaskHistory.Items).Description);
    }

    [Fact]
    public async Task Stop_CancelsTheRunningTask()
    {
        _viewModel.OnNavigated(_folder);
        var couldStop = false;
        // QuestionAsked fires while the task waits for an answer, so the tab must be busy,
        // stoppable and not sendable at that moment; stopping from inside the handler ends the
        // pending send.
        Chat.QuestionAsked += (_, _) =>
        {
            couldStop = _viewModel.IsBusy && _viewModel.StopCommand.CanExecute(null) && !_viewModel.SendMessageCommand.CanExecute(null);
            _viewModel.StopCommand.Execute(null);
        };

        await SendAsync($"Which naming?\n{AskStyle}");

        Assert.True(couldStop);
        Assert.Equal("Stopped.", _viewModel.Messages![^1].Content);
        Assert.False(_viewModel.StopCommand.CanExecute(null));
    }

    [Fact]
    public async Task Stop_CancelsOnlyTheSelectedTabsTask()
    {
        // Released once per question, so each tab's send is known to be paused at its question
        // before the test moves on; the sends are not awaited, so both run at once.
        var asked = new SemaphoreSlim(0);
        Chat.QuestionAsked += (_, _) => asked.Release();
        async Task<Task> StartAskingAsync(string folder)
        {
            _viewModel.OnNavigated(folder);
            _viewModel.CurrentMessage = $"Which naming?\n{AskStyle}";
            var running = _viewModel.SendMessageCommand.ExecuteAsync(null); // as the task history's "Run again" does
            Assert.True(await asked.WaitAsync(TimeSpan.FromSeconds(30)));
            return running;
        }

        var first = _viewModel.SelectedTab!;
        var firstTask = await StartAskingAsync(_folder);
        _viewModel.TabBar.AddTabCommand.Execute(null);
        var second = _viewModel.SelectedTab!;
        var secondTask = await StartAskingAsync(TestEnvironment.CreateFolder(("c.txt", "gamma")));

        // Stopping while the first tab is selected must end only that tab's task; the second is
        // then stopped too so no task is left waiting after the test.
        _viewModel.TabBar.SelectTabCommand.Execute(first);
        _viewModel.StopCommand.Execute(null);
        await firstTask.WaitAsync(TimeSpan.FromSeconds(30));
        Assert.Equal("Stopped.", first.Session.Messages[^1].Content);
        Assert.True(second.Session.IsBusy);

        _viewModel.TabBar.SelectTabCommand.Execute(second);
        _viewModel.StopCommand.Execute(null);
        await secondTask.WaitAsync(TimeSpan.FromSeconds(30));
    }

    [Fact]
    public async Task AnswerQuestion_ResumesTheTaskWhileThePlanIsShown()
    {
        _viewModel.OnNavigated(_folder);
        IReadOnlyList<PlanStepItem> plan = Array.Empty<PlanStepItem>();
        var changes = new List<string?>();
        _viewModel.PropertyChanged += (_, e) => changes.Add(e.PropertyName);
        // The plan is captured while the task is paused. The answer is given from a separate task,
        // so this handler returns before the answer arrives.
        Chat.QuestionAsked += (_, e) =>
        {
            plan = _viewModel.PlanSteps;
            Task.Run(() => _viewModel.AnswerQuestionCommand.Execute(e.Options[1]));
        };

        // With a single $ the JSON braces are written as {"{"} and {"}"} so they come out
        // literally, while {AskStyle} is still interpolated.
        await SendAsync($"""
            Sort the files
            SetPlan {"{"}"steps":["Read","Sort"]{"}"}
            SetCurrentStep {"{"}"stepNumber":1{"}"}
            {AskStyle}
            """);

        // SetCurrentStep 1 marks the first step, so "Read" is current and "Sort" is not; once the
        // task finishes, PlanSteps is empty again.
        Assert.Equal(new[] { ("Read", true), ("Sort", false) }, plan.Select(p => (p.Step.Description, p.IsCurrent)));
        Assert.Contains(nameof(MainViewModel.PlanSteps), changes);
        Assert.Empty(_viewModel.PlanSteps);
        Assert.EndsWith("AskUser: titles", _viewModel.Messages![^1].Content);
    }

    [Fact]
    public async Task SwitchingTabs_SwitchesTheChatAndTheExplorerFolder()
    {
        _viewModel.OnNavigated(_folder);
        await SendAsync("List the files");
        var first = _viewModel.SelectedTab!;
        var changes = new List<string?>();
        _viewModel.PropertyChanged += (_, e) => changes.Add(e.PropertyName);

        // A new tab starts with no messages and no folder, so nothing is sent to the navigator
        // until the first tab is selected again and its folder is restored.
        _viewModel.TabBar.AddTabCommand.Execute(null);
        Assert.NotSame(first, _viewModel.SelectedTab);
        Assert.Empty(_viewModel.Messages!);
        Assert.Contains(nameof(MainViewModel.Messages), changes);
        Assert.Empty(_navigator.Calls); // a new tab has no folder yet
        var other = TestEnvironment.CreateFolder();
        _viewModel.OnNavigated(other);

        _viewModel.TabBar.SelectTabCommand.Execute(first);

        Assert.Equal(2, _viewModel.Messages!.Count);
        Assert.Same(first.Session, _viewModel.Session);
        Assert.Equal($"to {_folder}", _navigator.Calls[^1]);
    }

    [Fact]
    public async Task SignInOut_AndStart_KeepWhoIsSignedInAndCheckForUpdates()
    {
        // Starting checks for updates exactly once, recorded as the single "check" call.
        await _viewModel.InitializeAsync();
        Assert.True(_viewModel.IsAuthenticated);
        Assert.Equal("user@localhost", _viewModel.UserEmail);
        Assert.Equal(new[] { "check" }, _updates.Calls);

        await _viewModel.SignOutCommand.ExecuteAsync(null);
        // The sign-in state is polled for up to five seconds instead of being read as soon as the
        // command returns.
        Assert.True(SpinWait.SpinUntil(() => !_viewModel.IsAuthenticated && _viewModel.UserEmail == null, 5000));

        await _viewModel.SignInCommand.ExecuteAsync(null);
        Assert.True(SpinWait.SpinUntil(() => _viewModel.UserEmail == "user@localhost", 5000));

        _viewModel.OpenSettingsCommand.Execute(null);
        Assert.Same(_viewModel.Update, Assert.Single(_settingsDialogs.Shown));
    }

    /// <summary>
    /// The script overwrites a.txt with "changed" (7 bytes), giving the "5 B → 7 B" size text
    /// below.
    /// </summary>
    private const string ChangeA = """ExecuteScript {"jsCode":"Deno.writeTextFileSync(safePath('a.txt'), 'changed');"}""";

    /// <summary>
    /// Re-read on every access, so each assertion sees the file as it is at that moment.
    /// </summary>
    private string FileA => File.ReadAllText(Path.Combine(_folder, "a.txt"));

    [Fact]
    public async Task Snapshot_UndoAsksFirstAndRestores()
    {
        // Always makes the send take a snapshot before the script changes the file.
        _mode = SnapshotMode.Always;
        _viewModel.OnNavigated(_folder);
        var changes = new List<string?>();
        _viewModel.Snapshot.PropertyChanged += (_, e) => changes.Add(e.PropertyName);

        await SendAsync($"Look at a.txt\n{ChangeA}");

        Assert.Contains(nameof(SnapshotViewModel.CanUndo), changes);
        Assert.True(_viewModel.Snapshot.CanUndo && _viewModel.Snapshot.CanViewChanges);
        var item = Assert.Single(_viewModel.Snapshot.PendingChangesDisplay);
        Assert.Equal(("a.txt", FileChangeType.Modified, "5 B → 7 B"), (item.FileName, item.ChangeType, item.SizeText));
        Assert.Contains("+changed", item.Diff);
        _viewModel.Snapshot.ToggleChangesPanelCommand.Execute(null);
        Assert.True(_viewModel.Snapshot.IsChangesPanelVisible);

        // A declined confirmation must leave the file changed and the snapshot pending; an
        // accepted one restores "alpha", clears the state and hides the changes panel.
        _dialogs.ConfirmAnswer = false;
        await _viewModel.Snapshot.UndoChangesCommand.ExecuteAsync(null);
        Assert.Equal("changed", FileA);
        Assert.Equal(SnapshotState.HasChanges, _viewModel.Session!.SnapshotState);

        _dialogs.ConfirmAnswer = true;
        await _viewModel.Snapshot.UndoChangesCommand.ExecuteAsync(null);
        Assert.Equal("alpha", FileA);
        Assert.Equal(SnapshotState.None, _viewModel.Session.SnapshotState);
        Assert.False(_viewModel.Snapshot.CanUndo);
        Assert.False(_viewModel.Snapshot.IsChangesPanelVisible);
        Assert.Equal("Changes undone. Restored 1 files, removed 0 files.", _viewModel.Messages![^1].Content);
    }

    [Fact]
    public async Task Snapshot_KeepLeavesTheChangesAndEndsTheSnapshot()
    {
        _mode = SnapshotMode.Always;
        _viewModel.OnNavigated(_folder);
        await SendAsync($"Look at a.txt\n{ChangeA}");
        // Captured before Keep, so the null lookup afterwards shows the snapshot itself was
        // removed and not just hidden.
        var snapshotId = _viewModel.Session!.ActiveSnapshotId!;

        await _viewModel.Snapshot.KeepChangesCommand.ExecuteAsync(null);

        Assert.Equal("changed", FileA);
        Assert.False(_viewModel.Snapshot.HasActiveSnapshot);
        Assert.Null(_services.GetRequiredService<ISnapshotService>().GetSnapshotInfo(snapshotId));
    }

    [Fact]
    public async Task TaskHistory_RefreshesAndFillsOrRunsAgain()
    {
        _viewModel.OnNavigated(_folder);
        Assert.False(_viewModel.TaskHistory.HasItems);
        await SendAsync("Rename the files");
        var item = Assert.Single(_viewModel.TaskHistory.Items);
        Assert.True(item.IsCurrentFolder);

        _viewModel.TaskHistory.FillInputCommand.Execute(item);
        Assert.Equal("Rename the files", _viewModel.CurrentMessage);

        _viewModel.CurrentMessage = string.Empty;
        // Running again sends the stored description even with an empty input, adding a second
        // user message and reply: four messages, with the repeated request at index 2.
        await _viewModel.TaskHistory.ExecuteDirectlyCommand.ExecuteAsync(item);
        Assert.Equal(4, _viewModel.Messages!.Count);
        Assert.Equal("Rename the files", _viewModel.Messages[2].Content);
    }
}
