namespace ObtaRix.AppCore.Services;

/// <summary>
/// Abstraction for dispatching actions to the UI thread.
/// Decouples services from specific UI frameworks (Avalonia, WPF, etc.).
/// </summary>
public interface IUIDispatcher
{
    /// <summary>
    /// Runs the given action on the UI thread, whatever UI framework implements it.
    /// </summary>
    void Invoke(Action action);
}
