namespace ObtaRix.AppCore.Models;

/// <summary>
/// Task entry retrieved from task history, enriched with context about the current folder.
/// </summary>
public record TaskHistoryItem(
    string Description,
    bool IsCurrentFolder);
