/*
 * Shows blocking MessageBox dialogs on the WPF UI thread by running each one through
 * Application.Current's Dispatcher.Invoke, which waits until the dialog closes. When there is no
 * current Application, nothing is shown.
 */
using System.Windows;
using ObtaRix.AppCore.Services;

namespace ObtaRix.AppWindow.Services;

/// <summary>
/// IDialogService implementation that shows WPF MessageBox dialogs.
/// Uses Dispatcher to ensure UI thread access.
/// </summary>
class WpfDialogService : IDialogService
{
    public void ShowWarning(string title, string message)
    {
        Application.Current?.Dispatcher.Invoke(() =>
        {
            MessageBox.Show(message, title, MessageBoxButton.OK, MessageBoxImage.Warning);
        });
    }

    public void ShowError(string title, string message)
    {
        Application.Current?.Dispatcher.Invoke(() =>
        {
            MessageBox.Show(message, title, MessageBoxButton.OK, MessageBoxImage.Error);
        });
    }

    public bool ShowConfirmation(string title, string message)
    {
        // Starts as No, so a missing Application or any answer other than Yes makes the method
        // return false.
        var result = MessageBoxResult.No;
        Application.Current?.Dispatcher.Invoke(() =>
        {
            result = MessageBox.Show(message, title, MessageBoxButton.YesNo, MessageBoxImage.Warning);
        });
        return result == MessageBoxResult.Yes;
    }
}
