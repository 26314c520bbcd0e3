namespace ObtaRix.AppCore.Models;

/// <summary>
/// Determines how the user is consulted when AI needs to modify sensitive folders
/// (Desktop, Downloads, Documents, Recent).
/// </summary>
public enum SnapshotMode
{
    /// <summary>
    /// Normal safety snapshot logic without user consultation.
    /// AI automatically decides if changes could be critical.
    /// </summary>
    Auto,

    /// <summary>
    /// Always ask for user approval before modifying sensitive folders.
    /// </summary>
    Always,

    /// <summary>
    /// Only ask for destructive critical operations.
    /// Never ask for non-critical folders.
    /// </summary>
    Ask,

    /// <summary>
    /// Never ask for user approval.
    /// Snapshot only for time-consuming operations or when not easily reversible.
    /// </summary>
    Never
}
