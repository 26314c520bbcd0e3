using ObtaRix.AppCore.Services;
using ObtaRix.AppWindow.ViewModels;

namespace ObtaRix.AppWindow.Services;

/// <summary>
/// WPF implementation of ISettingsDialogService.
/// Shows the SettingsWindow modally over the current application main window.
/// </summary>
public class WpfSettingsDialogService : ISettingsDialogService
{
    private readonly IDiagnosticsService _diagnosticsService;

    public WpfSettingsDialogService(IDiagnosticsService diagnosticsService)
    {
        _diagnosticsService = diagnosticsService;
    }

    /// <summary>
    /// Each call builds a fresh SettingsViewModel. ShowDialog blocks until the window closes.
    /// </summary>
    public void ShowSettings(UpdateViewModel updateViewModel)
    {
        var settingsViewModel = new SettingsViewModel(updateViewModel, _diagnosticsService);
        // With no MainWindow the Owner is null and the dialog is unowned.
        var window = new SettingsWindow(settingsViewModel)
        {
            Owner = System.Windows.Application.Current.MainWindow
        };

        window.ShowDialog();
    }
}
