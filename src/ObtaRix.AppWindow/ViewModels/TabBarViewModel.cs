using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace ObtaRix.AppWindow.ViewModels;

/// <summary>
/// ViewModel for managing the tab bar collection and tab selection.
/// </summary>
public partial class TabBarViewModel : ObservableObject
{
    private ExplorerTab? _selectedTab;

    /// <summary>
    /// All open tabs.
    /// </summary>
    public ObservableCollection<ExplorerTab> Tabs { get; } = new();

    /// <summary>
    /// The currently selected tab.
    /// </summary>
    public ExplorerTab? SelectedTab
    {
        get => _selectedTab;
        set
        {
            // Assigning the tab that is already selected raises neither notification nor event.
            if (_selectedTab != value)
            {
                _selectedTab = value;
                OnPropertyChanged();
                // The event fires after PropertyChanged and may carry null.
                SelectedTabChanged?.Invoke(this, value);
            }
        }
    }

    /// <summary>
    /// Raised when the selected tab changes.
    /// </summary>
    public event EventHandler<ExplorerTab?>? SelectedTabChanged;

    #region Commands

    [RelayCommand]
    private void AddTab()
    {
        var tab = new ExplorerTab();
        Tabs.Add(tab);
        SelectedTab = tab;
    }

    [RelayCommand]
    private void CloseTab(ExplorerTab? tab)
    {
        // The last remaining tab is never closed.
        if (tab == null || Tabs.Count <= 1)
            return;

        // Don't close the main tab (first tab)
        if (Tabs.IndexOf(tab) == 0)
            return;

        // The index is taken before removal. Math.Min then selects the tab that slid into that
        // slot, or the new last tab. For example, closing index 2 of 3 tabs selects index 1.
        var index = Tabs.IndexOf(tab);
        Tabs.Remove(tab);

        // Select adjacent tab when closing the current tab
        if (SelectedTab == tab)
        {
            SelectedTab = Tabs[Math.Min(index, Tabs.Count - 1)];
        }
    }

    [RelayCommand]
    private void SelectTab(ExplorerTab? tab)
    {
        SelectedTab = tab;
    }

    #endregion
}
