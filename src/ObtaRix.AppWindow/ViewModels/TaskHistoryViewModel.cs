using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ObtaRix.AppCore.Services;

namespace ObtaRix.AppWindow.ViewModels;

/// <summary>
/// ViewModel for task history display and operations.
/// </summary>
public partial class TaskHistoryViewModel : ObservableObject
{
    private readonly ITaskHistoryService _historyService;
    /// <summary>
    /// This may return null, and the value is passed to the history service unchanged.
    /// </summary>
    private readonly Func<string?> _getCurrentFolderPath;
    private readonly Action<string> _setMessageText;
    private readonly Func<Task> _sendMessage;

    public TaskHistoryViewModel(
        ITaskHistoryService historyService,
        Func<string?> getCurrentFolderPath,
        Action<string> setMessageText,
        Func<Task> sendMessage)
    {
        _historyService = historyService;
        _getCurrentFolderPath = getCurrentFolderPath;
        _setMessageText = setMessageText;
        _sendMessage = sendMessage;
    }

    /// <summary>
    /// Task history items (max 4).
    /// </summary>
    public ObservableCollection<TaskHistoryItemViewModel> Items { get; } = new();

    /// <summary>
    /// Whether task history items are available.
    /// </summary>
    [ObservableProperty]
    private bool _hasItems;

    /// <summary>
    /// Refreshes the task history items.
    /// </summary>
    public void Refresh()
    {
        var folderPath = _getCurrentFolderPath();
        // The limit of 4 matches the maximum documented for Items.
        var tasks = _historyService.GetRecentTasks(folderPath, 4);

        // The list is fully rebuilt rather than merged, so existing item instances are replaced on
        // each refresh.
        Items.Clear();
        foreach (var task in tasks)
        {
            Items.Add(new TaskHistoryItemViewModel(task.Description, task.IsCurrentFolder));
        }

        // HasItems is only updated here and stays stale until Refresh runs.
        HasItems = Items.Count > 0;
    }

    [RelayCommand]
    private void FillInput(TaskHistoryItemViewModel item)
    {
        // This only fills the input and sends nothing.
        _setMessageText(item.Description);
    }

    [RelayCommand]
    private async Task ExecuteDirectly(TaskHistoryItemViewModel item)
    {
        // _sendMessage takes no argument, so the description must be placed in the input before
        // the send runs.
        _setMessageText(item.Description);
        await _sendMessage();
    }
}

/// <summary>
/// ViewModel for a task history item.
/// </summary>
public class TaskHistoryItemViewModel
{
    public TaskHistoryItemViewModel(string description, bool isCurrentFolder)
    {
        Description = description;
        IsCurrentFolder = isCurrentFolder;
    }

    /// <summary>
    /// The task description text.
    /// </summary>
    public string Description { get; }

    /// <summary>
    /// Whether this task is from the current folder.
    /// </summary>
    public bool IsCurrentFolder { get; }
}
