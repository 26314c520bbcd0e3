namespace ObtaRix.AppCore.Services;

/// <summary>
/// Information about an available update.
/// </summary>
public class UpdateInfo
{
    /// <summary>
    /// Version string of the update.
    /// </summary>
    public string Version { get; set; } = string.Empty;

    /// <summary>
    /// Release notes for the update.
    /// </summary>
    public string ReleaseNotes { get; set; } = string.Empty;

    /// <summary>
    /// Size of the update in bytes.
    /// </summary>
    public long Size { get; set; }

    /// <summary>
    /// Native update info object for the specific updater.
    /// </summary>
    public object? NativeUpdateInfo { get; set; }
}
