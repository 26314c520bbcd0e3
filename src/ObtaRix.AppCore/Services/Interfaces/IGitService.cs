using ObtaRix.AppCore.Models;

namespace ObtaRix.AppCore.Services.Interfaces;

/// <summary>
/// Provides folder locking and snapshot/undo operations backed by a git sidecar.
/// Lock/snapshot failures are surfaced to callers as values (never as thrown exceptions).
/// </summary>
public interface IGitService
{
    /// <summary>Attempts to acquire (or refresh) the exclusive lock for <paramref name="folderPath"/>.</summary>
    Task<FolderLockResult> AcquireFolderLockAsync(string folderPath, string instanceId);

    /// <summary>Releases the lock if this instance currently holds it.</summary>
    Task ReleaseFolderLockAsync(string folderPath, string instanceId);

    /// <summary>Creates a lightweight snapshot (git commit) of the folder's current state.</summary>
    Task<SnapshotResult> CreateSnapshotAsync(string folderPath, string description);

    /// <summary>Restores the folder to <paramref name="snapshotId"/>, undoing all changes since.</summary>
    Task<bool> RestoreSnapshotAsync(string folderPath, string snapshotId);

    /// <summary>Discards the snapshot before any change has been applied (End was pressed immediately).</summary>
    Task<bool> DiscardSnapshotAsync(string folderPath, string snapshotId);
}
