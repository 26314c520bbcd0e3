// Stand-in for the Windows API Code Pack's ExplorerBrowser (the package is not served here): instead of
// hosting the Windows Shell view, a plain WinForms list of a folder's entries. It opens a folder on
// double-click, keeps the back/forward log, reports the selection, and answers a search-ms: query with
// the entries under its location whose names hold the searched text. Only what the explorer panel calls.
using System.Windows.Forms;
using Microsoft.WindowsAPICodePack.Controls;
using Microsoft.WindowsAPICodePack.Shell;

namespace Microsoft.WindowsAPICodePack.Controls.WindowsForms;

/// <summary>
/// Lists the entries of a folder and lets the user open folders and select entries.
/// </summary>
public class ExplorerBrowser : UserControl
{
    private readonly ListView _list = new()
    {
        Dock = DockStyle.Fill,
        View = View.Details,
        FullRowSelect = true,
        MultiSelect = true
    };

    public ExplorerBrowser()
    {
        _list.Columns.Add("Name", 320);
        _list.Columns.Add("Size", 100, HorizontalAlignment.Right);
        _list.DoubleClick += (_, _) =>
        {
            if (SelectedItems.FirstOrDefault() is { } item && Directory.Exists(item.ParsingName))
            {
                Navigate(item);
            }
        };
        _list.SelectedIndexChanged += (_, _) => SelectionChanged?.Invoke(this, EventArgs.Empty);
        Controls.Add(_list);
    }

    /// <summary>Raised when a location has been shown.</summary>
    public event EventHandler<NavigationCompleteEventArgs>? NavigationComplete;

    /// <summary>Raised when the selected entries change.</summary>
    public event EventHandler? SelectionChanged;

    /// <summary>Gets the options of the browser's panes.</summary>
    public ExplorerBrowserNavigationOptions NavigationOptions { get; } = new();

    /// <summary>Gets the back/forward log.</summary>
    public ExplorerBrowserNavigationLog NavigationLog { get; } = new();

    /// <summary>Gets the selected entries.</summary>
    public IEnumerable<ShellObject> SelectedItems => _list.SelectedItems.Cast<ListViewItem>().Select(i => (ShellObject)i.Tag!).ToList();

    /// <summary>Shows a location and adds it to the log, dropping the locations ahead of the current one.</summary>
    public void Navigate(ShellObject location)
    {
        var log = NavigationLog;
        log.Locations.RemoveRange(log.CurrentIndex + 1, log.Locations.Count - log.CurrentIndex - 1);
        log.Locations.Add(location);
        log.CurrentIndex++;
        Show(location);
    }

    /// <summary>Moves back or forward in the log; false when there is nowhere to go.</summary>
    public bool NavigateLogLocation(NavigationLogDirection direction)
    {
        var log = NavigationLog;
        if (direction == NavigationLogDirection.Backward ? !log.CanNavigateBackward : !log.CanNavigateForward)
        {
            return false;
        }
        log.CurrentIndex += direction == NavigationLogDirection.Backward ? -1 : 1;
        Show(log.CurrentLocation!);
        return true;
    }

    private void Show(ShellObject location)
    {
        _list.BeginUpdate();
        _list.Items.Clear();
        foreach (var path in Entries(location.ParsingName))
        {
            var isFolder = Directory.Exists(path);
            _list.Items.Add(new ListViewItem(new[] { Path.GetFileName(path), isFolder ? "" : $"{new FileInfo(path).Length:N0}" })
            {
                Tag = ShellObject.FromParsingName(path)
            });
        }
        _list.EndUpdate();
        NavigationComplete?.Invoke(this, new NavigationCompleteEventArgs(location));
    }

    /// <summary>The folders then the files of a folder, or for a search-ms: query the entries matching it.</summary>
    private static IEnumerable<string> Entries(string parsingName)
    {
        var options = new EnumerationOptions { IgnoreInaccessible = true };
        if (parsingName.StartsWith("search-ms:", StringComparison.OrdinalIgnoreCase))
        {
            var crumbs = parsingName.Split('&').Where(p => p.StartsWith("crumb=")).Select(p => p["crumb=".Length..]).ToList();
            var location = crumbs.FirstOrDefault(c => c.StartsWith("location:"))?["location:".Length..];
            var text = Uri.UnescapeDataString(crumbs.LastOrDefault(c => !c.StartsWith("location:")) ?? "");
            options.RecurseSubdirectories = true;
            return location == null
                ? Enumerable.Empty<string>()
                : Directory.EnumerateFileSystemEntries(location, $"*{text}*", options);
        }
        return Directory.EnumerateDirectories(parsingName, "*", options).Order()
            .Concat(Directory.EnumerateFiles(parsingName, "*", options).Order());
    }
}
