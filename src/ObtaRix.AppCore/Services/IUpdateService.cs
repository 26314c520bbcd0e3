namespace ObtaRix.AppCore.Services;

/// <summary>
/// Service for checking and applying application updates.
/// </summary>
public interface IUpdateService
{
    /// <summary>
    /// Gets a value indicating whether auto-updates are supported.
    /// </summary>
    bool IsSupported { get; }

    /// <summary>
    /// Gets the current application version.
    /// </summary>
    string CurrentVersion { get; }

    /// <summary>
    /// Checks if a new version is available. Returns null if none or not supported.
    /// </summary>
    Task<UpdateInfo?> CheckForUpdatesAsync();

    /// <summary>
    /// Downloads and prepares the update. Reports progress from 0 to 100.
    /// </summary>
    Task<bool> DownloadUpdateAsync(UpdateInfo updateInfo, IProgress<int>? progress = null);

    /// <summary>
    /// Restarts the application to apply the downloaded update.
    /// </summary>
    void ApplyUpdatesAndRestart(UpdateInfo updateInfo);

    /// <summary>
    /// Raised when the update status changes.
    /// </summary>
    event EventHandler<UpdateStatus>? StatusChanged;
}

/// <summary>
/// Represents the status of the background update process.
/// </summary>
public enum UpdateStatus
{
    Checking,
    UpdateAvailable,
    /// <summary>
    /// The update is being fetched; percentage progress comes separately through
    /// DownloadUpdateAsync's IProgress, from 0 to 100.
    /// </summary>
    Downloading,
    /// <summary>
    /// The download is prepared and waits for ApplyUpdatesAndRestart to apply it.
    /// </summary>
    ReadyToInstall,
    /// <summary>
    /// The check finished without finding a newer version.
    /// </summary>
    NoUpdateAvailable,
    Error
}
