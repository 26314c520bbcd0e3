/*
 * Backs an explorer toolbar with back, forward, up and refresh commands, breadcrumbs, an editable
 * path box and a debounced search box. Commands forward to the navigator given to SetNavigator and
 * do nothing until one is set. OnNavigated and UpdateNavigationState refresh the breadcrumbs and
 * the enabled flags after a move. Typing restarts a 300 ms wait before Search runs, and
 * OnNavigated cancels any pending wait.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ObtaRix.AppWindow.Controls;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;

namespace ObtaRix.AppWindow.ViewModels;

public partial class ExplorerViewModel : ObservableObject
{
    private IExplorerNavigator? _navigator;
    /// <summary>
    /// Belongs to the latest pending search wait; each keystroke cancels and replaces it, so only
    /// text left unchanged for 300 ms reaches the navigator.
    /// </summary>
    private CancellationTokenSource? _searchDebounce;

    public ObservableCollection<BreadcrumbSegment> BreadcrumbSegments { get; } = new();

    private string _searchText = string.Empty;
    /// <summary>
    /// Setting this property starts a debounced search, while OnNavigated writes the backing field
    /// directly so it can clear the box without searching.
    /// </summary>
    public string SearchText
    {
        get => _searchText;
        set
        {
            if (_searchText != value)
            {
                _searchText = value;
                OnPropertyChanged(nameof(SearchText));
                OnPropertyChanged(nameof(HasSearchText));
                OnSearchTextChanged();
            }
        }
    }

    public bool HasSearchText => !string.IsNullOrEmpty(SearchText);

    [ObservableProperty]
    private bool _canNavigateBack;

    [ObservableProperty]
    private bool _canNavigateForward;

    [ObservableProperty]
    private bool _canNavigateUp;

    [ObservableProperty]
    private bool _isEditingPath;

    [ObservableProperty]
    private string _pathText = string.Empty;

    public void SetNavigator(IExplorerNavigator navigator) => _navigator = navigator;

    [RelayCommand]
    private void NavigateBack() => _navigator?.NavigateBack();

    [RelayCommand]
    private void NavigateForward() => _navigator?.NavigateForward();

    [RelayCommand]
    private void NavigateUp() => _navigator?.NavigateUp();

    [RelayCommand]
    private void RefreshExplorer() => _navigator?.Refresh();

    [RelayCommand]
    private void NavigateBreadcrumb(string path) => _navigator?.NavigateTo(path);

    [RelayCommand]
    private void BeginEditPath()
    {
        var lastSegment = BreadcrumbSegments.LastOrDefault();
        // The last segment is the current folder, so the box opens on it; before any navigation it
        // opens empty.
        PathText = lastSegment?.FullPath ?? string.Empty;
        IsEditingPath = true;
    }

    [RelayCommand]
    private void CommitPath()
    {
        var raw = PathText.Trim();
        // Editing ends even when the input is empty or cannot be resolved.
        IsEditingPath = false;
        if (string.IsNullOrEmpty(raw)) return;

        var basePath = _navigator?.GetCurrentPath();
        try
        {
            // Relative input resolves against the current folder, e.g. ".." typed in C:\Data\Logs
            // gives C:\Data.
            var fullPath = basePath is not null
                ? Path.GetFullPath(raw, basePath)
                : Path.GetFullPath(raw);

            if (Directory.Exists(fullPath))
            {
                _navigator?.NavigateTo(fullPath);
                return;
            }
        }
        catch { }

        // Not a folder — try to open as a URL or file
        try
        {
            // Reached when the text is not an existing folder or cannot be parsed as a path; shell
            // execute hands the raw text to the system to open as a file or URL, and any failure
            // is swallowed so the box just closes.
            Process.Start(new ProcessStartInfo
            {
                FileName = raw,
                WorkingDirectory = basePath ?? Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                UseShellExecute = true,
            });
        }
        catch
        {
        }
    }

    [RelayCommand]
    private void CancelEditPath() => IsEditingPath = false;

    public void OnNavigated(string folderPath)
    {
        IsEditingPath = false;
        UpdateBreadcrumbs(folderPath);
        // At a drive root GetParent returns null, which disables Up.
        CanNavigateUp = Directory.GetParent(folderPath) is not null;
        // Clear the search box without searching again: the folder is already shown
        _searchDebounce?.Cancel();
        _searchText = string.Empty;
        OnPropertyChanged(nameof(SearchText));
        OnPropertyChanged(nameof(HasSearchText));
    }

    public void UpdateNavigationState(bool canGoBack, bool canGoForward)
    {
        CanNavigateBack = canGoBack;
        CanNavigateForward = canGoForward;
    }

    public void NavigateTo(string path) => _navigator?.NavigateTo(path);

    public string? GetCurrentPath() => _navigator?.GetCurrentPath();

    private void UpdateBreadcrumbs(string folderPath)
    {
        BreadcrumbSegments.Clear();
        foreach (var segment in ParseBreadcrumbs(folderPath))
            BreadcrumbSegments.Add(segment);
    }

    /// <summary>
    /// Pushing each parent onto a stack makes enumeration start at the root: C:\Data\Logs yields
    /// "C:", "Data" and "Logs" with full paths C:\, C:\Data and C:\Data\Logs, and only the first is
    /// marked IsFirst.
    /// </summary>
    private static List<BreadcrumbSegment> ParseBreadcrumbs(string folderPath)
    {
        var segments = new List<BreadcrumbSegment>();
        var stack = new Stack<DirectoryInfo>();
        var current = new DirectoryInfo(folderPath);
        while (current != null)
        {
            stack.Push(current);
            current = current.Parent;
        }

        bool isFirst = true;
        foreach (var dir in stack)
        {
            // A root has an empty or unhelpful Name, so its full path is shown with the trailing
            // separator trimmed, e.g. "C:\" becomes "C:".
            var name = dir.Parent == null
                ? dir.FullName.TrimEnd(Path.DirectorySeparatorChar)
                : dir.Name;
            segments.Add(new BreadcrumbSegment { Name = name, FullPath = dir.FullName, IsFirst = isFirst });
            isFirst = false;
        }
        return segments;
    }

    private async void OnSearchTextChanged()
    {
        _searchDebounce?.Cancel();
        _searchDebounce = new CancellationTokenSource();
        var token = _searchDebounce.Token;

        try
        {
            await Task.Delay(300, token);
            // Cancellation can arrive just after the delay completes, so the token is checked
            // again before searching.
            if (!token.IsCancellationRequested)
                _navigator?.Search(SearchText);
        }
        catch (TaskCanceledException)
        {
        }
    }
}
