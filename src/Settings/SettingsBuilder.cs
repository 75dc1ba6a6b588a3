using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Shapes;

namespace PdfAnnotator.Settings;

/// <summary>
/// Page-building vocabulary, mirroring Windows Settings' SettingsCard /
/// SettingsExpander: every row is a lightweight bordered surface with a device-pixel hairline
/// divider at its foot. Toggle controls announce the row's visible label.
/// Pages call Toggle/Choice/… in order and each row is appended to the host
/// as it is built; Finish closes the last group so its final row drops the
/// divider. Every call records a search
/// entry; when a page supplies a filter (settings search), only rows whose
/// title or description matches are built — group headers go with them, so
/// empty groups disappear along with non-matching rows.
/// </summary>
public sealed class SettingsBuilder
{
    private const double ControlMaxWidth = 320;
    private const double SegmentedRoomyWidth = 240;
    private const double NominalRowWidth = 596;
    private const double RowHeight = 54;
    private const double RowHeightWithDescription = 60;

    private readonly Panel _host;
    private readonly SettingsPage _page;
    private readonly List<SettingsEntry> _index;
    private readonly Action _rebuild;
    private readonly Window? _owner;
    private readonly Func<string, string, bool>? _filter;
    private Border? _lastLine;
    internal readonly Dictionary<string, FrameworkElement> Rows = new();

    internal SettingsBuilder(SettingsPage page, Panel host, List<SettingsEntry> index,
        Action rebuild, Window? owner = null, Func<string, string, bool>? filter = null)
        => (_page, _host, _index, _rebuild, _owner, _filter) = (page, host, index, rebuild, owner, filter);

    /// <summary>
    /// Rebuilds the page from scratch: the cheap way to re-render after any
    /// change (a setting made elsewhere, a restored file, a finished download).
    /// </summary>
    public void Refresh() => _rebuild?.Invoke();

    /// <summary>
    /// Without an explicit owner, falls back to the window that currently contains the host, and
    /// null when there is no host.
    /// </summary>
    public Window? Owner => _owner ?? (_host != null ? Window.GetWindow(_host) : null);

    /// <summary>
    /// Starts a small group label; rows after it cluster under it until the
    /// next header.
    /// </summary>
    public void Section(string title)
    {
        // While a search filter is active no group label is added, so matching rows are listed
        // without group labels.
        if (_host == null || _filter != null) return;
        // Ends the previous group first, so its final row loses its divider before the next label
        // starts.
        EndGroup();
        _host.Children.Add(new TextBlock
        {
            Text = title, FontWeight = FontWeights.SemiBold,
            FontSize = DesignTokens.FontSizeCaption, TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, _host.Children.Count == 0 ? 6 : 18, 0, 2)
        }.Bind(TextBlock.ForegroundProperty, "SecondaryTextColor"));
    }

    /// <summary>
    /// A semibold section heading — the hierarchical grouping of a page's rows
    /// (Appearance, Theme, …); rows after it cluster under it. It wraps so a
    /// long translated heading is not clipped at the window edge.
    /// </summary>
    internal static TextBlock Heading(string title, bool first) => new TextBlock()
    {
        Text = title,
        FontWeight = FontWeights.SemiBold,
        FontSize = DesignTokens.FontSizeTitle,
        TextWrapping = TextWrapping.Wrap,
        Margin = new Thickness(0, first ? 6 : 24, 0, 2)
    }.Bind(TextBlock.ForegroundProperty, "TextColor");

    // Closes the current group: its last row loses the divider at its foot.
    private void EndGroup()
    {
        // Zero thickness on every side removes the bottom divider of the group's last row.
        if (_lastLine != null) _lastLine.BorderThickness = new Thickness(0);
        _lastLine = null;
    }

    /// <summary>
    /// Pages must call this after their last row, or the final group keeps its trailing divider.
    /// </summary>
    internal void Finish() => EndGroup();

    // ------------------------------------------------------------------
    // Row entry points (each records an index entry and no-ops unless the
    // page is currently built, i.e. matches the active search)
    // ------------------------------------------------------------------

    public void Toggle(string id, string title, string description,
        Func<bool> get, Action<bool> set, object? icon = null)
    {
        if (!Register(id, title, description, () => set(!get()))) return;
        var box = new CheckBox { IsChecked = get() }.Bind(FrameworkElement.StyleProperty, "ToggleSwitch");
        AutomationProperties.SetName(box, title);
        // Click fires only on user interaction, not when IsChecked is assigned in code, so
        // building the row does not call set.
        box.Click += (_, _) => set(box.IsChecked == true);
        AddRow(id, title, description, box, icon);
    }

    public void Choice<T>(string id, string title, string description,
        IReadOnlyList<(T Value, string Label)> options, Func<T> get, Action<T> set, bool combo = false)
    {
        if (!Register(id, title, description)) return;
        var current = get();
        FrameworkElement control;
        // A segmented track holds no more than four labels (Windows Settings
        // guidance); wider sets and long labels become a dropdown. The 320 pt
        // control cap is how Settings keeps a segmented or dropdown control
        // from filling a page-wide row; a track that cannot fit inside that
        // cap also asks for a control-width description line before the
        // description column overlaps it.
        var trackWidth = options.Sum(o => TextWidth(o.Label) + 24) + 6;
        // The description column is estimated as the nominal row width minus the track and a 16
        // gap. Example: a 300-wide track leaves 596 − 300 − 16 = 280 for the description, and a
        // description estimated at more than two lines of that switches the control to a dropdown.
        bool longLabels = trackWidth > SegmentedRoomyWidth
            && DescriptionLines(description, NominalRowWidth - trackWidth - 16) > 2;
        if (combo || options.Count > 4 || trackWidth > ControlMaxWidth || longLabels)
        {
            // The dropdown is sized to its widest label at the larger body size plus 48 for
            // padding and the arrow, then clamped to 112–320.
            var width = options.Max(o => TextWidth(o.Label, DesignTokens.FontSizeBodyLarge)) + 48;
            var cb = new ComboBox { Width = Math.Clamp(width, 112, ControlMaxWidth) };
            foreach (var (value, label) in options)
                cb.Items.Add(new ComboBoxItem { Content = label, Tag = value });
            // The selection is made before SelectionChanged is subscribed, so building does not
            // write the value back. If no option equals the current value, nothing is selected.
            cb.SelectedItem = cb.Items.OfType<ComboBoxItem>()
                .FirstOrDefault(i => Equals(i.Tag, current));
            cb.SelectionChanged += (_, _) =>
            {
                // The Tag is only passed on when it is a T. A null Tag does not match the pattern,
                // so set is not called.
                if (cb.SelectedItem is ComboBoxItem { Tag: T value }) set(value);
            };
            control = cb;
        }
        else
        {
            var track = new Border().Bind(FrameworkElement.StyleProperty, "SegmentedTrack");
            var panel = new StackPanel { Orientation = Orientation.Horizontal };
            // Tabs are grouped by row id so that Choice rows on the same page don't uncheck each
            // other's tabs. Two rows with the same id would share one group.
            var group = "settings-" + id;
            foreach (var (value, label) in options)
            {
                var rb = new RadioButton
                {
                    Content = label,
                    GroupName = group,
                    IsChecked = Equals(value, current),
                    Padding = new Thickness(12, 0, 12, 0)
                }.Bind(FrameworkElement.StyleProperty, "SegmentedTab");
                var v = value;
                // IsChecked is set in the initializer before this handler is attached, so building
                // the row never calls set. Only a later check does.
                rb.Checked += (_, _) => set(v);
                panel.Children.Add(rb);
            }
            track.Child = panel;
            control = track;
        }
        AddRow(id, title, description, control);
    }

    private static double TextWidth(string label, double fontSize = 0) =>
        label.Sum(c => c >= 0x2E80 ? 2 : 1)
        * (fontSize > 0 ? fontSize : DesignTokens.FontSizeBody) * 0.55;

    // Lines the description occupies in `width` (the column beside the control);
    // the same average-glyph estimate used by TextWidth.
    private static int DescriptionLines(string description, double width) => string.IsNullOrEmpty(description)
        ? 0    // no description: never the reason to wrap
        : width > 0
            ? (int)Math.Ceiling(TextWidth(description, DesignTokens.FontSizeCaption) / width)
            : int.MaxValue;

    public void Buttons(string id, string title, string description,
        params (string Label, Action Run)[] buttons)
    {
        if (!Register(id, title, description, buttons.Length == 1 ? buttons[0].Run : null)) return;
        AddRow(id, title, description, ButtonPanel(buttons));
    }

    private static StackPanel ButtonPanel((string Label, Action Run)[] buttons)
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal };
        foreach (var (label, run) in buttons)
        {
            // Row actions share a compact, uniform minimum height.
            var button = new Button
            {
                Content = label,
                MinHeight = 30,
                Margin = new Thickness(panel.Children.Count > 0 ? 8 : 0, 0, 0, 0)
            }.Bind(FrameworkElement.StyleProperty, "LearnSecondaryButton");
            button.Click += (_, _) => run();
            panel.Children.Add(button);
        }
        return panel;
    }


    // An AppsList-style row: 36px initials avatar (account/app icon), a
    // bolded heading with optional run and a secondary detail line, and an
    // optional note and trailing text buttons right-aligned in the page column.
    public void Summary(string id, string title, string avatar, string heading,
        string? headingNote, string? detail, string? note,
        params (string Label, Action Run)[] buttons)
    {
        // Heading and detail are joined as the searchable description, so a search for an account
        // name finds this row.
        if (!Register(id, title, detail != null ? heading + " · " + detail : heading)) return;
        var monogram = new Border
        {
            Width = 36,
            Height = 36,
            CornerRadius = new CornerRadius(18),
            Margin = new Thickness(0, 0, 12, 0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        // With no initials, the avatar shows an outlined person glyph on a bordered circle instead
        // of a filled circle.
        if (avatar != null)
        {
            var initials = new TextBlock
            {
                Text = avatar, FontSize = DesignTokens.FontSizeHeading, FontWeight = FontWeights.SemiBold,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Foreground = Brushes.White
            };
            monogram.Child = initials;
            monogram.Bind(Border.BackgroundProperty, "AvatarColor");
        }
        else
        {
            var glyph = new Path
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            }.Bind(FrameworkElement.StyleProperty, "MenuIcon")
             .Bind(Path.DataProperty, "UserRoundIcon")
             .Bind(Shape.StrokeProperty, "SecondaryTextColor");
            monogram.Child = glyph;
            monogram.BorderThickness = new Thickness(1);
            monogram.Bind(Border.BorderBrushProperty, "BorderColor");
        }
        var texts = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        var headingBlock = new TextBlock { FontSize = DesignTokens.FontSizeTitle, TextWrapping = TextWrapping.Wrap };
        headingBlock.Inlines.Add(new Run(heading) { FontWeight = FontWeights.SemiBold });
        if (!string.IsNullOrEmpty(headingNote))
            headingBlock.Inlines.Add(new Run(headingNote).Bind(TextElement.ForegroundProperty, "SecondaryTextColor"));
        headingBlock.Bind(TextBlock.ForegroundProperty, "TextColor");
        texts.Children.Add(headingBlock);
        if (!string.IsNullOrEmpty(detail)) texts.Children.Add(new TextBlock
        {
            Text = detail, FontSize = DesignTokens.FontSizeBody, TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 2, 0, 0)
        }.Bind(TextBlock.ForegroundProperty, "SecondaryTextColor"));

        var body = new Grid();
        body.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        body.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        body.Children.Add(monogram);   // the monogram, left of the text
        Grid.SetColumn(texts, 1);
        body.Children.Add(texts);
        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(16, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        if (!string.IsNullOrEmpty(note))
            actions.Children.Add(new TextBlock
            {
                Text = note,
                VerticalAlignment = VerticalAlignment.Center
            }.Bind(TextBlock.ForegroundProperty, "SecondaryTextColor"));
        if (buttons.Length > 0)
        {
            var buttonPanel = ButtonPanel(buttons);
            if (actions.Children.Count > 0) buttonPanel.Margin = new Thickness(12, 0, 0, 0);
            actions.Children.Add(buttonPanel);
        }
        Grid.SetColumn(actions, 2);
        body.Children.Add(actions);
        AddRowElement(id, body, 72);
    }

    public void Info(string id, string title, string value, string? description = null)
    {
        if (!Register(id, title, description)) return;
        var valueText = new TextBlock
        {
            Text = value,
            FontSize = DesignTokens.FontSizeBodyLarge,
            TextWrapping = TextWrapping.Wrap,
            TextAlignment = TextAlignment.Right,
            MaxWidth = 280
        }.Bind(TextBlock.ForegroundProperty, "SecondaryTextColor");
        AddRow(id, title, description, valueText);
    }

    public void Custom(string id, string title, string description,
        Func<FrameworkElement> control)
    {
        if (!Register(id, title, description)) return;
        AddRow(id, title, description, control());
    }

    public void Block(string id, string title, string description, Func<FrameworkElement> content)
    {
        if (!Register(id, title, description)) return;

        // Expanded content belongs inside the SettingsExpander card. Promoting
        // the control to the page body (the shortcut legend, shape defaults,
        // etc.) loses the card's hierarchy and the row's own breathing room.
        var panel = new StackPanel();
        panel.Children.Add(TextPanel(title, description));
        var element = content();
        // Only the top and bottom margins are replaced, leaving 12 between the text and the
        // content. The caller's left and right margins stay.
        element.Margin = new Thickness(element.Margin.Left, 12, element.Margin.Right, 0);
        panel.Children.Add(element);
        AddRowElement(id, panel, padding: new Thickness(0, 16, 0, 14));
    }

    public void Note(string text)
    {
        if (_host == null || _filter != null) return;
        EndGroup();
        _host.Children.Add(new TextBlock
        {
            Text = text,
            TextWrapping = TextWrapping.Wrap,
            FontSize = DesignTokens.FontSizeBody,
            Margin = new Thickness(0, 12, 0, 0)
        }.Bind(TextBlock.ForegroundProperty, "SecondaryTextColor"));
    }

    private bool Register(string id, string title, string? description, Action? set = null)
    {
        _index?.Add(new SettingsEntry(_page.Id, _page.Title, id, title, description) { Set = set });
        // The index entry is recorded before this test, so search sees every row, including ones
        // that are not built because the host is null or the filter rejects them.
        return _host != null && (_filter == null || _filter(title, description!));
    }

    private static StackPanel TextPanel(string title, string? description)
    {
        var texts = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        texts.Children.Add(new TextBlock
        {
            Text = title,
            FontSize = DesignTokens.FontSizeBodyLarge,
            TextWrapping = TextWrapping.Wrap
        }.Bind(TextBlock.ForegroundProperty, "TextColor"));
        if (!string.IsNullOrEmpty(description))
            texts.Children.Add(new TextBlock
            {
                Text = description,
                FontSize = DesignTokens.FontSizeBody,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 1, 0, 0)
            }.Bind(TextBlock.ForegroundProperty, "SecondaryTextColor"));
        return texts;
    }

    private void AddRow(string id, string title, string? description, FrameworkElement control, object? icon = null)
    {
        var texts = TextPanel(title, description);

        var row = new Grid();
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        // Some Settings pages use a sidebar icon beside each setting heading.
        // Reuse that row metadata in the content area too, while leaving plain
        // action/link rows text-only unless they explicitly opt into an icon.
        if (icon is Geometry glyph)
        {
            var mark = new Path { Data = glyph, Margin = new Thickness(0, 1, 12, 0), VerticalAlignment = VerticalAlignment.Top }
                .Bind(FrameworkElement.StyleProperty, "MenuIcon");
            var header = new DockPanel();
            DockPanel.SetDock(mark, Dock.Left);
            header.Children.Add(mark);
            header.Children.Add(texts);
            header.VerticalAlignment = VerticalAlignment.Center;
            row.Children.Add(header);
        }
        else
        {
            row.Children.Add(texts);
        }
        // Replaces the control's top, left and bottom margins and keeps its right margin. The 16
        // gap is the same one the description-width estimate assumes.
        control.Margin = new Thickness(16, 0, control.Margin.Right, 0);
        control.HorizontalAlignment = HorizontalAlignment.Right;
        control.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(control, 1);

        row.Children.Add(control);
        // Rows with a description get a taller minimum height, 60 instead of 54.
        AddRowElement(id, row, string.IsNullOrEmpty(description) ? RowHeight : RowHeightWithDescription);
    }

    private Border AddRowElement(string id, FrameworkElement content, double minHeight = RowHeight,
        Thickness? padding = null)
    {
        var line = new Border
        {
            Padding = padding ?? new Thickness(0, 8, 0, 8),
            MinHeight = minHeight,
            BorderThickness = new Thickness(0, 0, 0, 1),
            SnapsToDevicePixels = true,
        };
        line.Bind(Border.BorderBrushProperty, "RowDividerColor");
        // The negative margin cancels the padding: the rounded wrapper reaches 10 past the page
        // column on each side while the row content stays aligned with it.
        var rowWrap = new Border
        {
            Child = line,
            Padding = new Thickness(10, 0, 10, 0),
            Margin = new Thickness(-10, 0, -10, 0),
            CornerRadius = DesignTokens.RadiusSmall
        };

        line.Child = content;
        // A repeated id replaces the earlier entry in Rows, but both rows stay in the host.
        Rows[id] = rowWrap;
        _host.Children.Add(rowWrap);
        // The most recent line is remembered so that EndGroup can strip its divider when the group
        // closes.
        _lastLine = line;
        return rowWrap;
    }

}

/// <summary>
/// The builder's fluent helper: points a property at a theme resource (SetResourceReference, so it
/// follows theme switches) and hands the element back for the next call.
/// </summary>
internal static class SettingsFluent
{
    public static T Bind<T>(this T element, DependencyProperty property, string resourceKey) where T : FrameworkElement
    {
        element.SetResourceReference(property, resourceKey);
        return element;
    }

    public static Run Bind(this Run run, DependencyProperty property, string resourceKey)
    {
        run.SetResourceReference(property, resourceKey);
        return run;
    }
}
