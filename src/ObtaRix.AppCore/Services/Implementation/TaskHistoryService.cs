/*
 * Keeps a persisted history of task summaries and the folders they were run in, and returns a
 * short ranked list of recent tasks for a folder. RecordTaskAsync first tries to match a summary
 * to an existing task by trimmed, case-insensitive text and then through TaskAnalyzer. It adds a
 * timestamped folder usage to the matched task or to a new one, then writes all data to the JSON
 * file. GetRecentTasks copies the lists under a lock and puts tasks used in the current folder
 * first. Without a Load call, history starts empty and the first save overwrites the file.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Logging;
using ObtaRix.AppCore.Models;
namespace ObtaRix.AppCore.Services.Implementation;
/// <summary>
/// File-based implementation of task history
/// </summary>
public class TaskHistoryService : ITaskHistoryService
{
    private readonly TaskAnalyzer _taskAnalyzer;
    private readonly ILogger<TaskHistoryService> _logger;
    private readonly string _filePath;
    private TaskHistoryData _data = new();
    /// <summary>
    /// Serializes whole RecordTaskAsync calls, including the awaited similarity lookup, which a
    /// lock statement cannot span; Save runs inside it, so recorded writes to the file never
    /// overlap.
    /// </summary>
    private readonly SemaphoreSlim _semaphore = new(1, 1);
    /// <summary>
    /// Guards changes to Tasks and Usages against GetRecentTasks, which copies both lists under the
    /// same lock and can run while a record is in progress.
    /// </summary>
    private readonly object _dataLock = new();
    /// <summary>
    /// Cap on stored tasks; each new task that pushes the count past it triggers one removal, so
    /// the count settles back at 100.
    /// </summary>
    private const int MaxTasks = 100;
    /// <summary>
    /// The AI lookup is tried only while 1 to 49 tasks exist; at 50 or more, only an exact text
    /// match reuses a task.
    /// </summary>
    private const int AiSimilarityThreshold = 50;
    public TaskHistoryService(TaskAnalyzer taskAnalyzer, ILogger<TaskHistoryService> logger, string filePath)
    {
        _taskAnalyzer = taskAnalyzer;
        _logger = logger;
        _filePath = filePath;
    }
    /// <summary>
    /// A missing file or a JSON null keeps the current data, while a read or parse error replaces
    /// it with an empty history.
    /// </summary>
    public void Load()
    {
        try
        {
            if (File.Exists(_filePath))
            {
                string json = File.ReadAllText(_filePath);
                var loaded = JsonSerializer.Deserialize<TaskHistoryData>(json);
                if (loaded != null)
                    _data = loaded;
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to load task history, starting fresh");
            _data = new TaskHistoryData();
        }
    }
    public async Task RecordTaskAsync(string taskSummary, string folderPath, bool isFolderSpecific = false)
    {
        // Blank summaries record nothing and leave the file untouched.
        if (string.IsNullOrWhiteSpace(taskSummary)) return;
        var normalizedFolder = NormalizePath(folderPath);
        await _semaphore.WaitAsync();
        try
        {
            // 1. Exact match → reuse task ID (applies to both folder-specific and general)
            var matchingTask = FindExactMatch(taskSummary);
            // 2. AI match against general-purpose tasks → reuse task ID
            if (matchingTask == null && _data.Tasks.Count > 0 && _data.Tasks.Count < AiSimilarityThreshold)
            {
                // Folder-specific tasks are left out here, so they can be reused only through an
                // exact text match.
                var candidates = _data.Tasks
                    .Select((t, i) => (Task: t, Index: i))
                    .Where(x => !x.Task.IsFolderSpecific)
                    .ToList();

                if (candidates.Count > 0)
                {
                    var existingSummaries = candidates.Select(x => x.Task.Description).ToList();
                    // The returned index points into existingSummaries, which lines up one-to-one
                    // with candidates; a negative value means no similar task, so a new one is
                    // created.
                    int matchIndex = await _taskAnalyzer.FindSimilarTaskAsync(taskSummary, existingSummaries);
                    if (matchIndex >= 0)
                        matchingTask = candidates[matchIndex].Task;
                }
            }
            // Changed under the lock, as GetRecentTasks reads them from other threads; saving only reads them
            lock (_dataLock)
            {
                if (matchingTask != null)
                {
                    // A reused task keeps its stored IsFolderSpecific flag; the isFolderSpecific
                    // argument only matters when a new task is made.
                    _data.Usages.Add(new FolderUsage
                    {
                        TaskId = matchingTask.Id,
                        FolderPath = normalizedFolder,
                        Timestamp = DateTime.UtcNow
                    });
                    _logger.LogDebug("Reused existing task {TaskId} for folder {Folder}", matchingTask.Id, normalizedFolder);
                }
                else
                {
                    var newTask = new HistoryTask
                    {
                        Description = taskSummary,
                        IsFolderSpecific = isFolderSpecific
                    };
                    _data.Tasks.Add(newTask);
                    _data.Usages.Add(new FolderUsage
                    {
                        TaskId = newTask.Id,
                        FolderPath = normalizedFolder,
                        Timestamp = DateTime.UtcNow
                    });
                    _logger.LogDebug("Created new task {TaskId} (FolderSpecific={FolderSpecific}) for folder {Folder}", newTask.Id, isFolderSpecific, normalizedFolder);
                    // Runs only after a task was added, while the lock is still held.
                    PruneIfNeeded();
                }
            }
            // Save logs and swallows its own errors, so the catch below handles failures from
            // matching, such as the analyzer call.
            Save();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to record task history");
        }
        finally
        {
            _semaphore.Release();
        }
    }
    public IReadOnlyList<TaskHistoryItem> GetRecentTasks(string? currentFolderPath, int maxItems = 4)
    {
        // With a null folder every IsCurrentFolder is false, so folder-specific tasks drop out and
        // ordering is by time alone.
        var normalizedCurrent = currentFolderPath != null ? NormalizePath(currentFolderPath) : null;
        List<FolderUsage> usages;
        List<HistoryTask> tasks;
        lock (_dataLock)
        {
            usages = _data.Usages.ToList();
            tasks = _data.Tasks.ToList();
        }
        // Group usages by task, keep max timestamp and whether ever used in current folder
        var grouped = usages
            .GroupBy(u => u.TaskId)
            .Select(g => new
            {
                TaskId = g.Key,
                LatestTimestamp = g.Max(u => u.Timestamp),
                IsCurrentFolder = normalizedCurrent != null &&
                    g.Any(u => string.Equals(u.FolderPath, normalizedCurrent, StringComparison.OrdinalIgnoreCase))
            })
            .ToList();
        // Filter out folder-specific tasks that haven't been used in the current folder
        var filtered = grouped.Where(t =>
        {
            var task = tasks.FirstOrDefault(x => x.Id == t.TaskId);
            if (task == null) return false;
            if (task.IsFolderSpecific && !t.IsCurrentFolder)
                return false;
            return true;
        }).ToList();
        // Sort descending: current-folder tasks first (true > false), then by timestamp descending
        var sorted = filtered
            .OrderByDescending(t => t.IsCurrentFolder)
            .ThenByDescending(t => t.LatestTimestamp);
        var result = new List<TaskHistoryItem>();
        // Example: task A used in the current folder at 09:00 and task B used elsewhere at 11:00
        // come out as A, B; with maxItems 1 only A is returned.
        foreach (var entry in sorted.Take(maxItems).ToList())
        {
            var task = tasks.FirstOrDefault(t => t.Id == entry.TaskId);
            if (task != null)
                result.Add(new TaskHistoryItem(task.Description, entry.IsCurrentFolder));
        }
        return result;
    }
    private HistoryTask? FindExactMatch(string summary)
    {
        var normalized = Normalize(summary);
        return _data.Tasks.FirstOrDefault(t => string.Equals(Normalize(t.Description), normalized, StringComparison.OrdinalIgnoreCase));
    }
    private void PruneIfNeeded()
    {
        // With 101 tasks after an add, the task whose latest usage is oldest is removed together
        // with all its usages; a task with no usages counts as DateTime.MinValue and goes first.
        if (_data.Tasks.Count <= MaxTasks) return;
        // Find task with oldest latest usage
        var tasksByOldest = _data.Tasks
            .Select(t => (Task: t, LatestUsage: _data.Usages.Where(u => u.TaskId == t.Id).Max(u => (DateTime?)u.Timestamp) ?? DateTime.MinValue))
            .OrderBy(x => x.LatestUsage)
            .First();
        _data.Usages.RemoveAll(u => u.TaskId == tasksByOldest.Task.Id);
        _data.Tasks.Remove(tasksByOldest.Task);
        _logger.LogDebug("Pruned oldest task {TaskId}", tasksByOldest.Task.Id);
    }
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    private void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_filePath)!);
            string json = JsonSerializer.Serialize(_data, JsonOptions);
            File.WriteAllText(_filePath, json);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to save task history");
        }
    }
    /// <summary>
    /// Applied to both sides of the exact match, so " Report" and "report " count as the same task.
    /// </summary>
    private static string Normalize(string s) => s.Trim().ToLowerInvariant();
    private static string NormalizePath(string path)
    {
        // Resolves relative paths against the process's current directory and drops trailing
        // separators, so C:\Docs\ and C:\Docs are stored as the same string; GetRecentTasks then
        // compares them ignoring case.
        return Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
    }
}
