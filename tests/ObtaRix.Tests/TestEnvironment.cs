using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using DotNetIsolator;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using ObtaRix.AppCore;
using ObtaRix.AppCore.Models;
using ObtaRix.AppCore.Services;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ObtaRix.Tests;

/// <summary>
/// What the tests share: LocalApplicationData in a temporary folder, the Deno binary from npm,
/// the stand-in browser first on PATH, the stand-in backend server, and the services composed as the program composes them.
/// </summary>
internal static class TestEnvironment
{
    /// <summary>
    /// Runs when the test assembly loads, before any test reads LocalApplicationData, so every run
    /// gets a fresh, empty data folder.
    /// </summary>
    [ModuleInitializer]
    internal static void Initialize()
    {
        // On Linux LocalApplicationData follows XDG_DATA_HOME
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", CreateFolder());
        Environment.SetEnvironmentVariable("PATH", $"{Path.Combine(RepositoryRoot, "stubs", "browser")}:{Environment.GetEnvironmentVariable("PATH")}");
    }

    private static string RepositoryRoot
    {
        get
        {
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            // Walks up from the test output folder to the folder holding the solution file. If no
            // ancestor holds it, dir becomes null and the loop throws.
            while (!File.Exists(Path.Combine(dir!.FullName, "ObtaRix.slnx")))
            {
                dir = dir.Parent;
            }
            return dir.FullName;
        }
    }

    /// <summary>
    /// Starts the stand-in backend server on a free loopback port and answers it with AuthOptions pointing at it.
    /// </summary>
    public static async Task<(WebApplication Server, AuthOptions Options)> StartBackendAsync(params string[] settings)
    {
        // Port 0 lets the OS choose a free port, and Urls reports the bound address only after
        // StartAsync.
        var server = ObtaRix.BackendServer.BackendServer.Create(new[] { "--urls", "http://127.0.0.1:0" }.Concat(settings).ToArray());
        await server.StartAsync();
        return (server, new AuthOptions { BaseUrl = server.Urls.First(), CallbackPort = FreePort() });
    }

    private static int FreePort()
    {
        // Binding port 0 makes the OS hand out a free loopback port. The listener is stopped so
        // the code under test can bind that port itself.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public static string LocalAppData => Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

    /// <summary>A new empty folder under the temporary folder.</summary>
    public static string CreateFolder(params (string Path, string Content)[] files)
    {
        // The "N" format gives 32 hex digits with no dashes, so each call gets a distinct folder.
        var folder = Path.Combine(Path.GetTempPath(), "obtarix-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        foreach (var (path, content) in files)
        {
            var full = Path.Combine(folder, path);
            // Creates parent folders for nested relative paths such as "sub/file.txt".
            Directory.CreateDirectory(Path.GetDirectoryName(full)!);
            File.WriteAllText(full, content);
        }
        return folder;
    }

    /// <summary>The Deno binary that npm installed under node_modules.</summary>
    public static string DenoPath { get; } =
        Directory.GetDirectories(Path.Combine(RepositoryRoot, "node_modules", "@deno"))
            .Select(d => Path.Combine(d, "deno"))
            .First(File.Exists);

    /// <summary>
    /// Composes the services as the program does: AddCoreServices plus what the program provides.
    /// </summary>
    public static ServiceProvider BuildServices(
        Func<SnapshotMode>? snapshotMode = null,
        AuthOptions? authOptions = null,
        TestDialogService? dialogs = null,
        HttpClient? httpClient = null,
        Action<IServiceCollection>? configure = null)
    {
        var services = new ServiceCollection();
        services.AddLogging();
        services.AddSingleton(httpClient ?? new HttpClient());
        services.AddSingleton(authOptions ?? new AuthOptions());
        services.AddSingleton<IUIDispatcher, TestDispatcher>();
        services.AddSingleton<IDialogService>(dialogs ?? new TestDialogService());
        services.AddSingleton<IDiagnosticsService>(new TestDiagnosticsService());
        // Defaults to never taking snapshots unless a test supplies a mode.
        services.AddCoreServices(snapshotMode ?? (() => SnapshotMode.Never));
        services.AddSingleton(_ => new DenoScriptEngine(DenoPath));
        // Runs last, so a test's own registrations win when a single service is resolved.
        configure?.Invoke(services);
        return services.BuildServiceProvider();
    }
}

/// <summary>Runs UI actions at once, on the caller's thread.</summary>
internal sealed class TestDispatcher : IUIDispatcher
{
    public void Invoke(Action action) => action();
}

/// <summary>Records the dialogs shown and answers confirmations with <see cref="ConfirmAnswer"/>.</summary>
internal sealed class TestDialogService : IDialogService
{
    public List<string> Shown { get; } = new();
    public bool ConfirmAnswer { get; set; } = true;

    public void ShowWarning(string title, string message) => Shown.Add($"Warning: {title}: {message}");
    public void ShowError(string title, string message) => Shown.Add($"Error: {title}: {message}");

    public bool ShowConfirmation(string title, string message)
    {
        Shown.Add($"Confirm: {title}: {message}");
        return ConfirmAnswer;
    }
}

/// <summary>Keeps the reported exceptions.</summary>
internal sealed class TestDiagnosticsService : IDiagnosticsService
{
    public List<Exception> Reported { get; } = new();
    public bool IsEnabled { get; private set; }
    public void ReportException(Exception exception) => Reported.Add(exception);
    public void SetOptIn(bool optIn) => IsEnabled = optIn;
}
