/*
 * Persists access and refresh tokens for the current Windows user. The token set is serialized to
 * JSON, encrypted with DPAPI in CurrentUser scope and written to tokens.dat under the local
 * application data folder. Every getter goes through LoadTokens, which reads and decrypts the file
 * once and then serves the in-memory copy. SaveTokens replaces that copy, and ClearTokensAsync
 * empties it and deletes the file. Load and clear failures are logged, reported and swallowed, so
 * an unreadable file looks like no tokens, while save failures are rethrown.
 */
using Microsoft.Extensions.Logging;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using ObtaRix.Shared.Api;

namespace ObtaRix.AppCore.Services.Implementation
{
    /// <summary>
    /// Windows-specific secure token storage using DPAPI (Data Protection API)
    /// Tokens are encrypted and stored in the user's local app data folder
    /// </summary>
    public class WindowsTokenStorageService : ITokenStorageService
    {
        private const string TokenFileName = "tokens.dat";

        private static readonly string TokenFilePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "ObtaRix",
            TokenFileName
        );

        private readonly ILogger<WindowsTokenStorageService> _logger;
        private readonly IDiagnosticsService _diagnosticsService;
        /// <summary>
        /// Once set, the file is not read again, so changes made to it by another process go unseen
        /// until ClearTokensAsync resets this.
        /// </summary>
        private TokenData? _cachedTokens;

        public WindowsTokenStorageService(
            IDiagnosticsService diagnosticsService,
            ILogger<WindowsTokenStorageService> logger)
        {
            _diagnosticsService = diagnosticsService;
            _logger = logger;
        }

        public Task<string?> GetAccessTokenAsync()
        {
            var tokens = LoadTokens();
            return Task.FromResult(tokens?.AccessToken);
        }

        public Task<string?> GetRefreshTokenAsync()
        {
            var tokens = LoadTokens();
            return Task.FromResult(tokens?.RefreshToken);
        }

        public Task StoreTokensAsync(TokenResponse tokens)
        {
            // Expiry times are absolute UTC moments computed now from lifetimes in seconds;
            // ExpiresIn 3600 at 12:00 UTC gives 13:00.
            var tokenData = new TokenData
            {
                AccessToken = tokens.AccessToken,
                RefreshToken = tokens.RefreshToken,
                AccessTokenExpiration = DateTime.UtcNow.AddSeconds(tokens.ExpiresIn),
                RefreshTokenExpiration = DateTime.UtcNow.AddSeconds(tokens.RefreshExpiresIn)
            };

            SaveTokens(tokenData);
            return Task.CompletedTask;
        }

        public Task ClearTokensAsync()
        {
            // Cleared before the delete, so even if deleting fails the next read goes back to the
            // file.
            _cachedTokens = null;

            try
            {
                if (File.Exists(TokenFilePath))
                {
                    File.Delete(TokenFilePath);
                }

                return Task.CompletedTask;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error clearing tokens");
                _diagnosticsService.ReportException(ex);
                return Task.CompletedTask;
            }
        }

        public Task<bool> IsAccessTokenExpiredAsync()
        {
            var tokens = LoadTokens();

            // No stored tokens or no expiry counts as expired. With the 5-minute margin, an expiry
            // of 13:00 counts as expired from just after 12:55.
            if (tokens?.AccessTokenExpiration == null)
            {
                return Task.FromResult(true);
            }

            // Add 5 minute buffer to account for clock skew and request time
            var expired = tokens.AccessTokenExpiration.Value.AddMinutes(-5) < DateTime.UtcNow;
            return Task.FromResult(expired);
        }

        public Task<DateTime?> GetAccessTokenExpirationAsync()
        {
            var tokens = LoadTokens();
            return Task.FromResult(tokens?.AccessTokenExpiration);
        }

        private TokenData? LoadTokens()
        {
            // Return cached tokens if available
            if (_cachedTokens != null)
                return _cachedTokens;

            try
            {
                // With no file nothing is cached, so each later call checks the disk again.
                if (!File.Exists(TokenFilePath))
                    return null;

                // Read encrypted data
                byte[] encryptedData = File.ReadAllBytes(TokenFilePath);

                // Decrypt using DPAPI (Windows only)
                byte[] decryptedData = ProtectedData.Unprotect(
                    encryptedData,
                    null,
                    DataProtectionScope.CurrentUser
                );

                // UTF-8 and the null entropy mirror SaveTokens; with CurrentUser scope, Unprotect
                // succeeds only for data protected by the same Windows user.
                var json = Encoding.UTF8.GetString(decryptedData);
                var tokens = JsonSerializer.Deserialize<TokenData>(json);

                _cachedTokens = tokens;
                return tokens;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error loading tokens");
                _diagnosticsService.ReportException(ex);
                return null;
            }
        }

        private void SaveTokens(TokenData tokens)
        {
            try
            {
                var directory = Path.GetDirectoryName(TokenFilePath);
                if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                var json = JsonSerializer.Serialize(tokens);
                var data = Encoding.UTF8.GetBytes(json);

                // Encrypt using DPAPI (Windows only)
                byte[] encryptedData = ProtectedData.Protect(
                    data,
                    null,
                    DataProtectionScope.CurrentUser
                );

                // Replaces any earlier file in full.
                File.WriteAllBytes(TokenFilePath, encryptedData);

                // Cache the tokens
                _cachedTokens = tokens;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error saving tokens");
                _diagnosticsService.ReportException(ex);
                // StoreTokensAsync is not async, so this rethrown exception leaves that call
                // directly rather than as a faulted task.
                throw;
            }
        }

        /// <summary>
        /// Shape of the JSON stored in tokens.dat; property names become the JSON keys, so renaming
        /// one leaves that value null when older files are read.
        /// </summary>
        private class TokenData
        {
            public string? AccessToken { get; set; }
            public string? RefreshToken { get; set; }
            public DateTime? AccessTokenExpiration { get; set; }
            public DateTime? RefreshTokenExpiration { get; set; }
        }
    }
}
