using ObtaRix.AppWindow.ViewModels;

namespace ObtaRix.AppWindow.Services;

/// <summary>
/// Service for showing the settings dialog.
/// </summary>
public interface ISettingsDialogService
{
    /// <summary>
    /// Shows the settings dialog.
    /// </summary>
    void ShowSettings(UpdateViewModel updateViewModel);
}
