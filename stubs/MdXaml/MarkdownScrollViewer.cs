// Stand-in for MdXaml's MarkdownScrollViewer (MdXaml is not served here): a FlowDocumentScrollViewer
// whose Markdown property is rendered by Markdig.Wpf. Only what the chat panel uses.
using System.Windows;
using System.Windows.Controls;

namespace MdXaml;

/// <summary>
/// Shows markdown text as a flow document.
/// </summary>
public class MarkdownScrollViewer : FlowDocumentScrollViewer
{
    /// <summary>
    /// The markdown text to show.
    /// </summary>
    public static readonly DependencyProperty MarkdownProperty =
        DependencyProperty.Register(nameof(Markdown), typeof(string), typeof(MarkdownScrollViewer),
            new PropertyMetadata(null, (d, e) => ((MarkdownScrollViewer)d).Document = Markdig.Wpf.Markdown.ToFlowDocument((string?)e.NewValue ?? string.Empty)));

    /// <summary>
    /// Gets or sets the markdown text to show.
    /// </summary>
    public string? Markdown
    {
        get => (string?)GetValue(MarkdownProperty);
        set => SetValue(MarkdownProperty, value);
    }
}
