/*
 * Lets the user pick how AI replies look, either a preset or a custom emphasis mode with colours
 * per theme, and edits a cloned draft that reaches SettingsManager only on Save. The constructor
 * builds the preset buttons and colour rows once. After that, every edit (preset pick, mode
 * change, colour pick, follow toggle, reset) changes _draft and calls Refresh, which writes the
 * draft back into all controls, the contrast warning and both previews. Refresh raises Checked
 * events while it sets controls, so _loading makes those handlers return early. The first colour
 * or mode edit goes through EditCustom, which turns the active preset into custom colours.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using PdfAnnotator.Localization;

namespace PdfAnnotator
{
    /// <summary>
    /// Look &amp; feel of the AI replies.
    ///
    /// A light preview and a dark one are always shown, whatever the app theme is.
    /// </summary>
    public partial class AiReplyStyleWindow : Window
    {
        /// <summary>
        /// The theme each preview is measured against. Loaded from the *files*, not read off
        /// <c>Application.Resources</c>, which here holds whichever theme is currently applied.
        /// </summary>
        private readonly ResourceDictionary _lightTheme = LoadTheme("LightTheme");
        private readonly ResourceDictionary _darkTheme = LoadTheme("DarkTheme");

        /// <summary>Edited on its own and committed only when 保存 is pressed, so cancelling is free.</summary>
        private AiReplyStyleSettings _draft;
        /// <summary>
        /// Keyed by preset id, including "custom"; Refresh checks the button whose id matches
        /// _draft.Preset.
        /// </summary>
        private readonly Dictionary<string, RadioButton> _presetButtons = new();
        /// <summary>
        /// One swatch per field and theme: false is the light column and true is the dark one.
        /// </summary>
        private readonly Dictionary<(Field, bool), Button> _swatches = new();
        /// <summary>
        /// Only rows built with follow get an entry, so QuoteBar never appears here.
        /// </summary>
        private readonly Dictionary<Field, CheckBox> _followBoxes = new();

        /// <summary>The emphasis row's label follows the emphasis mode.</summary>
        private TextBlock _emphasisLabel;

        /// <summary>
        /// True while Refresh writes into controls. Without it, setting IsChecked would fire the
        /// Checked handlers, which would rewrite _draft.Preset or switch the draft to custom and
        /// then re-enter Refresh.
        /// </summary>
        private bool _loading;

        /// <summary>Which colour a row edits. The order also fixes the rows' order in the grid.</summary>
        private enum Field { Heading, Emphasis, InlineCode, QuoteBar }

        public AiReplyStyleWindow()
        {
            InitializeComponent();
            WindowChromeHelper.Attach(this);

            // Cloned so edits never touch the live settings before Save; when no look is stored,
            // the draft starts from default settings.
            _draft = (SettingsManager.Instance.AiReplyLook ?? new AiReplyStyleSettings()).Clone();
            BuildPresetButtons();
            BuildColorRows();
            Refresh();
        }

        /// <summary>
        /// Shows the window modally and toasts only when Save has set DialogResult to true. Owner
        /// is set only on a loaded window because WPF rejects an owner that has not been shown yet.
        /// </summary>
        public static void Open(Window owner)
        {
            var w = new AiReplyStyleWindow();
            if (owner.IsLoaded) w.Owner = owner;
            if (w.ShowDialog() == true)
                Toast.Success(Loc.T("AI 回复样式已保存"));
        }

        /// <summary>
        /// Builds a pack URI into this assembly's Themes folder, so the dictionary is read from the
        /// file and not from the theme currently applied. For example, "DarkTheme" gives
        /// .../component/Themes/DarkTheme.xaml.
        /// </summary>
        private static ResourceDictionary LoadTheme(string name)
        {
            var asmName = typeof(App).Assembly.GetName().Name;
            return new ResourceDictionary
            {
                Source = new Uri($"pack://application:,,,/{asmName};component/Themes/{name}.xaml", UriKind.Absolute),
            };
        }

        // ---------------------------------------------------- layout (built once)

        private void BuildPresetButtons()
        {
            // Preset order sets the button order, and the custom option always comes last.
            foreach (var p in AiReplyStyle.Presets)
                AddPresetButton(p.Id, p.Name, p.Description);
            AddPresetButton("custom", Loc.T("自定义"), Loc.T("在下面改重点方式和颜色"));
        }

        private void AddPresetButton(string id, string name, string description)
        {
            var panel = new StackPanel();
            panel.Children.Add(new TextBlock { Text = name, FontWeight = FontWeights.SemiBold });
            var sub = new TextBlock
            {
                Text = description,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 2, 0, 0),
            };
            sub.SetResourceReference(TextBlock.ForegroundProperty, "SecondaryTextColor");
            sub.SetResourceReference(TextBlock.FontSizeProperty, "FontSizeCaption");
            panel.Children.Add(sub);

            var radio = new RadioButton
            {
                GroupName = "Preset",
                Content = panel,
                Margin = new Thickness(0, 0, 12, 10),
                VerticalContentAlignment = VerticalAlignment.Top,
            };
            // A preset pick records only its id; Refresh resolves the mode and colours from it.
            radio.Checked += (_, _) =>
            {
                if (_loading) return;
                _draft.Preset = id;
                Refresh();
            };
            _presetButtons[id] = radio;
            PresetGrid.Children.Add(radio);
        }

        private void BuildColorRows()
        {
            // Rows 1 to 4 follow the Field order, and the quote bar row gets no follow box.
            AddColorRow(1, Field.Heading, Loc.T("标题"), follow: true);
            AddColorRow(2, Field.Emphasis, Loc.T("{英文重点色}"), follow: true);
            AddColorRow(3, Field.InlineCode, Loc.T("行内代码"), follow: true);
            AddColorRow(4, Field.QuoteBar, Loc.T("引用竖条"), follow: false);
        }

        private void AddColorRow(int row, Field field, string label, bool follow)
        {
            var name = new TextBlock { Text = label, VerticalAlignment = VerticalAlignment.Center };
            Grid.SetRow(name, row);
            ColorGrid.Children.Add(name);
            // Kept so that Refresh can retitle this row to match the emphasis mode.
            if (field == Field.Emphasis) _emphasisLabel = name;

            foreach (var dark in new[] { false, true })
            {
                // A Button that opens the Windows colour dialog (full wheel, hex box, recent colours).
                var swatch = new Button { Style = (Style)FindResource("SwatchButton"), HorizontalAlignment = HorizontalAlignment.Left };
                // foreach gives each iteration its own dark variable, so each swatch's handler
                // edits its own theme's colour.
                swatch.Click += (_, _) => PickColor(field, dark);
                Grid.SetRow(swatch, row);
                // Column 1 is light and column 2 is dark; column 3 holds the follow box.
                Grid.SetColumn(swatch, dark ? 2 : 1);
                ColorGrid.Children.Add(swatch);
                _swatches[(field, dark)] = swatch;
            }

            if (!follow) return;   // 引用竖条 has no column to follow anything's colour from

            var box = new CheckBox { Content = Loc.T("跟随正文色") };
            // Click fires only on user clicks, unlike Checked, so Refresh setting IsChecked never
            // calls SetFollow.
            box.Click += (_, _) => SetFollow(field, box.IsChecked == true);
            Grid.SetRow(box, row);
            Grid.SetColumn(box, 3);
            ColorGrid.Children.Add(box);
            _followBoxes[field] = box;
        }

        // ------------------------------------------------------------- draft

        /// <summary>The colours the draft is editing, switching off a preset the first time one is touched.</summary>
        private AiReplyCustomStyle EditCustom()
        {
            // While a preset is active, its colours are copied into Custom and the draft becomes
            // custom, so later edits start from what the user saw. An unknown preset id seeds from
            // the first preset instead.
            if (_draft.Preset != "custom")
            {
                var seed = AiReplyStyle.FindPreset(_draft.Preset) ?? AiReplyStyle.Presets[0];
                _draft.Custom = seed.ToCustom();
                _draft.Preset = "custom";
            }
            return _draft.Custom;
        }

        private void Mode_Checked(object sender, RoutedEventArgs e)
        {
            if (_loading) return;
            // Any sender other than the three named radio buttons is taken as the colour mode.
            var mode = sender == ModeHighlight ? AiEmphasisMode.Highlight
                     : sender == ModeUnderline ? AiEmphasisMode.Underline
                     : sender == ModeBoldOnly  ? AiEmphasisMode.BoldOnly
                                               : AiEmphasisMode.Color;
            // Without this early return, re-checking the current mode would still switch a preset
            // to custom even though nothing changed.
            if (CurrentEmphasis() == mode) return;

            var custom = EditCustom();
            custom.Emphasis = mode;

            if (mode == AiEmphasisMode.Highlight)
            {
                // The highlighter colour is under the letter, not in it.
                var highlighter = AiReplyStyle.FindPreset("highlighter");
                custom.Light.Emphasis = highlighter.Light.Emphasis;
                custom.Dark.Emphasis = highlighter.Dark.Emphasis;
            }
            else if (custom.Light.Emphasis == null && custom.Dark.Emphasis == null && mode != AiEmphasisMode.BoldOnly)
            {
                // A mode that colours the emphasis needs colours to show; take the first preset's.
                custom.Light.Emphasis = AiReplyStyle.Presets[0].Light.Emphasis;
                custom.Dark.Emphasis = AiReplyStyle.Presets[0].Dark.Emphasis;
            }
            Refresh();
        }

        private void PickColor(Field field, bool dark)
        {
            // The dialog starts from the colour currently shown, which may come from a preset.
            // When no solid brush comes back, the dialog keeps its own starting colour.
            var current = AiReplyStyle.ToBrush(Get(ColorsFor(dark), field)) as SolidColorBrush;
            using var dlg = new System.Windows.Forms.ColorDialog { FullOpen = true };
            if (current != null)
                dlg.Color = System.Drawing.Color.FromArgb(current.Color.R, current.Color.G, current.Color.B);
            // Cancel leaves the draft untouched, including a preset that has not yet been
            // converted to custom.
            if (dlg.ShowDialog() != System.Windows.Forms.DialogResult.OK) return;

            // Conversion to custom happens only after OK. Only R, G and B are written, so the
            // stored colour is opaque.
            var custom = EditCustom();
            Set(dark ? custom.Dark : custom.Light, field,
                AiReplyStyle.ToHex(System.Windows.Media.Color.FromRgb(dlg.Color.R, dlg.Color.G, dlg.Color.B)));
            Refresh();
        }

        /// <summary>
        /// Following the body colour clears the row's colour in both themes; leaving it seeds both
        /// from a preset, so the row has colours to show.
        /// </summary>
        private void SetFollow(Field field, bool follow)
        {
            var custom = EditCustom();
            if (follow)
            {
                Set(custom.Light, field, null);
                Set(custom.Dark, field, null);
            }
            else
            {
                // Start from the preset, not from nothing: the row has to end up showing colours.
                var seed = AiReplyStyle.Presets[0];
                // An emphasis row in highlight mode takes its wash colours from the highlighter
                // preset, as Mode_Checked does; every other row seeds from the first preset.
                var source = field == Field.Emphasis && custom.Emphasis == AiEmphasisMode.Highlight
                    ? AiReplyStyle.FindPreset("highlighter") : seed;
                Set(custom.Light, field, Get(source.Light, field));
                Set(custom.Dark, field, Get(source.Dark, field));
            }
            Refresh();
        }

        private void Reset_Click(object sender, RoutedEventArgs e)
        {
            // Resets only the draft; nothing persists until Save.
            _draft = new AiReplyStyleSettings();
            Refresh();
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            // Stores the draft object itself, and the window closes right after, so it stops
            // editing that object.
            SettingsManager.Instance.AiReplyLook = _draft;
            SettingsManager.Save();
            MarkdownRenderer.RefreshAll();          // nothing already showing would change otherwise
            AiReplyStyle.RaiseChanged();            // nor anything rendered somewhere without a window
            // Closes the dialog and makes ShowDialog return true, which triggers the toast in
            // Open.
            DialogResult = true;
        }

        /// <summary>
        /// The mode is read from the light resolution, so it is treated as shared by both themes.
        /// </summary>
        private AiEmphasisMode CurrentEmphasis() => AiReplyStyle.Resolve(_draft, false).Emphasis;

        /// <summary>
        /// Resolved colours for one theme: the active preset's or the custom ones.
        /// </summary>
        private AiReplyColors ColorsFor(bool dark) => AiReplyStyle.Resolve(_draft, dark).Colors;

        /// <summary>
        /// Any field not listed maps to QuoteBar, matching the default branch in Set.
        /// </summary>
        private static string Get(AiReplyColors c, Field f) => f switch
        {
            Field.Heading => c.Heading,
            Field.Emphasis => c.Emphasis,
            Field.InlineCode => c.InlineCode,
            _ => c.QuoteBar,
        };

        private static void Set(AiReplyColors c, Field f, string value)
        {
            switch (f)
            {
                case Field.Heading: c.Heading = value; break;
                case Field.Emphasis: c.Emphasis = value; break;
                case Field.InlineCode: c.InlineCode = value; break;
                default: c.QuoteBar = value; break;
            }
        }

        /// <summary>Everything the user sees, from <see cref="_draft"/>.</summary>
        private void Refresh()
        {
            // The try/finally keeps _loading from staying true if a control update throws, which
            // would otherwise leave every Checked handler inert.
            _loading = true;
            try
            {
                // An unknown preset id falls back to the default one.
                if (_presetButtons.TryGetValue(_draft.Preset, out var preset) || _presetButtons.TryGetValue("default", out preset))
                    preset.IsChecked = true;

                var emphasis = CurrentEmphasis();
                ModeColor.IsChecked = emphasis == AiEmphasisMode.Color;
                ModeHighlight.IsChecked = emphasis == AiEmphasisMode.Highlight;
                ModeUnderline.IsChecked = emphasis == AiEmphasisMode.Underline;
                ModeBoldOnly.IsChecked = emphasis == AiEmphasisMode.BoldOnly;

                // Colour and bold-only modes both fall through to the text-colour label.
                if (_emphasisLabel != null)
                    _emphasisLabel.Text = emphasis switch
                    {
                        AiEmphasisMode.Highlight => Loc.T("重点底色"),
                        AiEmphasisMode.Underline => Loc.T("重点下划线"),
                        _ => Loc.T("重点字色"),
                    };

                // Each swatch shows the resolved colour, or a body-colour chip drawn in its own
                // theme's colours.
                foreach (var ((field, dark), swatch) in _swatches)
                    ShowSwatch(swatch, Get(ColorsFor(dark), field), dark ? _darkTheme : _lightTheme);

                var boldOnly = emphasis == AiEmphasisMode.BoldOnly;
                // Bold-only emphasis uses no colour, so both emphasis swatches are disabled rather
                // than hidden.
                _swatches[(Field.Emphasis, false)].IsEnabled = !boldOnly;
                _swatches[(Field.Emphasis, true)].IsEnabled = !boldOnly;

                foreach (var (field, box) in _followBoxes)
                {
                    // A row counts as following only when both themes have no colour; a colour in
                    // either theme leaves the box unchecked.
                    box.IsChecked = Get(ColorsFor(false), field) == null && Get(ColorsFor(dark: true), field) == null;
                    // The emphasis follow box is usable only in colour and underline modes, while
                    // the heading and inline code boxes stay enabled.
                    box.IsEnabled = field != Field.Emphasis || emphasis is AiEmphasisMode.Color or AiEmphasisMode.Underline;
                }
            }
            finally
            {
                _loading = false;
            }
            // These read only the draft, the theme dictionaries and their own controls, so they
            // run after the guarded block.
            UpdateContrastWarning();
            RenderPreviews();
        }

        private static void ShowSwatch(Button b, string hex, ResourceDictionary theme)
        {
            // A hex that yields a brush fills the swatch and shows as the tooltip. Otherwise the
            // swatch imitates body text on that theme's background.
            if (AiReplyStyle.ToBrush(hex) is {} brush)
            {
                b.Background = brush;
                b.Content = null;
                b.ToolTip = hex;
            }
            else
            {
                b.Background = theme["BackgroundColor"] as Brush;
                b.Content = new TextBlock
                {
                    Text = Loc.T("正文色"),
                    Foreground = theme["TextColor"] as Brush,
                    FontSize = 12,
                };
                b.ToolTip = Loc.T("跟随正文色");
            }
        }

        // ----------------------------------------------------------- previews

        private void RenderPreviews()
        {
            RenderPreview(LightPreview, LightPreviewBorder, _lightTheme, dark: false);
            RenderPreview(DarkPreview, DarkPreviewBorder, _darkTheme, dark: true);
        }

        /// <summary>Each preview is built against its own theme, so it shows what the bubble
        /// <em>would</em> be, whatever the app theme is.</summary>
        private void RenderPreview(RichTextBox box, Border border, ResourceDictionary theme, bool dark)
        {
            border.Background = theme["BackgroundColor"] as Brush;
            border.BorderBrush = theme["BorderColor"] as Brush;
            box.Foreground = theme["TextColor"] as Brush;
            // The draft and target theme are passed in explicitly, so each preview depends neither
            // on the applied theme nor on the saved settings.
            box.Document = MarkdownRenderer.BuildPreview(SampleMarkdown(), box.FontSize, theme, _draft, dark);
        }

        /// <summary>A heading, emphasis, a list item with inline code and a quote.</summary>
        private static string SampleMarkdown() => string.Join("\n",
            "### " + Loc.T("供给与需求"),
            Loc.T("价格由**供给和需求**共同决定：需求上升、供给不变时，价格通常会**上涨**。"),
            "- " + Loc.T("均衡条件写作") + " `Qd = Qs`",
            "> " + Loc.T("均衡点就是两条曲线的交点。"));

        // ------------------------------------------- contrast (warning only)

        private void UpdateContrastWarning()
        {
            // Collects one entry per colour that fails in each theme, then shows them all in a
            // single joined sentence.
            var problems = new List<string>();
            var mode = CurrentEmphasis();

            void Check(bool dark, string themeName)
            {
                var theme = dark ? _darkTheme : _lightTheme;
                // White and black are the fallbacks when a theme key is not a solid brush.
                var background = (theme["BackgroundColor"] as SolidColorBrush)?.Color ?? Colors.White;
                var strong = (theme["TextColor"] as SolidColorBrush)?.Color ?? Colors.Black;
                var colors = ColorsFor(dark);

                void One(string hex, Color against, string what)
                {
                    // A ratio below 3 is flagged; colours that yield no solid brush, such as
                    // followed ones, are skipped.
                    if (AiReplyStyle.ToBrush(hex) is SolidColorBrush { Color: var c } && Contrast(c, against) < 3)
                        problems.Add(Loc.F("{0}的「{1}」", themeName, what));
                }
                One(colors.Heading, background, Loc.T("标题"));
                One(colors.InlineCode, background, Loc.T("行内代码"));

                // Emphasis colours in underline and bold-only modes are not checked.
                if (mode == AiEmphasisMode.Color)
                    One(colors.Emphasis, background, Loc.T("重点"));
                else if (mode == AiEmphasisMode.Highlight)
                    // The letter that lands on the wash is the 正文 one, not 重点's own.
                    if (AiReplyStyle.ToBrush(colors.Emphasis) is SolidColorBrush { Color: var c } && Contrast(c, strong) < 3)
                        problems.Add(Loc.F("{0}的「{1}」", themeName, Loc.T("重点底色（和正文字色）")));
            }

            Check(dark: false, Loc.T("白天"));
            Check(dark: true, Loc.T("夜间"));

            // An empty list collapses the banner so that it takes no space.
            ContrastWarning.Text = problems.Count == 0
                ? "" : Loc.F("{0} 和底色太接近，可能看不清。", string.Join(Loc.T("、"), problems));
            ContrastWarning.Visibility = problems.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>WCAG contrast ratio, from 1 (no contrast) to 21 (black on white).</summary>
        private static double Contrast(Color a, Color b)
        {
            // Converts one sRGB channel from 0 to 255 into linear light between 0 and 1.
            static double Channel(byte v)
            {
                var x = v / 255d;
                return x <= 0.03928 ? x / 12.92 : Math.Pow((x + 0.055) / 1.055, 2.4);
            }
            // Relative luminance, which weights green most and blue least.
            double L(Color c) => 0.2126 * Channel(c.R) + 0.7152 * Channel(c.G) + 0.0722 * Channel(c.B);
            var lighter = Math.Max(L(a), L(b));
            var darker = Math.Min(L(a), L(b));
            // Example: white (L=1) against black (L=0) gives 1.05 / 0.05 = 21, and equal colours
            // give 1. The order of a and b does not matter.
            return (lighter + 0.05) / (darker + 0.05);
        }
    }
}
