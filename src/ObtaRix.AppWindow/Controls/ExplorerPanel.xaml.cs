/*
 * Embeds a Windows Forms shell explorer browser in a WPF user control through a WindowsFormsHost,
 * which is built once on the first Loaded event and opens the Documents folder. The public
 * navigation methods either move through the browser's navigation log or parse a path into a shell
 * object and navigate there, and they log failures when a logger was supplied. Browser callbacks
 * are turned into the Navigated, SelectionChanged and NavigationStateChanged events and raised
 * through the Dispatcher. The last real folder reached is remembered so that Search still has a
 * folder to search after the view has switched to search results. The breadcrumb handlers drive
 * the path editing commands on the main view model.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms.Integration;
using System.Windows.Input;
using Microsoft.Extensions.Logging;
using Microsoft.WindowsAPICodePack.Controls;
using Microsoft.WindowsAPICodePack.Controls.WindowsForms;
using Microsoft.WindowsAPICodePack.Shell;
using WinForms = System.Windows.Forms;

namespace ObtaRix.AppWindow.Controls;

public partial class ExplorerPanel : UserControl, IExplorerNavigator
{
    /// <summary>
    /// Null when the parameterless constructor is used, which is why every log call goes through
    /// the null-conditional operator.
    /// </summary>
    private readonly ILogger? _logger;
    /// <summary>
    /// Stays null until the first Loaded event, so navigation calls made before then do nothing.
    /// </summary>
    private ExplorerBrowser? _explorerBrowser;
    private WindowsFormsHost? _windowsFormsHost;
    /// <summary>
    /// Set only by NavigationComplete, and only to a location that exists as a directory; Search
    /// falls back to it when the current location is not a directory.
    /// </summary>
    private string? _folderPath;

    public event EventHandler<string>? Navigated;
    public event EventHandler<IReadOnlyList<string>>? SelectionChanged;
    public event EventHandler<NavigationStateEventArgs>? NavigationStateChanged;

    public ExplorerPanel(ILogger logger)
    {
        _logger = logger;
        InitializeComponent();
        Loaded += OnLoaded;
    }

    public ExplorerPanel()
    {
        _logger = null;
        InitializeComponent();
        Loaded += OnLoaded;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Loaded can fire again each time the control re-enters the visual tree; this guard keeps
        // a single browser and a single set of event subscriptions.
        if (_explorerBrowser != null) return;

        _windowsFormsHost = new WindowsFormsHost();
        _explorerBrowser = new ExplorerBrowser();
        _explorerBrowser.NavigationComplete += ExplorerBrowser_NavigationComplete;
        _explorerBrowser.SelectionChanged += ExplorerBrowser_SelectionChanged;

        // Hides the browser's commands pane.
        _explorerBrowser.NavigationOptions.PaneVisibility.Commands = PaneVisibilityState.Hide;

        _windowsFormsHost.Child = _explorerBrowser;
        ExplorerHost.Content = _windowsFormsHost;

        // Navigate to Documents by default
        var documentsPath = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        _explorerBrowser.Navigate(ShellObject.FromParsingName(documentsPath));
    }

    public void NavigateTo(string path)
    {
        if (_explorerBrowser == null) return;
        
        try
        {
            // Parsing or navigating an unknown path throws; the exception is logged and no event
            // is raised.
            _explorerBrowser.Navigate(ShellObject.FromParsingName(path));
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "Navigation failed to {Path}", path);
        }
    }

    public void NavigateBack()
    {
        try
        {
            // The null-coalescing false also covers the browser not having been created yet.
            if (_explorerBrowser?.NavigationLog.CanNavigateBackward ?? false)
            {
                _explorerBrowser.NavigateLogLocation(NavigationLogDirection.Backward);
            }
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "Back navigation failed");
        }
    }

    public void NavigateForward()
    {
        try
        {
            if (_explorerBrowser?.NavigationLog.CanNavigateForward ?? false)
            {
                _explorerBrowser.NavigateLogLocation(NavigationLogDirection.Forward);
            }
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "Forward navigation failed");
        }
    }

    public void NavigateUp()
    {
        var currentPath = GetCurrentPath();
        if (currentPath != null)
        {
            // GetParent returns null at a root such as C:\, so Up does nothing there; for
            // C:\Users\A it yields C:\Users.
            var parent = System.IO.Directory.GetParent(currentPath);
            if (parent != null)
            {
                NavigateTo(parent.FullName);
            }
        }
    }

    public void Refresh()
    {
        var currentPath = GetCurrentPath();
        if (currentPath != null)
        {
            // Navigating again to the same path reloads the view, but only when the current
            // location is a real directory.
            NavigateTo(currentPath);
        }
    }

    public void Search(string searchText)
    {
        if (_explorerBrowser == null) return;
        // In the search view the current location is no folder: search the folder last shown
        var currentPath = GetCurrentPath() ?? _folderPath;
        if (currentPath == null) return;

        try
        {
            // An empty or whitespace query leaves search mode by reopening the folder itself.
            if (string.IsNullOrWhiteSpace(searchText))
            {
                // Navigate back to plain folder view
                _explorerBrowser.Navigate(ShellObject.FromParsingName(currentPath));
                return;
            }

            // Search only the current folder
            var searchPath = $@"search-ms:displayname=Search&crumb=location:{Uri.EscapeDataString(currentPath)}&crumb={Uri.EscapeDataString(searchText)}";
            _explorerBrowser.Navigate(ShellObject.FromParsingName(searchPath));
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "Search failed");
        }
    }

    public string? GetCurrentPath()
    {
        try
        {
            // Virtual shell locations and search views can have parsing names that are not
            // directories; the Directory.Exists check returns null for them, and any exception
            // also ends in null.
            var path = _explorerBrowser?.NavigationLog.CurrentLocation?.ParsingName;
            if (!string.IsNullOrEmpty(path) && System.IO.Directory.Exists(path))
                return path;
        }
        catch
        {
            // ignore
        }

        return null;
    }

    private void BreadcrumbBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (DataContext is ViewModels.MainViewModel vm)
        {
            vm.Explorer.BeginEditPathCommand.Execute(null);
            // Focus and SelectAll are queued at Input priority rather than called directly, so
            // they run after this handler returns and after any higher-priority dispatcher work
            // the command queued.
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input, new Action(() =>
            {
                PathEditBox.Focus();
                PathEditBox.SelectAll();
            }));
        }
    }

    private void PathEditBox_LostFocus(object sender, RoutedEventArgs e)
    {
        if (DataContext is ViewModels.MainViewModel vm)
        {
            // Losing focus cancels the edit, so clicking elsewhere throws away whatever path was
            // typed.
            vm.Explorer.CancelEditPathCommand.Execute(null);
        }
    }

    private void ExplorerBrowser_NavigationComplete(object? sender, NavigationCompleteEventArgs e)
    {
        var path = e.NewLocation?.ParsingName;
        // Locations that are not real directories, such as search results, neither update
        // _folderPath nor raise events.
        if (!string.IsNullOrEmpty(path) && System.IO.Directory.Exists(path))
        {
            _folderPath = path;
            // Invoke runs on the UI thread and blocks until it finishes, and the back and forward
            // flags are read only after the Navigated handlers have run.
            Dispatcher.Invoke(() =>
            {
                Navigated?.Invoke(this, path);
                
                if (_explorerBrowser != null)
                {
                    NavigationStateChanged?.Invoke(this, new NavigationStateEventArgs(
                        _explorerBrowser.NavigationLog.CanNavigateBackward,
                        _explorerBrowser.NavigationLog.CanNavigateForward));
                }
            });
        }
    }

    private void ExplorerBrowser_SelectionChanged(object? sender, System.EventArgs e)
    {
        try
        {
            // Keeps files only, not folders, and reports display names rather than full paths; the
            // list is empty when there is no browser or no selection.
            var selectedFiles = _explorerBrowser?.SelectedItems?
                .Where(item => !System.IO.Directory.Exists(item.ParsingName))
                .Select(item => item.Name).ToList() ?? new List<string>();

            Dispatcher.Invoke(() =>
            {
                SelectionChanged?.Invoke(this, selectedFiles);
            });
        }
        catch (COMException)
        {
        }
    }

    public void Dispose()
    {
        if (_explorerBrowser != null)
        {
            // The handlers are detached before the browser is disposed.
            _explorerBrowser.NavigationComplete -= ExplorerBrowser_NavigationComplete;
            _explorerBrowser.SelectionChanged -= ExplorerBrowser_SelectionChanged;
            _explorerBrowser.Dispose();
        }
    }
}

/// <summary>
/// An immutable snapshot of whether the navigation log allowed back and forward moves at the moment
/// navigation completed.
/// </summary>
public class NavigationStateEventArgs : EventArgs
{
    public NavigationStateEventArgs(bool canGoBack, bool canGoForward)
    {
        CanGoBack = canGoBack;
        CanGoForward = canGoForward;
    }

    public bool CanGoBack { get; }
    public bool CanGoForward { get; }
}
