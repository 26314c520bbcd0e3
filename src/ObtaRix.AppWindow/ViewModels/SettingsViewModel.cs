using CommunityToolkit.Mvvm.ComponentModel;
using ObtaRix.AppCore.Models;
using ObtaRix.AppCore.Services;
using ObtaRix.AppWindow.Services;

namespace ObtaRix.AppWindow.ViewModels;

/// <summary>
/// ViewModel for the settings window: theme, snapshot mode, crash-report opt-in, version and updates.
/// Each change is saved at once.
/// </summary>
public partial class SettingsViewModel : ObservableObject
{
    private readonly IDiagnosticsService _diagnosticsService;

    /// <summary>
    /// Backing fields are set directly so the generated change handlers do not run here, and
    /// building the window neither saves settings nor calls SetOptIn.
    /// </summary>
    public SettingsViewModel(UpdateViewModel updateViewModel, IDiagnosticsService diagnosticsService)
    {
        Update = updateViewModel;
        _diagnosticsService = diagnosticsService;
        _themeIndex = AppSettings.ThemeIndex;
        _snapshotModeIndex = AppSettings.SnapshotModeIndex;
        _diagnosticsOptIn = diagnosticsService.IsEnabled;
    }

    /// <summary>
    /// Gets the version and update check.
    /// </summary>
    public UpdateViewModel Update { get; }

    /// <summary>
    /// Gets the themes, in ThemeIndex order.
    /// </summary>
    public IReadOnlyList<string> Themes { get; } = new[] { "System", "Light", "Dark" };

    /// <summary>
    /// Gets the snapshot modes, in SnapshotModeIndex order.
    /// </summary>
    public IReadOnlyList<string> SnapshotModes { get; } = Enum.GetNames<SnapshotMode>();

    /// <summary>
    /// The chosen theme (index into <see cref="Themes"/>).
    /// </summary>
    [ObservableProperty]
    private int _themeIndex;

    /// <summary>
    /// The chosen snapshot mode (index into <see cref="SnapshotModes"/>), read by the chat for each task.
    /// </summary>
    [ObservableProperty]
    private int _snapshotModeIndex;

    /// <summary>
    /// Whether crash reports are sent.
    /// </summary>
    [ObservableProperty]
    private bool _diagnosticsOptIn;

    /// <summary>
    /// ThemeIndex is an index into Themes, so that list's order must stay as the stored indices
    /// expect.
    /// </summary>
    partial void OnThemeIndexChanged(int value)
    {
        AppSettings.ThemeIndex = value;
        AppSettings.Save();
    }

    /// <summary>
    /// Indices follow Enum.GetNames, which is declaration order, so reordering or inserting
    /// SnapshotMode members changes which mode a saved index means.
    /// </summary>
    partial void OnSnapshotModeIndexChanged(int value)
    {
        AppSettings.SnapshotModeIndex = value;
        AppSettings.Save();
    }

    /// <summary>
    /// The opt-in is kept by the diagnostics service, not AppSettings, and the constructor reads it
    /// back from there.
    /// </summary>
    partial void OnDiagnosticsOptInChanged(bool value) => _diagnosticsService.SetOptIn(value);
}
