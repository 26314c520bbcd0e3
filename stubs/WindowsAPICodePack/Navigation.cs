// Stand-in for the Windows API Code Pack's navigation types (the package is not served here),
// used by the stand-in ExplorerBrowser. Only what the explorer panel calls.
using Microsoft.WindowsAPICodePack.Shell;

namespace Microsoft.WindowsAPICodePack.Controls;

/// <summary>Which way to move in the navigation log.</summary>
public enum NavigationLogDirection
{
    Forward,
    Backward
}

/// <summary>Whether a pane of the browser is shown.</summary>
public enum PaneVisibilityState
{
    Show,
    Hide
}

/// <summary>Carries the location that a navigation reached.</summary>
public class NavigationCompleteEventArgs : EventArgs
{
    public NavigationCompleteEventArgs(ShellObject newLocation)
    {
        NewLocation = newLocation;
    }

    /// <summary>Gets the location reached.</summary>
    public ShellObject NewLocation { get; }
}

/// <summary>The panes of the browser.</summary>
public class ExplorerBrowserPaneVisibility
{
    /// <summary>Gets or sets whether the command bar is shown (the stand-in has none).</summary>
    public PaneVisibilityState Commands { get; set; }
}

/// <summary>How the browser shows its navigation.</summary>
public class ExplorerBrowserNavigationOptions
{
    /// <summary>Gets the visibility of the panes.</summary>
    public ExplorerBrowserPaneVisibility PaneVisibility { get; } = new();
}

/// <summary>The locations visited, with the current one.</summary>
public class ExplorerBrowserNavigationLog
{
    internal List<ShellObject> Locations { get; } = new();
    internal int CurrentIndex { get; set; } = -1;

    /// <summary>Gets whether there is a location before the current one.</summary>
    public bool CanNavigateBackward => CurrentIndex > 0;

    /// <summary>Gets whether there is a location after the current one.</summary>
    public bool CanNavigateForward => CurrentIndex < Locations.Count - 1;

    /// <summary>Gets the current location.</summary>
    public ShellObject? CurrentLocation => CurrentIndex >= 0 ? Locations[CurrentIndex] : null;
}
