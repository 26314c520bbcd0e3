namespace ObtaRix.AppCore.Models;

/// <summary>
/// Public snapshot information exposed publicly by ISnapshotService.
/// Contains minimal data needed by consumers (SnapshotManager, UI).
/// </summary>
public record SnapshotInfo(
    string SnapshotId,
    string SessionId,
    string FolderPath,
    string Description,
    DateTime CreatedAt);
