namespace ObtaRix.AppCore.Models;

/// <summary>
/// Represents the type of change made to a file.
/// </summary>
public enum FileChangeType
{
    /// <summary>
    /// File was newly created.
    /// </summary>
    Added,

    /// <summary>
    /// File content was modified.
    /// </summary>
    Modified,

    /// <summary>
    /// File was deleted.
    /// </summary>
    Deleted,

    /// <summary>
    /// File was renamed.
    /// </summary>
    Renamed
}
