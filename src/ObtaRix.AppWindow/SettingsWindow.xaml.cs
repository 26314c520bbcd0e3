using System.ComponentModel;
using System.Windows;
using ObtaRix.AppWindow.ViewModels;

namespace ObtaRix.AppWindow;

/// <summary>
/// The settings window; a theme change is applied at once.
/// </summary>
public partial class SettingsWindow : Window
{
    public SettingsWindow(SettingsViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
        // The theme is applied on every ThemeIndex change while the window is open, not when it
        // closes.
        viewModel.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(SettingsViewModel.ThemeIndex))
            {
                App.ApplyTheme(viewModel.ThemeIndex);
            }
        };
    }
}
