/*
 * Main lets Velopack handle its hooks, then builds the App from XAML and runs it. OnStartup loads
 * the settings first, so the theme and the snapshot-mode delegate read saved values. It then
 * builds one container of singletons and sends the three unhandled-exception sources to the
 * diagnostics service. Only after that does it load the history, show the window and start the
 * async initialization. OnExit releases the snapshot locks and waits for workspace cleanup before
 * it disposes the container and closes Sentry.
 */
using System.Net.Http;
using System.Windows;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using ObtaRix.AppCore;
using ObtaRix.AppCore.Models;
using ObtaRix.AppCore.Services;
using ObtaRix.AppWindow.Services;
using ObtaRix.AppWindow.ViewModels;
using Sentry;
using Velopack;
using UpdateOptions = ObtaRix.AppCore.Services.UpdateOptions;

namespace ObtaRix.AppWindow;

/// <summary>
/// The program's start: composes the services, loads the settings and task history, opens the main window,
/// hands unhandled exceptions to the diagnostics service, and at exit releases the folder locks and cleans stale workspaces.
/// </summary>
public partial class App : Application
{
    /// <summary>
    /// Null until OnStartup builds the container; OnExit checks it in case the app exits before
    /// then.
    /// </summary>
    private ServiceProvider? _services;

    /// <summary>
    /// WPF requires the UI thread to be a single-threaded apartment.
    /// </summary>
    [STAThread]
    public static void Main()
    {
        // Velopack handles its install, update and uninstall hooks before anything else runs
        VelopackApp.Build().Run();

        var app = new App();
        app.InitializeComponent();
        app.Run();
    }

    /// <summary>
    /// Because this is async void, an exception thrown after the await is rethrown on the
    /// dispatcher and reaches DispatcherUnhandledException.
    /// </summary>
    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        AppSettings.Load();
        ApplyTheme(AppSettings.ThemeIndex);
        SentrySdk.Init(options => options.Dsn = Environment.GetEnvironmentVariable("SENTRY_DSN") ?? string.Empty);

        var services = new ServiceCollection();
        services.AddLogging(builder => builder.AddDebug());
        services.AddSingleton(new HttpClient());
        services.AddSingleton(new AuthOptions());
        services.AddSingleton(new UpdateOptions { UpdateUrl = Environment.GetEnvironmentVariable("OBTARIX_UPDATE_URL") ?? string.Empty });
        services.AddSingleton<IUIDispatcher, WpfDispatcher>();
        services.AddSingleton<IDialogService, WpfDialogService>();
        services.AddSingleton<IDiagnosticsService, SentryDiagnosticsService>();
        services.AddSingleton<IUpdateService, WindowsUpdateService>();
        services.AddSingleton<ISettingsDialogService, WpfSettingsDialogService>();
        // A delegate, not a value, so the current AppSettings index is read each time it is
        // invoked rather than once at registration.
        services.AddCoreServices(() => (SnapshotMode)AppSettings.SnapshotModeIndex);
        services.AddSingleton<MainViewModel>();
        services.AddSingleton<MainWindow>();
        _services = services.BuildServiceProvider();

        var diagnostics = _services.GetRequiredService<IDiagnosticsService>();
        // Args.Handled stays false, so WPF still treats the exception as unhandled after it is
        // reported.
        DispatcherUnhandledException += (_, args) => diagnostics.ReportException(args.Exception);
        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
        {
            if (args.ExceptionObject is Exception exception)
            {
                diagnostics.ReportException(exception);
            }
        };
        TaskScheduler.UnobservedTaskException += (_, args) => diagnostics.ReportException(args.Exception);

        // Loaded before MainWindow, and with it MainViewModel, is resolved.
        _services.GetRequiredService<ITaskHistoryService>().Load();

        var window = _services.GetRequiredService<MainWindow>();
        MainWindow = window;
        window.Show();
        // This is the same singleton MainWindow received; it is awaited after Show, so the sign-in
        // and update checks don't hold back the window.
        await _services.GetRequiredService<MainViewModel>().InitializeAsync();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        if (_services != null)
        {
            var snapshots = _services.GetRequiredService<ISnapshotService>();
            snapshots.ReleaseAllLocks();
            // OnExit cannot await, so it blocks until the cleanup with a 24-hour span finishes.
            snapshots.CleanupStaleWorkspacesAsync(TimeSpan.FromHours(24)).GetAwaiter().GetResult();
            _services.Dispose();
        }
        SentrySdk.Close();
        base.OnExit(e);
    }

    /// <summary>
    /// Applies the theme that AppSettings.ThemeIndex names: 0 follows the system, 1 is light, 2 is dark.
    /// </summary>
    internal static void ApplyTheme(int themeIndex)
    {
#pragma warning disable WPF0001 // ThemeMode is marked experimental
        // Any index other than 1 or 2, including out-of-range values, gives System.
        Current.ThemeMode = themeIndex switch
        {
            1 => ThemeMode.Light,
            2 => ThemeMode.Dark,
            _ => ThemeMode.System
        };
#pragma warning restore WPF0001
    }
}
