using ObtaRix.AppCore.Models;

namespace ObtaRix.AppCore.Services;

/// <summary>
/// Service for managing task history with folder-based filtering.
/// Records tasks executed by the user and provides filtered access to recent task history.
/// </summary>
public interface ITaskHistoryService
{
    /// <summary>
    /// Loads task history from JSON file in user cache directory.
    /// </summary>
    void Load();

    /// <summary>
    /// Records a task description in the history.
    /// If a task with the same description already exists, updates its usage folder record.
    /// Otherwise, creates a new task entry with a usage record.
    /// </summary>
    /// <param name="taskSummary">The task description to record.</param>
    /// <param name="folderPath">Full path to the folder where the task was executed.</param>
    /// <param name="isFolderSpecific">True if this task is specific to a folder and should be filtered by CurrentFolderPath.</param>
    Task RecordTaskAsync(string taskSummary, string folderPath, bool isFolderSpecific = false);

    /// <summary>
    /// Gets recent tasks with folder context relative to the current folder.
    /// The current folder's task appears first with IsCurrentFolder=true, followed by other folders sorted by most recent usage.
    /// </summary>
    /// <param name="currentFolderPath">Current working folder path to mark as IsCurrentFolder.</param>
    /// <param name="maxItems">Maximum number of items to return (default 4).</param>
    /// <returns>List of task history items sorted by relevance and recency.</returns>
    IReadOnlyList<TaskHistoryItem> GetRecentTasks(string currentFolderPath, int maxItems = 4);
}
