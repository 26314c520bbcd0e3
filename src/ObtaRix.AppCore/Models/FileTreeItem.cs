namespace ObtaRix.AppCore.Models;

/// <summary>
/// A file in a folder's file list: its name, its path relative to the folder and its size in bytes.
/// </summary>
public record FileTreeItem(
    string Name,
    string RelativePath,
    long Size);
