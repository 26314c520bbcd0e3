namespace ObtaRix.AppCore.Models;

/// <summary>
/// Single task entry for history tracking.
/// </summary>
public class HistoryTask
{
    /// <summary>
    /// Unique identifier for the task.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");

    /// <summary>
    /// Short description of the task.
    /// </summary>
    public string Description { get; set; } = string.Empty;

    /// <summary>
    /// True if this task is specific to a folder and should be filtered by CurrentFolderPath.
    /// </summary>
    public bool IsFolderSpecific { get; set; }
}

/// <summary>
/// Records the first time a folder was used for a given task.
/// Used to filter the task list to relevant recent tasks.
/// </summary>
public class FolderUsage
{
    /// <summary>
    /// Task ID this usage record belongs to.
    /// </summary>
    public string TaskId { get; set; } = string.Empty;

    /// <summary>
    /// Full path to the folder where the task was first used.
    /// </summary>
    public string FolderPath { get; set; } = string.Empty;

    /// <summary>
    /// When this task-folder combination was first recorded.
    /// </summary>
    public DateTime Timestamp { get; set; } = DateTime.UtcNow;
}

/// <summary>
/// Complete persisted task history data structure.
/// Saved as task-history.json in the user cache directory.
/// </summary>
public class TaskHistoryData
{
    /// <summary>
    /// All tasks that have been recorded.
    /// </summary>
    public List<HistoryTask> Tasks { get; set; } = new();

    /// <summary>
    /// For each task, the folders where it was used.
    /// </summary>
    public List<FolderUsage> Usages { get; set; } = new();
}
