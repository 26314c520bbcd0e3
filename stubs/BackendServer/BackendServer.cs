// Stand-in for the ObtaRix backend server, which is not part of this project: a plain sign-in service
// (OAuth with PKCE, no password page: the user given by the "User" setting is signed in at once)
// and a stand-in model (StandInModel) behind /api/chat/complete. It keeps its state in memory.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using ObtaRix.Shared.Api;

namespace ObtaRix.BackendServer;

/// <summary>
/// Builds the stand-in server with its endpoints.
/// </summary>
public static class BackendServer
{
    /// <summary>
    /// Creates the server from command-line arguments (for example <c>--urls http://127.0.0.1:15001</c>).
    /// Settings: <c>User</c> (the signed-in user), <c>AccessTokenSeconds</c> and <c>RefreshTokenSeconds</c>.
    /// </summary>
    public static WebApplication Create(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        var app = builder.Build();
        var user = app.Configuration["User"] ?? "user@localhost";
        var accessLifetime = app.Configuration.GetValue("AccessTokenSeconds", 3600);
        var refreshLifetime = app.Configuration.GetValue("RefreshTokenSeconds", 30 * 24 * 3600);

        var codes = new ConcurrentDictionary<string, (string Challenge, string RedirectUri)>();
        var accessTokens = new ConcurrentDictionary<string, DateTime>();
        var refreshTokens = new ConcurrentDictionary<string, DateTime>();

        TokenResponse IssueTokens()
        {
            var tokens = new TokenResponse
            {
                AccessToken = NewSecret(),
                RefreshToken = NewSecret(),
                ExpiresIn = accessLifetime,
                RefreshExpiresIn = refreshLifetime
            };
            accessTokens[tokens.AccessToken] = DateTime.UtcNow.AddSeconds(accessLifetime);
            refreshTokens[tokens.RefreshToken] = DateTime.UtcNow.AddSeconds(refreshLifetime);
            return tokens;
        }

        bool IsSignedIn(HttpRequest request)
        {
            var header = request.Headers.Authorization.ToString();
            return header.StartsWith("Bearer ", StringComparison.Ordinal)
                && accessTokens.TryGetValue(header["Bearer ".Length..], out var expires)
                && expires > DateTime.UtcNow;
        }

        static IResult Error(int status, string error, string description) =>
            Results.Json(new ApiErrorResponse { Error = error, ErrorDescription = description }, statusCode: status);

        app.MapGet("/api/auth/authorize", (string redirect_uri, string state, string code_challenge, string? code_challenge_method) =>
        {
            if (code_challenge_method != "S256")
            {
                return Error(400, "invalid_request", "code_challenge_method must be S256");
            }
            var code = NewSecret();
            codes[code] = (code_challenge, redirect_uri);
            return Results.Redirect($"{redirect_uri}?code={Uri.EscapeDataString(code)}&state={Uri.EscapeDataString(state)}");
        });

        app.MapPost("/api/auth/token", (TokenExchangeRequest request) =>
        {
            if (!codes.TryRemove(request.Code, out var issued))
            {
                return Error(400, "invalid_grant", "Unknown or used authorization code");
            }
            if (request.RedirectUri != issued.RedirectUri || request.CodeVerifier == null || Challenge(request.CodeVerifier) != issued.Challenge)
            {
                return Error(400, "invalid_grant", "PKCE verification failed");
            }
            return Results.Json(IssueTokens());
        });

        app.MapPost("/api/auth/refresh", (RefreshTokenRequest request) =>
            refreshTokens.TryRemove(request.RefreshToken, out var expires) && expires > DateTime.UtcNow
                ? Results.Json(IssueTokens())
                : Error(401, "invalid_grant", "Unknown, expired or revoked refresh token"));

        app.MapPost("/api/auth/revoke", (RefreshTokenRequest request) =>
        {
            refreshTokens.TryRemove(request.RefreshToken, out _);
            return Results.Ok();
        });

        app.MapGet("/api/auth/userinfo", (HttpRequest request) =>
            IsSignedIn(request)
                ? Results.Json(new UserInfoResponse { Email = user })
                : Error(401, "unauthorized", "A valid access token is required"));

        app.MapPost("/api/chat/complete", (HttpRequest request, ChatCompletionRequest completion) =>
            IsSignedIn(request)
                ? Results.Json(StandInModel.Complete(completion))
                : Error(401, "unauthorized", "A valid access token is required"));

        return app;
    }

    private static string NewSecret() => Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();

    private static string Challenge(string verifier) =>
        Convert.ToBase64String(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)))
            .Replace("+", "-")
            .Replace("/", "_")
            .TrimEnd('=');
}
