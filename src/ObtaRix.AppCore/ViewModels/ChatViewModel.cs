/*
 * Holds the observable state for a chat panel: the message history, the steps and current step
 * number of a plan, and a pending question with its answer options. The MVVM toolkit turns each
 * [ObservableProperty] field into a public property that raises change notifications. Services are
 * injected once and stored. Authentication status is read live from the authentication service on
 * each access.
 */
using System.Collections.ObjectModel;
using System.Threading;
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

public partial class ChatViewModel : ObservableObject
{
    private readonly TaskAnalyzer _taskAnalyzer;
    private readonly IChatService _chatService;
    private readonly ITaskHistoryService _taskHistoryService;
    private readonly IAuthenticationService _authService;
    private readonly ILogger<ChatViewModel> _logger;

    private CancellationTokenSource? _currentTaskCancellation;
    private HistoryTask? _currentTaskHistory;

    [ObservableProperty]
    private ObservableCollection<ChatMessageViewModel> _chatHistory = new();

    /// <summary>
    /// Assigning PlanSteps also raises a change for HasActivePlan, because that flag is derived
    /// from it.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasActivePlan))]
    private ObservableCollection<PlanStep>? _planSteps;

    [ObservableProperty]
    private int _currentPlanStepNumber;

    [ObservableProperty]
    private bool _isAskingQuestion;

    [ObservableProperty]
    private string _currentQuestionText = string.Empty;

    [ObservableProperty]
    private ObservableCollection<string> _currentQuestionOptions = new();

    public ChatViewModel(
        TaskAnalyzer taskAnalyzer,
        IChatService chatService,
        ITaskHistoryService taskHistoryService,
        IAuthenticationService authService,
        ILogger<ChatViewModel> logger)
    {
        _taskAnalyzer = taskAnalyzer;
        _chatService = chatService;
        _taskHistoryService = taskHistoryService;
        _authService = authService;
        _logger = logger;
    }

    public bool IsAuthenticated => _authService.IsAuthenticated;
    /// <summary>
    /// A null collection makes the lifted comparison false, as does an empty one, so only a
    /// non-empty list counts as an active plan.
    /// </summary>
    public bool HasActivePlan => PlanSteps?.Count > 0;
}
