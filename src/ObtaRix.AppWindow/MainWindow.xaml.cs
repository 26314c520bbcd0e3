/*
 * Binds the explorer panel and the view model both ways: the view model drives navigation through
 * the panel, and the panel's navigation, selection and back/forward events flow back to it.
 * FollowSelectedTab keeps the tab background under the selected tab after tab changes and after
 * every layout pass.
 */
using System.Windows;
using ObtaRix.AppWindow.ViewModels;

namespace ObtaRix.AppWindow;

/// <summary>
/// The main window: tab strip, navigation bar, explorer and chat, bound to <see cref="MainViewModel"/>.
/// </summary>
public partial class MainWindow : Window
{
    private readonly MainViewModel _viewModel;

    public MainWindow(MainViewModel viewModel)
    {
        InitializeComponent();
        DataContext = _viewModel = viewModel;

        viewModel.Explorer.SetNavigator(ExplorerPanel);
        ExplorerPanel.Navigated += (_, folderPath) => viewModel.OnNavigated(folderPath);
        ExplorerPanel.SelectionChanged += (_, selectedFiles) => viewModel.OnSelectionChanged(selectedFiles);
        ExplorerPanel.NavigationStateChanged += (_, e) => viewModel.Explorer.UpdateNavigationState(e.CanGoBack, e.CanGoForward);

        // Queued on the dispatcher so it runs after the current selection-change handling
        // finishes.
        viewModel.TabBar.SelectedTabChanged += (_, _) => Dispatcher.BeginInvoke(FollowSelectedTab);
        TabStrip.LayoutUpdated += (_, _) => FollowSelectedTab();
        Closed += (_, _) => ExplorerPanel.Dispose();
    }

    /// <summary>
    /// Moves the tab strip's background shape under the selected tab.
    /// </summary>
    private void FollowSelectedTab()
    {
        // With no tab, no generated container yet, or a hidden container, the background stays
        // where it is.
        if (_viewModel.SelectedTab is { } tab
            && TabStrip.ItemContainerGenerator.ContainerFromItem(tab) is FrameworkElement container
            && container.IsVisible)
        {
            var left = container.TranslatePoint(new Point(0, 0), TabBackground).X;
            // Writes only on a change, since LayoutUpdated calls this after every layout pass.
            if (left != TabBackground.SelectedTabOffset || container.ActualWidth != TabBackground.SelectedTabWidth)
            {
                TabBackground.SelectedTabOffset = left;
                TabBackground.SelectedTabWidth = container.ActualWidth;
            }
        }
    }
}
