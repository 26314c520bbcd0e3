/*
 * Implements the update, settings-dialog and explorer-navigator interfaces with fixed answers and
 * call logs, so view models can be driven with no real update, window or explorer. Each method
 * appends a short text entry to a public list instead of acting, and tests assert on those lists
 * afterwards. The update service raises StatusChanged synchronously, before it hands back an
 * already completed task.
 */
using ObtaRix.AppCore.Services;
using ObtaRix.AppWindow.Services;
using ObtaRix.AppWindow.ViewModels;

namespace ObtaRix.Tests;

/// <summary>An update service that answers as the test sets it up, and records what was asked.</summary>
internal sealed class TestUpdateService : IUpdateService
{
    /// <summary>
    /// Null makes CheckForUpdatesAsync report NoUpdateAvailable and return null; any other value
    /// reports UpdateAvailable and is returned as is.
    /// </summary>
    public UpdateInfo? Available { get; set; }
    public List<string> Calls { get; } = new();
    public bool IsSupported => true;
    public string CurrentVersion => "1.2.3";
    public event EventHandler<UpdateStatus>? StatusChanged;

    public Task<UpdateInfo?> CheckForUpdatesAsync()
    {
        Calls.Add("check");
        StatusChanged?.Invoke(this, UpdateStatus.Checking);
        StatusChanged?.Invoke(this, Available == null ? UpdateStatus.NoUpdateAvailable : UpdateStatus.UpdateAvailable);
        return Task.FromResult(Available);
    }

    public Task<bool> DownloadUpdateAsync(UpdateInfo updateInfo, IProgress<int>? progress = null)
    {
        Calls.Add($"download {updateInfo.Version}");
        StatusChanged?.Invoke(this, UpdateStatus.Downloading);
        // Jumps straight to 100, so a progress handler gets exactly one report, between the
        // Downloading and ReadyToInstall events.
        progress?.Report(100);
        StatusChanged?.Invoke(this, UpdateStatus.ReadyToInstall);
        return Task.FromResult(true);
    }

    /// <summary>
    /// Only logged, so a test can check that a restart was requested with the expected version
    /// while nothing actually restarts.
    /// </summary>
    public void ApplyUpdatesAndRestart(UpdateInfo updateInfo) => Calls.Add($"restart {updateInfo.Version}");
}

/// <summary>Records the settings dialogs asked for.</summary>
internal sealed class TestSettingsDialogService : ISettingsDialogService
{
    public List<UpdateViewModel> Shown { get; } = new();
    public void ShowSettings(UpdateViewModel updateViewModel) => Shown.Add(updateViewModel);
}

/// <summary>Records the explorer calls that the view models make.</summary>
internal sealed class TestNavigator : ObtaRix.AppWindow.Controls.IExplorerNavigator
{
    public List<string> Calls { get; } = new();
    /// <summary>
    /// Set by the test and returned as is by GetCurrentPath, so null means there is no current
    /// folder.
    /// </summary>
    public string? CurrentPath { get; set; }
    public void NavigateBack() => Calls.Add("back");
    public void NavigateForward() => Calls.Add("forward");
    public void NavigateUp() => Calls.Add("up");
    public void Refresh() => Calls.Add("refresh");
    public void NavigateTo(string path) => Calls.Add($"to {path}");
    public void Search(string searchText) => Calls.Add($"search {searchText}");
    public string? GetCurrentPath() => CurrentPath;
}
