namespace ObtaRix.AppCore.Models;

/// <summary>
/// Represents the current state of snapshot protection.
/// Controls the visual indicator shield in the UI.
/// </summary>
public enum SnapshotState
{
    /// <summary>
    /// No snapshot is currently active.
    /// Displays: Gray outline shield (Material Design Icon: ShieldOutline)
    /// </summary>
    None,

    /// <summary>
    /// A snapshot is active and no changes have been detected yet.
    /// Displays: Green shield (Material Design Icon: Shield, teal movement shield)
    /// </summary>
    Active,

    /// <summary>
    /// A snapshot is active and protected files have been modified.
    /// Displays: Yellow shield with warning indicator (Material Design Icon: ShieldAlert)
    /// </summary>
    HasChanges,

    /// <summary>
    /// Snapshot exists but an error occurred while tracking/retrieving changes.
    /// Displays: Red shield with warning indicator (Material Design Icon: ShieldAlert)
    /// </summary>
    ErrorWithSnapshot
}
