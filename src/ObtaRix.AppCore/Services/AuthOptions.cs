namespace ObtaRix.AppCore.Services;

/// <summary>
/// Configuration options for authentication.
/// </summary>
public class AuthOptions
{
    /// <summary>
    /// Base URL for the backend API.
    /// </summary>
    public string BaseUrl { get; set; } = "https://localhost:15001";

    /// <summary>
    /// Redirect URI for OAuth callback (localhost).
    /// </summary>
    public string RedirectUri => $"http://localhost:{CallbackPort}/auth/callback";
    
    /// <summary>
    /// Local port for OAuth callback listener.
    /// </summary>
    public int CallbackPort { get; set; } = 44396;
}
