/*
 * Paints the tab bar: a full-width background, then a filled tab shape at SelectedTabOffset with
 * rounded top corners and outward concave flares at its base, then an outline of that shape. Every
 * property is registered with AffectsRender, so changing the offset, width, radii or brushes makes
 * WPF call OnRender again. The fill and the outline trace the same points in the same order. The
 * fill is a closed figure, while the outline is an open figure that runs along the bottom edge,
 * around the tab and on to the right edge, leaving the bottom under the tab unstroked.
 */
using System.Windows;
using System.Windows.Media;

namespace ObtaRix.AppWindow.Controls;

/// <summary>
/// Draws the tab bar background with the shape of the active tab.
/// The selected tab appears merged with the content area below via concave curves.
/// </summary>
public class TabBarBackground : FrameworkElement
{
    public static readonly DependencyProperty SelectedTabOffsetProperty =
        DependencyProperty.Register(nameof(SelectedTabOffset), typeof(double), typeof(TabBarBackground),
            new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty SelectedTabWidthProperty =
        DependencyProperty.Register(nameof(SelectedTabWidth), typeof(double), typeof(TabBarBackground),
            new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// Defaults to 10, so with no binding the tab's flat top sits 10 units below the top of the
    /// bar.
    /// </summary>
    public static readonly DependencyProperty TabTopOffsetProperty =
        DependencyProperty.Register(nameof(TabTopOffset), typeof(double), typeof(TabBarBackground),
            new FrameworkPropertyMetadata(10.0, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty CurveRadiusProperty =
        DependencyProperty.Register(nameof(CurveRadius), typeof(double), typeof(TabBarBackground),
            new FrameworkPropertyMetadata(8.0, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty TopCornerRadiusProperty =
        DependencyProperty.Register(nameof(TopCornerRadius), typeof(double), typeof(TabBarBackground),
            new FrameworkPropertyMetadata(8.0, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty BackgroundBrushProperty =
        DependencyProperty.Register(nameof(BackgroundBrush), typeof(Brush), typeof(TabBarBackground),
            new FrameworkPropertyMetadata(SystemColors.ControlBrush, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty SelectedTabBrushProperty =
        DependencyProperty.Register(nameof(SelectedTabBrush), typeof(Brush), typeof(TabBarBackground),
            new FrameworkPropertyMetadata(SystemColors.WindowBrush, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty TabBorderBrushProperty =
        DependencyProperty.Register(nameof(TabBorderBrush), typeof(Brush), typeof(TabBarBackground),
            new FrameworkPropertyMetadata(SystemColors.ControlLightBrush, FrameworkPropertyMetadataOptions.AffectsRender));

    public double SelectedTabOffset
    {
        get => (double)GetValue(SelectedTabOffsetProperty);
        set => SetValue(SelectedTabOffsetProperty, value);
    }

    public double SelectedTabWidth
    {
        get => (double)GetValue(SelectedTabWidthProperty);
        set => SetValue(SelectedTabWidthProperty, value);
    }

    /// <summary>
    /// The Y coordinate where the selected tab's flat top begins (top of the rounded rectangle).
    /// This equals the distance from the top of the tab bar to the tab's TopLeft corner.
    /// </summary>
    public double TabTopOffset
    {
        get => (double)GetValue(TabTopOffsetProperty);
        set => SetValue(TabTopOffsetProperty, value);
    }

    public double CurveRadius
    {
        get => (double)GetValue(CurveRadiusProperty);
        set => SetValue(CurveRadiusProperty, value);
    }

    /// <summary>
    /// Corner radius for the tab's top-left and top-right corners.
    /// </summary>
    public double TopCornerRadius
    {
        get => (double)GetValue(TopCornerRadiusProperty);
        set => SetValue(TopCornerRadiusProperty, value);
    }

    public Brush BackgroundBrush
    {
        get => (Brush)GetValue(BackgroundBrushProperty);
        set => SetValue(BackgroundBrushProperty, value);
    }

    public Brush SelectedTabBrush
    {
        get => (Brush)GetValue(SelectedTabBrushProperty);
        set => SetValue(SelectedTabBrushProperty, value);
    }

    public Brush TabBorderBrush
    {
        get => (Brush)GetValue(TabBorderBrushProperty);
        set => SetValue(TabBorderBrushProperty, value);
    }

    /// <summary>
    /// Worked example with w=400, h=40, offset=100, width=120, r=8, topR=8, topY=10: the fill
    /// starts at (92,40), arcs to (100,32), rises to (100,18), arcs to (108,10), runs to (212,10),
    /// arcs to (220,18), drops to (220,32), arcs to (228,40) and then closes along the bottom.
    /// </summary>
    protected override void OnRender(DrawingContext dc)
    {
        base.OnRender(dc);
        var w = ActualWidth;
        var h = ActualHeight;
        // A zero size, which occurs before the first layout, draws nothing at all.
        if (w <= 0 || h <= 0)
            return;

        // Background
        dc.DrawRectangle(BackgroundBrush, null, new Rect(0, 0, w, h));

        var tabWidth = SelectedTabWidth;
        // With no selected tab width only the plain background is drawn, with no tab and no
        // underline.
        if (tabWidth <= 0)
            return;

        var offset = SelectedTabOffset;
        var r = CurveRadius;
        var topR = TopCornerRadius;
        var topY = TabTopOffset;

        // Selected tab fill: rounded top corners and concave curves on both sides
        // at the bottom towards the content area.
        var selectedPath = new StreamGeometry();
        using (var sgc = selectedPath.Open())
        {
            // Start at bottom-left of the tab + concave curve inward
            if (offset >= r)
            {
                sgc.BeginFigure(new Point(offset - r, h), isFilled: true, isClosed: true);
                // The counterclockwise sweep bends the arc outward so the tab base flares into the
                // area below; the clockwise arcs further on give the convex top corners.
                sgc.ArcTo(new Point(offset, h - r), new Size(r, r), 0, false, SweepDirection.Counterclockwise, false, true);
            }
            else
            {
                sgc.BeginFigure(new Point(offset, h), isFilled: true, isClosed: true);
            }

            // Left edge up to top-left corner
            sgc.LineTo(new Point(offset, topY + topR), false, false);

            // Top-left corner
            sgc.ArcTo(new Point(offset + topR, topY), new Size(topR, topR), 0, false, SweepDirection.Clockwise, false, true);

            // Top edge
            sgc.LineTo(new Point(offset + tabWidth - topR, topY), false, false);

            // Top-right corner
            sgc.ArcTo(new Point(offset + tabWidth, topY + topR), new Size(topR, topR), 0, false, SweepDirection.Clockwise, false, true);

            // Right edge down to bottom-right corner
            sgc.LineTo(new Point(offset + tabWidth, h - r), false, false);

            // Concave curve at bottom-right
            if (offset + tabWidth + r < w)
            {
                sgc.ArcTo(new Point(offset + tabWidth + r, h), new Size(r, r), 0, false, SweepDirection.Counterclockwise, false, true);
            }
            else
            {
                sgc.LineTo(new Point(offset + tabWidth, h), false, false);
            }
        }
        // A frozen geometry cannot change afterwards, so WPF does not have to track it for
        // changes.
        selectedPath.Freeze();
        dc.DrawGeometry(SelectedTabBrush, null, selectedPath);

        // Border outline with gap at the bottom (where tab merges with content)
        var borderPen = new Pen(TabBorderBrush, 1);
        borderPen.Freeze();

        // Tab outline: underline from start → concave curve → around the tab → concave curve → underline to end
        var outlinePath = new StreamGeometry();
        using (var sgc = outlinePath.Open())
        {
            // An unfilled, unclosed figure: because it is never closed, no segment is drawn back
            // along the bottom under the tab, and that gap is what makes the tab look joined to
            // the content.
            sgc.BeginFigure(new Point(0, h), false, false);
            if (offset >= r)
            {
                sgc.LineTo(new Point(offset - r, h), true, false);
                sgc.ArcTo(new Point(offset, h - r), new Size(r, r), 0, false, SweepDirection.Counterclockwise, true, true);
            }
            else
            {
                // Without room for the left flare, the underline stops at the tab's left edge,
                // which then rises straight up.
                sgc.LineTo(new Point(offset, h), true, false);
            }
            sgc.LineTo(new Point(offset, topY + topR), true, false);
            sgc.ArcTo(new Point(offset + topR, topY), new Size(topR, topR), 0, false, SweepDirection.Clockwise, true, true);
            sgc.LineTo(new Point(offset + tabWidth - topR, topY), true, false);
            sgc.ArcTo(new Point(offset + tabWidth, topY + topR), new Size(topR, topR), 0, false, SweepDirection.Clockwise, true, true);
            sgc.LineTo(new Point(offset + tabWidth, h - r), true, false);
            if (offset + tabWidth + r < w)
            {
                sgc.ArcTo(new Point(offset + tabWidth + r, h), new Size(r, r), 0, false, SweepDirection.Counterclockwise, true, true);
            }
            else
            {
                sgc.LineTo(new Point(offset + tabWidth, h), true, false);
            }
            // Finishes the underline to the right edge; in the example it runs from (228,40) to
            // (400,40).
            sgc.LineTo(new Point(w, h), true, false);
        }
        outlinePath.Freeze();
        dc.DrawGeometry(null, borderPen, outlinePath);
    }
}
