namespace ObtaRix.AppCore.Services;

/// <summary>
/// Configuration options for native updates.
/// </summary>
public class UpdateOptions
{
    /// <summary>
    /// URL to the update server or feed.
    /// </summary>
    public string UpdateUrl { get; set; } = string.Empty;
}
