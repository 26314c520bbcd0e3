namespace ObtaRix.AppWindow.Controls;

/// <summary>
/// Interface for explorer navigation operations.
/// Decouples MainViewModel from the ExplorerPanel UserControl.
/// </summary>
public interface IExplorerNavigator
{
    void NavigateBack();
    void NavigateForward();
    void NavigateUp();
    void Refresh();
    void NavigateTo(string path);
    void Search(string searchText);
    /// <summary>
    /// Nullable return, so callers must handle the case where no path is available.
    /// </summary>
    string? GetCurrentPath();
}
