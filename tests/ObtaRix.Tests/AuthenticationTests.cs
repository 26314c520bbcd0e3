/*
 * Exercises the authentication service end to end against a local backend that is started again
 * for each test. StartAsync can also run inside a test to restart the backend with other settings:
 * it disposes the old server, rebuilds the service provider against the new options, empties the
 * token store and subscribes to state changes. Tests then check the stored tokens, the raised
 * events, and what the server answers directly over a plain HttpClient.
 */
using System.Net.Http.Json;
using System.Text;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using ObtaRix.AppCore.Services;
using ObtaRix.Shared.Api;

namespace ObtaRix.Tests;

/// <summary>
/// Sign-in, refresh, user info and sign-out through the composed services, the stand-in browser and the stand-in backend server.
/// </summary>
public class AuthenticationTests : IAsyncLifetime
{
    /// <summary>
    /// Null until the first StartAsync; every later call disposes it before starting the next one.
    /// </summary>
    private WebApplication? _server;
    private AuthOptions _options = new();
    private ServiceProvider _services = null!;
    /// <summary>
    /// Collects each AuthenticationStateChanged value in order, where true means signed in and
    /// false means signed out.
    /// </summary>
    private readonly List<bool> _stateChanges = new();

    private IAuthenticationService Auth => _services.GetRequiredService<IAuthenticationService>();
    private ITokenStorageService Tokens => _services.GetRequiredService<ITokenStorageService>();
    /// <summary>
    /// Tests read this file raw, to check that the tokens are not stored as plain text and that the
    /// file is deleted on sign-out.
    /// </summary>
    private static string TokenFile => Path.Combine(TestEnvironment.LocalAppData, "ObtaRix", "tokens.dat");

    public Task InitializeAsync() => StartAsync();

    private async Task StartAsync(params string[] settings)
    {
        if (_server != null)
        {
            await _server.DisposeAsync();
        }
        (_server, _options) = await TestEnvironment.StartBackendAsync(settings);
        _services = TestEnvironment.BuildServices(authOptions: _options);
        // Clearing first makes every test begin signed out, whatever an earlier test left in the
        // token file.
        await Tokens.ClearTokensAsync();
        Auth.AuthenticationStateChanged += (_, signedIn) => _stateChanges.Add(signedIn);
    }

    public async Task DisposeAsync() => await _server!.DisposeAsync();

    /// <summary>
    /// Calls the refresh endpoint directly and skips the client services, so a test can use up or
    /// probe a refresh token at the server.
    /// </summary>
    private async Task<HttpResponseMessage> RefreshAtServerAsync(string refreshToken) =>
        await new HttpClient().PostAsJsonAsync($"{_options.BaseUrl}/api/auth/refresh", new RefreshTokenRequest { RefreshToken = refreshToken });

    [Fact]
    public async Task Login_RunsTheBrowserFlowAndStoresTheTokensProtected()
    {
        Assert.False(await Auth.IsAuthenticatedAsync());

        Assert.True(await Auth.LoginAsync());

        Assert.Equal(new[] { true }, _stateChanges);
        Assert.True(Auth.IsAuthenticated);
        Assert.True(await Auth.IsAuthenticatedAsync());
        var accessToken = await Tokens.GetAccessTokenAsync();
        Assert.NotNull(accessToken);
        // The file bytes read as UTF-8 must not contain the access token, so the stored form
        // differs from the token text.
        Assert.DoesNotContain(accessToken!, Encoding.UTF8.GetString(File.ReadAllBytes(TokenFile)));

        // Another instance of the program reads the same protected tokens
        var again = TestEnvironment.BuildServices(authOptions: _options).GetRequiredService<IAuthenticationService>();
        Assert.True(await again.IsAuthenticatedAsync());
        Assert.Equal("user@localhost", (await again.GetUserInfoAsync())?.Email);
    }

    [Fact]
    public async Task Login_WithTheBackendUnreachable_AnswersFalseAndStoresNothing()
    {
        // Every connection attempt throws, so each request that the login makes fails as if the
        // server refused the connection.
        var unreachable = new HttpClient(new SocketsHttpHandler
        {
            ConnectCallback = (_, _) => throw new HttpRequestException("Connection refused")
        });
        var services = TestEnvironment.BuildServices(authOptions: _options, httpClient: unreachable);
        var auth = services.GetRequiredService<IAuthenticationService>();

        Assert.False(await auth.LoginAsync());

        Assert.False(auth.IsAuthenticated);
        Assert.False(File.Exists(TokenFile));
        Assert.Null(await services.GetRequiredService<ITokenStorageService>().GetAccessTokenAsync());
    }

    [Fact]
    public async Task GetValidAccessToken_RefreshesAnExpiredToken()
    {
        // Access tokens living less than the client's five-minute margin count as expired at once
        await StartAsync("--AccessTokenSeconds", "60");
        await Auth.LoginAsync();
        var first = await Tokens.GetAccessTokenAsync();
        var firstRefresh = await Tokens.GetRefreshTokenAsync();

        var refreshed = await Auth.GetValidAccessTokenAsync();

        Assert.NotNull(refreshed);
        Assert.NotEqual(first, refreshed);
        Assert.Equal(refreshed, await Tokens.GetAccessTokenAsync());
        Assert.NotEqual(firstRefresh, await Tokens.GetRefreshTokenAsync());
        Assert.Equal("user@localhost", (await Auth.GetUserInfoAsync())?.Email);
    }

    [Fact]
    public async Task GetValidAccessToken_RefusedRefreshClearsTheTokens()
    {
        // Uses the same short-lived tokens as the previous test, so GetValidAccessTokenAsync has
        // to attempt a refresh.
        await StartAsync("--AccessTokenSeconds", "60");
        await Auth.LoginAsync();
        await RefreshAtServerAsync((await Tokens.GetRefreshTokenAsync())!); // the stand-in rotates: the stored refresh token is now unknown

        // The refresh is refused, so null comes back and a second state change, false, must follow
        // the sign-in.
        Assert.Null(await Auth.GetValidAccessTokenAsync());

        Assert.Equal(new[] { true, false }, _stateChanges);
        Assert.False(Auth.IsAuthenticated);
        Assert.Null(await Tokens.GetRefreshTokenAsync());
        Assert.False(File.Exists(TokenFile));
    }

    [Fact]
    public async Task GetUserInfo_IsNullWhenNotSignedIn()
    {
        Assert.Null(await Auth.GetUserInfoAsync());

        await Auth.LoginAsync();
        Assert.Equal("user@localhost", (await Auth.GetUserInfoAsync())?.Email);
    }

    [Fact]
    public async Task Logout_RevokesAndClears()
    {
        await Auth.LoginAsync();
        var refreshToken = (await Tokens.GetRefreshTokenAsync())!;

        await Auth.LogoutAsync();

        Assert.Equal(new[] { true, false }, _stateChanges);
        Assert.False(Auth.IsAuthenticated);
        Assert.False(await Auth.IsAuthenticatedAsync());
        Assert.Null(await Auth.GetUserInfoAsync());
        // The server answering Unauthorized to the old refresh token shows that logout revoked it
        // there, not only in local storage.
        Assert.Equal(System.Net.HttpStatusCode.Unauthorized, (await RefreshAtServerAsync(refreshToken)).StatusCode);
        // The revoked token is not left on the shared client for later requests
        Assert.Null(_services.GetRequiredService<HttpClient>().DefaultRequestHeaders.Authorization);
    }
}
