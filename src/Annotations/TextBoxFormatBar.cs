/*
 * Builds a horizontal floating toolbar that edits one text box style, keeping a private working
 * copy in _current that Show loads and Refresh mirrors into every control. Every control click
 * sends a small delegate through Edit, which applies it to the copy, re-syncs all controls, then
 * raises StyleEdited with that same delegate so the caller can apply it to the real object and
 * record undo. The pageText flag fixes at construction which controls exist: italic, underline,
 * strike, super/subscript, justify, wrap and spacing only for page text, and fill and border only
 * otherwise. Controls that were not created stay null, which Refresh checks for. Dropdown menus
 * are rebuilt from _current on every open, while the colour palette is built once and only its
 * highlight rings are updated.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using PdfAnnotator.Localization;

namespace PdfAnnotator.Annotations
{
    /// <summary>
    /// 文本框编辑条，按组排列：
    /// [字体][字号]｜[文字颜色]｜[加粗][斜体][下划线][删除线][上标][下标]｜[左][中][右][两端][换行][间距]｜[白底][边框]｜[删除]
    /// 下拉菜单（字体、字号、间距）用 WPF ContextMenu，颜色板用 WPF Popup。
    ///
    /// 改动实时套到当前样式上，并通过 StyleEdited 交给调用方：
    ///   字体/字号/颜色/字形/对齐/换行/间距 → 改样式；
    ///   白底/边框 → 改 Fill/Border。
    /// </summary>
    public sealed class TextBoxFormatBar : ShadowBorder
    {
        /// <summary>
        /// Only the label inside this button changes afterwards; Refresh writes the current family
        /// name into _fontText.
        /// </summary>
        private readonly Button _font;
        private readonly TextBlock _fontText;
        private readonly Button _size;
        private readonly TextBlock _sizeText;
        private readonly Ellipse _colorDot;
        /// <summary>
        /// Only _bold is always created; the other five stay null unless the bar is built with
        /// pageText.
        /// </summary>
        private readonly ToggleButton _bold, _italic, _underline, _strike, _super, _sub;
        private readonly Button _spacing;
        private readonly ToggleButton _wrap;
        /// <summary>
        /// Holds three buttons, or four with pageText; each button's index is the value written
        /// into TextBoxStyle.Align.
        /// </summary>
        private readonly ToggleButton[] _align;   // 左、中、右、两端
        private readonly ToggleButton _fill, _border;
        private readonly Popup _palettePopup;
        /// <summary>
        /// Filled once by BuildPalette, one entry per Palette colour; the colour button's click
        /// handler walks it to show only the ring matching the current colour.
        /// </summary>
        private readonly List<(string color, Ellipse ring)> _paletteRings = new List<(string, Ellipse)>();
        /// <summary>
        /// Starts as a default style, and the controls show nothing meaningful until Show runs
        /// Refresh.
        /// </summary>
        private TextBoxStyle _current = new TextBoxStyle();

        /// <summary>工具栏改了样式之后触发——调用方（主窗口）据此写撤销。</summary>
        public event Action<Action<TextBoxStyle>> StyleEdited;
        /// <summary>删除选中的文本框。</summary>
        public event Action DeleteRequested;

        // 磅
        private static readonly double[] Sizes = new double[]
        { 8, 9, 10, 10.5, 11, 12, 14, 16, 18, 20, 24, 28, 32, 36, 48, 60, 72 };
        /// <summary>
        /// These hex strings are both drawn as swatches and stored directly into Style.Color, and
        /// they are matched against the current colour case-insensitively.
        /// </summary>
        private static readonly string[] Palette = new string[]
        { "#000000", "#595959", "#D32F2F", "#E65100", "#F9A825", "#2E7D32", "#1565C0", "#6A1B9A", "#AD1457", "#FFFFFF" };

        public TextBoxFormatBar(bool pageText = false)
        {
            // The bar's look comes from a dynamic resource, so the style can change when the
            // application's resources change.
            SetResourceReference(StyleProperty, "FloatingBarCard");
            Cursor = Cursors.Arrow;

            var row = new StackPanel { Orientation = Orientation.Horizontal };
            Child = row;

            // 字体族——文档自己带的字体在最前面。
            _font = Dropdown(58, Loc.T("字体"), out _fontText);
            // Passing a freshly built menu on each click keeps the check marks and the document
            // font group in step with the style at the moment of opening.
            _font.Click += (_, __) => OpenMenu(_font, FontMenu());
            row.Children.Add(_font);

            // 字号——下拉里给常用磅数。
            _size = Dropdown(24, Loc.T("字号（磅）"), out _sizeText);
            _size.Click += (_, __) => OpenMenu(_size, SizeMenu());
            row.Children.Add(_size);

            // 字体颜色——色板
            _colorDot = new Ellipse { Width = 14, Height = 14, StrokeThickness = 1 };
            _colorDot.SetResourceReference(Shape.StrokeProperty, "ToolbarBorderBrush");
            var colorBtn = MakeButton(_colorDot, Loc.T("文字颜色"));
            colorBtn.Padding = new Thickness(0);
            colorBtn.Width = 28;
            _palettePopup = new Popup
            {
                PlacementTarget = colorBtn,
                Placement = PlacementMode.Bottom,
                StaysOpen = false,
                AllowsTransparency = true,
                VerticalOffset = 4,
                PopupAnimation = PopupAnimation.Fade,
                Child = BuildPalette()
            };
            // Rings are re-synced before the popup toggles. Because StaysOpen is false, a click
            // elsewhere also closes it.
            colorBtn.Click += (_, __) =>
            {
                // 打开的时候把“当前颜色”对上，防止弹出窗里还亮着上一次的环
                foreach (var (color, ring) in _paletteRings)
                    ring.Visibility = string.Equals(color, _current.Color, StringComparison.OrdinalIgnoreCase)
                        ? Visibility.Visible : Visibility.Hidden;
                _palettePopup.IsOpen = !_palettePopup.IsOpen;
            };
            row.Children.Add(colorBtn);

            row.Children.Add(Separator());

            // 字形
            _bold = MakeToggle(Icon("BoldIcon"), Loc.T("加粗"));
            // By the time Click fires, the ToggleButton has already flipped IsChecked. Copying the
            // new state into a local first means the delegate handed to StyleEdited carries a
            // fixed value, rather than reading the button again when the caller replays it.
            _bold.Click += (_, __) =>
            {
                var on = _bold.IsChecked == true;
                Edit(s => s.Bold = on);
            };
            row.Children.Add(_bold);

            if (pageText)
            {
                _italic = MakeToggle(Icon("ItalicIcon"), Loc.T("斜体"));
                _italic.Click += (_, __) =>
                {
                    var on = _italic.IsChecked == true;
                    Edit(s => s.Italic = on);
                };
                row.Children.Add(_italic);

                _underline = MakeToggle(Icon("UnderlineIcon"), Loc.T("下划线"));
                _underline.Click += (_, __) =>
                {
                    var on = _underline.IsChecked == true;
                    Edit(s => s.Underline = on);
                };
                row.Children.Add(_underline);

                _strike = MakeToggle(Icon("StrikethroughIcon"), Loc.T("删除线"));
                _strike.Click += (_, __) =>
                {
                    var on = _strike.IsChecked == true;
                    Edit(s => s.Strike = on);
                };
                row.Children.Add(_strike);

                _super = MakeToggle(Icon("SuperscriptIcon"), Loc.T("上标"));
                _super.Click += (_, __) =>
                {
                    var on = _super.IsChecked == true;
                    // Superscript and subscript share the single Script field. For example, with
                    // subscript on (-1), clicking superscript sets Script to 1, and Refresh then
                    // unchecks subscript because Script is no longer below zero. Turning either
                    // one off sets Script to 0.
                    Edit(s => s.Script = on ? 1 : 0);
                };
                row.Children.Add(_super);

                _sub = MakeToggle(Icon("SubscriptIcon"), Loc.T("下标"));
                _sub.Click += (_, __) =>
                {
                    var on = _sub.IsChecked == true;
                    Edit(s => s.Script = on ? -1 : 0);
                };
                row.Children.Add(_sub);
            }

            // 对齐方式——互相顶掉；两端对齐只在页面文字里提供
            var alignIcons = new[] { "AlignLeftIcon", "AlignCenterIcon", "AlignRightIcon", "AlignJustifyIcon" };
            var alignTips = new[] { Loc.T("左对齐"), Loc.T("居中"), Loc.T("右对齐"), Loc.T("两端对齐") };
            // The fourth entry of the icon and tip arrays is used only when four buttons are
            // created.
            _align = new ToggleButton[pageText ? 4 : 3];
            for (var i = 0; i < _align.Length; i++)
            {
                // A C# for loop shares one variable across all iterations, so without this copy
                // every lambda would see the final value, 3 or 4.
                var capturedAlign = i;
                _align[i] = MakeToggle(Icon(alignIcons[i]), alignTips[i]);
                // Clicking an already checked button makes the ToggleButton uncheck itself, but
                // Edit writes the same Align and Refresh checks it again. The group therefore
                // behaves like radio buttons.
                _align[i].Click += (_, __) => Edit(s => s.Align = capturedAlign);
                row.Children.Add(_align[i]);
            }

            if (pageText)
            {
                _wrap = MakeToggle(Icon("WrapTextIcon"), Loc.T("自动换行（关闭后只改动所在的行）"));
                _wrap.Click += (_, __) =>
                {
                    var on = _wrap.IsChecked == true;
                    Edit(s => s.AutoWrap = on);
                };
                row.Children.Add(_wrap);

                // 间距（字母间距 + 行距）。下拉菜单里分两组。
                _spacing = Dropdown(24, Loc.T("间距"), out var spacingText);
                spacingText.Text = Loc.T("间距");
                // The spacing button shows a fixed word, so NaN switches off the 24-unit width
                // that Dropdown set and lets the label size to its text.
                spacingText.Width = double.NaN;
                _spacing.Click += (_, __) => OpenMenu(_spacing, SpacingMenu());
                row.Children.Add(_spacing);
            }

            row.Children.Add(Separator());

            // 白底 / 边框——按钮里写字标明“这是开关”，和加粗 / 斜体的图标区分开
            if (!pageText)
            {
                // Fill and Border get text labels plus a second ScreenTip line; both are plain
                // booleans on the style.
                _fill = MakeToggle(TextLabel(Loc.T("白底")), Loc.T("白底"), Loc.T("盖住下面的内容（改字、遮挡广告）"));
                _fill.Click += (_, __) =>
                {
                    var on = _fill.IsChecked == true;
                    Edit(s => s.Fill = on);
                };
                row.Children.Add(_fill);

                _border = MakeToggle(TextLabel(Loc.T("边框")), Loc.T("边框"), Loc.T("边框颜色和文字一样"));
                _border.Click += (_, __) =>
                {
                    var on = _border.IsChecked == true;
                    Edit(s => s.Border = on);
                };
                row.Children.Add(_border);

                row.Children.Add(Separator());
            }

            var del = MakeButton(Icon("TrashIcon"), pageText ? Loc.T("删除这段文字") : Loc.T("删除文本框"));
            // The Delete gesture hint is attached only in text-box mode.
            if (!pageText) ScreenTip.SetGesture(del, "Delete");
            del.Click += (_, __) => DeleteRequested?.Invoke();
            row.Children.Add(del);
        }

        /// <summary>主窗口点中一个文本框之后把它的样式灌进来。</summary>
        public void Show(TextBoxStyle style)
        {
            // A clone is stored so that toolbar edits change only this copy until the caller
            // applies the delegate from StyleEdited.
            _current = style.Clone();
            Refresh();
        }

        private void Refresh()
        {
            var s = _current;
            // 文档自己的字体显示它自己的名字
            _fontText.Text = s.DocumentFonts.FirstOrDefault(f => f.Item1 == s.FontFamily).Item2
                        ?? TextBoxFont.Find(s.FontFamily)?.Name ?? s.FontFamily;
            _sizeText.Text = FormatSize(s.FontSize);
            _colorDot.Fill = new SolidColorBrush(TextBoxAnnotation.ParseColor(s.Color));
            _bold.IsChecked = s.Bold;
            if (_italic != null) _italic.IsChecked = s.Italic;
            if (_underline != null) _underline.IsChecked = s.Underline;
            if (_strike != null) _strike.IsChecked = s.Strike;
            if (_super != null) _super.IsChecked = s.Script > 0;
            if (_sub != null) _sub.IsChecked = s.Script < 0;
            for (var i = 0; i < _align.Length; i++)
                _align[i].IsChecked = i == s.Align;
            if (_wrap != null) _wrap.IsChecked = s.AutoWrap;
            if (_fill != null) _fill.IsChecked = s.Fill;
            if (_border != null) _border.IsChecked = s.Border;
        }

        /// <summary>改动最终都走这里——样式灌回显示，再交给调用方。</summary>
        private void Edit(Action<TextBoxStyle> change)
        {
            // The order matters: mutate the copy, redraw the controls, then notify the caller. The
            // same delegate is passed out so the caller can run it against its own style object.
            change(_current);
            Refresh();
            StyleEdited?.Invoke(change);
        }

        /// <summary>
        /// The invariant culture always uses a dot for decimals; for example 12 gives "12" and 10.5
        /// gives "10.5", with at most one decimal kept.
        /// </summary>
        private static string FormatSize(double v)
            => v.ToString("0.#", CultureInfo.InvariantCulture);

        // ── 下拉菜单 ──────────────────────
        private static void OpenMenu(Button target, ContextMenu menu)
        {
            // The menu drops 4 units below the button that opened it.
            menu.PlacementTarget = target;
            menu.Placement = PlacementMode.Bottom;
            menu.VerticalOffset = 4;
            menu.IsOpen = true;
        }

        private static readonly Thickness MenuItemPadding = new Thickness(10, 4, 10, 4);

        /// <summary>
        /// Disabled MenuItems act as group headings. The document font group and the installed font
        /// heading appear only when the style lists document fonts.
        /// </summary>
        private ContextMenu FontMenu()
        {
            var menu = new ContextMenu();
            // 文档自己带的字体排在前面
            if (_current.DocumentFonts.Count > 0)
            {
                menu.Items.Add(new MenuItem
                {
                    Header = Loc.T("本文档的字体"), IsEnabled = false, Padding = MenuItemPadding
                });
                foreach (var (family, name) in _current.DocumentFonts)
                {
                    var captured = family;
                    var docItem = new MenuItem
                    {
                        Header = name,
                        IsCheckable = true,
                        Padding = MenuItemPadding,
                        IsChecked = string.Equals(captured, _current.FontFamily, StringComparison.Ordinal),
                    };
                    docItem.Click += (_, __) => Edit(s => s.FontFamily = captured);
                    menu.Items.Add(docItem);
                }
                menu.Items.Add(new Separator());
                menu.Items.Add(new MenuItem
                {
                    Header = Loc.T("本机字体"), IsEnabled = false, Padding = MenuItemPadding
                });
            }
            foreach (var font in TextBoxFont.Available)
            {
                var family = font.Family;
                var item = new MenuItem
                {
                    Header = new TextBlock { Text = font.Name, FontFamily = new FontFamily(font.Family) },
                    IsCheckable = true,
                    IsChecked = string.Equals(family, _current.FontFamily, StringComparison.OrdinalIgnoreCase),
                    Padding = MenuItemPadding,
                };
                item.Click += (_, __) => Edit(s => s.FontFamily = family);
                menu.Items.Add(item);
            }
            return menu;
        }

        private ContextMenu SizeMenu()
        {
            var menu = new ContextMenu();
            // 当前字号不在预设里的时候排到正确的位置（文档自己的字号可能不在预设里）
            var sizes = Sizes.ToList();
            // A 0.01 tolerance absorbs floating-point noise. For example, a current size of 13 is
            // not a preset, so it is inserted between 12 and 14 and shown checked.
            if (!sizes.Any(v => Math.Abs(v - _current.FontSize) < 0.01))
            {
                sizes.Add(_current.FontSize);
                sizes.Sort();
            }
            foreach (var v in sizes)
            {
                var size = v;
                var item = new MenuItem
                {
                    Header = FormatSize(v),
                    IsCheckable = true,
                    IsChecked = Math.Abs(v - _current.FontSize) < 0.01,
                    Padding = MenuItemPadding,
                };
                item.Click += (_, __) => Edit(s => s.FontSize = size);
                menu.Items.Add(item);
            }
            return menu;
        }
        /// <summary>间距菜单——字间距和行距各一组，写进 TextBoxStyle。</summary>
        private ContextMenu SpacingMenu()
        {
            var menu = new ContextMenu();
            menu.Items.Add(new MenuItem
            {
                Header = Loc.T("字间距"),
                IsEnabled = false,
                Padding = MenuItemPadding
            });
            var charPresets = new List<double> { -1, -0.5, 0, 0.5, 1, 2, 3 };
            // The rounded value is both compared and, if missing, inserted. Choosing that inserted
            // entry therefore writes the two-decimal value back.
            var curChar = System.Math.Round(_current.CharSpacing, 2);
            if (!charPresets.Any(v => System.Math.Abs(v - curChar) < 0.01))
            {
                charPresets.Add(curChar);
                charPresets.Sort();
            }
            foreach (var v in charPresets)
            {
                var value = v;
                var item = new MenuItem
                {
                    Header = System.Math.Abs(v) < 0.001 ? Loc.T("标准") : Loc.F("{0} 磅", ((v > 0 ? "+" : "") + FormatSize(v))),
                    IsCheckable = true,
                    IsChecked = System.Math.Abs(v - curChar) < 0.01,
                    Padding = MenuItemPadding
                };
                item.Click += (_, __) => Edit(s => s.CharSpacing = value);
                menu.Items.Add(item);
            }
            menu.Items.Add(new Separator());
            menu.Items.Add(new MenuItem
            {
                Header = Loc.T("行距"),
                IsEnabled = false,
                Padding = MenuItemPadding
            });
            var linePresets = new List<double> { 1, 1.15, 1.25, 1.5, 2, 2.5, 3 };
            var curLine = System.Math.Round(_current.LineSpacing, 2);
            // A non-positive line spacing is never inserted, so no entry is checked in that case.
            if (curLine > 0 && !linePresets.Any(v => System.Math.Abs(v - curLine) < 0.01))
            {
                linePresets.Add(curLine);
                linePresets.Sort();
            }
            foreach (var v in linePresets)
            {
                var value = v;
                var item = new MenuItem
                {
                    Header = Loc.F("{0} 倍", v.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture)),
                    IsCheckable = true,
                    IsChecked = System.Math.Abs(v - curLine) < 0.01,
                    Padding = MenuItemPadding
                };
                item.Click += (_, __) => Edit(s => s.LineSpacing = value);
                menu.Items.Add(item);
            }
            return menu;
        }
        // ── 颜色板 ──────────────────────
        private FrameworkElement BuildPalette()
        {
            // The 150-unit width is sized for five 28-wide buttons per row, so the ten colours
            // form two rows.
            var wrap = new WrapPanel { Width = 5 * 30 };
            foreach (var color in Palette)
            {
                // The ring is larger than the 16-unit swatch and shares its Grid cell, so when
                // visible it draws as an outline around the swatch.
                var ring = new Ellipse { Width = 22, Height = 22, StrokeThickness = 1.5, Visibility = Visibility.Hidden };
                ring.SetResourceReference(Shape.StrokeProperty, "TextColor");

                var swatch = new Ellipse { Width = 16, Height = 16, StrokeThickness = 1 };
                swatch.Fill = new SolidColorBrush(TextBoxAnnotation.ParseColor(color));
                swatch.SetResourceReference(Shape.StrokeProperty, "ToolbarBorderBrush");

                var content = new Grid();
                content.Children.Add(ring);
                content.Children.Add(swatch);

                var btn = MakeButton(content, color);
                btn.ToolTip = null;
                btn.Padding = new Thickness(0);
                btn.Width = 28;

                var captured = color;
                btn.Click += (_, __) =>
                {
                    // The popup is closed before the edit is applied and the event raised.
                    _palettePopup.IsOpen = false;
                    Edit(s => s.Color = captured);
                };
                wrap.Children.Add(btn);
                _paletteRings.Add((color, ring));
            }

            var panel = new Border
            {
                Child = wrap,
                Padding = new Thickness(5),
                Margin = new Thickness(0, 0, 8, 8),   // 留出阴影的位置
                BorderThickness = new Thickness(1),
                CornerRadius = DesignTokens.RadiusLarge,
                Effect = new DropShadowEffect { BlurRadius = 14, ShadowDepth = 3, Direction = 270, Opacity = 0.22 }
            };
            panel.SetResourceReference(Border.BackgroundProperty, "BackgroundColor");
            panel.SetResourceReference(Border.BorderBrushProperty, "BorderColor");
            return panel;
        }

        // ── 小件构件 ──────────────────────

        /// <summary>带文字和下拉箭头的按钮（字体 / 字号 / 间距）——文字定宽，超出部分省略。</summary>
        private static Button Dropdown(double textWidth, string tip, out TextBlock text)
        {
            // The fixed width keeps the bar from resizing between fonts; longer names are cut with
            // an ellipsis.
            text = new TextBlock { Width = textWidth, TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center };
            var arrow = new Path
            {
                Data = (Geometry)Application.Current.FindResource("ChevronDownIcon"),
                Width = 9, Height = 9,
                Opacity = 0.7,
                Margin = new Thickness(3, 1, 0, 0)
            };
            arrow.SetResourceReference(FrameworkElement.StyleProperty, "FloatingBarIcon");
            var content = new StackPanel { Orientation = Orientation.Horizontal };
            content.Children.Add(text);
            content.Children.Add(arrow);
            return MakeButton(content, tip);
        }

        /// <summary>只有文字的小开关（白底 / 边框）——按钮里写字，能一眼分清是“开关”。</summary>
        private static TextBlock TextLabel(string text)
            => new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center };

        private static Path Icon(string key)
        {
            // The shape comes from an application resource looked up once, and its appearance
            // comes from the shared icon style.
            var p = new Path { Data = (Geometry)Application.Current.FindResource(key) };
            p.SetResourceReference(FrameworkElement.StyleProperty, "FloatingBarIcon");
            return p;
        }

        private static Rectangle Separator()
        {
            var r = new Rectangle();
            r.SetResourceReference(FrameworkElement.StyleProperty, "FloatingBarSeparator");
            return r;
        }

        /// <summary>
        /// Buttons get their hover help through ScreenTip: a title always, and a second text line
        /// only when one is given.
        /// </summary>
        private static Button MakeButton(object content, string title, string text = null)
        {
            var button = new Button { Content = content };
            button.SetResourceReference(FrameworkElement.StyleProperty, "FloatingBarButton");
            ScreenTip.SetTitle(button, title);
            if (text != null) ScreenTip.SetText(button, text);
            return button;
        }

        /// <summary>
        /// Same as MakeButton but for on/off controls, using the toggle style so the checked state
        /// is visible.
        /// </summary>
        private static ToggleButton MakeToggle(object content, string title, string text = null)
        {
            var button = new ToggleButton { Content = content };
            button.SetResourceReference(FrameworkElement.StyleProperty, "FloatingBarToggle");
            ScreenTip.SetTitle(button, title);
            if (text != null) ScreenTip.SetText(button, text);
            return button;
        }
    }
}
