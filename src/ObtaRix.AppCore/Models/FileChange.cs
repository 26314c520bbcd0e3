namespace ObtaRix.AppCore.Models;

/// <summary>
/// Represents a change to a file within an AI session workspace.
/// Contains file path, change type, size information, and content diff for text files.
/// </summary>
public record FileChange(
    string FilePath,
    FileChangeType ChangeType,
    bool IsBinary,
    long? OldSizeBytes,
    long? NewSizeBytes,
    string ContentDiff);
