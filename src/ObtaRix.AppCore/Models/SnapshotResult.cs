namespace ObtaRix.AppCore.Models;

/// <summary>
/// Describes a lightweight folder snapshot (backed by a git commit) created before a change.
/// </summary>
public record SnapshotResult(
    bool Success,
    string SnapshotId,
    string? ErrorMessage,
    int FilesTracked);
