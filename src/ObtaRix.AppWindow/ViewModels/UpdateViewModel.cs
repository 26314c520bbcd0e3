using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ObtaRix.AppCore.Services;

namespace ObtaRix.AppWindow.ViewModels;

/// <summary>
/// ViewModel for the update check, download and restart, shown by the update bar and the settings window.
/// </summary>
public partial class UpdateViewModel : ObservableObject
{
    private readonly IUpdateService _updateService;
    private UpdateInfo? _updateInfo;

    public UpdateViewModel(IUpdateService updateService)
    {
        _updateService = updateService;
        // Status changes only through this event. The handler is never removed, so the service
        // keeps this view model alive.
        _updateService.StatusChanged += (_, status) => Status = status;
    }

    /// <summary>
    /// Gets the running version.
    /// </summary>
    public string CurrentVersion => _updateService.CurrentVersion;

    /// <summary>
    /// Gets the version found by the last check, if any.
    /// </summary>
    public string? AvailableVersion => _updateInfo?.Version;

    /// <summary>
    /// The update service's last status (null before any check).
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsBarVisible))]
    [NotifyCanExecuteChangedFor(nameof(DownloadCommand))]
    [NotifyCanExecuteChangedFor(nameof(RestartCommand))]
    private UpdateStatus? _status;

    /// <summary>
    /// Download progress from 0 to 100.
    /// </summary>
    [ObservableProperty]
    private int _downloadProgress;

    /// <summary>
    /// Gets whether the update bar is shown: an update is available, downloading or ready.
    /// </summary>
    public bool IsBarVisible => Status is UpdateStatus.UpdateAvailable or UpdateStatus.Downloading or UpdateStatus.ReadyToInstall;

    [RelayCommand]
    private async Task CheckForUpdatesAsync()
    {
        // A null result leaves AvailableVersion null and keeps Download disabled.
        _updateInfo = await _updateService.CheckForUpdatesAsync();
        // _updateInfo is not observable, so the properties and commands that read it are raised by
        // hand. Status's attributes cover only Status changes.
        OnPropertyChanged(nameof(AvailableVersion));
        DownloadCommand.NotifyCanExecuteChanged();
    }

    [RelayCommand(CanExecute = nameof(CanDownload))]
    private async Task DownloadAsync()
    {
        // CanDownload guarantees _updateInfo is set. Progress<int> posts reports to the context it
        // was created on, so DownloadProgress is set there.
        await _updateService.DownloadUpdateAsync(_updateInfo!, new Progress<int>(percent => DownloadProgress = percent));
    }

    private bool CanDownload() => _updateInfo != null && Status == UpdateStatus.UpdateAvailable;

    [RelayCommand(CanExecute = nameof(CanRestart))]
    private void Restart() => _updateService.ApplyUpdatesAndRestart(_updateInfo!);

    /// <summary>
    /// Restart is offered only after the service reports ReadyToInstall for the update found by the
    /// last check.
    /// </summary>
    private bool CanRestart() => _updateInfo != null && Status == UpdateStatus.ReadyToInstall;
}
