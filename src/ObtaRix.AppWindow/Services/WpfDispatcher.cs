using System.Windows;
using ObtaRix.AppCore.Services;

namespace ObtaRix.AppWindow.Services;

/// <summary>
/// IUIDispatcher implementation that forwards actions to the WPF UI thread via Dispatcher.
/// </summary>
class WpfDispatcher : IUIDispatcher
{
    public void Invoke(Action action)
    {
        // Runs inline when already on the UI thread. Without a current Application, the action is
        // dropped.
        if (Application.Current?.Dispatcher.CheckAccess() == true)
            action();
        else
            Application.Current?.Dispatcher.Invoke(action);
    }
}
