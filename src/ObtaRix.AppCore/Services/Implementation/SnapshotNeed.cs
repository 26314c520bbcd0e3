namespace ObtaRix.AppCore.Services.Implementation;

/// <summary>
/// Decision on whether a snapshot is needed before a change.
/// </summary>
public enum SnapshotNeed
{
    /// <summary>A snapshot is required before the change.</summary>
    Required,
    /// <summary>Safe and reversible change. No snapshot is needed.</summary>
    NotRequired,
    /// <summary>Ask the user whether a snapshot should be created.</summary>
    Ask
}
