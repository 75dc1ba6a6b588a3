using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace PdfAnnotator;

/// Keeps a sidebar list's trailing padding equal to its 8px leading padding
/// while the vertical scrollbar is collapsed, and drops the trailing padding
/// as soon as content overflows and the bar appears. A single hardcoded
/// `Padding="8,8,0,8"` left the thumbnails flush against the right edge
/// whenever the scrollbar was not shown.
public static class SidebarListPadding
{
    private const double Side = 8;

    public static readonly DependencyProperty EnabledProperty =
        DependencyProperty.RegisterAttached("Enabled", typeof(bool), typeof(SidebarListPadding),
            new PropertyMetadata(false, OnEnabledChanged));

    public static bool GetEnabled(DependencyObject obj) => (bool)obj.GetValue(EnabledProperty);
    public static void SetEnabled(DependencyObject obj, bool value) => obj.SetValue(EnabledProperty, value);

    private static void OnEnabledChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // Only turning on is handled; setting it back to false leaves the hooks and padding in
        // place.
        if (d is not Control list || e.NewValue is not true) return;
        // The ScrollViewer exists only once the template is applied, so the search waits for
        // Loaded.
        list.Loaded += (_, _) =>
        {
            var sv = FindDescendant<ScrollViewer>(list);
            if (sv == null) return;
            sv.ScrollChanged += (_, ev) =>
            {
                // Only size changes can show or hide the bar; plain scrolling is ignored.
                if (ev.ExtentHeightChange != 0 || ev.ViewportHeightChange != 0) Update(list, sv);
            };
            Update(list, sv);
        };
    }

    private static void Update(Control list, ScrollViewer sv)
    {
        bool scrollbarVisible = sv.ComputedVerticalScrollBarVisibility == Visibility.Visible;
        var pad = list.Padding;
        // Left is always 8 and top and bottom are kept, so only the right side follows the
        // scrollbar.
        var padded = new Thickness(Side, pad.Top, scrollbarVisible ? 0 : Side, pad.Bottom);
        // Assigning only on change avoids a new layout pass that would raise ScrollChanged again.
        if (pad != padded) list.Padding = padded;
    }

    /// <summary>
    /// Depth-first, returning the first match, which for a list is the ScrollViewer of its own
    /// template.
    /// </summary>
    private static T? FindDescendant<T>(DependencyObject root) where T : DependencyObject
    {
        int n = VisualTreeHelper.GetChildrenCount(root);
        for (int i = 0; i < n; i++)
        {
            var child = VisualTreeHelper.GetChild(root, i);
            if (child is T found) return found;
            var deeper = FindDescendant<T>(child);
            if (deeper != null) return deeper;
        }
        return null;
    }
}
