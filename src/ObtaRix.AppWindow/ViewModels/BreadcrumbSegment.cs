namespace ObtaRix.AppWindow.ViewModels;

/// <summary>
/// One folder of the breadcrumb bar.
/// </summary>
public class BreadcrumbSegment
{
    /// <summary>
    /// Gets the folder's name (the whole path for a root).
    /// </summary>
    public string Name { get; init; } = string.Empty;

    /// <summary>
    /// Gets the folder's full path, where a click on the segment navigates.
    /// </summary>
    public string FullPath { get; init; } = string.Empty;

    /// <summary>
    /// Gets whether this is the first segment (no separator before it).
    /// </summary>
    public bool IsFirst { get; init; }
}
