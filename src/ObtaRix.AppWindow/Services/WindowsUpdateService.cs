/*
 * Wraps a Velopack UpdateManager to check a web feed for a newer release, download it, and apply
 * it with a restart. The manager is created once in the constructor. It stays null when no URL is
 * given or when creating it throws, and in that case every later method returns early without
 * raising events. Each operation raises StatusChanged as it progresses: Checking, then
 * NoUpdateAvailable or UpdateAvailable; or Downloading, then ReadyToInstall. On any exception it
 * logs the error, passes it to the diagnostics service and raises Error. The Velopack result is
 * carried between calls inside UpdateInfo.NativeUpdateInfo, so the download and apply steps need
 * an UpdateInfo returned by CheckForUpdatesAsync.
 */
using Microsoft.Extensions.Logging;
using ObtaRix.AppCore.Services;
using Velopack;
using Velopack.Sources;
using UpdateInfo = ObtaRix.AppCore.Services.UpdateInfo;
using UpdateOptions = ObtaRix.AppCore.Services.UpdateOptions;

namespace ObtaRix.AppWindow.Services;

/// <summary>
/// Velopack-backed implementation of IUpdateService.
/// Checks for updates from the configured web feed, downloads them,
/// and applies them + restarts on demand.
///
/// Offline-safe: all update checks fail gracefully with UpdateStatus.Error.
/// When updates are not configured (URL missing / unreachable),
/// IsSupported returns true but check fails silently.
/// </summary>
class WindowsUpdateService : IUpdateService
{
    private readonly ILogger<WindowsUpdateService> _logger;
    private readonly IDiagnosticsService _diagnosticsService;
    private readonly UpdateManager? _updateManager;
    private readonly string? _updateUrl;

    public bool IsSupported => true;

    /// <summary>
    /// Falls back to the literal "1.0.0" when the manager is null or reports no version.
    /// </summary>
    public string CurrentVersion => _updateManager?.CurrentVersion?.ToString() ?? "1.0.0";

    public event EventHandler<UpdateStatus>? StatusChanged;

    public WindowsUpdateService(
        UpdateOptions options,
        IDiagnosticsService diagnosticsService,
        ILogger<WindowsUpdateService> logger)
    {
        _logger = logger;
        _diagnosticsService = diagnosticsService;
        _updateUrl = options.UpdateUrl;

        // With no URL, the constructor returns before creating the manager, leaving _updateManager
        // null.
        if (string.IsNullOrWhiteSpace(_updateUrl))
        {
            _logger.LogInformation("Update URL not configured — updates will be disabled");
            return;
        }

        try
        {
            var updateSource = new SimpleWebSource(_updateUrl);
            _updateManager = new UpdateManager(updateSource, null, null);
            _logger.LogInformation(
                "UpdateManager initialized with URL: {UpdateUrl}. Current version: {CurrentVersion}",
                _updateUrl, CurrentVersion);
        }
        catch (Exception ex)
        {
            // A creation failure is logged and reported but not rethrown, so the service is still
            // constructed, with a null manager.
            _logger.LogError(ex, "Failed to initialize UpdateManager with URL: {UpdateUrl}", _updateUrl);
            _diagnosticsService.ReportException(ex);
        }
    }

    public async Task<UpdateInfo?> CheckForUpdatesAsync()
    {
        if (_updateManager == null)
        {
            _logger.LogInformation("UpdateManager not available — skipping update check");
            return null;
        }

        try
        {
            StatusChanged?.Invoke(this, UpdateStatus.Checking);
            _logger.LogInformation(
                "Checking for updates at {UpdateUrl}. Current version: {CurrentVersion}",
                _updateUrl, CurrentVersion);

            // Velopack returns null when the feed has no newer release. That path returns null
            // just as the error and unconfigured paths do, so only the StatusChanged event tells
            // those cases apart.
            Velopack.UpdateInfo? velopackInfo = await _updateManager.CheckForUpdatesAsync();

            if (velopackInfo == null)
            {
                _logger.LogInformation(
                    "No updates available. Current version {CurrentVersion} is up to date.",
                    CurrentVersion);
                StatusChanged?.Invoke(this, UpdateStatus.NoUpdateAvailable);
                return null;
            }

            var targetVersion = velopackInfo.TargetFullRelease.Version;
            // Size is in bytes; the log divides it by 1024*1024 to get MB, so 52428800 bytes is
            // logged as 50.0 MB.
            var updateSize = velopackInfo.TargetFullRelease.Size;

            _logger.LogInformation(
                "Update found: v{TargetVersion} (size: {SizeBytes} bytes / {SizeMB:F1} MB). Current: v{CurrentVersion}",
                targetVersion, updateSize, (double)updateSize / (1024 * 1024), CurrentVersion);
            StatusChanged?.Invoke(this, UpdateStatus.UpdateAvailable);

            // NotesMarkdown can be null, in which case ReleaseNotes falls back to an empty string.
            // The raw Velopack object is kept for the download and apply steps.
            return new UpdateInfo
            {
                Version = targetVersion.ToString(),
                ReleaseNotes = velopackInfo.TargetFullRelease.NotesMarkdown ?? string.Empty,
                Size = updateSize,
                NativeUpdateInfo = velopackInfo
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex,
                "Update check failed. URL: {UpdateUrl}, CurrentVersion: {CurrentVersion}",
                _updateUrl, CurrentVersion);
            _diagnosticsService.ReportException(ex);
            StatusChanged?.Invoke(this, UpdateStatus.Error);
            return null;
        }
    }

    public async Task<bool> DownloadUpdateAsync(UpdateInfo updateInfo, IProgress<int>? progress = null)
    {
        if (_updateManager == null)
        {
            _logger.LogInformation("UpdateManager not available — cannot download update");
            return false;
        }

        try
        {
            StatusChanged?.Invoke(this, UpdateStatus.Downloading);
            _logger.LogInformation(
                "Starting download of update v{Version} (size: {SizeBytes} bytes / {SizeMB:F1} MB)",
                updateInfo.Version, updateInfo.Size, (double)updateInfo.Size / (1024 * 1024));

            // Casts back to the Velopack type. A NativeUpdateInfo of any other type makes the cast
            // throw, which lands in the catch and raises Error.
            var velopackInfo = (Velopack.UpdateInfo)updateInfo.NativeUpdateInfo;
            int lastLoggedPercent = 0;
            await _updateManager.DownloadUpdatesAsync(velopackInfo, percent =>
            {
                progress?.Report(percent);
                // Limits debug logging to roughly every 25 points plus completion. Each log moves
                // the threshold up to the logged percent, so reports of 10, 26, 40, 55 and 100 log
                // at 26, 55 and 100.
                if (percent >= lastLoggedPercent + 25 || percent == 100)
                {
                    _logger.LogDebug("Download progress: {Percent}% for v{Version}", percent, updateInfo.Version);
                    lastLoggedPercent = percent;
                }
            });

            _logger.LogInformation(
                "Update v{Version} downloaded successfully. Ready to install.", updateInfo.Version);
            StatusChanged?.Invoke(this, UpdateStatus.ReadyToInstall);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex,
                "Update download failed for v{Version}. Size: {SizeBytes} bytes",
                updateInfo.Version, updateInfo.Size);
            _diagnosticsService.ReportException(ex);
            StatusChanged?.Invoke(this, UpdateStatus.Error);
            return false;
        }
    }

    public void ApplyUpdatesAndRestart(UpdateInfo updateInfo)
    {
        if (_updateManager == null)
        {
            _logger.LogWarning("UpdateManager not available — cannot apply update");
            return;
        }

        try
        {
            _logger.LogInformation(
                "Applying update v{Version} and restarting. Current version: v{CurrentVersion}. " +
                "Process will terminate after this log entry.",
                updateInfo.Version, CurrentVersion);

            var velopackInfo = (Velopack.UpdateInfo)updateInfo.NativeUpdateInfo;
            // No status event is raised before this call, so listeners receive nothing for a
            // successful apply; only a thrown exception reaches the catch below.
            _updateManager.ApplyUpdatesAndRestart(velopackInfo);
            // Note: ApplyUpdatesAndRestart kills the current process. Code below is unreachable.
        }
        catch (Exception ex)
        {
            _logger.LogError(ex,
                "Failed to apply update v{Version}. Current version: v{CurrentVersion}",
                updateInfo.Version, CurrentVersion);
            _diagnosticsService.ReportException(ex);
            StatusChanged?.Invoke(this, UpdateStatus.Error);
        }
    }
}
