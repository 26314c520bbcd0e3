using ObtaRix.AppCore.Models;

namespace ObtaRix.AppCore.Services;

/// <summary>
/// Public interface for Git-based snapshot protection.
/// Allows creating safety snapshots before AI modifications and undoing those changes.
/// Includes folder locking to prevent concurrent snapshot conflicts.
/// </summary>
public interface ISnapshotService
{
    /// <summary>
    /// Unique instance identifier for this service instance.
    /// Persisted in application settings for cross-session instance tracking.
    /// </summary>
    string InstanceId { get; }

    /// <summary>
    /// Checks if a folder is currently locked for snapshot operation.
    /// </summary>
    /// <param name="folderPath">Full path to folder to check.</param>
    /// <returns>Result indicating whether folder is locked and by which instance.</returns>
    FolderLockResult CheckFolderLock(string folderPath);

    /// <summary>
    /// Attempts to acquire a lock on a folder for snapshot operations.
    /// </summary>
    /// <param name="folderPath">Full path to folder to lock.</param>
    /// <returns>True if lock was successfully acquired, false if folder is already locked.</returns>
    bool AcquireFolderLock(string folderPath);

    /// <summary>
    /// Releases a lock on a folder.
    /// </summary>
    /// <param name="folderPath">Full path to folder to unlock.</param>
    void ReleaseFolderLock(string folderPath);

    /// <summary>
    /// Releases all locks held by this instance.
    /// Should be called on application shutdown.
    /// </summary>
    void ReleaseAllLocks();

    /// <summary>
    /// Creates a Git safety snapshot before AI modification.
    /// </summary>
    /// <param name="folderPath">Target folder to snapshot.</param>
    /// <param name="sessionId">AI session ID for tracking.</param>
    /// <param name="description">Human-readable description of snapshot purpose.</param>
    Task<SnapshotResult> CreateSnapshotAsync(
        string folderPath,
        string sessionId,
        string description,
        CancellationToken ct = default);

    /// <summary>
    /// Gets list of files changed in a snapshot's fork relative to original commit.
    /// </summary>
    /// <param name="snapshotId">Unique snapshot identifier.</param>
    Task<IReadOnlyList<FileChange>> GetChangesAsync(string snapshotId);

    /// <summary>
    /// Restores folder to snapshot state by reverse-patching AI changes.
    /// </summary>
    /// <param name="snapshotId">Unique snapshot identifier.</param>
    Task<UndoResult> UndoToSnapshotAsync(string snapshotId, CancellationToken ct = default);

    /// <summary>
    /// Deletes a snapshot and cleans up refs if no other snapshots reference them.
    /// Releases the associated folder lock if one exists.
    /// </summary>
    /// <param name="snapshotId">Unique snapshot identifier.</param>
    Task DiscardSnapshotAsync(string snapshotId);

    /// <summary>
    /// Gets public information about a specific snapshot.
    /// </summary>
    /// <param name="snapshotId">Unique snapshot identifier.</param>
    SnapshotInfo? GetSnapshotInfo(string snapshotId);

    /// <summary>
    /// Clean up stale snapshot workspaces that are older than specified age.
    /// Call at app shutdown to remove orphaned worktrees.
    /// </summary>
    /// <param name="maxSnapshotAge">Maximum age for snapshots to keep (default 24 hours).</param>
    Task CleanupStaleWorkspacesAsync(TimeSpan maxSnapshotAge);
}
