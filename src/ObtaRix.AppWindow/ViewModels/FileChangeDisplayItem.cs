using System.IO;
using ObtaRix.AppCore.Models;

namespace ObtaRix.AppWindow.ViewModels;

/// <summary>
/// A file change as the changes list shows it: file name, change type, sizes and diff.
/// </summary>
public class FileChangeDisplayItem
{
    /// <summary>
    /// SizeText drops missing sizes: an added file shows "1,024 B", and a modified one "1,024 B →
    /// 2,048 B". Diff prefers the binary note over any text.
    /// </summary>
    public FileChangeDisplayItem(FileChange change)
    {
        Change = change;
    }

    /// <summary>
    /// Gets the change shown.
    /// </summary>
    public FileChange Change { get; }

    /// <summary>
    /// Gets the file's name.
    /// </summary>
    public string FileName => Path.GetFileName(Change.FilePath);

    /// <summary>
    /// Gets how the file changed.
    /// </summary>
    public FileChangeType ChangeType => Change.ChangeType;

    /// <summary>
    /// Gets the size before and after the change, as far as the file existed.
    /// </summary>
    public string SizeText => string.Join(" → ", new[] { Change.OldSizeBytes, Change.NewSizeBytes }.OfType<long>().Select(size => $"{size:N0} B"));

    /// <summary>
    /// Gets the diff of a text file, or a note for a binary file.
    /// </summary>
    public string Diff => Change.IsBinary ? "(binary file)" : Change.ContentDiff ?? string.Empty;
}
