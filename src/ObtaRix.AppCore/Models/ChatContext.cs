namespace ObtaRix.AppCore.Models;

/// <summary>
/// Represents the current context for an AI chat session.
/// </summary>
public class ChatContext
{
    /// <summary>
    /// Gets the working folder path.
    /// </summary>
    public string WorkingFolder { get; }

    /// <summary>
    /// Gets the selected files.
    /// </summary>
    public IReadOnlyList<string> SelectedFiles { get; }

    /// <summary>
    /// Creates a chat context object.
    /// </summary>
    /// <param name="workingFolder">The current working folder.</param>
    /// <param name="selectedFiles">The selected files (optional).</param>
    public ChatContext(string workingFolder, IReadOnlyList<string>? selectedFiles = null)
    {
        WorkingFolder = workingFolder;
        // The list is copied, so later changes to the caller's list don't show here; null becomes
        // empty, so SelectedFiles is never null.
        SelectedFiles = selectedFiles?.ToList() ?? [];
    }
}
