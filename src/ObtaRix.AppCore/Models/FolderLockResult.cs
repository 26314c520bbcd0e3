namespace ObtaRix.AppCore.Models;

/// <summary>
/// Describes the lock state of a folder and, if locked, which instance holds it.
/// </summary>
public record FolderLockResult(
    bool IsLocked,
    string? LockingInstanceId,
    int? LockingProcessId,
    DateTime? LockAcquiredAt,
    string? ErrorMessage = null);
