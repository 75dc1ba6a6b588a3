/*
 * Hosts the settings pages. The constructor fills the navigation list with one icon-and-title item
 * per page, and selecting an item rebuilds the content panel by running that page's Build with a
 * display-mode SettingsBuilder. Index runs the same Build callbacks with no host, which gathers
 * search entries without creating controls. Navigate selects a page, falling back to the first one
 * for an unknown id. After layout it scrolls to and tints a row looked up in the current builder's
 * Rows.
 */
using PdfAnnotator;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Shapes;

namespace PdfAnnotator.Settings;

/// <summary>
/// Centered settings window: left nav (pages), right content (a ScrollViewer
/// over the rows one SettingsBuilder lays out for the selected page).
/// </summary>
public partial class SettingsWindow : Window
{
    private readonly IReadOnlyList<SettingsPage> _pages;
    private SettingsBuilder? _current;

    public SettingsWindow(IReadOnlyList<SettingsPage> pages)
    {
        InitializeComponent();
        WindowChromeHelper.Attach(this);
        _pages = pages;
        foreach (var page in pages) NavList.Items.Add(NavItem(page));
    }

    /// <summary>Walks every page's Build in index mode to collect searchable entries.</summary>
    public static List<SettingsEntry> Index(IEnumerable<SettingsPage> pages)
    {
        var index = new List<SettingsEntry>();
        foreach (var page in pages) page.Build(new SettingsBuilder(page, null, index, null));
        return index;
    }

    /// <summary>Opens on a page, scrolls to + flashes one row when asked.</summary>
    public void Navigate(string pageId, string? rowId = null)
    {
        // FindIndex returns -1 for an unknown id, and Max turns that into page 0.
        var pageIndex = Math.Max(0, _pages.ToList().FindIndex(p => p.Id == pageId));
        // Assigning the same index raises no SelectionChanged, so ShowPage is called directly.
        // Either way _current belongs to the target page by the time the row lookup below runs.
        if (NavList.SelectedIndex != pageIndex) NavList.SelectedIndex = pageIndex;
        else ShowPage(pageIndex);
        // Spotlight is deferred to Loaded priority so the freshly built rows have been measured
        // and have non-zero sizes.
        if (rowId != null && _current?.Rows.TryGetValue(rowId, out var row) == true)
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, () => Spotlight(row));
    }

    private static ListBoxItem NavItem(SettingsPage page)
    {
        var path = new Path();
        path.SetResourceReference(StyleProperty, "SidebarIcon");
        path.SetResourceReference(Path.DataProperty, page.IconKey);
        var label = new TextBlock { Text = page.Title };
        label.SetResourceReference(StyleProperty, "SidebarNavLabel");
        var panel = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        panel.Children.Add(path); panel.Children.Add(label);
        return new ListBoxItem { Content = panel };
    }

    private void PageScroll_SizeChanged(object sender, SizeChangedEventArgs e)
        => PageHost.Width = Math.Max(300, Math.Min(620, PageScroll.ActualWidth - PageHost.Margin.Left - PageHost.Margin.Right - 18));

    private void NavList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    { if (NavList.SelectedIndex >= 0) ShowPage(NavList.SelectedIndex); }

    /// <summary>
    /// The rebuild callback captures index and the current offset. ShowPage ends by scrolling to
    /// the top, and the callback then restores the offset, so Refresh keeps the reader in place.
    /// </summary>
    private void ShowPage(int index)
    {
        var page = _pages[index];
        PageHost.Children.Clear();
        var title = new TextBlock { Text = page.Title, FontSize = DesignTokens.FontSizeTitle, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 4) };
        title.SetResourceReference(TextBlock.ForegroundProperty, "TextColor");
        PageHost.Children.Add(title);
        _current = new SettingsBuilder(page, PageHost, null,
            rebuild: () => { var at = PageScroll.VerticalOffset; ShowPage(index); PageScroll.ScrollToVerticalOffset(at); });
        page.Build(_current);
        PageScroll.ScrollToTop();
    }

    /// <summary>Scroll the row into view, tint it, fade back.</summary>
    private void Spotlight(FrameworkElement row)
    {
        // The rectangle reaches 40 above and below the row so it does not end up flush against the
        // viewport edge.
        row.BringIntoView(new Rect(0, -40, row.ActualWidth, row.ActualHeight + 80));
        // Rows from AddRow are Borders. The tint is skipped when the theme has no RowSelectedColor
        // brush.
        if (row is not Border border || TryFindResource("RowSelectedColor") is not System.Windows.Media.SolidColorBrush tint) return;
        // A fresh brush is animated instead of the shared resource, so other users of
        // RowSelectedColor stay untouched.
        var wash = new System.Windows.Media.SolidColorBrush(tint.Color);
        border.Background = wash;
        // Hold ~0.6s so the eye lands on it, then fade out and clear the background.
        var fade = new DoubleAnimation(1, 0, new Duration(TimeSpan.FromMilliseconds(1600))) { BeginTime = TimeSpan.FromMilliseconds(600), EasingFunction = DesignTokens.EaseIn };
        // Clearing the background returns the row to its normal look instead of leaving a
        // transparent brush behind.
        fade.Completed += (_, _) => border.Background = null;
        wash.BeginAnimation(System.Windows.Media.Brush.OpacityProperty, fade);
    }
}
