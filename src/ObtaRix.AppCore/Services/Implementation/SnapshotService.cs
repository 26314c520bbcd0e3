/*
 * Records a point-in-time copy of a project folder as a commit in a separate git repository kept
 * under the local application data directory, then reports or reverts the changes made since. Each
 * project folder maps to a workspace directory named by a hash of its full path, holding snapshot
 * repositories whose work tree is the project folder itself, plus one lock file per running
 * instance. CreateSnapshotAsync must run first; its id goes into an in-memory map that
 * GetChangesAsync, UndoToSnapshotAsync and DiscardSnapshotAsync look up, so ids from an earlier
 * process run are not found even if their directories remain. Lock methods write a JSON file
 * naming this instance and its process id, and other instances treat that file as held while the
 * process runs. Release, discard and cleanup methods delete snapshot, lock and workspace
 * directories once they are empty.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using LibGit2Sharp;
using Microsoft.Extensions.Logging;
using ObtaRix.AppCore.Models;

namespace ObtaRix.AppCore.Services.Implementation;

public class SnapshotService : ISnapshotService
{
    private readonly ILogger<SnapshotService> _logger;
    /// <summary>
    /// Receives exceptions from snapshot creation, change listing, undo, lock acquisition and
    /// unreadable lock files; release and cleanup failures are only logged.
    /// </summary>
    private readonly IDiagnosticsService _diagnosticsService;
    /// <summary>
    /// Snapshot id to its info; only ids created by this instance are present, and an id missing
    /// from here makes every lookup method return an empty or failed result.
    /// </summary>
    private readonly ConcurrentDictionary<string, SnapshotInfo> _activeSnapshots = new();
    /// <summary>
    /// Folder paths exactly as passed to AcquireFolderLock, so ReleaseAllLocks can remove this
    /// instance's lock files; a path differing only in case or form is a separate entry.
    /// </summary>
    private readonly HashSet<string> _heldLocks = new();

    /// <summary>
    /// Unique identifier for this ObtaRix instance, used for folder locking.
    /// </summary>
    public string InstanceId { get; } = Guid.NewGuid().ToString("N")[..8];

    // State folders are stored in the app's local data directory (not in the target project)
    // Workspace folder structure: workspaces/{Hash}/snapshots/{SnapshotId}/, workspaces/{Hash}/locks/{InstanceId}.lock
    private const string SnapshotsFolderName = "snapshots";
    private const string LocksFolderName = "locks";

    /// <summary>
    /// Lock file content for multi-user safety.
    /// Stored in locks/{InstanceId}.lock
    /// </summary>
    private record LockFileData
    {
        /// <summary>
        /// The lock file name also carries the instance id, and CheckFolderLock reads the id from
        /// the name, not from this property.
        /// </summary>
        public string InstanceId { get; init; } = "";
        /// <summary>
        /// Checked with IsProcessRunning to decide whether the lock is live or stale.
        /// </summary>
        public int ProcessId { get; init; }
        /// <summary>
        /// Written as UTC and reported back to callers in FolderLockResult.
        /// </summary>
        public DateTime AcquiredAt { get; init; }
    }

    public SnapshotService(IDiagnosticsService diagnosticsService, ILogger<SnapshotService> logger)
    {
        _diagnosticsService = diagnosticsService;
        _logger = logger;
    }

    /// <summary>
    /// Scans the workspace's locks directory and returns the first lock held by another instance
    /// whose process is still running. This instance's own file is skipped by name, dead-process
    /// locks are deleted on the way, and files that fail to read or parse are logged and ignored,
    /// so only live foreign locks block. With no locks directory or no live lock, the result is
    /// unlocked with all details null.
    /// </summary>
    public FolderLockResult CheckFolderLock(string folderPath)
    {
        var locksDir = GetLocksDirectory(folderPath);

        if (!Directory.Exists(locksDir))
        {
            return new FolderLockResult(false, null, null, null, null);
        }

        foreach (var lockFile in Directory.GetFiles(locksDir, "*.lock"))
        {
            var lockingInstanceId = Path.GetFileNameWithoutExtension(lockFile);

            // Skip our own lock
            if (lockingInstanceId == InstanceId)
                continue;

            try
            {
                var json = File.ReadAllText(lockFile);
                // A malformed file throws here and falls to the outer catch, which logs it and
                // moves on to the next file.
                var lockData = JsonSerializer.Deserialize<LockFileData>(json);

                // A file containing the JSON literal null deserializes to null and is skipped
                // without deletion.
                if (lockData == null)
                    continue;

                // Check if the process that created the lock is still running
                if (IsProcessRunning(lockData.ProcessId))
                {
                    // Stops at the first live lock, so any further files in the folder are neither
                    // checked nor cleaned.
                    return new FolderLockResult(
                        true,
                        lockingInstanceId,
                        lockData.ProcessId,
                        lockData.AcquiredAt,
                        null);
                }

                // Process is gone — stale lock, clean it up
                try
                {
                    // Failure to delete, such as the file being in use, leaves the stale lock for
                    // CleanupStaleWorkspacesAsync.
                    File.Delete(lockFile);
                    _logger.LogWarning(
                        "Cleaned up stale lock: {LockFile}",
                        lockFile);
                }
                catch
                {
                    // Best-effort cleanup
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error reading lock file {LockFile}", lockFile);
                _diagnosticsService.ReportException(ex);
            }
        }

        return new FolderLockResult(false, null, null, null, null);
    }

    /// <summary>
    /// Refuses when CheckFolderLock finds a live foreign lock, otherwise writes or overwrites this
    /// instance's lock file and records the folder in _heldLocks. Calling it twice for the same
    /// folder succeeds both times, since the own lock is skipped by the check and the file is
    /// rewritten. Returns false instead of throwing on I/O errors.
    /// </summary>
    public bool AcquireFolderLock(string folderPath)
    {
        // First check if already locked by someone else
        var existingLock = CheckFolderLock(folderPath);
        if (existingLock.IsLocked)
        {
            _logger.LogWarning(
                "Cannot acquire lock — folder locked by instance {LockingInstanceId}",
                existingLock.LockingInstanceId);
            return false;
        }

        try
        {
            var locksDir = GetLocksDirectory(folderPath);
            // The locks directory may have been deleted by an earlier release or cleanup once it
            // became empty, so it is recreated each time.
            Directory.CreateDirectory(locksDir);

            var lockFilePath = Path.Combine(locksDir, $"{InstanceId}.lock");

            var lockData = new LockFileData
            {
                InstanceId = InstanceId,
                ProcessId = Environment.ProcessId,
                AcquiredAt = DateTime.UtcNow
            };

            var json = JsonSerializer.Serialize(lockData);
            File.WriteAllText(lockFilePath, json);

            // Added only after the file is written, so a failed write leaves no entry for
            // ReleaseAllLocks.
            _heldLocks.Add(folderPath);

            _logger.LogInformation(
                "Acquired lock on {FolderPath}",
                folderPath);

            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to acquire lock on {FolderPath}", folderPath);
            _diagnosticsService.ReportException(ex);
            return false;
        }
    }

    /// <summary>
    /// Deletes this instance's lock file, forgets the folder, then removes the locks directory and
    /// the workspace directory if each is now empty. Non-recursive Directory.Delete would throw on
    /// a non-empty directory, which is why each delete is guarded by an emptiness check; a
    /// remaining snapshot keeps the workspace alive. Errors are logged only.
    /// </summary>
    public void ReleaseFolderLock(string folderPath)
    {
        try
        {
            var locksDir = GetLocksDirectory(folderPath);
            var lockFilePath = Path.Combine(locksDir, $"{InstanceId}.lock");

            if (File.Exists(lockFilePath))
            {
                File.Delete(lockFilePath);
                _logger.LogInformation("Released lock on {FolderPath}", folderPath);
            }

            // Runs even when the lock file was already gone, so the in-memory set stays consistent
            // with disk.
            _heldLocks.Remove(folderPath);

            // Clean up locks folder if empty
            if (Directory.Exists(locksDir) && !Directory.EnumerateFileSystemEntries(locksDir).Any())
            {
                Directory.Delete(locksDir);
            }

            // Clean up workspace folder if empty (no more locks and no snapshots)
            var workspaceDir = GetWorkspaceDirectory(folderPath);
            if (Directory.Exists(workspaceDir) && !Directory.EnumerateFileSystemEntries(workspaceDir).Any())
            {
                Directory.Delete(workspaceDir);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error releasing lock on {FolderPath}", folderPath);
        }
    }

    public void ReleaseAllLocks()
    {
        // Iterates over a copy because ReleaseFolderLock removes entries from _heldLocks, and
        // changing a HashSet during enumeration throws.
        foreach (var folder in _heldLocks.ToList())
        {
            ReleaseFolderLock(folder);
        }
    }

    /// <summary>
    /// Gives workspaces/{hash}/locks for the folder; each lock file inside is {InstanceId}.lock.
    /// </summary>
    private static string GetLocksDirectory(string folderPath) =>
        Path.Combine(GetWorkspaceDirectory(folderPath), LocksFolderName);

    /// <summary>
    /// GetProcessById throws when no process has that id, which maps to false; any other failure,
    /// such as lacking access, is also treated as not running.
    /// </summary>
    private static bool IsProcessRunning(int processId)
    {
        try
        {
            using var process = System.Diagnostics.Process.GetProcessById(processId);
            return !process.HasExited;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Creates a new git repository under the workspace with the project folder as its work tree,
    /// stages everything and commits it as the snapshot. Folders already containing .git are
    /// refused so the project's own repository is never touched. An empty folder yields no snapshot
    /// and its directory is removed. The id is registered in _activeSnapshots only after the commit
    /// succeeds.
    /// </summary>
    public async Task<SnapshotResult> CreateSnapshotAsync(
        string folderPath,
        string sessionId,
        string description,
        CancellationToken ct = default)
    {
        if (!Directory.Exists(folderPath))
        {
            return new SnapshotResult(false, null, $"Folder does not exist: {folderPath}", 0);
        }

        // Safety: never snapshot the project's own .git
        var gitPath = Path.Combine(folderPath, ".git");
        // A .git file rather than directory marks a linked worktree or submodule, so both forms
        // are refused.
        if (Directory.Exists(gitPath) || File.Exists(gitPath))
        {
            _logger.LogInformation(
                "Skipping snapshot — folder has existing .git: {FolderPath}",
                folderPath);
            return new SnapshotResult(false, null, "Folder has existing git repository", 0);
        }

        try
        {
            return await Task.Run(() =>
            {
                // Also covered when the token is already cancelled: Task.Run then never starts the
                // delegate and throws an OperationCanceledException-derived exception caught
                // below.
                ct.ThrowIfCancellationRequested();

                // The id is the session id, an underscore and a 17-digit UTC timestamp to the
                // millisecond, so the same session can hold several snapshots.
                var snapshotId = $"{sessionId}_{DateTime.UtcNow:yyyyMMddHHmmssfff}";
                var snapshotDir = GetSnapshotDirectory(folderPath, snapshotId);

                // Create the directory and init git
                Directory.CreateDirectory(snapshotDir);
                // Creates a non-bare repository, so the git data lands in snapshotDir/.git, which
                // ConfigureWorktree relies on for its info/exclude path.
                Repository.Init(snapshotDir);
                ConfigureWorktree(snapshotDir, folderPath);

                // Opened only after ConfigureWorktree has set core.worktree, so staging reads the
                // project folder rather than the snapshot directory.
                using var repo = new Repository(snapshotDir);

                // Stage all files
                Commands.Stage(repo, "*");

                // The index count after staging is the number of tracked files reported back to
                // the caller.
                var files = repo.Index.Count;
                if (files == 0)
                {
                    // No commit exists yet, so the empty repository directory is removed rather
                    // than left behind.
                    ForceDeleteDirectory(snapshotDir);
                    return new SnapshotResult(false, null, "No files to track in folder", 0);
                }

                // Create initial commit
                var author = new Signature("ObtaRix", "obtarix@local", DateTimeOffset.Now);
                // The commit becomes the snapshot; later diffs compare the project against this
                // commit's tree via repo.Head.Tip.
                repo.Commit($"Snapshot: {description}", author, author);

                var info = new SnapshotInfo(
                    snapshotId,
                    sessionId,
                    folderPath,
                    description,
                    DateTime.UtcNow);

                _activeSnapshots[snapshotId] = info;

                _logger.LogInformation(
                    "Created snapshot {SnapshotId} with {FilesTracked} files",
                    snapshotId,
                    files);

                return new SnapshotResult(true, snapshotId, null, files);
            }, ct);
        }
        catch (OperationCanceledException)
        {
            return new SnapshotResult(false, null, "Operation cancelled", 0);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error creating snapshot for {FolderPath}", folderPath);
            _diagnosticsService.ReportException(ex);
            return new SnapshotResult(false, null, ex.Message, 0);
        }
    }

    /// <summary>
    /// Restages the project's current files into the snapshot repository's index and diffs the
    /// snapshot commit against that index, producing one FileChange per changed path. The commit
    /// itself is untouched, so repeated calls always compare with the original snapshot. Unknown
    /// ids, a missing directory or any git error give an empty list.
    /// </summary>
    public async Task<IReadOnlyList<FileChange>> GetChangesAsync(string snapshotId)
    {
        if (!_activeSnapshots.TryGetValue(snapshotId, out var snapshotInfo))
        {
            return Array.Empty<FileChange>();
        }

        var snapshotDir = GetSnapshotDirectory(snapshotInfo.FolderPath, snapshotInfo.SnapshotId);
        if (!Directory.Exists(snapshotDir))
        {
            return Array.Empty<FileChange>();
        }

        try
        {
            return await Task.Run(() =>
            {
                var changes = new List<FileChange>();

                using var repo = new Repository(snapshotDir);

                // Stage all current files
                Commands.Stage(repo, "*");

                // Remove files deleted from the working tree from the index as well
                foreach (var entry in repo.RetrieveStatus())
                {
                    if (entry.State == FileStatus.DeletedFromWorkdir)
                    {
                        // Staging with a wildcard leaves vanished files in the index; removing
                        // them here, index only, makes the diff report them as Deleted.
                        Commands.Remove(repo, entry.FilePath, removeFromWorkingDirectory: false);
                    }
                }

                // Get diff between snapshot and current state
                var diff = repo.Diff.Compare<TreeChanges>(repo.Head.Tip.Tree, DiffTargets.Index);
                // Computed separately from the tree changes so each path's text patch can be
                // looked up by its path.
                var patchLookup = repo.Diff.Compare<Patch>(repo.Head.Tip.Tree, DiffTargets.Index);

                foreach (var change in diff)
                {
                    // Any other change kind, such as a type change or copy, is reported as
                    // Modified.
                    var changeType = change.Status switch
                    {
                        ChangeKind.Added => FileChangeType.Added,
                        ChangeKind.Deleted => FileChangeType.Deleted,
                        ChangeKind.Modified => FileChangeType.Modified,
                        ChangeKind.Renamed => FileChangeType.Renamed,
                        _ => FileChangeType.Modified
                    };

                    // Check if binary
                    var isBinary = IsBinaryFile(change.Path);

                    long? originalSize = null;
                    long? currentSize = null;

                    if (change.Status != ChangeKind.Added)
                    {
                        // Try to get original size from blob
                        var originalBlob = repo.Head.Tip[change.OldPath]?.Target as Blob;
                        originalSize = originalBlob?.Size;
                    }

                    if (change.Status != ChangeKind.Deleted)
                    {
                        // Read from disk, not the index, so it reflects the file as it is now.
                        var fullPath = Path.Combine(snapshotInfo.FolderPath, change.Path);
                        if (File.Exists(fullPath))
                        {
                            currentSize = new FileInfo(fullPath).Length;
                        }
                    }

                    string? diffText = null;
                    // Files already judged binary by extension get no patch text at all.
                    if (!isBinary)
                    {
                        var filePatch = patchLookup[change.Path];
                        if (filePatch != null && !filePatch.IsBinaryComparison)
                        {
                            diffText = filePatch.Patch;

                            // Truncate very long diffs
                            if (diffText?.Length > 10000)
                            {
                                // For example, a 25000-character patch keeps its first 10000
                                // characters followed by a truncation marker line.
                                diffText = diffText[..10000] + "\n... (truncated)";
                            }
                        }
                        else if (filePatch != null && filePatch.IsBinaryComparison)
                        {
                            isBinary = true;
                        }
                    }

                    changes.Add(new FileChange(
                        change.Path,
                        changeType,
                        isBinary,
                        originalSize,
                        currentSize,
                        diffText));
                }

                _logger.LogInformation(
                    "Found {ChangeCount} changes for {SnapshotId}",
                    changes.Count,
                    snapshotId);

                return changes;
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting changes for {SnapshotId}", snapshotId);
            _diagnosticsService.ReportException(ex);
            return Array.Empty<FileChange>();
        }
    }

    /// <summary>
    /// Reverts the project folder to the snapshot commit and then discards the snapshot. Files
    /// absent from the snapshot are deleted one by one, tracked files are restored by a hard reset,
    /// and directories emptied by those deletions are removed. Only a completed undo discards the
    /// snapshot; cancellation or an error returns a failed result and keeps it in the map.
    /// </summary>
    public async Task<UndoResult> UndoToSnapshotAsync(string snapshotId, CancellationToken ct = default)
    {
        if (!_activeSnapshots.TryGetValue(snapshotId, out var snapshotInfo))
        {
            return new UndoResult(false, "Snapshot not found", 0, 0);
        }

        var snapshotDir = GetSnapshotDirectory(snapshotInfo.FolderPath, snapshotInfo.SnapshotId);
        if (!Directory.Exists(snapshotDir))
        {
            return new UndoResult(false, "Snapshot directory not found", 0, 0);
        }

        try
        {
            var result = await Task.Run(() =>
            {
                var folderPath = snapshotInfo.FolderPath;
                var filesDeleted = 0;

                using var repo = new Repository(snapshotDir);

                // Stage current files so we know what the LLM created
                Commands.Stage(repo, "*");

                // Remove files deleted from the working tree from the index as well
                foreach (var entry in repo.RetrieveStatus())
                {
                    if (entry.State == FileStatus.DeletedFromWorkdir)
                    {
                        Commands.Remove(repo, entry.FilePath, removeFromWorkingDirectory: false);
                    }
                }

                // Identify files the LLM added — these aren't in the snapshot tree at all
                var diff = repo.Diff.Compare<TreeChanges>(repo.Head.Tip.Tree, DiffTargets.Index);
                // Materialized to a list because it is used twice: for deletion and for directory
                // cleanup.
                var addedPaths = diff.Added.Select(c => c.Path).ToList();
                // Counts what the reset restores; for example 2 modified, 1 deleted and 1 renamed
                // path give 4, while added files are counted separately in filesDeleted.
                var filesRestored = diff.Modified.Count() + diff.Deleted.Count() + diff.Renamed.Count();

                // Delete files the LLM added that weren't in the snapshot
                foreach (var relativePath in addedPaths)
                {
                    // Checked between deletions, so a cancellation here skips the reset and the
                    // discard that follow.
                    ct.ThrowIfCancellationRequested();
                    var fullPath = Path.Combine(folderPath, relativePath);
                    try
                    {
                        if (File.Exists(fullPath))
                        {
                            // A delete that throws is logged and left in place; it neither stops
                            // the undo nor counts toward filesDeleted.
                            File.Delete(fullPath);
                            filesDeleted++;
                        }
                    }
                    catch (Exception deleteEx)
                    {
                        _logger.LogWarning(deleteEx, "Failed to delete added file {FullPath}", fullPath);
                    }
                }

                // Reset the index and working tree to the snapshot's committed state.
                repo.Reset(ResetMode.Hard);

                // Clean up empty directories left behind by the deleted files
                CleanupEmptyDirectories(folderPath, addedPaths);

                _logger.LogInformation(
                    "Undo complete: restored {FilesRestored}, deleted {FilesDeleted}",
                    filesRestored,
                    filesDeleted);

                return new UndoResult(true, null, filesRestored, filesDeleted);
            }, ct);

            // Clean up snapshot after successful undo
            await DiscardSnapshotAsync(snapshotId);

            return result;
        }
        catch (OperationCanceledException)
        {
            return new UndoResult(false, "Operation cancelled", 0, 0);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error during undo for {SnapshotId}", snapshotId);
            _diagnosticsService.ReportException(ex);
            return new UndoResult(false, ex.Message, 0, 0);
        }
    }

    /// <summary>
    /// TryRemove makes removal happen once even with concurrent callers; the directory is deleted
    /// only by the caller that removed the entry. Snapshots folder and then workspace folder are
    /// removed when empty, so a remaining lock or other snapshot keeps the workspace. Runs
    /// synchronously and returns a completed task.
    /// </summary>
    public Task DiscardSnapshotAsync(string snapshotId)
    {
        if (_activeSnapshots.TryRemove(snapshotId, out var info))
        {
            var snapshotDir = GetSnapshotDirectory(info.FolderPath, info.SnapshotId);
            if (Directory.Exists(snapshotDir))
            {
                try
                {
                    ForceDeleteDirectory(snapshotDir);
                    _logger.LogInformation("Discarded snapshot {SnapshotId}", snapshotId);

                    // Clean up snapshots folder if empty
                    var workspaceDir = GetWorkspaceDirectory(info.FolderPath);
                    var snapshotsDir = Path.Combine(workspaceDir, SnapshotsFolderName);
                    if (Directory.Exists(snapshotsDir) && !Directory.EnumerateFileSystemEntries(snapshotsDir).Any())
                    {
                        Directory.Delete(snapshotsDir);
                    }

                    // Also clean up workspace folder if empty
                    if (Directory.Exists(workspaceDir) && !Directory.EnumerateFileSystemEntries(workspaceDir).Any())
                    {
                        Directory.Delete(workspaceDir);
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Error discarding snapshot {SnapshotId}", snapshotId);
                }
            }
        }

        return Task.CompletedTask;
    }

    public SnapshotInfo? GetSnapshotInfo(string snapshotId)
    {
        // Null when the id is unknown to this instance.
        _activeSnapshots.TryGetValue(snapshotId, out var info);
        return info;
    }

    /// <summary>
    /// Sweeps every workspace under the local application data directory, not only folders this
    /// instance locked. Snapshot directories whose own last-write time is older than now minus
    /// maxSnapshotAge are deleted; for example with a 24-hour age, a snapshot last written 30 hours
    /// ago goes. Lock files of processes no longer running and unreadable lock files are deleted,
    /// then empty snapshot, lock and workspace folders. Errors in one workspace are logged and the
    /// sweep continues with the next.
    /// </summary>
    public Task CleanupStaleWorkspacesAsync(TimeSpan maxSnapshotAge)
    {
        // Must build the same base path as GetWorkspaceDirectory, otherwise the sweep would look
        // in a different place.
        var workspacesBase = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "ObtaRix", "workspaces");

        if (!Directory.Exists(workspacesBase))
        {
            return Task.CompletedTask;
        }

        var snapshotCutoff = DateTime.UtcNow - maxSnapshotAge;

        foreach (var workspaceDir in Directory.GetDirectories(workspacesBase))
        {
            try
            {
                // Clean up old snapshots
                var snapshotsDir = Path.Combine(workspaceDir, SnapshotsFolderName);
                if (Directory.Exists(snapshotsDir))
                {
                    foreach (var snapshotDir in Directory.GetDirectories(snapshotsDir))
                    {
                        try
                        {
                            var dirInfo = new DirectoryInfo(snapshotDir);
                            if (dirInfo.LastWriteTimeUtc < snapshotCutoff)
                            {
                                var snapshotId = Path.GetFileName(snapshotDir);
                                // Remove from active snapshots
                                foreach (var key in _activeSnapshots.Keys.Where(k => k.StartsWith(snapshotId)).ToList())
                                {
                                    _activeSnapshots.TryRemove(key, out _);
                                }

                                ForceDeleteDirectory(snapshotDir);
                                _logger.LogInformation(
                                    "Cleaned up old snapshot: {SnapshotDir}",
                                    snapshotDir);
                            }
                        }
                        catch (Exception ex)
                        {
                            _logger.LogWarning(ex, "Failed to cleanup snapshot {SnapshotDir}", snapshotDir);
                        }
                    }

                    // Remove snapshots folder if empty
                    if (Directory.Exists(snapshotsDir) && !Directory.EnumerateFileSystemEntries(snapshotsDir).Any())
                    {
                        Directory.Delete(snapshotsDir);
                    }
                }

                // Clean up stale locks
                var locksDir = Path.Combine(workspaceDir, LocksFolderName);
                if (Directory.Exists(locksDir))
                {
                    foreach (var lockFile in Directory.GetFiles(locksDir, "*.lock"))
                    {
                        try
                        {
                            var json = File.ReadAllText(lockFile);
                            var lockData = JsonSerializer.Deserialize<LockFileData>(json);

                            // This instance's own lock survives because its process is running; a
                            // lock whose content is the JSON literal null is kept.
                            if (lockData != null && !IsProcessRunning(lockData.ProcessId))
                            {
                                File.Delete(lockFile);
                                _logger.LogInformation(
                                    "Cleaned up stale lock: {LockFile}",
                                    lockFile);
                            }
                        }
                        catch
                        {
                            // Corrupted lock — delete it
                            try { File.Delete(lockFile); } catch { }
                        }
                    }

                    // Remove locks folder if empty
                    if (Directory.Exists(locksDir) && !Directory.EnumerateFileSystemEntries(locksDir).Any())
                    {
                        Directory.Delete(locksDir);
                    }
                }

                // Remove workspace folder if empty (no snapshots and no locks)
                if (!Directory.EnumerateFileSystemEntries(workspaceDir).Any())
                {
                    Directory.Delete(workspaceDir);
                    _logger.LogInformation(
                        "Removed empty workspace: {WorkspaceDir}",
                        workspaceDir);
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to cleanup workspace {WorkspaceDir}", workspaceDir);
            }
        }

        return Task.CompletedTask;
    }

    // --- Snapshot storage helpers ---
    // Snapshots are stored outside the project in: %LOCALAPPDATA%/ObtaRix/workspaces/{Hash}/snapshots/{SnapshotId}/.git

    private static string GetSnapshotDirectory(string folderPath, string snapshotId)
    {
        // Gives workspaces/{hash}/snapshots/{snapshotId}, the directory that holds the snapshot's
        // .git.
        var workspaceDir = GetWorkspaceDirectory(folderPath);
        return Path.Combine(workspaceDir, SnapshotsFolderName, snapshotId);
    }

    /// <summary>
    /// Lowercases the full path before hashing, so folder paths differing only in letter case share
    /// one workspace. The name is the first 16 uppercase hex characters of the SHA-256 of the
    /// path's UTF-8 bytes.
    /// </summary>
    private static string GetWorkspaceDirectory(string folderPath)
    {
        // Normalize path and compute hash to create unique workspace folder
        var normalizedPath = Path.GetFullPath(folderPath).ToLowerInvariant();
        var hash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(normalizedPath)))[..16];
        return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "ObtaRix", "workspaces", hash);
    }

    /// <summary>
    /// Configures the external git-dir to point at the user's project folder as its working tree.
    /// The work tree path is stored in the git config for deterministic access.
    /// Also detects junctions/symlinks and excludes them from the index so LibGit2Sharp
    /// doesn't follow them (e.g. node_modules junction → File System error).
    /// </summary>
    private static void ConfigureWorktree(string snapshotDir, string workingDir)
    {
        // Store the work tree path in git config for deterministic access
        using (var repo = new Repository(snapshotDir))
        {
            // The repository is disposed before the caller opens its own instance, so the setting
            // is written to disk first.
            repo.Config.Set("core.worktree", workingDir);
        }

        // Walk the project tree for reparse points (junctions, symlinks) and
        // write them into the git-dir's info/exclude so they're skipped everywhere.
        var excludes = new List<string>();
        // Only directories are examined, and reparse points are not descended into.
        CollectReparsePointExcludes(workingDir, workingDir, excludes);

        if (excludes.Count > 0)
        {
            var infoDir = Path.Combine(snapshotDir, ".git", "info");
            Directory.CreateDirectory(infoDir);
            // Written only when something was found, and it replaces any existing content of the
            // exclude file.
            File.WriteAllLines(Path.Combine(infoDir, "exclude"), excludes);
        }
    }

    /// <summary>
    /// Recursively collects every directory under rootDir that is a reparse point, as a path
    /// relative to rootDir with forward slashes and a trailing slash, for example a junction at
    /// web/node_modules becomes web/node_modules/. Not descending into those directories also keeps
    /// junction loops from causing endless recursion. Directories that cannot be read are skipped
    /// along with their subtree.
    /// </summary>
    private static void CollectReparsePointExcludes(string rootDir, string currentDir, List<string> excludes)
    {
        try
        {
            foreach (var dir in new DirectoryInfo(currentDir).EnumerateDirectories())
            {
                try
                {
                    if (dir.Attributes.HasFlag(FileAttributes.ReparsePoint))
                    {
                        var relative = Path.GetRelativePath(rootDir, dir.FullName).Replace('\\', '/');
                        excludes.Add(relative + "/");
                    }
                    else
                    {
                        CollectReparsePointExcludes(rootDir, dir.FullName, excludes);
                    }
                }
                catch
                {
                    // Can't enumerate — skip
                }
            }
        }
        catch
        {
            // Can't enumerate — skip
        }
    }

    // --- Change detection helpers ---

    private static readonly HashSet<string> BinaryExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".jpg", ".jpeg", ".png", ".gif", ".bmp", ".ico", ".webp", ".tiff", ".svg",
        ".pdf", ".doc", ".docx", ".xls", ".xlsx", ".ppt", ".pptx",
        ".zip", ".rar", ".7z", ".tar", ".gz", ".bz2",
        ".mp3", ".mp4", ".avi", ".mov", ".mkv", ".wmv", ".flv", ".wav", ".flac",
        ".exe", ".dll", ".so", ".dylib", ".pdb",
        ".db", ".sqlite", ".mdb"
    };

    /// <summary>
    /// Matches by extension only through a case-insensitive set, so .PNG counts; a name without an
    /// extension gives an empty string and is treated as text.
    /// </summary>
    private static bool IsBinaryFile(string filePath)
    {
        var extension = Path.GetExtension(filePath);
        return BinaryExtensions.Contains(extension);
    }

    /// <summary>
    /// Clears file attributes first because Directory.Delete fails on read-only files, which git
    /// object files often are. A failed delete is logged as a warning rather than thrown, so
    /// callers continue and may leave a partial directory.
    /// </summary>
    private void ForceDeleteDirectory(string path)
    {
        if (!Directory.Exists(path))
            return;

        // Remove read-only attributes recursively (git objects are often read-only)
        foreach (var file in Directory.EnumerateFiles(path, "*", SearchOption.AllDirectories))
        {
            try
            {
                File.SetAttributes(file, FileAttributes.Normal);
            }
            catch
            {
                // Best-effort
            }
        }

        try
        {
            Directory.Delete(path, recursive: true);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not fully delete {Path}", path);
        }
    }

    /// <summary>
    /// Removes the directories that held removed files once they contain nothing.
    /// Walks bottom-up so nested empty dirs are cleaned in one pass.
    /// </summary>
    private static void CleanupEmptyDirectories(string rootPath, IReadOnlyList<string> removedPaths)
    {
        // Only directories that were ancestors of a deleted file are candidates, so empty
        // directories unrelated to the undo stay. Sorting by path length, longest first, handles
        // children before parents, because a child path is always longer than its parent; for
        // example removing a/b/c.txt checks root/a/b and then root/a, so both go if nothing else
        // remains. The ancestor test is ordinal, so it requires matching letter case. Reparse
        // points and system directories are neither visited nor deleted.
        try
        {
            var removedFullPaths = removedPaths.Select(p => Path.GetFullPath(Path.Combine(rootPath, p))).ToList();
            var dirIterator = new DirectoryInfo(rootPath)
                .EnumerateDirectories("*", new EnumerationOptions
                {
                    RecurseSubdirectories = true,
                    IgnoreInaccessible = true,
                    AttributesToSkip = FileAttributes.System | FileAttributes.ReparsePoint
                });

            // Process deepest directories first, only those that held a removed file
            foreach (var dir in dirIterator.Select(d => d.FullName)
                .Where(d => removedFullPaths.Any(p => p.StartsWith(d + Path.DirectorySeparatorChar, StringComparison.Ordinal)))
                .OrderByDescending(d => d.Length))
            {
                try
                {
                    if (!Directory.EnumerateFileSystemEntries(dir).Any())
                        Directory.Delete(dir);
                }
                catch
                {
                    // Skip dirs we can't clean up (locked, etc.)
                }
            }
        }
        catch
        {
            // Best-effort — don't let cleanup failures break undo
        }
    }
}
