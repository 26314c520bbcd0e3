namespace ObtaRix.AppCore.Models;

/// <summary>
/// Result of undoing changes to a snapshot.
/// Contains success status, error information, and counts of restored/deleted files.
/// </summary>
public record UndoResult(
    bool Success,
    string ErrorMessage,
    int FilesRestored,
    int FilesDeleted);
