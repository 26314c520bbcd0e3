using ObtaRix.Shared.Api;

namespace ObtaRix.AppCore.Services;

/// <summary>
/// Authentication service using OAuth2 with PKCE for ObtaRix desktop application.
/// Handles login flow, token management, and user info retrieval.
/// All methods are thread-safe and use async/await for HTTP operations.
/// </summary>
public interface IAuthenticationService
{
    /// <summary>
    /// Gets whether the user is signed in, as sign-in, sign-out, a refused token refresh
    /// or the last <see cref="IsAuthenticatedAsync"/> found it.
    /// </summary>
    bool IsAuthenticated { get; }

    /// <summary>
    /// Checks if the user is currently authenticated with a valid access token.
    /// </summary>
    /// <returns>True if authenticated, false otherwise.</returns>
    Task<bool> IsAuthenticatedAsync();

    /// <summary>
    /// Performs OAuth2 login flow.
    /// Opens browser to authorization endpoint, starts local HTTP listener for callback,
    /// exchanges authorization code for tokens, and stores them securely.
    /// </summary>
    /// <returns>True if login succeeded, false otherwise.</returns>
    Task<bool> LoginAsync();

    /// <summary>
    /// Logs out the current user.
    /// Optionally revokes the refresh token, then clears all stored tokens.
    /// </summary>
    Task LogoutAsync();

    /// <summary>
    /// Gets a valid access token, automatically refreshing if expired.
    /// </summary>
    /// <returns>The valid access token, or null if authentication failed.</returns>
    Task<string?> GetValidAccessTokenAsync();

    /// <summary>
    /// Gets information about the authenticated user.
    /// Automatically retries with token refresh on 401 Unauthorized.
    /// </summary>
    /// <returns>User information, or null if authentication failed.</returns>
    Task<UserInfoResponse?> GetUserInfoAsync();

    /// <summary>
    /// Event raised when authentication state changes (logged in or logged out).
    /// </summary>
    event EventHandler<bool>? AuthenticationStateChanged;
}
