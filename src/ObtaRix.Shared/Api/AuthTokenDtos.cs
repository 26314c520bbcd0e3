namespace ObtaRix.Shared.Api;

/// <summary>
/// Refresh token request for exchanging a refresh token for new tokens.
/// </summary>
public class RefreshTokenRequest
{
    /// <summary>
    /// Being required, this must be set in every object initializer and, with System.Text.Json, be
    /// present when deserialized.
    /// </summary>
    public required string RefreshToken { get; set; }
}

/// <summary>
/// Platform-native token exchange request.
/// Used when PKCE code exchange happens on the client itself (not browser-hop).
/// </summary>
public class TokenExchangeRequest
{
    /// <summary>
    /// Authorization code obtained from OIDC provider.
    /// </summary>
    public required string Code { get; set; }

    /// <summary>
    /// PKCE code verifier (required for security).
    /// </summary>
    public string? CodeVerifier { get; set; }

    /// <summary>
    /// Redirect URI used during authorization (must match).
    /// </summary>
    public required string RedirectUri { get; set; }
}

/// <summary>
/// Tokens issued by the token and refresh endpoints.
/// </summary>
public class TokenResponse
{
    /// <summary>
    /// Both tokens are required, so a response lacking either fails to deserialize with
    /// System.Text.Json.
    /// </summary>
    public required string AccessToken { get; set; }
    public required string RefreshToken { get; set; }

    /// <summary>
    /// Lifetime of the access token in seconds.
    /// </summary>
    public int ExpiresIn { get; set; }

    /// <summary>
    /// Lifetime of the refresh token in seconds.
    /// </summary>
    public int RefreshExpiresIn { get; set; }
}

/// <summary>
/// The signed-in user, from the userinfo endpoint.
/// </summary>
public class UserInfoResponse
{
    public required string Email { get; set; }
}

/// <summary>
/// Error response for API requests.
/// </summary>
public class ApiErrorResponse
{
    public required string Error { get; set; }
    /// <summary>
    /// Error is the machine-readable code; the description is optional text.
    /// </summary>
    public string? ErrorDescription { get; set; }
}
