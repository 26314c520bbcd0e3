using System.Collections.ObjectModel;
using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ObtaRix.AppCore.Models;
using ObtaRix.AppCore.Services;
using ObtaRix.AppCore.Services.Implementation;
using ObtaRix.AppCore.ViewModels;
using ObtaRix.AppWindow.Services;

namespace ObtaRix.AppWindow.ViewModels;

/// <summary>
/// A plan step as the plan panel shows it, with whether it is the step being worked on.
/// </summary>
public record PlanStepItem(PlanStep Step, bool IsCurrent);

/// <summary>
/// ViewModel of the main window: the tabs, the explorer of the selected tab, its chat with plan,
/// questions, snapshot and task history, sign-in, settings and updates.
/// </summary>
public partial class MainViewModel : ObservableObject
{
    private readonly IChatService _chatService;
    private readonly IAuthenticationService _authService;
    private readonly ISettingsDialogService _settingsDialogService;
    /// <summary>
    /// One token per session, so Stop cancels only the selected tab's send.
    /// </summary>
    private readonly Dictionary<ChatSession, CancellationTokenSource> _sendCancellations = new();
    private ChatSession? _observedSession;

    public MainViewModel(
        IChatService chatService,
        IAuthenticationService authService,
        ISnapshotService snapshotService,
        IDialogService dialogService,
        ITaskHistoryService taskHistoryService,
        IUpdateService updateService,
        ISettingsDialogService settingsDialogService)
    {
        _chatService = chatService;
        _authService = authService;
        _settingsDialogService = settingsDialogService;

        // The session is resolved on each call, so it follows the selected tab; a tab must be
        // selected then.
        Snapshot = new SnapshotViewModel(snapshotService, dialogService, () => Session!);
        // Delegates let task history read the current folder, fill the chat input and resend.
        TaskHistory = new TaskHistoryViewModel(
            taskHistoryService,
            () => SelectedTab?.FolderPath,
            text => CurrentMessage = text,
            () => SendMessageCommand.ExecuteAsync(null));
        Update = new UpdateViewModel(updateService);

        _authService.AuthenticationStateChanged += async (_, _) => await RefreshUserAsync();
        // Subscribed before the first tab is added, so no selection change from that is missed.
        TabBar.SelectedTabChanged += (_, tab) => OnSelectedTabChanged(tab);
        TabBar.AddTabCommand.Execute(null);
    }

    /// <summary>
    /// Gets the tab strip.
    /// </summary>
    public TabBarViewModel TabBar { get; } = new();

    /// <summary>
    /// Gets the explorer's navigation state, following the selected tab.
    /// </summary>
    public ExplorerViewModel Explorer { get; } = new();

    /// <summary>
    /// Gets the undo, keep and changes panel of the selected tab's snapshot.
    /// </summary>
    public SnapshotViewModel Snapshot { get; }

    /// <summary>
    /// Gets the recent tasks for the selected tab's folder.
    /// </summary>
    public TaskHistoryViewModel TaskHistory { get; }

    /// <summary>
    /// Gets the update check, download and restart.
    /// </summary>
    public UpdateViewModel Update { get; }

    /// <summary>
    /// Gets the selected tab.
    /// </summary>
    public ExplorerTab? SelectedTab => TabBar.SelectedTab;

    /// <summary>
    /// Gets the selected tab's chat session.
    /// </summary>
    public ChatSession? Session => SelectedTab?.Session;

    /// <summary>
    /// Gets the selected tab's chat messages.
    /// </summary>
    public ObservableCollection<ChatMessageViewModel>? Messages => Session?.Messages;

    /// <summary>
    /// Gets whether the selected tab's chat is working on a task.
    /// </summary>
    public bool IsBusy => Session?.IsBusy == true;

    /// <summary>
    /// Gets the selected tab's plan, the current step marked.
    /// </summary>
    public IReadOnlyList<PlanStepItem> PlanSteps =>
        Session?.PlanSteps.Select(s => new PlanStepItem(s, s.StepNumber == Session.CurrentPlanStepNumber)).ToList() ?? new List<PlanStepItem>();

    /// <summary>
    /// The text in the chat input.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SendMessageCommand))]
    private string _currentMessage = string.Empty;

    /// <summary>
    /// Whether the user is signed in.
    /// </summary>
    [ObservableProperty]
    private bool _isAuthenticated;

    /// <summary>
    /// Who is signed in.
    /// </summary>
    [ObservableProperty]
    private string? _userEmail;

    /// <summary>
    /// Finds who is signed in and checks for updates once.
    /// </summary>
    public async Task InitializeAsync()
    {
        // Sign-in state is refreshed before the update check starts.
        await RefreshUserAsync();
        await Update.CheckForUpdatesCommand.ExecuteAsync(null);
    }

    [RelayCommand(CanExecute = nameof(CanSendMessage))]
    private async Task SendMessageAsync()
    {
        // The tab is captured, so the result and cleanup stay with it if the user switches tabs
        // during the await. CanSendMessage ensures one is selected.
        var tab = SelectedTab!;
        var message = CurrentMessage.Trim();
        CurrentMessage = string.Empty;
        // Sends the explorer selection as it is at send time.
        tab.Session.SelectedFiles = tab.SelectedFiles;

        var cancellation = _sendCancellations[tab.Session] = new CancellationTokenSource();
        await _chatService.SendMessageAsync(tab.Session, message, cancellation.Token);
        // Removed after the send, so Stop cannot cancel a finished exchange.
        _sendCancellations.Remove(tab.Session);
        TaskHistory.Refresh();
    }

    /// <summary>
    /// HasFolder ties sending to a tab whose explorer reached a real folder.
    /// </summary>
    private bool CanSendMessage() => !IsBusy && !string.IsNullOrWhiteSpace(CurrentMessage) && Session?.HasFolder == true;

    /// <summary>
    /// Enabled only while the selected session is busy; IsBusy changes re-query this.
    /// </summary>
    [RelayCommand(CanExecute = nameof(IsBusy))]
    private void Stop()
    {
        if (Session != null && _sendCancellations.TryGetValue(Session, out var cancellation))
        {
            cancellation.Cancel();
        }
    }

    [RelayCommand]
    private void AnswerQuestion(string answer) => Session?.RespondToQuestion(answer);

    [RelayCommand]
    private async Task SignInAsync() => await _authService.LoginAsync();

    [RelayCommand]
    private async Task SignOutAsync() => await _authService.LogoutAsync();

    [RelayCommand]
    private void OpenSettings() => _settingsDialogService.ShowSettings(Update);

    /// <summary>
    /// The explorer reached a folder: it becomes the selected tab's folder.
    /// </summary>
    public void OnNavigated(string folderPath)
    {
        Explorer.OnNavigated(folderPath);
        if (SelectedTab != null)
        {
            // Every explorer navigation, including back, forward and up, becomes the selected
            // tab's folder.
            SelectedTab.FolderPath = folderPath;
        }
        TaskHistory.Refresh();
    }

    /// <summary>
    /// The explorer's selection changed: it becomes the selected tab's selected files.
    /// </summary>
    public void OnSelectionChanged(IReadOnlyList<string> selectedFiles)
    {
        if (SelectedTab != null)
        {
            SelectedTab.SelectedFiles = selectedFiles;
        }
    }

    private async Task RefreshUserAsync()
    {
        IsAuthenticated = await _authService.IsAuthenticatedAsync();
        // The email is fetched only when signed in; otherwise it is null.
        UserEmail = IsAuthenticated ? (await _authService.GetUserInfoAsync())?.Email : null;
    }

    /// <summary>
    /// Only the selected session is observed, so background tabs never drive the bound properties.
    /// </summary>
    private void OnSelectedTabChanged(ExplorerTab? tab)
    {
        if (_observedSession != null)
        {
            _observedSession.PropertyChanged -= OnSessionPropertyChanged;
        }
        _observedSession = tab?.Session;
        if (_observedSession != null)
        {
            _observedSession.PropertyChanged += OnSessionPropertyChanged;
        }

        // These are computed from SelectedTab, so each is raised by hand.
        OnPropertyChanged(nameof(SelectedTab));
        OnPropertyChanged(nameof(Session));
        OnPropertyChanged(nameof(Messages));
        OnPropertyChanged(nameof(IsBusy));
        OnPropertyChanged(nameof(PlanSteps));
        SendMessageCommand.NotifyCanExecuteChanged();
        StopCommand.NotifyCanExecuteChanged();
        Snapshot.RefreshState();
        TaskHistory.Refresh();

        // The one explorer is moved to the tab's folder. A tab without one leaves it where it is.
        if (!string.IsNullOrEmpty(tab?.FolderPath))
        {
            Explorer.NavigateTo(tab.FolderPath);
        }
    }

    private void OnSessionPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            case nameof(ChatSession.IsBusy):
                OnPropertyChanged(nameof(IsBusy));
                SendMessageCommand.NotifyCanExecuteChanged();
                StopCommand.NotifyCanExecuteChanged();
                break;
            // FolderPath feeds HasFolder in CanSendMessage.
            case nameof(ChatSession.FolderPath):
                SendMessageCommand.NotifyCanExecuteChanged();
                break;
            case nameof(ChatSession.PlanSteps):
            case nameof(ChatSession.CurrentPlanStepNumber):
                OnPropertyChanged(nameof(PlanSteps));
                break;
            case nameof(ChatSession.SnapshotState):
            case nameof(ChatSession.PendingChanges):
                Snapshot.RefreshState();
                break;
        }
    }
}
