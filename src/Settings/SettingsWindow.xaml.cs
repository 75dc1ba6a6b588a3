using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using PdfAnnotator.Localization;

namespace PdfAnnotator.Settings;

/// <summary>A preferences window: a list of pages on the left, the selected page's rows on the right.
/// A search field above the list switches the right pane to a filtered view of every row that matches
/// all of the words typed, grouped by page — the same rows, never a second widget set. Ctrl+F gives the
/// box the focus so the next keystroke searches.
/// </summary>
public partial class SettingsWindow : CardWindow
{
    private readonly IReadOnlyList<SettingsPage> _pages;
    private readonly List<ListBoxItem> _navItems = new();
    private SettingsBuilder? _current;
    private int _pageIndex;
    private bool _quietNav;

    /// <param name="title">The card's title (the column head above the list); <c>null</c> leaves
    /// whatever XAML already says.</param>
    public SettingsWindow(IReadOnlyList<SettingsPage> pages, string? title = null,
        double cardWidth = 880, double cardHeight = 760)
    {
        InitializeComponent();
        // The chained assignment sets both the window's own title and the visible heading above
        // the list.
        if (title is not null) Title = TitleText.Text = title;
        // Clamp the card to the working area at every UI scale.
        var work = SystemParameters.WorkArea;
        // The 560 and 360 floors win over the work-area limit. For example, a 1040 px tall work
        // area at scale 1.25 gives (1040 − 56) / 1.25 = 787.2, so 760 is kept.
        CardWidth = Math.Max(560, Math.Min(cardWidth, (work.Width - 56) / UiScale.Value));
        RootGrid.Height = Math.Max(360, Math.Min(cardHeight, (work.Height - 56) / UiScale.Value));
        _pages = pages;

        foreach (var page in pages)
        {
            // A group takes a non-selectable label row in front of its first page; the label never shows
            // as the page title, since selecting the item shows the page, not its group.
            if (page.Group is not null)
            {
                var label = new TextBlock
                {
                    Text = page.Group, FontSize = DesignTokens.FontSizeCaption,
                    FontWeight = FontWeights.SemiBold,
                };
                label.SetResourceReference(TextBlock.ForegroundProperty, "SecondaryTextColor");
                // Group label items never go into _navItems, so _navItems[i] always belongs to
                // _pages[i]. Selecting a label finds no index and changes nothing.
                NavList.Items.Add(new ListBoxItem { Style = (Style)FindResource("NavGroupItem"), Content = label });
            }
            var item = NavItem(page);
            _navItems.Add(item);
            NavList.Items.Add(item);
        }
        // Ctrl+F: move into the search box.
        PreviewKeyDown += (_, e) =>
        {
            // This needs an exact match, so Ctrl+Shift+F does not take the focus.
            if (e.Key == Key.F && Keyboard.Modifiers == ModifierKeys.Control)
            {
                SearchBox.Focus();
                SearchBox.SelectAll();
                e.Handled = true;
            }
        };
    }

    /// <summary>Runs every page's builder with a recording-only pass, capturing the same labels and
    /// search wording the UI renders — one source, no separate keyword list to keep in step.</summary>
    public static List<SettingsEntry> Index(IEnumerable<SettingsPage> pages)
    {
        var entries = new List<SettingsEntry>();
        // A builder with no host and an entries list only records; nothing is rendered.
        foreach (var page in pages) page.Build(new SettingsBuilder(page, null, entries, null));
        return entries;
    }

    /// <summary>Jumps to a page in this card (which may not be the one currently open; an unknown id
    /// opens the first page) and, when <paramref name="rowId"/> is the id passed to that page's
    /// <c>Row</c>, scrolls the row into view and briefly flashes it.</summary>
    public void Navigate(string pageId, string? rowId = null)
    {
        // FindIndex gives -1 for an unknown id, which clamps to 0. At least one page is needed, or
        // _navItems[0] throws.
        var index = Math.Max(0, _pages.ToList().FindIndex(p => p.Id == pageId));
        // The box is emptied quietly, so the text handler does not build a page that is replaced
        // straight away.
        ClearSearch();
        if (NavList.SelectedItem != _navItems[index])
            NavList.SelectedItem = _navItems[index];   // its handler builds the page
        else
            ShowPage(index);                            // same page, built again
        // _current is set synchronously by ShowPage. The flash waits for Loaded priority so the
        // row has been laid out and its ActualWidth and ActualHeight are real.
        if (rowId is not null && _current?.Rows.TryGetValue(rowId, out var row) == true)
            Dispatcher.BeginInvoke(new Action(() => Spotlight(row)), DispatcherPriority.Loaded);
    }

    /// <summary>An item for a page: its icon and its title.</summary>
    private static ListBoxItem NavItem(SettingsPage page)
    {
        var icon = new System.Windows.Shapes.Path();
        icon.SetResourceReference(StyleProperty, "NavIcon");
        icon.SetResourceReference(System.Windows.Shapes.Path.DataProperty, page.IconKey);
        var label = new TextBlock { Text = page.Title };
        label.SetResourceReference(StyleProperty, "SidebarNavLabel");
        return new ListBoxItem { Content = new StackPanel { Orientation = Orientation.Horizontal, Children = { icon, label } } };
    }

    private void NavList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // This skips selection changes made by code while a search is shown, and the null
        // selection a search leaves behind.
        if (_quietNav || NavList.SelectedItem is not ListBoxItem item) return;
        var idx = _navItems.IndexOf(item);
        if (idx < 0) return;
        ClearSearch();   // picking a page ends a search — the page is the whole point
        ShowPage(idx);
    }

    private void ShowPage(int index)
    {
        _pageIndex = index;
        var page = _pages[index];
        PageTitle.Text = page.Title;
        PageHost.Children.Clear();
        _current = new SettingsBuilder(page, PageHost, null, Rebuild, this);
        page.Build(_current);
        _current.Finish();
        // Rebuild undoes this scroll by restoring its saved offset afterwards.
        PageScroll.ScrollToTop();
    }

    private void Rebuild()
    {
        // A rebuild during a search keeps the search results rather than sending the pane back to the
        // real page, and keeps the scroll position either way.
        var offset = PageScroll.VerticalOffset;
        var query = SearchQuery;
        if (query is not null) ShowSearch(query); else ShowPage(_pageIndex);
        PageScroll.ScrollToVerticalOffset(offset);
    }

    /// <summary>What's in the search box, or <c>null</c> when the rows are the page's own.</summary>
    private string? SearchQuery
    {
        get { var t = SearchBox.Text.Trim(); return t.Length > 0 ? t : null; }
    }

    private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (_quietNav) return;   // the box is being cleared by code; the caller shows the page itself

        var query = SearchQuery;
        if (query is not null)
        {
            // Showing results and the tab highlighting at the same time would have it lighting a page
            // the rows on screen have nothing to do with.
            _quietNav = true;
            // Clearing the selection fires SelectionChanged. The flag keeps that handler from
            // ending the search being typed.
            NavList.SelectedIndex = -1;
            _quietNav = false;
            ShowSearch(query);
        }
        else
        {
            // Whitespace-only text counts as no search. Selecting the last page again builds it
            // through the selection handler.
            if (NavList.SelectedItem is null) NavList.SelectedItem = _navItems[_pageIndex];
        }
    }

    /// <summary>Escape drops the search.</summary>
    private void SearchBox_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // With an empty box Escape is left unhandled and goes on to the window.
        if (e.Key == Key.Escape && SearchBox.Text.Length > 0) { SearchBox.Text = ""; e.Handled = true; }
    }

    private void ClearSearch()
    {
        if (SearchBox.Text.Length == 0) return;
        _quietNav = true;   // the current page is coming back anyway; a round trip skipped
        SearchBox.Text = "";
        _quietNav = false;
    }

    /// <summary>Fills the page with every matching row. The rows are the page's own, built the same
    /// way — only their place in it changes, so a widget behaves here exactly as it does over there.</summary>
    private void ShowSearch(string query)
    {
        // A null separator splits on any whitespace, so "dark  theme" gives ["dark", "theme"].
        var words = query.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);

        PageTitle.Text = Loc.T("搜索结果");
        PageHost.Children.Clear();
        // Results come from several builders, so no single builder's rows can serve Navigate.
        _current = null;
        // The index is rebuilt on every query, so it reflects what each page's builder records at
        // that moment.
        var index = Index(_pages);

        foreach (var page in _pages)
        {
            // A page without a matching entry gets no heading at all.
            if (!index.Any(e => e.PageId == page.Id
                    && Matches(page, e.Title, e.Description))) continue;
            // The flag is true only for the first heading on the pane.
            PageHost.Children.Add(SettingsBuilder.Heading(page.Title, PageHost.Children.Count == 0));
            var builder = new SettingsBuilder(page, PageHost, null, Rebuild, this,
                (t, d) => Matches(page, t, d));
            page.Build(builder);
            builder.Finish();
        }
        if (PageHost.Children.Count == 0)
        {
            var empty = new TextBlock
            {
                Text = Loc.T("没有找到"), Margin = new Thickness(0, 6, 0, 0),
            };
            empty.SetResourceReference(TextBlock.ForegroundProperty, "SecondaryTextColor");
            PageHost.Children.Add(empty);
        }
        PageScroll.ScrollToTop();

        // Every word has to appear somewhere in the page's title, the row's title or its description.
        bool Matches(SettingsPage page, string? title, string? description) =>
            SettingsEntry.Matches(words, page.Title, title, description);
    }

    private void Spotlight(FrameworkElement row)
    {
        // The rect extends 40 px above and below, so the row does not land flush against an edge.
        row.BringIntoView(new Rect(0, -40, row.ActualWidth, row.ActualHeight + 80));
        if (row is not Border border || TryFindResource("RowSelectedColor") is not SolidColorBrush highlight) return;
        // A fresh brush is used, so the fade touches neither the resource nor anything else drawn
        // with it.
        var brush = new SolidColorBrush(highlight.Color);
        border.Background = brush;
        var fade = new DoubleAnimation(1, 0, new Duration(TimeSpan.FromMilliseconds(1600)))
        {
            // The colour holds for 600 ms and then fades over 1600 ms, so it is gone after 2.2 s.
            BeginTime = TimeSpan.FromMilliseconds(600), EasingFunction = DesignTokens.EaseIn,
        };
        fade.Completed += (_, _) => border.Background = null;
        brush.BeginAnimation(Brush.OpacityProperty, fade);
    }
}
