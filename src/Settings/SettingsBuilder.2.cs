/*
 * Builds the rows of one settings page and can run in two modes. Each row method first calls
 * Register, which adds a search entry when an index list was given. It then returns early when
 * there is no host panel, so the same page callback can either collect search entries or create
 * WPF controls. With a host, AddRow stacks the title, the optional description and the optional
 * extra line in a two-column grid, with the control either in the right column or on a second row
 * spanning both. It wraps the grid in a padded Border, records it in Rows by id and appends it to
 * the host. Controls report user changes through the set delegates, and Refresh calls the caller's
 * rebuild callback.
 */
using PdfAnnotator;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace PdfAnnotator.Settings;

/// <summary>
/// Fluent row-builder handed to each page's Build callback. Rows carry their own control, so the
/// renderer lays them out in one consistent grid; when the host is null (index
/// mode) nothing is built, only registered for search.
/// </summary>
public sealed class SettingsBuilder
{
    /// <summary>
    /// Panel that receives the rows. When it is null (index mode), Section, Note and every row
    /// method add no controls.
    /// </summary>
    private readonly System.Windows.Controls.Panel? _host;
    private readonly SettingsPage _page;
    /// <summary>
    /// Collects search entries. It is null when building for display, and then Register only
    /// reports whether a host exists.
    /// </summary>
    private readonly List<SettingsEntry>? _index;
    private readonly Action? _rebuild;
    /// <summary>
    /// Row borders keyed by id, used by SettingsWindow.Navigate to find a row to spotlight. A
    /// repeated id overwrites the earlier entry, but both rows stay in the host.
    /// </summary>
    internal readonly Dictionary<string, FrameworkElement> Rows = new();

    internal SettingsBuilder(SettingsPage page, System.Windows.Controls.Panel? host,
                             List<SettingsEntry>? index, Action? rebuild)
    { _page = page; _host = host; _index = index; _rebuild = rebuild; }

    /// <summary>Rebuilds the current page in place (after an action that changes other rows).</summary>
    public void Refresh() => _rebuild?.Invoke();

    /// <summary>
    /// Window shown while the page builds, or null in index mode.
    /// </summary>
    public Window? Owner => _host is null ? null : Window.GetWindow(_host);

    /// <summary>
    /// Section headings are not registered for search. The top margin is 6 when the host holds
    /// exactly one child (in ShowPage that child is the page title) and 22 otherwise, so the first
    /// section sits close under the title.
    /// </summary>
    public void Section(string title)
    {
        if (_host == null) return;
        var text = new TextBlock
        {
            Text = title,
            FontWeight = FontWeights.SemiBold,
            FontSize = DesignTokens.FontSizeCaption,
            Margin = new Thickness(0, _host.Children.Count == 1 ? 6 : 22, 0, 6)
        };
        text.SetResourceReference(TextBlock.ForegroundProperty, "SecondaryTextColor");
        _host.Children.Add(text);
    }

    public void Toggle(string id, string title, string description,
                       Func<bool> get, Action<bool> set, string? also = null)
    {
        // In index mode Register records the entry and this returns before any control is created.
        if (!Register(id, title, description)) return;
        // get is read once here, so later changes to the underlying value show only after the page
        // is rebuilt.
        var box = new CheckBox { IsChecked = get(), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(16, 0, 0, 0) };
        // Click is raised by user clicks, not by the IsChecked assignment above, so set is not
        // called during the build.
        box.Click += (_, _) => set(box.IsChecked == true);
        AddRow(id, title, description, also, box);
    }

    /// <summary>
    /// One choice of few: a segmented control under the label, or a combo box
    /// when asked for or when the options are many or long.
    /// </summary>
    public void Choice<T>(string id, string title, string description,
                          IReadOnlyList<(T value, string label)> options,
                          Func<T> get, Action<T> set, string? also = null, bool combo = false)
    {
        if (!Register(id, title, description)) return;
        var current = get();

        // For example, three labels of 10 Latin characters total 30 units and give segments, while
        // five options or labels totalling 81 units give a combo box.
        bool tooWide = combo || options.Count > 4
            || TextUnits(options.Select(o => o.label)) > 80;
        FrameworkElement control;
        if (tooWide)
        {
            // Minimum width follows the widest label.
            double widest = options.Max(o => TextUnits(new[] { o.label })) * DesignTokens.FontSizeBody * 0.55 + 40;
            var cb = new ComboBox
            {
                MinWidth = Math.Clamp(widest, 220, 460),
                HorizontalAlignment = HorizontalAlignment.Left
            };
            foreach (var (value, label) in options)
                cb.Items.Add(new ComboBoxItem { Content = label, Tag = value });
            // If no Tag equals the current value, nothing is selected. The handler is attached
            // only after this, so selecting the item here does not call set.
            cb.SelectedItem = cb.Items.OfType<ComboBoxItem>()
                .FirstOrDefault(i => Equals(i.Tag, current));
            cb.SelectionChanged += (_, _) =>
            {
                // A null option value fails the T type pattern, so selecting such an item calls
                // nothing.
                if (cb.SelectedItem is ComboBoxItem { Tag: T v }) set(v);
            };
            control = cb;
        }
        else
        {
            var diptych = new Border { HorizontalAlignment = HorizontalAlignment.Left };
            diptych.SetResourceReference(FrameworkElement.StyleProperty, "SegmentedTrack");
            var group = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            // Tying the group name to the id keeps each row's segments exclusive among themselves,
            // but two Choice rows sharing an id would share one group.
            string radioGroup = "settings-" + id;
            foreach (var (value, label) in options)
            {
                // IsChecked is set before the Checked handler exists, so the initial selection
                // does not call set.
                var seg = new RadioButton { Content = label, GroupName = radioGroup, IsChecked = Equals(value, current), Padding = new Thickness(12, 0, 12, 0) };
                seg.SetResourceReference(FrameworkElement.StyleProperty, "SegmentedTab");
                // Checked fires only on the segment that becomes selected, so the segments that
                // turn off make no set call.
                var v = value; seg.Checked += (_, _) => set(v);
                group.Children.Add(seg);
            }
            diptych.Child = group;
            control = diptych;
        }
        // The choice control goes in the below slot, under the label and spanning the full row,
        // not in the right column.
        AddRow(id, title, description, also, null, control);
    }

    /// <summary>Display-unit width that tolerates CJK (2 units) and Latin (1), for sizing slot columns.</summary>
    private static int TextUnits(IEnumerable<string> labels)
        => labels.Sum(l => l.Sum(c => c >= 0x2E80 ? 2 : 1));

    public void Buttons(string id, string title, string description, params (string label, Action run)[] buttons)
    {
        if (!Register(id, title, description)) return;
        var panel = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(16, 0, 0, 0) };
        foreach (var (label, run) in buttons)
        {
            // Every button after the first gets an 8-unit left gap.
            var b = new Button { Content = label, Padding = new Thickness(12, 3, 12, 3), Margin = new Thickness(panel.Children.Count > 0 ? 8 : 0, 0, 0, 0) };
            b.SetResourceReference(FrameworkElement.StyleProperty, "LearnSecondaryButton");
            b.Click += (_, _) => run();
            panel.Children.Add(b);
        }
        AddRow(id, title, description, null, panel);
    }

    /// <summary>
    /// The value sits in the right column and wraps at 280. description may be null, in which case
    /// AddRow shows no description line.
    /// </summary>
    public void Info(string id, string title, string value, string? description = null)
    {
        if (!Register(id, title, description)) return;
        var text = new TextBlock { Text = value, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(16, 0, 0, 0), TextWrapping = TextWrapping.Wrap, MaxWidth = 280 };
        text.SetResourceReference(TextBlock.ForegroundProperty, "SecondaryTextColor");
        AddRow(id, title, description, null, text);
    }

    /// <summary>
    /// The factory runs only in display mode, because Register returns first in index mode.
    /// </summary>
    public void Custom(string id, string title, string description, Func<FrameworkElement> control)
    {
        if (!Register(id, title, description)) return;
        AddRow(id, title, description, null, null, control());
    }

    /// <summary>Free text under a page's rows.</summary>
    public void Note(string text)
    {
        // Notes are not registered for search, so they never appear in the index.
        if (_host == null) return;
        var note = new TextBlock
        {
            Text = text,
            TextWrapping = TextWrapping.Wrap,
            FontSize = DesignTokens.FontSizeCaption,
            Margin = new Thickness(0, 14, 0, 0)
        };
        note.SetResourceReference(TextBlock.ForegroundProperty, "SecondaryTextColor");
        _host.Children.Add(note);
    }

    /// <summary>
    /// Returns whether controls should be built. In display mode _index is null, so nothing is
    /// recorded.
    /// </summary>
    private bool Register(string id, string title, string? description)
    {
        // Each entry pairs the page id with the row id, the same pair that SettingsWindow.Navigate
        // accepts.
        _index?.Add(new SettingsEntry(_page.Id, _page.Title, id, title, description));
        return _host != null;
    }

    /// <summary>
    /// Callers reach this only after Register returned true, so _host is non-null, which is what
    /// the ! below relies on.
    /// </summary>
    private void AddRow(string id, string title, string? description, string? also, FrameworkElement? right, FrameworkElement? below = null)
    {
        var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        var heading = new TextBlock { Text = title, FontSize = DesignTokens.FontSizeBodyLarge, TextWrapping = TextWrapping.Wrap };
        heading.SetResourceReference(TextBlock.ForegroundProperty, "TextColor");
        text.Children.Add(heading);
        if (!string.IsNullOrEmpty(description))
        {
            var desc = new TextBlock { Text = description, FontSize = DesignTokens.FontSizeCaption, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 0) };
            desc.SetResourceReference(TextBlock.ForegroundProperty, "SecondaryTextColor");
            text.Children.Add(desc);
        }
        if (!string.IsNullOrEmpty(also))
        {
            var extra = new TextBlock { Text = also, FontSize = DesignTokens.FontSizeCaption, Opacity = 0.75, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 0) };
            extra.SetResourceReference(TextBlock.ForegroundProperty, "SecondaryTextColor");
            text.Children.Add(extra);
        }
        var grid = new Grid();
        // The star column gives the label all the width the auto-sized control column leaves.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.Children.Add(text);
        if (right != null) { Grid.SetColumn(right, 1); grid.Children.Add(right); }
        if (below != null)
        {
            // Row definitions are added only when there is a below control; otherwise the grid
            // keeps its single implicit row.
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            below.Margin = new Thickness(0, 8, 0, 0);
            Grid.SetRow(below, 1);
            Grid.SetColumnSpan(below, 2);   // span label + control or it wedges into the label column
            grid.Children.Add(below);
        }
        // The negative margin matches the padding, so a background tint (see Spotlight) extends 10
        // past the text while the text stays aligned with the section headings.
        var row = new Border { Child = grid, Padding = new Thickness(10, 9, 10, 9), Margin = new Thickness(-10, 0, -10, 0), CornerRadius = DesignTokens.RadiusSmall };
        Rows[id] = row;
        _host!.Children.Add(row);
    }
}
