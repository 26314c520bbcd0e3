using ObtaRix.Shared.Api;

namespace ObtaRix.AppCore.Services;

/// <summary>
/// Secure token storage using Windows Data Protection API (DPAPI).
/// Stores OAuth tokens encrypted on local disk with current user scope.
/// </summary>
public interface ITokenStorageService
{
    /// <summary>
    /// Gets the stored access token (decrypted).
    /// </summary>
    Task<string?> GetAccessTokenAsync();

    /// <summary>
    /// Gets the stored refresh token (decrypted).
    /// </summary>
    Task<string?> GetRefreshTokenAsync();

    /// <summary>
    /// Stores tokens securely using DPAPI encryption.
    /// </summary>
    Task StoreTokensAsync(TokenResponse tokens);

    /// <summary>
    /// Clears all stored tokens.
    /// </summary>
    Task ClearTokensAsync();

    /// <summary>
    /// Checks if access token is expired or has expired recently for this application API.
    /// </summary>
    Task<bool> IsAccessTokenExpiredAsync();

    /// <summary>
    /// Gets the expiration time of the access token.
    /// </summary>
    Task<DateTime?> GetAccessTokenExpirationAsync();
}
