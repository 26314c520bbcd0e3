/*
 * Tests the tab bar, a single explorer tab and the explorer view model without a window. Tab rules
 * are read from the sequence SelectedTabChanged raises. A tab's folder sets its title and reaches
 * its session only while that session is empty. Breadcrumbs, path editing, navigation buttons and
 * debounced search are checked through a TestNavigator that records each call as a string.
 */
using ObtaRix.AppWindow.ViewModels;

namespace ObtaRix.Tests;

public class TabBarViewModelTests
{
    [Fact]
    public void AddCloseAndSelect_FollowTheTabRules()
    {
        var tabs = new TabBarViewModel();
        var selected = new List<ExplorerTab?>();
        tabs.SelectedTabChanged += (_, tab) => selected.Add(tab);

        // The bar starts empty, so this first tab is the only one, and closing it must be refused.
        tabs.AddTabCommand.Execute(null);
        var first = tabs.SelectedTab!;
        tabs.CloseTabCommand.Execute(first);
        Assert.Single(tabs.Tabs); // the only tab stays

        tabs.AddTabCommand.Execute(null);
        tabs.AddTabCommand.Execute(null);
        var (second, third) = (tabs.Tabs[1], tabs.Tabs[2]);
        Assert.Same(third, tabs.SelectedTab);

        // The first tab stays even when others exist.
        tabs.CloseTabCommand.Execute(first);
        Assert.Equal(3, tabs.Tabs.Count); // never the first tab

        tabs.SelectTabCommand.Execute(second);
        tabs.CloseTabCommand.Execute(second);
        // Closing the selected middle tab hands selection to its neighbour, here the third tab.
        Assert.Same(third, tabs.SelectedTab); // the closed selected tab hands over to its neighbour

        tabs.CloseTabCommand.Execute(third);
        Assert.Same(first, tabs.SelectedTab);
        // Selection events in order: the three adds, the explicit select, then one for each of the
        // two closes.
        Assert.Equal(new[] { first, second, third, second, third, first }, selected);
    }

    [Fact]
    public void TabFolder_TitlesTheTabAndFollowsToTheEmptySessionOnly()
    {
        var tab = new ExplorerTab();
        var folder = TestEnvironment.CreateFolder();

        // While the session has no messages, the folder sets both the tab title (the folder's
        // name) and the session's folder; after a message is added, a new folder no longer reaches
        // the session.
        tab.FolderPath = folder;
        Assert.Equal(Path.GetFileName(folder), tab.Title);
        Assert.Equal(folder, tab.Session.FolderPath);

        tab.Session.Messages.Add(new ObtaRix.AppCore.ViewModels.ChatMessageViewModel("user", "hi"));
        tab.FolderPath = Path.GetTempPath();
        Assert.Equal(folder, tab.Session.FolderPath);
    }
}

public class ExplorerViewModelTests
{
    private readonly ExplorerViewModel _explorer = new();
    private readonly TestNavigator _navigator = new();
    /// <summary>
    /// Creating sub/x.txt makes the "sub" folder exist for the breadcrumb and path tests.
    /// </summary>
    private readonly string _folder = TestEnvironment.CreateFolder(("sub/x.txt", "x"));

    public ExplorerViewModelTests() => _explorer.SetNavigator(_navigator);

    [Fact]
    public void OnNavigated_BuildsTheBreadcrumbs()
    {
        _explorer.OnNavigated(Path.Combine(_folder, "sub"));

        var segments = _explorer.BreadcrumbSegments;
        Assert.True(segments[0].IsFirst);
        Assert.All(segments.Skip(1), s => Assert.False(s.IsFirst));
        // Only the last two segments are compared, because the segments before them depend on
        // where the temporary folder sits.
        Assert.Equal(new[] { Path.GetFileName(_folder), "sub" }, segments.TakeLast(2).Select(s => s.Name));
        Assert.Equal(Path.Combine(_folder, "sub"), segments[^1].FullPath);
        Assert.True(_explorer.CanNavigateUp);

        _explorer.NavigateBreadcrumbCommand.Execute(segments[^2].FullPath);
        Assert.Equal($"to {_folder}", _navigator.Calls[^1]);
    }

    [Fact]
    public void EditPath_CommitsAFolderAndCancels()
    {
        _explorer.OnNavigated(_folder);
        // With the navigator's current path set, the typed " sub " is trimmed and resolved against
        // it, giving the folder's "sub" child.
        _navigator.CurrentPath = _folder;

        _explorer.BeginEditPathCommand.Execute(null);
        Assert.True(_explorer.IsEditingPath);
        Assert.Equal(_folder, _explorer.PathText);

        _explorer.PathText = " sub ";
        _explorer.CommitPathCommand.Execute(null);
        Assert.False(_explorer.IsEditingPath);
        Assert.Equal($"to {Path.Combine(_folder, "sub")}", _navigator.Calls[^1]);

        _explorer.BeginEditPathCommand.Execute(null);
        _explorer.CancelEditPathCommand.Execute(null);
        Assert.False(_explorer.IsEditingPath);
    }

    [Fact]
    public void NavigationCommandsAndState_ReachTheNavigator()
    {
        _explorer.UpdateNavigationState(true, false);
        Assert.True(_explorer.CanNavigateBack);
        Assert.False(_explorer.CanNavigateForward);

        // The commands are run directly, so "forward" is still recorded even though
        // CanNavigateForward was just set false.
        _explorer.NavigateBackCommand.Execute(null);
        _explorer.NavigateForwardCommand.Execute(null);
        _explorer.NavigateUpCommand.Execute(null);
        _explorer.RefreshExplorerCommand.Execute(null);
        Assert.Equal(new[] { "back", "forward", "up", "refresh" }, _navigator.Calls);
    }

    [Fact]
    public async Task Search_ReachesTheNavigatorOnceTypingPauses()
    {
        // Two quick edits followed by a 700 ms pause must yield a single search for the last text
        // only.
        _explorer.SearchText = "re";
        _explorer.SearchText = "report";
        Assert.True(_explorer.HasSearchText);

        await Task.Delay(700);
        Assert.Equal(new[] { "search report" }, _navigator.Calls);

        // Navigating clears the search text, and the pause that follows must not start a new
        // search.
        _explorer.OnNavigated(_folder);
        Assert.Equal("", _explorer.SearchText);
        await Task.Delay(700);
        Assert.Equal(new[] { "search report" }, _navigator.Calls);
    }
}
