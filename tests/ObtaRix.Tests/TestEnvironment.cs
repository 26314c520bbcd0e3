using System.Runtime.CompilerServices;
using DotNetIsolator;
using Microsoft.Extensions.DependencyInjection;
using ObtaRix.AppCore;
using ObtaRix.AppCore.Models;
using ObtaRix.AppCore.Services;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ObtaRix.Tests;

/// <summary>
/// What the tests share: LocalApplicationData in a temporary folder, the Deno binary from npm,
/// and the services composed as the program composes them.
/// </summary>
internal static class TestEnvironment
{
    [ModuleInitializer]
    internal static void Initialize()
    {
        // On Linux LocalApplicationData follows XDG_DATA_HOME
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", CreateFolder());
    }

    public static string LocalAppData => Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

    /// <summary>A new empty folder under the temporary folder.</summary>
    public static string CreateFolder(params (string Path, string Content)[] files)
    {
        var folder = Path.Combine(Path.GetTempPath(), "obtarix-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        foreach (var (path, content) in files)
        {
            var full = Path.Combine(folder, path);
            Directory.CreateDirectory(Path.GetDirectoryName(full)!);
            File.WriteAllText(full, content);
        }
        return folder;
    }

    /// <summary>The Deno binary that npm installed under tests/node_modules.</summary>
    public static string DenoPath { get; } = FindDeno();

    private static string FindDeno()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (dir != null && !Directory.Exists(Path.Combine(dir.FullName, "node_modules", "@deno")))
        {
            dir = dir.Parent;
        }
        if (dir == null)
        {
            throw new InvalidOperationException("Deno not found: run npm ci in tests/");
        }
        return Directory.GetDirectories(Path.Combine(dir.FullName, "node_modules", "@deno"))
            .Select(d => Path.Combine(d, "deno"))
            .First(File.Exists);
    }

    /// <summary>
    /// Composes the services as the program does: AddCoreServices plus what the program provides.
    /// </summary>
    public static ServiceProvider BuildServices(
        Func<SnapshotMode>? snapshotMode = null,
        AuthOptions? authOptions = null,
        TestDialogService? dialogs = null)
    {
        var services = new ServiceCollection();
        services.AddLogging();
        services.AddSingleton(new HttpClient());
        services.AddSingleton(authOptions ?? new AuthOptions());
        services.AddSingleton<IUIDispatcher, TestDispatcher>();
        services.AddSingleton<IDialogService>(dialogs ?? new TestDialogService());
        services.AddSingleton<IDiagnosticsService, TestDiagnosticsService>();
        services.AddCoreServices(snapshotMode ?? (() => SnapshotMode.Never));
        services.AddSingleton(_ => new DenoScriptEngine(DenoPath));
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
