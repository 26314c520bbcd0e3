using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using ObtaRix.AppCore.Models;

namespace ObtaRix.AppWindow.ViewModels;

/// <summary>
/// Represents a single explorer tab with its own chat session and state.
/// </summary>
public partial class ExplorerTab : ObservableObject
{
    public ExplorerTab()
    {
        Session = new ChatSession();
    }

    /// <summary>
    /// The chat session for this tab.
    /// </summary>
    public ChatSession Session { get; }

    /// <summary>
    /// The display title for the tab.
    /// </summary>
    [ObservableProperty]
    private string _title = "New Tab";

    /// <summary>
    /// The folder path this tab is browsing.
    /// </summary>
    [ObservableProperty]
    private string? _folderPath;

    /// <summary>
    /// Called when FolderPath changes. Syncs to Session and updates tab title.
    /// </summary>
    partial void OnFolderPathChanged(string? value)
    {
        if (!string.IsNullOrEmpty(value))
        {
            // TrimEnd removes trailing separators first, so a path ending in a separator such as
            // "C:\Work\Repo\" gives "Repo" and not an empty name.
            Title = Path.GetFileName(value.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)) 
                    ?? value;
        }
        
        // Sync to session while it is still empty and idle
        if (Session.IsEmpty && !Session.IsBusy && !string.IsNullOrEmpty(value))
        {
            // The folder is copied only while the session is empty and not busy, so a session that
            // is already in use keeps the folder it started with.
            Session.FolderPath = value;
        }
    }

    /// <summary>
    /// The currently selected file paths for building task prompts.
    /// </summary>
    [ObservableProperty]
    private IReadOnlyList<string> _selectedFiles = Array.Empty<string>();
}
