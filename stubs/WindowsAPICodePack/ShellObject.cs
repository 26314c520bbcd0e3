// Stand-in for the Windows API Code Pack's ShellObject (the package is not served here):
// a file-system location (or a search-ms: query) known by its parsing name. Only what the explorer panel calls.
namespace Microsoft.WindowsAPICodePack.Shell;

/// <summary>
/// A location in the shell: a folder, a file, or a search.
/// </summary>
public class ShellObject
{
    private ShellObject(string parsingName)
    {
        ParsingName = parsingName;
    }

    /// <summary>
    /// Gets the full path (or search-ms: query) of the location.
    /// </summary>
    public string ParsingName { get; }

    /// <summary>
    /// Gets the display name: the file or folder name, or the whole path for a root.
    /// </summary>
    public string Name => Path.GetFileName(ParsingName.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)) is { Length: > 0 } name
        ? name
        : ParsingName;

    /// <summary>
    /// Creates the shell object for a path or a search-ms: query.
    /// </summary>
    /// <exception cref="ArgumentException">The path does not exist.</exception>
    public static ShellObject FromParsingName(string parsingName)
    {
        if (!parsingName.StartsWith("search-ms:", StringComparison.OrdinalIgnoreCase)
            && !Directory.Exists(parsingName) && !File.Exists(parsingName))
        {
            throw new ArgumentException($"No such file or folder: {parsingName}", nameof(parsingName));
        }
        return new ShellObject(parsingName);
    }
}
