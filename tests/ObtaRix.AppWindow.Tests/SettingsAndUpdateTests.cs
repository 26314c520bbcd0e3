/*
 * Tests the settings and update view models and the services behind them. Settings changes are
 * expected in the static AppSettings and in a settings.json under the test's local application
 * data. The update view model runs against a TestUpdateService that logs each call with its
 * version. WindowsUpdateService is checked with default options, and SentryDiagnosticsService is
 * checked against a Sentry SDK whose BeforeSend hook records each event and drops it.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging.Abstractions;
using ObtaRix.AppCore.Models;
using ObtaRix.AppCore.Services;
using ObtaRix.AppWindow.Services;
using ObtaRix.AppWindow.ViewModels;
using Sentry;

namespace ObtaRix.Tests;

public class SettingsViewModelTests
{
    [Fact]
    public void Changes_AreWrittenToAppSettingsAndSaved()
    {
        var diagnostics = new SentryDiagnosticsService();
        // Opting out first gives a known starting value, which the new view model must reflect as
        // false.
        diagnostics.SetOptIn(false);
        var settings = new SettingsViewModel(new UpdateViewModel(new TestUpdateService()), diagnostics);
        Assert.False(settings.DiagnosticsOptIn);

        settings.ThemeIndex = 2;
        // The index comes from where "Ask" sits in SnapshotModes; the assertions expect it to be
        // saved as 2 and to cast back to SnapshotMode.Ask, so the list follows the enum's order.
        settings.SnapshotModeIndex = settings.SnapshotModes.ToList().IndexOf(nameof(SnapshotMode.Ask));
        settings.DiagnosticsOptIn = true;

        Assert.Equal(2, AppSettings.ThemeIndex);
        Assert.Equal(SnapshotMode.Ask, (SnapshotMode)AppSettings.SnapshotModeIndex);
        Assert.True(diagnostics.IsEnabled);
        var saved = JsonDocument.Parse(File.ReadAllText(Path.Combine(TestEnvironment.LocalAppData, "ObtaRix", "settings.json"))).RootElement;
        Assert.Equal((2, 2, true), (saved.GetProperty("ThemeIndex").GetInt32(), saved.GetProperty("SnapshotModeIndex").GetInt32(), saved.GetProperty("DiagnosticsOptIn").GetBoolean()));

        // Resetting the static value to 0 before Load shows that the 2 read by a fresh view model
        // comes from the saved file.
        AppSettings.ThemeIndex = 0;
        AppSettings.Load();
        Assert.Equal(2, new SettingsViewModel(settings.Update, diagnostics).ThemeIndex);
    }
}

public class UpdateViewModelTests
{
    private readonly TestUpdateService _service = new();
    private readonly UpdateViewModel _update;

    public UpdateViewModelTests() => _update = new UpdateViewModel(_service);

    [Fact]
    public async Task NoUpdate_KeepsTheBarHidden()
    {
        await _update.CheckForUpdatesCommand.ExecuteAsync(null);

        Assert.Equal(UpdateStatus.NoUpdateAvailable, _update.Status);
        Assert.False(_update.IsBarVisible);
        Assert.False(_update.DownloadCommand.CanExecute(null));
        // The version reported by TestUpdateService, passed through unchanged.
        Assert.Equal("1.2.3", _update.CurrentVersion);
    }

    [Fact]
    public async Task AvailableUpdate_DownloadsWithProgressThenRestarts()
    {
        _service.Available = new UpdateInfo { Version = "2.0.0" };
        var canDownload = false;
        // Records CanExecute at each notification, so it ends true only if a notification is
        // raised after the found update is stored.
        _update.DownloadCommand.CanExecuteChanged += (_, _) => canDownload = _update.DownloadCommand.CanExecute(null);

        await _update.CheckForUpdatesCommand.ExecuteAsync(null);
        Assert.True(canDownload); // the button is told once the found update is stored
        Assert.Equal((UpdateStatus.UpdateAvailable, "2.0.0", true), (_update.Status!.Value, _update.AvailableVersion, _update.IsBarVisible));
        Assert.False(_update.RestartCommand.CanExecute(null));

        await _update.DownloadCommand.ExecuteAsync(null);
        // Progress is polled for up to two seconds until it reaches 100.
        Assert.True(SpinWait.SpinUntil(() => _update.DownloadProgress == 100, 2000));
        Assert.Equal(UpdateStatus.ReadyToInstall, _update.Status);
        Assert.True(_update.IsBarVisible);

        _update.RestartCommand.Execute(null);
        // Each call is logged with the version it was given: the check, then the download and the
        // restart of 2.0.0.
        Assert.Equal(new[] { "check", "download 2.0.0", "restart 2.0.0" }, _service.Calls);
    }

    [Fact]
    public async Task WindowsUpdateService_WithoutAnUpdateUrl_AnswersNoUpdate()
    {
        var statuses = new List<UpdateStatus>();
        // Default UpdateOptions carries no update URL, so checking must answer null, downloading
        // false, and no status changes may be raised.
        var service = new WindowsUpdateService(new UpdateOptions(), new TestDiagnosticsService(), NullLogger<WindowsUpdateService>.Instance);
        service.StatusChanged += (_, status) => statuses.Add(status);

        Assert.Null(await service.CheckForUpdatesAsync());
        Assert.False(await service.DownloadUpdateAsync(new UpdateInfo { Version = "9.9.9" }));
        Assert.Empty(statuses);
        Assert.Equal("1.0.0", service.CurrentVersion);
    }
}

public class SentryDiagnosticsServiceTests
{
    [Fact]
    public void ReportException_IsSentOnlyWhenOptedIn()
    {
        var sent = new List<SentryEvent>();
        // Disposing the handle returned by Init closes the SDK at the end of the block, so it does
        // not stay initialized for other tests.
        using (SentrySdk.Init(options =>
        {
            // The .invalid host never resolves, and the BeforeSend hook below drops every event
            // before it is sent.
            options.Dsn = "https://key@sentry.invalid/1";
            options.SetBeforeSend((sentryEvent, _) =>
            {
                sent.Add(sentryEvent);
                return null; // nothing leaves the machine
            });
        }))
        {
            var diagnostics = new SentryDiagnosticsService();
            diagnostics.SetOptIn(false);
            diagnostics.ReportException(new InvalidOperationException("not sent"));

            diagnostics.SetOptIn(true);
            diagnostics.ReportException(new InvalidOperationException("sent"));
        }

        // Only the exception reported after opting in may reach the hook.
        Assert.Equal("sent", Assert.Single(sent).Exception!.Message);
    }
}
