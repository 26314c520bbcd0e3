using ObtaRix.Shared.Models;

namespace ObtaRix.AppCore.Services.Interfaces;

/// <summary>
/// Prompts the user to approve a tool call and records their decision for the session.
/// </summary>
public interface IToolApprovalService
{
    /// <summary>Asks the user to approve or deny <paramref name="toolName"/>.</summary>
    Task<ToolApprovalDecision> RequestApprovalAsync(
        string toolName,
        string title,
        string? detail,
        string sessionId,
        CancellationToken ct = default);

    /// <summary>Removes all remembered approvals for a session.</summary>
    void ClearSession(string sessionId);
}
