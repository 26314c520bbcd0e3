namespace ObtaRix.Shared.Api;

/// <summary>
/// Abstract model tier — the client specifies the tier, the server maps it
/// to the actual model. This prevents clients from requesting arbitrary models.
///
/// Tiers are ordered by capability (and cost):
/// - Low: Small/fast models for quick tasks
/// - Medium: Standard models for most tasks
/// - Advanced: State-of-the-art models for complex reasoning
/// </summary>
public enum ModelTier
{
    /// <summary>
    /// As value 0, Low is the default for any unset ModelTier field.
    /// </summary>
    Low = 0,
    Medium = 1,
    Advanced = 2
}
