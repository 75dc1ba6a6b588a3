using System.Windows;
using System.Windows.Media;

namespace PdfAnnotator;

public static class LayoutMeasure
{
    /// <summary>What the layout will ask for, measured from a clean slate.</summary>
    /// <remarks>
    /// A layout pass measures children only where their measure has been invalidated or
    /// the available size changed. This invalidates the measure of every element in the
    /// tree first, then measures the root with unbounded room.
    /// </remarks>
    public static Size Fresh(UIElement root)
    {
        InvalidateTree(root);
        // Unbounded room asks each element for its natural size rather than one limited by the
        // window.
        root.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        return root.DesiredSize;
    }

    private static void InvalidateTree(DependencyObject d)
    {
        // Visuals that have no measure of their own still get their children visited.
        if (d is UIElement u) u.InvalidateMeasure();
        int n = VisualTreeHelper.GetChildrenCount(d);
        for (int i = 0; i < n; i++) InvalidateTree(VisualTreeHelper.GetChild(d, i));
    }
}
