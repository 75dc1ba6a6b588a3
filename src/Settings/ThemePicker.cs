/*
 * Builds the theme cards and accent swatches for the appearance settings as plain WPF element
 * trees. Each card or swatch is a Button with a bare template, and its Click hands a theme id,
 * accent id or colour string to an action the caller supplies. Which item is selected is fixed
 * when the elements are built, and nothing here changes it after a click. The selected item gets
 * an accent-coloured ring, while unselected items swap border resources on mouse enter and leave.
 * Previews and fills take their colours from ThemeCatalog lookups for the given dark flag, not
 * from the window's current resources.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Shapes;
using PdfAnnotator.Localization;

namespace PdfAnnotator.Settings;

/// <summary>Theme cards and accent swatches for the appearance settings. The previews draw each theme's
/// palette colours directly rather than through theme resources, so every card shows its own theme.</summary>
public static class ThemePicker
{
    /// <summary>
    /// Fixed preview geometry in device-independent pixels: the whole preview's height, the sidebar
    /// column's width, and the paper sheet's width and height.
    /// </summary>
    private const double PreviewHeight = 100, SidebarWidth = 44, PaperWidth = 50, PaperHeight = 68;

    /// <param name="choose">Called with the theme's id when its card is clicked.</param>
    public static FrameworkElement Cards(string current, bool dark, Action<string> choose)
    {
        // One row with a column per theme, so every card gets an equal share of the width; the
        // negative side margins let the outer cards reach past the host's edges.
        var row = new UniformGrid { Rows = 1, Columns = ThemeCatalog.Themes.Count, Margin = new Thickness(-6, 0, -6, 0) };
        foreach (var theme in ThemeCatalog.Themes)
        {
            bool selected = theme.Id == current;
            var name = Loc.T(theme.Name);
            var preview = Preview(theme.Id, dark);
            // The clip is rebuilt on every size change because the preview's size is only known
            // after layout; its 7 px radii round the preview inside the frame's 8 px corners less
            // the 1 px border.
            preview.SizeChanged += (_, e) => preview.Clip = new RectangleGeometry(
                new Rect(e.NewSize), 7, 7);
            var frame = new Border
            {
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Child = preview,
            };
            // The selected card hides this inner border and puts the accent on the outer box
            // instead; unselected cards do the reverse, with a neutral inner border and a
            // transparent outer one.
            if (selected) frame.BorderBrush = Brushes.Transparent;
            else frame.SetResourceReference(Border.BorderBrushProperty, "BorderColor");
            var box = new Border
            {
                BorderThickness = new Thickness(2), CornerRadius = new CornerRadius(11),
                Padding = new Thickness(1), Child = frame,
            };
            if (selected) box.SetResourceReference(Border.BorderBrushProperty, "AccentColor");
            else box.BorderBrush = Brushes.Transparent;
            var label = new TextBlock
            {
                Text = name, FontSize = 12.5, FontWeight = selected ? FontWeights.SemiBold : FontWeights.Normal,
                HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 5, 0, 0),
            };
            label.SetResourceReference(TextBlock.ForegroundProperty, selected ? "TextColor" : "SecondaryTextColor");
            var content = new StackPanel();
            content.Children.Add(box);
            content.Children.Add(label);
            var button = new Button
            {
                Template = BareTemplate, Content = content, Cursor = Cursors.Hand,
                Margin = new Thickness(2, 0, 2, 0),
            };
            AutomationProperties.SetName(button, name);
            // Hover feedback is wired only for unselected cards, so the selected card's frame
            // stays transparent.
            if (!selected)
            {
                button.MouseEnter += (_, _) => frame.SetResourceReference(Border.BorderBrushProperty, "FocusBorderColor");
                button.MouseLeave += (_, _) => frame.SetResourceReference(Border.BorderBrushProperty, "BorderColor");
            }
            var id = theme.Id;
            button.Click += (_, _) => choose(id);
            row.Children.Add(button);
        }
        return row;
    }

    /// <summary>A miniature of the theme: its sidebar, its page ground (with the scenery ink when the theme
    /// has one) and a sheet of paper carrying the theme's accent as a dot.</summary>
    private static FrameworkElement Preview(string theme, bool dark)
    {
        // Reads a palette entry for this preview's theme and mode, so the card never depends on
        // the theme currently applied.
        Color C(string key) => ThemeCatalog.PaletteColor(theme, dark, key);
        var ground = C("ScrollViewerBackground");
        // The accent dot's colour is resolved against this theme's background, surface and ground
        // colours, and the first item of the result is used, as for the swatches below.
        var sheet  = ThemeCatalog.Resolve(ThemeCatalog.AccentOf(theme), dark,
            new[] { C("BackgroundColor"), C("SurfaceColor"), ground }).Item1;

        var grid = new Grid { Height = PreviewHeight };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(SidebarWidth) });
        grid.ColumnDefinitions.Add(new ColumnDefinition());

        // This goes into column 0 by default: the sidebar strip in the theme's surface colour.
        grid.Children.Add(new Border { Background = new SolidColorBrush(C("SurfaceColor")) });

        var cover = new Grid
        {
            Background = new SolidColorBrush(ground),
            ClipToBounds = true,
        };
        Grid.SetColumn(cover, 1);
        var inkColor = C("SceneryInkColor");
        // An ink colour with zero alpha is treated as no scenery, so the mountains are only added
        // for themes whose palette gives the ink some opacity.
        if (inkColor.A > 0)
        {
            cover.Children.Add(new InkMountains { Ink = new SolidColorBrush(inkColor), Strength = 3 });
        }

        var paper = new Grid { Width = PaperWidth, Height = PaperHeight, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        // The shadow is added before the sheet, so it is drawn beneath it.
        paper.Children.Add(new PageShadow { ShadowColor = C("PageShadowColor"), Spread = 8, OffsetY = 3 });
        paper.Children.Add(new Border
        {
            Background = new SolidColorBrush(dark ? Color.FromRgb(0x41, 0x41, 0x41) : Colors.White),
            CornerRadius = new CornerRadius(1.5),
            Child = new Ellipse
            {
                Width = 10, Height = 10, Fill = new SolidColorBrush(sheet),
                Margin = new Thickness(0, 0, 6, 6), HorizontalAlignment = HorizontalAlignment.Right,
                                       VerticalAlignment = VerticalAlignment.Bottom,
            },
        });
        cover.Children.Add(paper);
        grid.Children.Add(cover);
        return grid;
    }

    /// <returns>A row with one swatch per accent preset (the theme's default one says so in its tip) and a
    /// last one for the custom colour: a click on it selects a stored custom colour, or opens the picker
    /// when there is none yet or it is already selected.</returns>
    public static FrameworkElement Swatches(string theme, string current, bool dark, IReadOnlyList<Color> backgrounds,
        string customColor, Action<string> choose, Action pickCustom)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, -5, 0) };   // the swatch's 6 wide margins break the page's 15 px inset
        var defaultAccent = ThemeCatalog.Info(theme).DefaultAccent;
        foreach (var accent in ThemeCatalog.Accents)
        {
            // Each preset is resolved against the caller's backgrounds, so a swatch shows the
            // colour the accent will actually take on them.
            var sheet = ThemeCatalog.Resolve(accent.Id, dark, backgrounds).Item1;
            var tip = Loc.T(accent.Name);
            // Only the theme's default accent gets the longer tip, which names the theme.
            if (accent.Id == defaultAccent)
                tip = Loc.F("{0}（{1}默认）", tip, ThemeCatalog.DisplayName(theme));
            var id = accent.Id;
            row.Children.Add(Swatch(new SolidColorBrush(sheet), accent.Id == current, tip, () => choose(id)));
        }

        // hasCustom needs a stored colour that parses as hex; customSelected holds when the
        // current accent is itself a colour string starting with '#' rather than a preset id.
        bool hasCustom = ThemeCatalog.TryParseHex(customColor, out _);
        bool customSelected = current.StartsWith("#");
        Brush? customFill = hasCustom
            ? new SolidColorBrush(ThemeCatalog.Resolve(customColor, dark, backgrounds).Item1)
            : null;
        // Three tips: no stored colour yet; stored and selected, so a click opens the picker;
        // stored but not selected, so the first click selects it and a second click changes it.
        var customTip = !hasCustom ? Loc.T("自定义颜色")
            : customSelected ? Loc.T("自定义颜色：再次点击可更换")
            : Loc.T("自定义颜色（再次点击可更换）");
        row.Children.Add(Swatch(customFill, customSelected, customTip, () =>
        {
            // With a stored, unselected custom colour the click selects it; in every other case,
            // none stored or already selected, the picker opens.
            if (hasCustom && !customSelected) choose(customColor);
            else pickCustom();
        }));
        return row;
    }

    /// <summary>
    /// A 28 px face holding a ring with a 2 px stroke and either a 20 px dot in the fill or, when
    /// fill is null, a faint outline with a plus icon.
    /// </summary>
    private static Button Swatch(Brush? fill, bool selected, string tip, Action click)
    {
        var face = new Grid { Width = 28, Height = 28 };
        var ring = new Ellipse { StrokeThickness = 2 };
        // The selected swatch's ring is stroked in its own fill; a swatch with no fill has nothing
        // to stroke, so its ring stays empty.
        if (selected) ring.Stroke = fill;
        face.Children.Add(ring);
        if (fill is not null)
        {
            face.Children.Add(new Ellipse { Width = 20, Height = 20, Fill = fill });
        }
        else
        {
            var outline = new Ellipse
            {
                Width = 20, Height = 20, StrokeThickness = 1, Opacity = 0.6,
            };
            outline.SetResourceReference(Shape.StrokeProperty, "SecondaryTextColor");
            face.Children.Add(outline);
            var plus = new Path
            {
                Stretch = Stretch.Uniform, Width = 15, Height = 15, StrokeThickness = 1.5,
                StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round,
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
            };
            plus.SetResourceReference(Path.DataProperty, "PlusIcon");
            plus.SetResourceReference(Shape.StrokeProperty, "SecondaryTextColor");
            face.Children.Add(plus);
        }
        var button = new Button
        {
            Template = BareTemplate, Content = face, Cursor = Cursors.Hand,
            Margin = new Thickness(1, 0, 1, 0),
        };
        AutomationProperties.SetName(button, tip);   // a swatch has no text of its own
        ToolTipService.SetToolTip(button, tip);
        // Unselected swatches show a neutral ring only while hovered and clear it again on leave.
        if (!selected)
        {
            button.MouseEnter += (_, _) => ring.SetResourceReference(Shape.StrokeProperty, "BorderColor");
            button.MouseLeave += (_, _) => ring.Stroke = null;
        }
        button.Click += (_, _) => click();
        return button;
    }

    /// <summary>
    /// A template that renders only the content, which drops the default button chrome so cards and
    /// swatches draw just their own shapes; it is parsed once and shared by every button built
    /// here.
    /// </summary>
    private static readonly ControlTemplate BareTemplate = (ControlTemplate)XamlReader.Parse(
        "<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' TargetType='Button'>"
        + "<ContentPresenter/></ControlTemplate>");
}
