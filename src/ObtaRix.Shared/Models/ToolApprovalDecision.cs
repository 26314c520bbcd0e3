namespace ObtaRix.Shared.Models;

/// <summary>
/// The user's answer when asked to approve a tool call.
/// </summary>
public enum ToolApprovalDecision
{
    /// <summary>
    /// Approved is the zero value, so a default or unset field reads as approved.
    /// </summary>
    Approved,
    Denied
}
