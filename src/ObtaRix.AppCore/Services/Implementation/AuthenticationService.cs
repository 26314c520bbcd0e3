/*
 * Signs a user in through the system browser with an authorization-code flow using PKCE, then
 * keeps tokens current through the token storage service. LoginAsync builds an authorize URL from
 * a random verifier's SHA-256 challenge and a random state, AuthenticateWithBrowserAsync opens
 * that URL and waits on a localhost listener for the redirect, and the returned code plus the
 * verifier are posted to the token endpoint. IsAuthenticated and AuthenticationStateChanged report
 * the signed-in state, and logout and a rejected refresh clear the stored tokens. Each LoginAsync
 * call cancels the flow before it through _loginCts, so only the newest login holds the callback
 * port.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.Logging;
using ObtaRix.Shared.Api;

namespace ObtaRix.AppCore.Services.Implementation;

/// <summary>
/// Authentication service implementation using OAuth 2.0 with PKCE.
/// </summary>
public class AuthenticationService : IAuthenticationService
{
    private readonly ITokenStorageService _tokenStorage;
    private readonly HttpClient _httpClient;
    /// <summary>
    /// Supplies BaseUrl for every endpoint, RedirectUri for both the authorize and token requests,
    /// and CallbackPort for the local listener.
    /// </summary>
    private readonly AuthOptions _options;
    private readonly IDiagnosticsService _diagnosticsService;
    private readonly ILogger<AuthenticationService> _logger;

    /// <summary>
    /// Cancellation source for the active login flow (listener + browser callback).
    /// Cancelled when a new login starts, so the previous port listener is released
    /// instead of lingering until its own 5-minute timeout.
    /// </summary>
    private CancellationTokenSource? _loginCts;

    /// <summary>
    /// Raised with true after a successful login, and with false after logout or when the server
    /// rejects a refresh; IsAuthenticatedAsync and a successful refresh update state without
    /// raising it.
    /// </summary>
    public event EventHandler<bool>? AuthenticationStateChanged;

    /// <summary>
    /// Cached flag, written by IsAuthenticatedAsync, LoginAsync, LogoutAsync and a rejected
    /// refresh; reading it makes no storage or network call.
    /// </summary>
    public bool IsAuthenticated { get; private set; }

    public AuthenticationService(
        ITokenStorageService tokenStorage,
        HttpClient httpClient,
        AuthOptions options,
        IDiagnosticsService diagnosticsService,
        ILogger<AuthenticationService> logger)
    {
        _tokenStorage = tokenStorage;
        _httpClient = httpClient;
        _options = options;
        _diagnosticsService = diagnosticsService;
        _logger = logger;
    }

    /// <summary>
    /// Decides from stored tokens alone, without contacting the server: no access token means
    /// signed out, a live token means signed in, and an expired one counts as signed in whenever a
    /// refresh token is stored.
    /// </summary>
    public async Task<bool> IsAuthenticatedAsync()
    {
        var accessToken = await _tokenStorage.GetAccessTokenAsync();
        if (string.IsNullOrEmpty(accessToken))
        {
            return IsAuthenticated = false;
        }

        // Check if the token is expired
        if (await _tokenStorage.IsAccessTokenExpiredAsync())
        {
            // Try to refresh
            var refreshToken = await _tokenStorage.GetRefreshTokenAsync();
            // Only the presence of a refresh token is checked here; whether it still works is
            // found out later in GetValidAccessTokenAsync.
            return IsAuthenticated = !string.IsNullOrEmpty(refreshToken);
        }

        return IsAuthenticated = true;
    }

    /// <summary>
    /// Errors inside the flow are logged and turned into false rather than thrown, so callers only
    /// see true after tokens were stored.
    /// </summary>
    public async Task<bool> LoginAsync()
    {
        // A new login request supersedes any login still in flight. Cancelling
        // the previous flow stops its embedded listener, freeing the fixed
        // callback port so this login can bind it without a startup race.
        _loginCts?.Cancel();
        // The old source is cancelled before it is disposed, so the previous flow has already been
        // signalled and its listener closed.
        _loginCts?.Dispose();
        _loginCts = new CancellationTokenSource();
        // Kept in a local so the catch filter below tests this flow's token even after a newer
        // login has replaced _loginCts.
        var cancellationToken = _loginCts.Token;

        try
        {
            // The verifier never leaves this method until the token exchange; only its hash goes
            // out in the browser URL.
            var codeVerifier = GenerateCodeVerifier();
            var codeChallenge = GenerateCodeChallenge(codeVerifier);
            // The "N" format gives 32 hex digits with no hyphens, so the value needs no escaping
            // in the query.
            var state = Guid.NewGuid().ToString("N");

            // UriBuilder keeps the scheme, host and port of BaseUrl and replaces its path and
            // query; each value is escaped, and S256 declares the challenge as a SHA-256 hash of
            // the verifier.
            var authorizeUrl = new UriBuilder(_options.BaseUrl)
            {
                Path = "/api/auth/authorize",
                Query = $"redirect_uri={Uri.EscapeDataString(_options.RedirectUri)}&state={Uri.EscapeDataString(state)}&code_challenge={Uri.EscapeDataString(codeChallenge)}&code_challenge_method=S256"
            };

            _logger.LogInformation("Starting authentication flow");

            // Start a local HTTP listener to receive the callback
            var authResult = await AuthenticateWithBrowserAsync(authorizeUrl.Uri, _options.CallbackPort, cancellationToken);

            // GetValueOrDefault yields null for a missing key, which the checks below treat as
            // absent.
            var authorizationCode = authResult.GetValueOrDefault("code");
            var returnedState = authResult.GetValueOrDefault("state");

            // Check for errors
            if (authResult.ContainsKey("error"))
            {
                // An error reply is checked before the code so that a refusal is logged with its
                // description instead of as a missing code.
                var error = authResult.GetValueOrDefault("error_description", "Authentication failed");
                _logger.LogWarning("Authentication error: {ErrorDescription}", error);
                return false;
            }

            if (string.IsNullOrEmpty(authorizationCode))
            {
                _logger.LogWarning("No authorization code in response");
                return false;
            }

            // Ordinal comparison against the state generated above; a missing or different value
            // rejects the callback, so only a redirect belonging to this flow's authorize request
            // is accepted.
            if (string.IsNullOrEmpty(returnedState) || !string.Equals(returnedState, state, StringComparison.Ordinal))
            {
                _logger.LogWarning("State mismatch — possible CSRF attack");
                return false;
            }

            // The same redirect URI as in the authorize query is sent along with the code and the
            // original verifier.
            var tokenRequest = new TokenExchangeRequest
            {
                Code = authorizationCode,
                CodeVerifier = codeVerifier,
                RedirectUri = _options.RedirectUri
            };

            // A leading slash in the relative part replaces any path on BaseUrl, so only its
            // scheme, host and port survive; the same holds for the other endpoint URIs below.
            var response = await _httpClient.PostAsJsonAsync(
                new Uri(new Uri(_options.BaseUrl), "/api/auth/token"),
                tokenRequest,
                cancellationToken);

            if (!response.IsSuccessStatusCode)
            {
                // The error body is read as ApiErrorResponse; when it yields null the status code
                // is logged instead.
                var error = await response.Content.ReadFromJsonAsync<ApiErrorResponse>();
                _logger.LogWarning("Token exchange failed: {Error}", error?.ErrorDescription ?? response.StatusCode.ToString());
                return false;
            }

            var tokens = await response.Content.ReadFromJsonAsync<TokenResponse>();
            if (tokens == null)
            {
                _logger.LogWarning("Failed to parse token response");
                return false;
            }

            // Tokens are persisted before the flag and event change, so handlers of
            // AuthenticationStateChanged can already read them.
            await _tokenStorage.StoreTokensAsync(tokens);

            _logger.LogInformation("Authentication successful");
            IsAuthenticated = true;
            AuthenticationStateChanged?.Invoke(this, true);
            return true;
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Expected: a newer login attempt (or shutdown) cancelled this flow
            // and freed the callback port. Not an error worth reporting.
            _logger.LogInformation("Authentication cancelled (new login attempt started)");
            return false;
        }
        catch (TaskCanceledException)
        {
            // User closed the browser window without completing authentication
            _logger.LogInformation("Authentication cancelled by user");
            return false;
        }
        catch (Exception ex)
        {
            // Catches everything else, including the five-minute TimeoutException and the
            // InvalidOperationException for an occupied callback port, and reports it to
            // diagnostics.
            _logger.LogError(ex, "Authentication error");
            _diagnosticsService.ReportException(ex);
            return false;
        }
    }

    /// <summary>
    /// Revocation is attempted only when both tokens are stored; whatever happens in the try, the
    /// finally clears local tokens, resets the flag and raises the event, though an exception from
    /// reading storage still propagates afterwards.
    /// </summary>
    public async Task LogoutAsync()
    {
        try
        {
            var refreshToken = await _tokenStorage.GetRefreshTokenAsync();
            if (!string.IsNullOrEmpty(refreshToken))
            {
                var accessToken = await _tokenStorage.GetAccessTokenAsync();
                if (!string.IsNullOrEmpty(accessToken))
                {
                    // Try to revoke the token on the server
                    try
                    {
                        using var request = new HttpRequestMessage(HttpMethod.Post,
                            new Uri(new Uri(_options.BaseUrl), "/api/auth/revoke"))
                        {
                            // The refresh token is sent for revocation, authorized by the access
                            // token as a bearer header; the response status is not examined.
                            Content = JsonContent.Create(new RefreshTokenRequest { RefreshToken = refreshToken })
                        };
                        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
                        await _httpClient.SendAsync(request);
                    }
                    catch
                    {
                        // Ignore errors - we still want to clear local tokens
                    }
                }
            }
        }
        finally
        {
            await _tokenStorage.ClearTokensAsync();
            IsAuthenticated = false;
            AuthenticationStateChanged?.Invoke(this, false);
        }
    }

    /// <summary>
    /// A token that is not expired is returned exactly as stored; on expiry the refresh token is
    /// exchanged, a rejection clears all tokens, and a parse failure or exception returns null
    /// while leaving the stored tokens for a later retry.
    /// </summary>
    public async Task<string?> GetValidAccessTokenAsync()
    {
        var accessToken = await _tokenStorage.GetAccessTokenAsync();

        if (await _tokenStorage.IsAccessTokenExpiredAsync())
        {
            var refreshToken = await _tokenStorage.GetRefreshTokenAsync();
            if (string.IsNullOrEmpty(refreshToken))
            {
                return null;
            }

            try
            {
                // The refresh request carries only the refresh token in its body, with no
                // authorization header and no cancellation token.
                var response = await _httpClient.PostAsJsonAsync(
                    new Uri(new Uri(_options.BaseUrl), "/api/auth/refresh"),
                    new RefreshTokenRequest { RefreshToken = refreshToken });

                if (!response.IsSuccessStatusCode)
                {
                    // Refresh token is invalid, clear everything
                    await _tokenStorage.ClearTokensAsync();
                    IsAuthenticated = false;
                    AuthenticationStateChanged?.Invoke(this, false);
                    return null;
                }

                var tokens = await response.Content.ReadFromJsonAsync<TokenResponse>();
                if (tokens == null)
                {
                    return null;
                }

                // Storing the new tokens lets later calls return them without another refresh;
                // IsAuthenticated and the event are left unchanged here.
                await _tokenStorage.StoreTokensAsync(tokens);
                return tokens.AccessToken;
            }
            catch
            {
                return null;
            }
        }

        return accessToken;
    }

    /// <summary>
    /// Goes through GetValidAccessTokenAsync so an expired token is refreshed first; null covers
    /// both being signed out and any failed or non-success request.
    /// </summary>
    public async Task<UserInfoResponse?> GetUserInfoAsync()
    {
        var accessToken = await GetValidAccessTokenAsync();
        if (string.IsNullOrEmpty(accessToken))
        {
            return null;
        }

        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get,
                new Uri(new Uri(_options.BaseUrl), "/api/auth/userinfo"));
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);

            var response = await _httpClient.SendAsync(request);
            if (!response.IsSuccessStatusCode)
            {
                return null;
            }

            return await response.Content.ReadFromJsonAsync<UserInfoResponse>();
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Binds the listener, opens the authorize URL in the default browser, waits for a single
    /// request, answers it with an HTML page and returns its query parameters; the finally stops
    /// the listener on every path.
    /// </summary>
    private static async Task<Dictionary<string, string>> AuthenticateWithBrowserAsync(
        Uri authorizeUrl,
        int callbackPort,
        CancellationToken cancellationToken = default)
    {
        var listener = new HttpListener();
        // The prefix makes the listener accept requests for any path on this port of localhost.
        listener.Prefixes.Add($"http://localhost:{callbackPort}/");
        try
        {
            // Start throws HttpListenerException when the port is already bound, which is
            // rewrapped with a readable message.
            listener.Start();
        }
        catch (HttpListenerException ex)
        {
            // Fail with an actionable message instead of a raw port-conflict trace.
            throw new InvalidOperationException(
                $"Failed to start authentication listener on port {callbackPort}. " +
                "Another login attempt may still be in progress.", ex);
        }

        try
        {
            // UseShellExecute hands the URL to the system's default handler instead of trying to
            // run it as a program.
            Process.Start(new ProcessStartInfo
            {
                FileName = authorizeUrl.ToString(),
                UseShellExecute = true
            });

            // Cancellation closes the listener, which ends the pending
            // GetContextAsync() below and releases the callback port.
            using var cancellationRegistration = cancellationToken.Register(() =>
            {
                // Wrapped because the finally block may already have closed the listener when
                // cancellation arrives.
                try
                {
                    listener.Close();
                }
                catch
                {
                    // Listener already closed; nothing to cancel.
                }
            });

            // Wait for the callback with a timeout
            var contextTask = listener.GetContextAsync();
            // The delay shares the cancellation token, so cancelling ends it at once and WhenAny
            // returns without waiting out the five minutes.
            var timeoutTask = Task.Delay(TimeSpan.FromMinutes(5), cancellationToken);

            var completedTask = await Task.WhenAny(contextTask, timeoutTask);

            // Closing the listener on cancellation makes contextTask fault, and it may finish
            // first; the token check keeps that faulted task from being awaited as if a callback
            // had arrived.
            if (completedTask != contextTask || cancellationToken.IsCancellationRequested)
            {
                // Ensure we observe the context task's exception, if any,
                // to avoid an unobserved task exception after we abort
                contextTask.ContinueWith(
                    t => t.Exception,
                    TaskContinuationOptions.OnlyOnFaulted);

                // Throws OperationCanceledException on cancellation, which LoginAsync's filtered
                // catch handles; otherwise the only remaining case is the timeout.
                cancellationToken.ThrowIfCancellationRequested();
                throw new TimeoutException("Authentication timed out after 5 minutes");
            }

            var context = await contextTask;
            var request = context.Request;
            var response = context.Response;

            // Parse query parameters
            var queryParams = new Dictionary<string, string>();
            // ParseQueryString decodes the values; keyless parts are skipped, and a repeated key
            // yields its values joined with commas.
            if (request.Url?.Query != null)
            {
                var query = System.Web.HttpUtility.ParseQueryString(request.Url.Query);
                foreach (var key in query.AllKeys)
                {
                    if (key != null)
                    {
                        queryParams[key] = query[key] ?? "";
                    }
                }
            }

            // Send response to browser
            var responseHtml = queryParams.ContainsKey("code")
                ? GetSuccessHtml()
                : GetErrorHtml(queryParams.GetValueOrDefault("error_description", "Authentication failed"));

            // ContentLength64 uses the UTF-8 byte count rather than the string length, since
            // characters outside ASCII take several bytes.
            var buffer = Encoding.UTF8.GetBytes(responseHtml);
            response.ContentType = "text/html; charset=utf-8";
            response.ContentLength64 = buffer.Length;
            await response.OutputStream.WriteAsync(buffer, cancellationToken);
            // The response is closed here so the browser gets the page before the finally stops
            // the listener.
            response.Close();

            return queryParams;
        }
        finally
        {
            try
            {
                // Stop and Close are each guarded separately because the cancellation registration
                // may already have disposed the listener.
                listener.Stop();
            }
            catch (ObjectDisposedException)
            {
            }
            try
            {
                listener.Close();
            }
            catch (ObjectDisposedException)
            {
            }
        }
    }

    /// <summary>
    /// 32 random bytes give 44 Base64 characters ending in one '=', which become 43 URL-safe
    /// characters once '+' and '/' are swapped and the padding is trimmed.
    /// </summary>
    private static string GenerateCodeVerifier()
    {
        var bytes = RandomNumberGenerator.GetBytes(32);
        return Convert.ToBase64String(bytes)
            .Replace("+", "-")
            .Replace("/", "_")
            .TrimEnd('=');
    }

    /// <summary>
    /// The verifier holds only Base64url characters, so ASCII encoding is exact; the 32-byte hash
    /// then encodes to the same 43-character URL-safe form.
    /// </summary>
    private static string GenerateCodeChallenge(string verifier)
    {
        var bytes = SHA256.HashData(Encoding.ASCII.GetBytes(verifier));
        return Convert.ToBase64String(bytes)
            .Replace("+", "-")
            .Replace("/", "_")
            .TrimEnd('=');
    }

    /// <summary>
    /// Static page with no interpolated content; its script closes the tab after 3000 ms.
    /// </summary>
    private static string GetSuccessHtml()
    {
        return """
            <!DOCTYPE html>
            <html>
            <head>
                <meta charset="utf-8">
                <title>ObtaRix - Authentication Successful</title>
                <style>
                    body {
                        font-family: -apple-system, BlinkMacSystemFont, 'Segoe UI', Roboto, sans-serif;
                        background: linear-gradient(135deg, #1e293b 0%, #312e81 100%);
                        min-height: 100vh;
                        display: flex;
                        align-items: center;
                        justify-content: center;
                        margin: 0;
                    }
                    .card {
                        background: white;
                        border-radius: 16px;
                        padding: 48px;
                        text-align: center;
                        box-shadow: 0 25px 50px -12px rgba(0, 0, 0, 0.25);
                        max-width: 400px;
                    }
                    .icon {
                        width: 64px;
                        height: 64px;
                        background: #22c55e;
                        border-radius: 50%;
                        display: flex;
                        align-items: center;
                        justify-content: center;
                        margin: 0 auto 24px;
                    }
                    h1 { color: #1e293b; font-size: 24px; margin: 0 0 12px; }
                    p { color: #64748b; margin: 0; }
                </style>
            </head>
            <body>
                <div class="card">
                    <div class="icon">
                        <svg width="32" height="32" fill="none" stroke="white" viewBox="0 0 24 24">
                            <path stroke-linecap="round" stroke-linejoin="round" stroke-width="2" d="M5 13l4 4L19 7"></path>
                        </svg>
                    </div>
                    <h1>Authentication Successful!</h1>
                    <p>You can close this window and return to ObtaRix Explorer Pane.</p>
                </div>
                <script>setTimeout(() => window.close(), 3000);</script>
            </body>
            </html>
            """;
    }

    /// <summary>
    /// The message comes from the callback query, so it is HTML-encoded before insertion; the $$
    /// raw string keeps the CSS braces literal and interpolates only the doubled-brace placeholder.
    /// </summary>
    private static string GetErrorHtml(string errorMessage)
    {
        var encodedMessage = System.Web.HttpUtility.HtmlEncode(errorMessage);
        return $$"""
            <!DOCTYPE html>
            <html>
            <head>
                <meta charset="utf-8">
                <title>ObtaRix - Authentication Failed</title>
                <style>
                    body {
                        font-family: -apple-system, BlinkMacSystemFont, 'Segoe UI', Roboto, sans-serif;
                        background: linear-gradient(135deg, #1e293b 0%, #7f1d1d 100%);
                        min-height: 100vh;
                        display: flex;
                        align-items: center;
                        justify-content: center;
                        margin: 0;
                    }
                    .card {
                        background: white;
                        border-radius: 16px;
                        padding: 48px;
                        text-align: center;
                        box-shadow: 0 25px 50px -12px rgba(0, 0, 0, 0.25);
                        max-width: 400px;
                    }
                    .icon {
                        width: 64px;
                        height: 64px;
                        background: #ef4444;
                        border-radius: 50%;
                        display: flex;
                        align-items: center;
                        justify-content: center;
                        margin: 0 auto 24px;
                    }
                    h1 { color: #1e293b; font-size: 24px; margin: 0 0 12px; }
                    p { color: #64748b; margin: 0; }
                </style>
            </head>
            <body>
                <div class="card">
                    <div class="icon">
                        <svg width="32" height="32" fill="none" stroke="white" viewBox="0 0 24 24">
                            <path stroke-linecap="round" stroke-linejoin="round" stroke-width="2" d="M6 18L18 6M6 6l12 12"></path>
                        </svg>
                    </div>
                    <h1>Authentication Failed</h1>
                    <p>{{encodedMessage}}</p>
                </div>
            </body>
            </html>
            """;
    }
}
