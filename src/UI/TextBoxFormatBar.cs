/*
 * Builds a floating horizontal toolbar for editing a text style: font, size, colour palette, bold,
 * optional italic, alignment, white fill, border and delete. The bar holds no style of its own;
 * each user change is raised through StyleEdited as a delegate, which the listener applies to its
 * own TextBoxStyle. Show copies an existing style into the controls while _updating is set, so the
 * selection and check changes it causes are dropped by the handlers and by Edit. The pageText flag
 * adds the italic and justify toggles and hides the fill and border toggles with their separator.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using PdfAnnotator.Annotations;

namespace PdfAnnotator.UI;

/// <summary>文本框的格式工具条：字体、字号、颜色、加粗、对齐、白底、边框、删除。</summary>
public sealed class TextBoxFormatBar : Border
{
    /// <summary>
    /// Must stay in ascending order, because Show inserts a missing size by scanning for the first
    /// larger entry.
    /// </summary>
    private static readonly double[] Sizes = [8, 9, 10, 10.5, 11, 12, 14, 16, 18, 20, 24, 28, 32, 36, 48, 60, 72];
    /// <summary>
    /// The same hex string is parsed for the swatch display and written unchanged into the style as
    /// the chosen colour.
    /// </summary>
    private static readonly string[] Palette =
        ["#000000", "#595959", "#D32F2F", "#E65100", "#F9A825", "#2E7D32", "#1565C0", "#6A1B9A", "#AD1457", "#FFFFFF"];

    private readonly ComboBox _font;
    private readonly ComboBox _size;
    private readonly Border _colorSwatch;
    private readonly ToggleButton _bold;
    /// <summary>
    /// Null unless the bar is built for page text, so every use checks it first.
    /// </summary>
    private readonly ToggleButton? _italic;
    /// <summary>
    /// The index is the alignment value written to the style: 0 left, 1 centre, 2 right, 3 justify.
    /// The last slot exists only for page text.
    /// </summary>
    private readonly ToggleButton[] _align;
    private readonly ToggleButton _fill;
    private readonly ToggleButton _border;
    private readonly Popup _palettePopup;
    /// <summary>
    /// True while Show is copying a style into the controls; the handlers check it so programmatic
    /// changes are not reported as user edits.
    /// </summary>
    private bool _updating;

    /// <summary>用户改了某项样式；参数是要套到样式上的改动。</summary>
    public event Action<Action<TextBoxStyle>>? StyleEdited;
    /// <summary>
    /// Raised only by the delete button; the bar itself removes nothing.
    /// </summary>
    public event Action? DeleteRequested;

    /// <summary>pageText：编辑页面里原有的文字，多一个「斜体」和「两端对齐」，不显示白底/边框。</summary>
    public TextBoxFormatBar(bool pageText = false)
    {
        // Four slots, including justify, for page text, otherwise three; the loop below fills each
        // slot from the icon and tip arrays, which hold four entries.
        _align = new ToggleButton[pageText ? 4 : 3];
        // 统一用 Toolbar* 资源，切暗色也跟着变。
        SetResourceReference(BackgroundProperty, "ToolbarBackgroundBrush");
        SetResourceReference(BorderBrushProperty, "ToolbarBorderBrush");
        BorderThickness = new Thickness(1);
        CornerRadius = new CornerRadius(8);
        Padding = new Thickness(4);
        Effect = new DropShadowEffect { BlurRadius = 10, ShadowDepth = 2, Direction = 270, Opacity = 0.18 };
        Cursor = Cursors.Arrow;

        var panel = new StackPanel { Orientation = Orientation.Horizontal };
        Child = panel;

        // ---- 字体 ----
        _font = new ComboBox
        {
            Width = 92,
            Margin = new Thickness(0, 0, 4, 0),
            ToolTip = Localization.Loc.T("字体"),
            VerticalAlignment = VerticalAlignment.Center,
        };
        // Tag carries Family, which Show matches against the style's FontFamily ignoring case;
        // each item is drawn in its own font.
        foreach (var f in TextBoxFont.Available)
            _font.Items.Add(new ComboBoxItem
            {
                Content = f.Name,
                Tag = f.Family,
                FontFamily = new FontFamily(f.Family),
                FontSize = 14,
            });
        _font.SelectionChanged += (_, _) =>
        {
            // Skips selections made by Show, and the null selection left when no font matched.
            if (_updating || _font.SelectedItem is not ComboBoxItem item) return;
            string fam = (string)item.Tag!;
            Edit(s => s.FontFamily = fam);
        };
        panel.Children.Add(_font);

        // ---- 字号 ----
        _size = new ComboBox
        {
            Width = 62,
            Margin = new Thickness(0, 0, 4, 0),
            ToolTip = Localization.Loc.T("字号（磅）"),
            VerticalAlignment = VerticalAlignment.Center,
        };
        // Items are stored as doubles, so the handler reads the chosen size straight from
        // SelectedItem.
        foreach (double s in Sizes) _size.Items.Add(s);
        _size.SelectionChanged += (_, _) =>
        {
            if (_updating || _size.SelectedItem is not double v) return;
            Edit(s => s.FontSize = v);
        };
        panel.Children.Add(_size);

        // ---- 颜色 ----
        _colorSwatch = new Border
        {
            Width = 14,
            Height = 14,
            CornerRadius = new CornerRadius(3),
            BorderThickness = new Thickness(1),
        };
        _colorSwatch.SetResourceReference(BorderBrushProperty, "BorderColor");
        var colorButton = MakeButton(_colorSwatch, Localization.Loc.T("文字颜色"));
        _palettePopup = new Popup
        {
            PlacementTarget = colorButton,
            Placement = PlacementMode.Bottom,
            StaysOpen = false,
            AllowsTransparency = true,
            VerticalOffset = 4,
        };
        _palettePopup.Child = BuildPalette();
        // Each click toggles the popup; StaysOpen false also closes it when the user clicks
        // elsewhere.
        colorButton.Click += (_, _) => _palettePopup.IsOpen = !_palettePopup.IsOpen;
        panel.Children.Add(colorButton);

        panel.Children.Add(Separator());

        // ---- 样式 ----
        // 不引入 emoji（觉得丑），加粗用字母 B 本身的形状表达。
        _bold = MakeToggle(new TextBlock { Text = "B", FontWeight = FontWeights.Bold, FontSize = 14 }, Localization.Loc.T("加粗"));
        // By the time Click fires the toggle has already flipped, so IsChecked holds the new
        // state.
        _bold.Click += (_, _) => { bool on = _bold.IsChecked == true; Edit(s => s.Bold = on); };
        panel.Children.Add(_bold);

        // 页面里的文本有整份的「斜体」这一格；文本框不加——斜体对一段待填的
        // 文字几乎没用，工具条每多一颗就多一份拥挤
        if (pageText)
        {
            _italic = MakeToggle(new TextBlock { Text = "I", FontStyle = FontStyles.Italic, FontFamily = new FontFamily("Times New Roman"), FontSize = 15 }, Localization.Loc.T("斜体"));
            _italic.Click += (_, _) => { bool on = _italic.IsChecked == true; Edit(s => s.Italic = on); };
            panel.Children.Add(_italic);
        }

        string[] alignIcons = ["AlignLeftIcon", "AlignCenterIcon", "AlignRightIcon", "AlignJustifyIcon"];
        string[] alignTips = [Localization.Loc.T("左对齐"), Localization.Loc.T("居中"), Localization.Loc.T("右对齐"), Localization.Loc.T("两端对齐")];
        for (int i = 0; i < _align.Length; i++)
        {
            // A per-iteration copy, so each handler writes its own index and not the loop's final
            // value.
            int a = i;
            _align[i] = MakeToggle(Icon(alignIcons[i]), alignTips[i]);
            _align[i].Click += (_, _) =>
            {
                Edit(s => s.Align = a);
                // A toggle flips itself on click, so clicking the active one would leave all of
                // them unchecked; SetAlign re-checks only the clicked one, which makes the group
                // act like radio buttons.
                SetAlign(a);
            };
            panel.Children.Add(_align[i]);
        }

        panel.Children.Add(Separator());

        _fill = MakeToggle(new TextBlock { Text = Localization.Loc.T("白底"), FontSize = 12 }, Localization.Loc.T("白底：盖住下面的内容（改字、遮挡广告）"));
        _fill.Click += (_, _) => { bool on = _fill.IsChecked == true; Edit(s => s.Fill = on); };
        panel.Children.Add(_fill);

        _border = MakeToggle(new TextBlock { Text = Localization.Loc.T("边框"), FontSize = 12 }, Localization.Loc.T("边框（颜色同文字）"));
        _border.Click += (_, _) => { bool on = _border.IsChecked == true; Edit(s => s.Border = on); };
        panel.Children.Add(_border);

        // 页面里的文字没有底色/边框可以单独设 —— 原件本来就是这样画的，
        // 软件也不画。把两个开关及它们前面的那条分隔线一起藏掉。
        if (pageText)
        {
            _fill.Visibility = _border.Visibility = Visibility.Collapsed;
            // At this point the last three children are the separator, _fill and _border, so this
            // removes that separator; adding children in a different order would remove the wrong
            // element.
            panel.Children.RemoveAt(panel.Children.Count - 3);
        }

        panel.Children.Add(Separator());

        var delete = MakeButton(Icon("TrashIcon"),
            pageText ? Localization.Loc.T("删除这段文字") : Localization.Loc.T("删除文本框（Delete）"));
        delete.Click += (_, _) => DeleteRequested?.Invoke();
        panel.Children.Add(delete);
    }

    /// <summary>把当前样式显示到各个控件上，不触发 StyleEdited。</summary>
    public void Show(TextBoxStyle style)
    {
        _updating = true;
        try
        {
            // When no item matches, SelectedItem becomes null and the font box shows nothing
            // instead of keeping the previous font.
            _font.SelectedItem = _font.Items.OfType<ComboBoxItem>()
                .FirstOrDefault(i => string.Equals((string)i.Tag, style.FontFamily, StringComparison.OrdinalIgnoreCase));

            // 列表里没有的字号按大小顺序插进去
            if (!_size.Items.Contains(style.FontSize))
            {
                // Finds the first larger entry; for example, 13 stops at 14 (index 6) and is
                // inserted between 12 and 14. Inserted sizes stay in the list for later styles.
                int at = 0;
                while (at < _size.Items.Count && (double)_size.Items[at]! < style.FontSize) at++;
                _size.Items.Insert(at, style.FontSize);
            }
            _size.SelectedItem = style.FontSize;

            _colorSwatch.Background = new SolidColorBrush(TextBoxAnnotation.ParseColor(style.Color));
            _bold.IsChecked = style.Bold;
            if (_italic is not null) _italic.IsChecked = style.Italic;
            // An out-of-range value leaves every toggle unchecked, for example 3 on a text-box bar
            // that has only three slots.
            SetAlign(style.Align);
            _fill.IsChecked = style.Fill;
            _border.IsChecked = style.Border;
        }
        finally
        {
            // Cleared in finally so that an exception while showing does not leave every later
            // edit suppressed.
            _updating = false;
        }
    }

    private void SetAlign(int align)
    {
        for (int i = 0; i < _align.Length; i++)
            _align[i].IsChecked = i == align;
    }

    /// <summary>
    /// Every user change passes through here; the _updating check also covers Click handlers that
    /// fire while Show runs.
    /// </summary>
    private void Edit(Action<TextBoxStyle> change)
    {
        if (_updating) return;
        StyleEdited?.Invoke(change);
    }

    private FrameworkElement BuildPalette()
    {
        // Each swatch takes 24 units (18 plus 3 margin on each side), so 144 fits six per row, and
        // the ten colours wrap into rows of six and four.
        var wrap = new WrapPanel { Width = 144 };
        foreach (string hex in Palette)
        {
            Color color = TextBoxAnnotation.ParseColor(hex);
            var swatch = new Border
            {
                Width = 18,
                Height = 18,
                Margin = new Thickness(3),
                CornerRadius = new CornerRadius(4),
                Background = new SolidColorBrush(color),
                BorderThickness = new Thickness(1),
                Cursor = Cursors.Hand,
                ToolTip = hex,
            };
            swatch.SetResourceReference(BorderBrushProperty, "BorderColor");
            string captured = hex;
            swatch.MouseLeftButtonUp += (_, _) =>
            {
                _palettePopup.IsOpen = false;
                // The button's swatch is updated right away, so it shows the choice even before
                // the listener calls Show again.
                _colorSwatch.Background = new SolidColorBrush(TextBoxAnnotation.ParseColor(captured));
                Edit(s => s.Color = captured);
            };
            wrap.Children.Add(swatch);
        }

        var frame = new Border
        {
            Child = wrap,
            Padding = new Thickness(4),
            CornerRadius = new CornerRadius(8),
            BorderThickness = new Thickness(1),
        };
        frame.SetResourceReference(BackgroundProperty, "BackgroundColor");
        frame.SetResourceReference(BorderBrushProperty, "BorderColor");
        return frame;
    }

    private static FrameworkElement Icon(string key)
    {
        // The geometry is looked up in application resources by key; FindResource throws if the
        // key is absent.
        var path = new System.Windows.Shapes.Path
        {
            Data = (Geometry)Application.Current.FindResource(key),
            Stretch = Stretch.Uniform,
            Width = 14,
            Height = 14,
            StrokeThickness = 1.5,
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round,
            StrokeLineJoin = PenLineJoin.Round,
        };
        path.SetResourceReference(Shape.StrokeProperty, "ToolbarIconBrush");
        return path;
    }

    private static UIElement Separator()
    {
        var line = new Rectangle
        {
            Width = 1,
            Height = 16,
            Margin = new Thickness(4, 0, 4, 0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        line.SetResourceReference(Shape.FillProperty, "ToolbarSeparatorBrush");
        return line;
    }

    /// <summary>
    /// The triggers target the border named "bd"; hover tints it, and toggles get a checked tint as
    /// well.
    /// </summary>
    private static ControlTemplate ButtonTemplate(Type type)
    {
        var template = new ControlTemplate(type);
        var bd = new FrameworkElementFactory(typeof(Border), "bd");
        bd.SetValue(Border.CornerRadiusProperty, new CornerRadius(5));
        bd.SetValue(Border.PaddingProperty, new Thickness(6, 4, 6, 4));
        bd.SetValue(Border.BackgroundProperty, Brushes.Transparent);
        var presenter = new FrameworkElementFactory(typeof(ContentPresenter));
        presenter.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Center);
        presenter.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
        bd.AppendChild(presenter);
        template.VisualTree = bd;

        var hover = new Trigger { Property = IsMouseOverProperty, Value = true };
        // A dynamic resource reference, so the hover colour follows theme switches without
        // rebuilding the template.
        hover.Setters.Add(new Setter(Border.BackgroundProperty, new DynamicResourceExtension("ToolbarIconHoverBackground"), "bd"));
        template.Triggers.Add(hover);

        // The checked trigger is added after the hover trigger, so when both apply the active
        // background wins.
        if (type == typeof(ToggleButton))
        {
            var active = new Trigger { Property = ToggleButton.IsCheckedProperty, Value = true };
            active.Setters.Add(new Setter(Border.BackgroundProperty, new DynamicResourceExtension("ToolbarIconActiveBackground"), "bd"));
            template.Triggers.Add(active);
        }
        return template;
    }

    /// <summary>
    /// Focusable is false, so clicking the button does not take keyboard focus.
    /// </summary>
    private static Button MakeButton(object content, string tip)
    {
        var button = new Button
        {
            Content = content,
            ToolTip = tip,
            Focusable = false,
            Cursor = Cursors.Hand,
            Template = ButtonTemplate(typeof(Button)),
        };
        button.SetResourceReference(Control.ForegroundProperty, "ToolbarIconBrush");
        return button;
    }

    /// <summary>
    /// Same construction as MakeButton, but the template adds the checked-state trigger.
    /// </summary>
    private static ToggleButton MakeToggle(object content, string tip)
    {
        var toggle = new ToggleButton
        {
            Content = content,
            ToolTip = tip,
            Focusable = false,
            Cursor = Cursors.Hand,
            Template = ButtonTemplate(typeof(ToggleButton)),
        };
        toggle.SetResourceReference(Control.ForegroundProperty, "ToolbarIconBrush");
        return toggle;
    }
}
