/*
 * Overlays one PDF page with a WPF canvas where form-field values are entered and previewed
 * without re-rendering the page. Setting the DataContext to a page view model and loading the
 * control lead to Rebuild. Rebuild asks SessionProvider for the FormFillSession, makes one hit
 * Border per field on the page and draws a preview for each pending value. A click goes through
 * Activate to an in-place TextBox, a check toggle or a choice Popup, and each of these writes
 * through the session, whose Changed event redraws the affected previews. Static members reach
 * every loaded instance through a weak-reference list, so entry mode, commits and refreshes apply
 * across all pages at once.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.TextFormatting;
using System.Windows.Shapes;
using System.Windows.Threading;
using PdfAnnotator.Engine;
using PdfAnnotator.Reading;

namespace PdfAnnotator.Forms;

/// <summary>The value-entry surface for one page's form fields. It draws a click-through hit
/// rect per field, previews of pending values, an in-place text editor, a choice popup and a
/// focus ring. Zoom and rotation follow the page view model, so nothing re-renders the page.</summary>
public class FormFieldLayer : Canvas
{
    /// <summary>
    /// Weak references to loaded layers: an entry is added on Loaded and removed on Unloaded, so
    /// the static methods reach layers in a visual tree without keeping them alive.
    /// </summary>
    private static readonly List<WeakReference<FormFieldLayer>> _instances = [];

    /// <summary>The field border and tint colour.</summary>
    private static readonly Brush FieldBlue = Frozen(
        new SolidColorBrush(Color.FromRgb(59, 111, 224)));   // #3B6FE0

    /// <summary>Field interiors paint white, whatever the theme.</summary>
    private static readonly Brush Paper = Brushes.White;
    private static readonly Brush Ink = Brushes.Black;
    /// <summary>
    /// Tint opacities for the hit rects are 0.12 at rest and 0.22 under the pointer; WithOpacity
    /// makes a separate brush for each use.
    /// </summary>
    private const double TintOpacity = 0.12;
    private const double HoverOpacity = 0.22;
    /// <summary>
    /// Bit tested against PdfFormField.Flags in OpenChoices; when it is set on a list box, popup
    /// rows toggle instead of picking one and closing.
    /// </summary>
    private const int MultiSelectFlag = 1 << 21;

    private PdfPageViewModel? _vm;
    private FormFillSession? _session;
    private readonly Canvas _hits = new();      // the click-through hit rects
    private readonly Canvas _content = new();   // previews, the in-place editor, choice rows…
    private readonly ScaleTransform _scale = new();
    private readonly RotateTransform _rotate = new();
    /// Scale then Rotate, used as the LayoutTransform of every point-space box on this layer,
    /// so each inherits zoom and rotation from here.
    private readonly TransformGroup _transform = new();

    /// <summary>
    /// One Item per field on this page, in the order FieldsOn returned them; MoveFocus uses that
    /// same order for Tab.
    /// </summary>
    private readonly List<Item> _items = [];
    /// <summary>
    /// _editor and _editing are set together by BeginEdit and cleared together by EndEdit; either
    /// being null means no edit is open.
    /// </summary>
    private TextBox? _editor;
    private Item? _editing;
    /// <summary>
    /// Field holding keyboard focus when no editor is open; UpdateRing prefers _editing over it.
    /// </summary>
    private Item? _focused;
    /// <summary>
    /// Tracks the last opened popup; its Closed handler clears this only if no newer popup has
    /// replaced it.
    /// </summary>
    private Popup? _choicePopup;
    private readonly Border _ring;
    private static ControlTemplate? _bareTextBox;

    /// <summary>Supplies the form-fill session of the document this layer belongs to.</summary>
    public static Func<FormFillSession?>? SessionProvider { get; set; }
    /// <summary>Scrolls the given page into view, then runs the callback.</summary>
    public static Action<int, Action>? BringPageIntoView { get; set; }
    /// <summary>A gesture refused by the session: the reason to show the user.</summary>
    public static Action<string>? Blocked { get; set; }
    /// <summary>Ctrl+S while editing a field: the application's save command.</summary>
    public static Action? SaveRequested { get; set; }

    private static Brush Frozen(Brush b)
    {
        // Freezing makes the shared static brush immutable; WithOpacity clones it rather than
        // changing it.
        b.Freeze();
        return b;
    }

    public FormFieldLayer()
    {
        // In a TransformGroup the children apply in order, so the page is scaled first and then
        // rotated.
        _transform.Children.Add(_scale);
        _transform.Children.Add(_rotate);
        // Child order sets z-order: hit rects at the bottom, previews and the editor above them,
        // the ring on top.
        Children.Add(_hits);
        Children.Add(_content);
        _content.IsHitTestVisible = true;

        // The focus indicator: a blue rectangle just outside the focused field
        // (or the editing one), in display space.
        _ring = new Border
        {
            BorderThickness = new Thickness(1.5),
            CornerRadius = new CornerRadius(2),
            IsHitTestVisible = false,
            Visibility = Visibility.Collapsed,
            SnapsToDevicePixels = true,
        };
        Children.Add(_ring);

        ClipToBounds = false;
        // Focusable lets the layer itself hold keyboard focus, so Layer_KeyDown receives Tab,
        // Space, Enter and Escape for non-text fields.
        Focusable = true;
        FocusVisualStyle = null;

        // A new page view model rewires the property listener and, if the layer is already loaded,
        // rebuilds the items.
        DataContextChanged += (_, _) => Attach(DataContext as PdfPageViewModel);
        // Loaded registers the layer, subscribes to the theme singleton and builds the field
        // items; only a loaded layer gets a session.
        Loaded += (_, _) => { _instances.Add(new WeakReference<FormFieldLayer>(this));
            ThemeManager.Instance.PropertyChanged += Theme_Changed;
            ApplyTheme();
            Rebuild(); };
        // Unloaded commits any open edit while the session is still bound, then undoes what Loaded
        // did, pruning dead weak references at the same time.
        Unloaded += (_, _) =>
        {
            EndEdit(commit: true);
            ThemeManager.Instance.PropertyChanged -= Theme_Changed;
            _instances.RemoveAll(w => !w.TryGetTarget(out var i) || ReferenceEquals(i, this));
            BindSession(null);
        };
        SizeChanged += (_, _) => Reposition();
        KeyDown += Layer_KeyDown;
        // Losing keyboard focus hides the ring of a focused non-text field.
        LostKeyboardFocus += (_, _) => SetFocused(null);
        }

        private void Attach(PdfPageViewModel? vm)
        {
            // The same view model needs nothing; otherwise the open edit is committed against the
            // old page before the switch.
            if (ReferenceEquals(vm, _vm)) return;
            EndEdit(commit: true);
            if (_vm != null) _vm.PropertyChanged -= Vm_PropertyChanged;
            _vm = vm;
            if (_vm != null) _vm.PropertyChanged += Vm_PropertyChanged;
            // Before loading, nothing is built here because Loaded runs Rebuild itself.
            if (IsLoaded) Rebuild();
        }

        private void Vm_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Only geometry changes matter here; they reposition the existing elements without
            // rebuilding them.
            if (e.PropertyName is nameof(PdfPageViewModel.PageWidth)
                or nameof(PdfPageViewModel.PageHeight) or nameof(PdfPageViewModel.Rotation))
                Reposition();
        }

        private void Theme_Changed(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // InvertPages is the only theme property that changes how this layer draws.
            if (e.PropertyName == nameof(ThemeManager.InvertPages)) ApplyTheme();
        }

        /// <summary>
        /// Only _content gets the effect, so the hit tints and the focus ring keep their colours;
        /// without the shader no effect is set and values stay uninverted.
        /// </summary>
        private void ApplyTheme()
        {
            // One value-inverting effect over all drawn content, matching inverted pages.
            _content.Effect = ThemeManager.Instance.InvertPages && InvertWithOffsetEffect.IsShaderAvailable
                ? new InvertWithOffsetEffect { OffsetRatio = 0.2549 }
                : null;
        }

        private void BindSession(FormFillSession? s)
        {
            // Binding the same session again does nothing, so the Changed handler is never
            // attached twice.
            if (ReferenceEquals(s, _session)) return;
            if (_session != null) _session.Changed -= Session_Changed;
            _session = s;
            if (_session != null) _session.Changed += Session_Changed;
        }

        private void Session_Changed(string? name)
        {
            // A null name means every field changed; otherwise only items with that field name are
            // redrawn, including several items that share one name.
            foreach (var item in _items)
                if (name == null || item.Field.Name == name) UpdatePreview(item);
        }

        private void Rebuild()
        {
            // Editing and focus are closed before both canvases and the item list are cleared, so
            // nothing from the previous build survives.
            EndEdit(commit: true);
            SetFocused(null);
            _hits.Children.Clear();
            _content.Children.Clear();
            _items.Clear();

            // An unloaded instance binds no session.
            var session = _vm != null && IsLoaded ? SessionProvider?.Invoke() : null;
            BindSession(session);
            // Hit testing starts off and stays off when there is no session, page or field, so
            // clicks fall through to the page below.
            IsHitTestVisible = false;
            if (session == null || _vm == null) return;

            var fields = session.FieldsOn(_vm.PageNumber);
            if (fields.Count == 0) return;

            // The hit rects take input and show their tint only in entry mode.
            IsHitTestVisible = Active;
            var tint = FieldBlue;
            foreach (var field in fields)
            {
                // Outside entry mode the layer takes no hits and the rects are transparent, so
                // only previews show.
                var tintBrush = Active ? WithOpacity(tint, TintOpacity) : Brushes.Transparent;
                var hit = new Border
                {
                    Background = tintBrush,
                    BorderBrush = tint,
                    BorderThickness = new Thickness(0),
                    Cursor = field.Kind == PdfFormFieldKind.Text ? Cursors.IBeam : Cursors.Hand,
                    ToolTip = field.Tooltip,
                    SnapsToDevicePixels = true,
                };
                // The field's tooltip appears after a 600 ms hover.
                ToolTipService.SetInitialShowDelay(hit, 600);

                var item = new Item { Field = field, Hit = hit };
                // Hover brightens the tint, except on the field being edited, whose rect stays
                // transparent behind the editor.
                hit.MouseEnter += (_, _) => { if (item != _editing) hit.Background = WithOpacity(tint, HoverOpacity); };
                hit.MouseLeave += (_, _) => { if (item != _editing) hit.Background = WithOpacity(tint, TintOpacity); };
                // Marking the click handled keeps it from reaching the page beneath.
                hit.MouseLeftButtonDown += (_, e) => { e.Handled = true; Activate(item, e); };
                _hits.Children.Add(hit);
                _items.Add(item);
                UpdatePreview(item);
            }
            Reposition();
        }

        private static Brush WithOpacity(Brush b, double opacity)
        {
            // A fresh frozen clone, never the shared field colour — its opacity is per use.
            var c = b.Clone(); c.Opacity = opacity; c.Freeze();
            return c;
        }

        private Rect DisplayRect(PdfFormField f)
        {
            // Bounds are corner coordinates, so the Rect is (X0, Y0) with width X1−X0 and height
            // Y1−Y0. For example, bounds 100, 200, 250, 220 give a 150×20 rect, which PageGeometry
            // maps to display space for the current zoom and rotation.
            return PageGeometry.PdfRectToDisplay(_vm!, new Rect(
                f.Bounds.X0, f.Bounds.Y0,
                f.Bounds.X1 - f.Bounds.X0, f.Bounds.Y1 - f.Bounds.Y0));
        }

        private void Reposition()
        {
            if (_vm == null) return;
            // A scale of zero or less, as before the page has a size, leaves every element where
            // it is.
            var s = PageGeometry.PdfToDisplayScale(_vm);
            if (s <= 0) return;
            // The shared transform is updated in place, so every point box using it as
            // LayoutTransform follows without being recreated.
            _scale.ScaleX = _scale.ScaleY = s;
            _rotate.Angle = _vm.Rotation;
            foreach (var item in _items)
            {
                // Hit rects are sized directly in display units; previews and the editor box only
                // need their origin, because their size comes from the layout transform.
                var r = DisplayRect(item.Field);
                Canvas.SetLeft(item.Hit, r.X);
                Canvas.SetTop(item.Hit, r.Y);
                item.Hit.Width = r.Width;
                item.Hit.Height = r.Height;
                if (item.Preview != null) Place(item.Preview, r);
            }
            // The open editor's box moves with the page just like a preview.
            if (_editor?.Parent is FrameworkElement editBox && _editing != null)
                Place(editBox, DisplayRect(_editing.Field));
            UpdateRing();
        }

        /// <summary>
        /// Sets only the position; the element's size is set elsewhere.
        /// </summary>
        private static void Place(FrameworkElement e, Rect r)
        {
            Canvas.SetLeft(e, r.X);
            Canvas.SetTop(e, r.Y);
        }

        /// <summary>A field-sized box in PDF point space: Width = x1−x0 pt, Height = y1−y0 pt,
        /// with the layer's layout transform, so its content follows zoom and rotation.</summary>
        private Grid PointBox(PdfFormField f)
        {
            // Math.Max(1, …) keeps a zero-size or inverted field at least 1 pt wide and tall.
            var box = new Grid
            {
                Width = Math.Max(1, f.Bounds.X1 - f.Bounds.X0),
                Height = Math.Max(1, f.Bounds.Y1 - f.Bounds.Y0),
                LayoutTransform = _transform,
                ClipToBounds = true,
                IsHitTestVisible = false,   // the hit rect beneath does the clicking
            };
            return box;
        }

        private void UpdatePreview(Item item)
        {
            // Any existing preview is removed first, so each field has at most one preview on
            // _content.
            if (item.Preview != null) { _content.Children.Remove(item.Preview); item.Preview = null; }
            var session = _session;
            // Only values the session reports as pending get a preview, and the field being edited
            // never does, because its editor covers it.
            if (session is null || !session.IsPending(item.Field.Name) || item == _editing) return;

            var f = item.Field;
            var value = session.ValueOf(f);
            var box = PointBox(f);
            bool hadContent = session.HadContent(f);
            double bw = box.Width, bh = box.Height;
            // When the field already had content, a white rectangle covers it so the old
            // appearance doesn't show through. The rectangle is inset by 1 pt, or by bw/8 in a box
            // narrower than 8 pt; a 4 pt box, for example, gets 0.5.
            if (hadContent)
                box.Children.Add(new Rectangle { Fill = Paper, Margin = new Thickness(Math.Min(1, bw / 8)) });

            switch (f.Kind)
            {
                case PdfFormFieldKind.CheckBox:
                case PdfFormFieldKind.RadioButton:
                    // Only a checked value draws a mark; an unchecked one leaves the box empty, or
                    // white if it had content.
                    if (FormFillSession.IsControlChecked(f, value))
                        box.Children.Add(ButtonMark(f, bw, bh));
                    break;
                case PdfFormFieldKind.ListBox:
                    AddListPreview(box, f, value);
                    break;
                case PdfFormFieldKind.ComboBox:
                    // A combo box shows one line: the selected option's text or, without a valid
                    // selection, the value's text.
                    AddTextPreview(box, f, ChoiceText(f, value), multiline: false);
                    break;
                default:
                    AddTextPreview(box, f, value.Text, f.IsMultiline);
                    break;
            }
            item.Preview = box;
            _content.Children.Add(box);
            if (_vm != null) Place(box, DisplayRect(f));
        }

        private static string ChoiceText(PdfFormField f, FormValue v)
        {
            var sel = v.Selected;
            // The first selected index wins when it is in range. Options ["A","B"] with Selected
            // [1] give "B"; Selected [5] or no selection falls back to v.Text.
            return sel is { Count: > 0 } && sel[0] < f.Options.Count ? f.Options[sel[0]] : v.Text;
        }

        private FrameworkElement ButtonMark(PdfFormField f, double w, double h)
        {
            // The field's own check style character when the session knows it, else a dot
            // for radio buttons and a check mark for check boxes.
            var style = _session?.ButtonStyle(f)
                        ?? (f.Kind == PdfFormFieldKind.RadioButton ? 'l' : '4');
            // Each listed style character maps to one symbol glyph, and any other character draws
            // a check mark.
            var glyph = style switch
            {
                'l' => "●",
                'n' => "■",
                'u' => "◆",
                '8' => "✖",
                'H' => "★",
                'q' => "■",
                _ => "✔",
            };
            // The dot style takes 62% of the smaller side and the rest take 80%; a positive field
            // font size caps it. A 12×10 check box gives 8, or 6 when FontSize is 6.
            double size = Math.Min(w, h) * (style == 'l' ? 0.62 : 0.8);
            if (f.FontSize > 0) size = Math.Min(size, f.FontSize);
            return new TextBlock
            {
                Text = glyph,
                FontFamily = new FontFamily("Segoe UI Symbol"),
                FontSize = Math.Max(1, size),
                Foreground = Ink,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            };
        }

        /// <summary>Advance width of <paramref name="s"/> at <paramref name="size"/>.</summary>
        private static double Measure(string s, double size, FontFamily family)
        {
            // An empty string measures 0 without building FormattedText.
            if (s.Length == 0) return 0;
            var ft = new FormattedText(s, System.Globalization.CultureInfo.CurrentUICulture,
                FlowDirection.LeftToRight,
                new Typeface(family, FontStyles.Normal, FontWeights.Normal, FontStretches.Normal),
                size, Ink, 1.0);
            // Trailing spaces count toward the width, so text ending in blanks aligns as typed.
            return ft.WidthIncludingTrailingWhitespace;
        }

        private static void AddTextPreview(Grid box, PdfFormField f, string text, bool multiline)
        {
            // Empty text draws nothing, leaving only the white cover if there is one.
            if (text.Length == 0) return;
            double w = box.Width, h = box.Height;
            double pad = FormTextLayout.Padding();
            var family = new FontFamily(FormTextLayout.FontFamilyFor(text));
            // This local wrapper fixes the font family, so FormTextLayout can call it with just a
            // string and a size.
            double Measure(string s, double size) => FormFieldLayer.Measure(s, size, family);
            // One canvas holds every text run, each positioned by its baseline.
            var canvas = new Canvas();
            box.Children.Add(canvas);
            void PlaceText(string s, double size, double x, double baseline)
            {
                var tb = new TextBlock { Text = s, FontFamily = family, FontSize = size, Foreground = Ink };
                // A TextBlock is placed by its top, so the baseline becomes a top by subtracting
                // the family's baseline ratio times the size.
                canvas.Children.Add(Positioned(tb, x, baseline - family.Baseline * size));
            }

            if (f.IsComb)
            {
                // Comb fields split the width into MaxLength equal cells, one character each; a
                // box 100 wide with MaxLength 10 gives 10 pt cells.
                double cell = w / f.MaxLength;
                // The size is fitted to a "W" in one cell with zero padding, so every character
                // uses the same size.
                double size = FormTextLayout.SingleLineSize("W", f.FontSize, cell, h, 0, Measure);
                // Characters beyond MaxLength are not drawn.
                for (int i = 0; i < text.Length && i < f.MaxLength; i++)
                {
                    var ch = text[i].ToString();
                    double cw = Measure(ch, size);
                    // Each character is centred in its cell with its baseline at (h +
                    // size×0.72)/2; h 20 and size 10 put it at 13.6.
                    PlaceText(ch, size, i * cell + (cell - cw) / 2, (h + size * 0.72) / 2);
                }
            }
            else if (multiline)
            {
                // FormTextLayout chooses the font size and the line breaks together.
                var (size, lines) = FormTextLayout.Multiline(text, f.FontSize, w, h, pad, Measure);
                // Same line step as the editor's LineHeight.
                double lineStep = size * 1.15;
                // Lines start at the top padding, each baseline inside its own step. With pad 2
                // and size 10 the step is 11.5, the first baseline is 2 + (11.5 + 7.2)/2 = 11.35,
                // and the next is 22.85.
                double cursorY = pad;
                for (int i = 0; i < lines.Count; i++)
                {
                    double lw = Measure(lines[i], size);
                    PlaceText(lines[i], size, AlignX(f.Alignment, w, pad, lw),
                        cursorY + (lineStep + size * 0.72) / 2);
                    cursorY += lineStep;
                }
            }
            else
            {
                // Line breaks become spaces, so a single-line field shows all its text on one
                // line.
                var s = text.Replace("\r", " ").Replace("\n", " ");
                double size = FormTextLayout.SingleLineSize(s, f.FontSize, w, h, pad, Measure);
                double sw = Measure(s, size);
                PlaceText(s, size, AlignX(f.Alignment, w, pad, sw), (h + size * 0.72) / 2);
            }
        }

        /// <summary>List box preview: one row per option from the top of the box, selected rows
        /// highlighted; without a font size the rows use 12 pt.</summary>
        private static void AddListPreview(Grid box, PdfFormField f, FormValue v)
        {
            double size = f.FontSize > 0 ? f.FontSize : 12;
            // The row step is 1.15 × size, as in the multiline text preview.
            double step = size * 1.15;
            // The family is chosen from all options joined together, so every row uses one font.
            var family = new FontFamily(FormTextLayout.FontFamilyFor(string.Concat(f.Options)));
            var rows = new Canvas();
            // The list preview always starts with a white background, covering any existing
            // appearance.
            box.Children.Add(new Rectangle { Fill = Paper });
            box.Children.Add(rows);
            // Rows stop once a row would start at or below the box height. With size 12 (step
            // 13.8) and height 40, rows 0–2 draw and row 3, at 41.4, does not.
            for (int i = 0; i < f.Options.Count && i * step < box.Height; i++)
            {
                // A selected row gets a fixed light-blue band across the full width of the box.
                if (v.Selected?.Contains(i) == true)
                    rows.Children.Add(Positioned(new Rectangle
                    {
                        Width = box.Width, Height = step,
                        Fill = new SolidColorBrush(Color.FromRgb(153, 193, 218)),
                    }, 0, i * step));
                // Text is indented by the layout padding, and its baseline is centred in the row
                // as in a single-line field.
                rows.Children.Add(Positioned(new TextBlock
                    { Text = f.Options[i], FontFamily = family, FontSize = size, Foreground = Ink },
                    FormTextLayout.Padding(), i * step + (step + size * 0.72) / 2
                        - family.Baseline * size));
            }
        }

        private static UIElement Positioned(UIElement e, double x, double y)
        {
            Canvas.SetLeft(e, x); Canvas.SetTop(e, y);
            return e;
        }

        /// <summary>
        /// 1 centres without padding, 2 right-aligns inside the padding, and anything else
        /// left-aligns. With w 100, pad 2 and text 30 these give 35, 68 and 2.
        /// </summary>
        private static double AlignX(int q, double w, double pad, double textW)
            => q switch { 1 => (w - textW) / 2, 2 => w - pad - textW, _ => pad };

        // ---------- activation, editing, choices ------------------------------------

        /// Layers still alive; dead references are pruned on the way.
        private static List<FormFieldLayer> Live()
        {
            // Dead references are pruned first; callers then get a separate list of the reachable
            // layers.
            var alive = new List<FormFieldLayer>();
            _instances.RemoveAll(w => !w.TryGetTarget(out _));
            foreach (var w in _instances)
                if (w.TryGetTarget(out var i)) alive.Add(i);
            return alive;
        }

        /// <summary>
        /// Entry mode is shared by all layers and changed only through SetActive.
        /// </summary>
        public static bool Active { get; private set; }

        /// Entry mode on/off. Leaving it commits whatever is being typed.
        public static void SetActive(bool on)
        {
            // Setting the current state again does nothing, so no rebuild happens.
            if (Active == on) return;
            Active = on;
            foreach (var l in Live())
            {
                // Turning entry mode off commits open edits first; every layer then rebuilds so
                // that tints and hit testing follow the new mode.
                if (!on) l.EndEdit(commit: true);
                l.Rebuild();
            }
        }

        /// True when <paramref name="e"/> is a field editor's TextBox or lies inside one.
        public static bool IsInEditor(DependencyObject? e)
        {
            // Walks upward through the visual parent for visuals and the logical parent otherwise,
            // until it finds a live layer's editor TextBox or passes the root.
            var o = e;
            while (o != null)
            {
                if (o is TextBox tb && Live().Any(l => l._editor == tb)) return true;
                bool visual = o is System.Windows.Media.Visual
                              || o is System.Windows.Media.Media3D.Visual3D;
                o = visual
                    ? System.Windows.Media.VisualTreeHelper.GetParent(o)
                    : LogicalTreeHelper.GetParent(o);
            }
            return false;
        }

        /// <summary>
        /// True while any live layer has an editor open.
        /// </summary>
        public static bool IsEditing => Live().Any(l => l._editor != null);

        /// Commits whatever edit box is open on any layer.
        public static void CommitAll()
        {
            // Each live layer commits its own open editor, if it has one.
            foreach (var l in Live())
                l.EndEdit(commit: true);
        }

        /// Rebuilds every live layer from its session.
        public static void RefreshAll()
        {
            foreach (var l in Live())
                l.Rebuild();
        }

        private void Activate(Item item, MouseButtonEventArgs e)
        {
            // Without a session a click does nothing; a block reason is passed to Blocked and the
            // field stays as it was.
            var session = _session;
            if (session is null) return;
            if (session.BlockReason is { } why) { Blocked?.Invoke(why); return; }
            switch (item.Field.Kind)
            {
                case PdfFormFieldKind.Text:
                    // The click position relative to the hit rect goes to BeginEdit to place the
                    // caret; e? allows a call without a mouse event.
                    BeginEdit(item, e?.GetPosition(item.Hit));
                    break;
                case PdfFormFieldKind.CheckBox:
                case PdfFormFieldKind.RadioButton:
                    // Other kinds commit any open text edit first, so only one field changes at a
                    // time.
                    EndEdit(commit: true);
                    Toggle(item);
                    SetFocused(item);
                    break;
                case PdfFormFieldKind.ComboBox:
                case PdfFormFieldKind.ListBox:
                    EndEdit(commit: true);
                    SetFocused(item);
                    OpenChoices(item);
                    break;
            }
        }

        /// <summary>A checkbox toggles; a radio button can only be selected, never switched off
        /// — to make another the one, click that one.</summary>
        private void Toggle(Item item)
        {
            var f = item.Field;
            var cur = _session!.ValueOf(f);
            bool on = FormFillSession.IsControlChecked(f, cur);
            // Clicking a radio button that is already on does nothing.
            if (f.Kind == PdfFormFieldKind.RadioButton && on) return;
            // Turning off stores an empty unchecked value. Turning on stores the field's export
            // value and its control index, which mark which control in the group is on.
            _session.SetValue(f, on
                ? new FormValue(f.Kind, "", false, 0)
                : new FormValue(f.Kind, f.ExportValue, true, f.ControlIndex));
        }

        /// <summary>The choice popup: one row per option, colours from theme resources with
        /// fallbacks. A multi-select list toggles rows; otherwise a click picks and closes.</summary>
        private void OpenChoices(Item item)
        {
            var f = item.Field;
            // A field without options opens no popup.
            if (f.Options.Count == 0) return;
            var cur = _session!.ValueOf(f);
            // Multi-select applies only to list boxes; a combo box always picks one option.
            bool multi = f.Kind == PdfFormFieldKind.ListBox && (f.Flags & MultiSelectFlag) != 0;
            // This is a copy of the current selection; the row handlers change the copy and then
            // write it to the session.
            var selected = new HashSet<int>(cur.Selected ?? []);

            // Looks up a theme resource, falling back when the key is missing or isn't a brush.
            Brush Token(string key, Brush fallback)
                => TryFindResource(key) as Brush ?? fallback;

            var list = new StackPanel();
            // StaysOpen false closes the popup on a click outside it.
            var popup = new Popup
            {
                PlacementTarget = item.Hit,
                Placement = PlacementMode.Bottom,
                StaysOpen = false,
                AllowsTransparency = true,
                PopupAnimation = PopupAnimation.None,
            };
            var hover = Token("ButtonHoverColor", Brushes.LightGray);
            for (int i = 0; i < f.Options.Count; i++)
            {
                // A copy of the loop index for the row closures below.
                int idx = i;
                var row = new Border
                {
                    Padding = new Thickness(10, 5, 10, 5),
                    CornerRadius = new CornerRadius(4),
                    Background = selected.Contains(idx)
                        ? Token("RowSelectedColor", hover)
                        : Brushes.Transparent,
                    Cursor = Cursors.Hand,
                    Child = new TextBlock
                    {
                        // blank options are real and legal — the option is the blank
                        Text = f.Options[idx].Length == 0 ? " " : f.Options[idx],
                        Foreground = Token("TextColor", Brushes.Black),
                        FontSize = 13,
                    },
                };
                // The hover highlight leaves selected rows in their selected colour.
                row.MouseEnter += (_, _) => { if (!selected.Contains(idx)) row.Background = hover; };
                row.MouseLeave += (_, _) => { if (!selected.Contains(idx)) row.Background = Brushes.Transparent; };
                row.MouseLeftButtonUp += (_, _) =>
                {
                    if (multi)
                    {
                        // Remove returns false when the index wasn't selected, so the same click
                        // adds it. A deselected row stays hover-coloured because the pointer is
                        // still on it.
                        if (!selected.Remove(idx)) selected.Add(idx);
                        row.Background = selected.Contains(idx) ? Token("RowSelectedColor", hover) : hover;
                        // The whole selection is written on each click, sorted ascending, and the
                        // popup stays open.
                        _session?.SetValue(f, new FormValue(f.Kind, "", false, 0, [.. selected.OrderBy(x => x)]));
                    }
                    else
                    {
                        // A single pick closes the popup first, then stores only that index.
                        popup.IsOpen = false;
                        _session?.SetValue(f, new FormValue(f.Kind, "", false, 0, [idx]));
                    }
                };
                list.Children.Add(row);
            }

            var scroll = new ScrollViewer
            {
                Content = list,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                MaxHeight = 320,
            };
            // The popup is at least 120 wide or as wide as the field's hit rect, and follows the
            // UI scale transform when the resources hold one.
            popup.Child = new Border
            {
                Background = Token("BackgroundColor", Brushes.White),
                BorderBrush = Token("BorderColor", Brushes.Gray),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(4),
                MinWidth = Math.Max(120, item.Hit.ActualWidth),
                Margin = new Thickness(0, 2, 0, 0),
                Child = scroll,
                LayoutTransform = TryFindResource("UiScaleTransform") as Transform ?? Transform.Identity,
            };
            // Clears the field only if this popup is still the current one.
            popup.Closed += (_, _) => { if (ReferenceEquals(_choicePopup, popup)) _choicePopup = null; };
            _choicePopup = popup;
            popup.IsOpen = true;
            // Scrolls the lowest selected row into view once the popup has laid out, because the
            // rows have no layout when the popup opens.
            if (selected.Count > 0)
                Dispatcher.BeginInvoke(DispatcherPriority.Loaded, () =>
                {
                    int first = selected.Min();
                    if (first < list.Children.Count && list.Children[first] is FrameworkElement row)
                        row.BringIntoView();
                });
        }

        // ---------- keyboard focus + the in-place editor ----------------------------

        private void SetFocused(Item? item)
        {
            // Focusing the same item again changes nothing.
            if (ReferenceEquals(_focused, item)) return;
            _focused = item;
            UpdateRing();
            // Pulls keyboard focus into the layer if it isn't already inside, so keys reach
            // Layer_KeyDown.
            if (item != null && !IsKeyboardFocusWithin) Focus();
        }

        private void UpdateRing()
        {
            // The field being edited takes precedence over the focused one.
            var target = _editing ?? _focused;
            if (target == null || _vm == null)
            {
                _ring.Visibility = Visibility.Collapsed;
                return;
            }
            var r = DisplayRect(target.Field);
            const double g = 1.5;
            // The ring is inflated by 1.5 on each side, so a 150×20 field gets a 153×23 ring
            // starting 1.5 left of and above it.
            r.Inflate(g, g);
            _ring.BorderBrush = FieldBlue;
            Canvas.SetLeft(_ring, r.X);
            Canvas.SetTop(_ring, r.Y);
            _ring.Width = r.Width;
            _ring.Height = r.Height;
            _ring.Visibility = Visibility.Visible;
        }

        private void Layer_KeyDown(object? sender, KeyEventArgs e)
        {
            // Keys are ignored without a focused field and while an editor is open, since the
            // editor handles its own keys in Editor_PreviewKeyDown.
            if (_focused == null || _editor != null) return;
            switch (e.Key)
            {
                case Key.Tab:
                {
                    var f = _focused;   // MoveFocus rebinds _focused via SetFocused
                    // Shift+Tab moves backward through the order.
                    MoveFocus(f, Keyboard.Modifiers.HasFlag(ModifierKeys.Shift) ? -1 : +1);
                    e.Handled = true; break;
                }
                case Key.Escape:
                    SetFocused(null);
                    // Escape drops both the ring and keyboard focus.
                    Keyboard.ClearFocus();
                    e.Handled = true; break;
                case Key.Space:
                    // Space toggles check boxes and radio buttons; for any other kind it opens the
                    // choice popup.
                    if (_focused.Field.Kind is PdfFormFieldKind.CheckBox or PdfFormFieldKind.RadioButton)
                        Toggle(_focused);
                    else
                        OpenChoices(_focused);
                    e.Handled = true; break;
                case Key.Enter when _focused.Field.Kind is PdfFormFieldKind.ComboBox
                                  or PdfFormFieldKind.ListBox:
                    OpenChoices(_focused);
                    e.Handled = true; break;
            }
        }

        /// <summary>A TextBox template without border or chrome, parsed once.</summary>
        private static ControlTemplate BareTextBoxTemplate()
        {
            // Parsed on first use and reused for every editor. The template keeps only a
            // background, the padding and the PART_ContentHost that a TextBox needs to show its
            // text.
            return _bareTextBox ??= (ControlTemplate)System.Windows.Markup.XamlReader.Parse(
                "<ControlTemplate TargetType=\"TextBox\" " +
                "xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\" " +
                "xmlns:x=\"http://schemas.microsoft.com/winfx/2006/xaml\">" +
                "<Border Background=\"{TemplateBinding Background}\" Padding=\"{TemplateBinding Padding}\">" +
                "<ScrollViewer x:Name=\"PART_ContentHost\" Focusable=\"False\" " +
                "HorizontalScrollBarVisibility=\"Hidden\" VerticalScrollBarVisibility=\"Hidden\" " +
                "VerticalAlignment=\"{TemplateBinding VerticalContentAlignment}\"/>" +
                "</Border></ControlTemplate>");
        }

        private void BeginEdit(Item item, Point? click)
        {
            // Clicking the field already being edited does nothing, so its caret stays where it
            // is.
            if (ReferenceEquals(item, _editing)) return;
            // Any other open edit is committed and the focus ring cleared before the new editor
            // opens.
            EndEdit(commit: true);
            SetFocused(null);

            var f = item.Field;
            // The editor starts with the session's current text for the field.
            var current = _session!.ValueOf(f).Text;
            var box = PointBox(f);
            // Unlike a preview box, the editor's box takes input.
            box.IsHitTestVisible = true;
            box.ClipToBounds = true;

            // A MaxLength of 0 means no limit on a TextBox, and is used when the field has none.
            var tb = new TextBox
            {
                Template = BareTextBoxTemplate(),
                Text = current,
                Background = Paper,
                Foreground = Ink,
                CaretBrush = Ink,
                SelectionBrush = new SolidColorBrush(Color.FromRgb(0x33, 0x99, 0xFF)),
                BorderThickness = new Thickness(0),
                MaxLength = f.MaxLength > 0 ? f.MaxLength : 0,
                AcceptsReturn = false,
                AcceptsTab = false,
            };
            if (f.IsMultiline)
            {
                tb.AcceptsReturn = true;
                tb.TextWrapping = TextWrapping.Wrap;
                tb.VerticalContentAlignment = VerticalAlignment.Top;
            }
            else
            {
                tb.TextWrapping = TextWrapping.NoWrap;
                tb.VerticalContentAlignment = VerticalAlignment.Center;
            }
            // Alignment 1 centres and 2 right-aligns, otherwise left, matching AlignX in the
            // preview.
            tb.TextAlignment = f.Alignment switch { 1 => TextAlignment.Center, 2 => TextAlignment.Right, _ => TextAlignment.Left };
            // Horizontal padding 2 px inside the layout padding; multiline text starts at the
            // top padding.
            tb.Padding = new Thickness(FormTextLayout.Padding() - 2,
                f.IsMultiline ? FormTextLayout.Padding() : 0, FormTextLayout.Padding() - 2, 0);
            tb.FocusVisualStyle = null;
            // No framework context menu on a field editor.
            tb.ContextMenu = null;
            box.Children.Add(tb);
            _editor = tb;
            _editing = item;

            // The field's preview is removed so that only the editor shows its value.
            if (item.Preview != null) { _content.Children.Remove(item.Preview); item.Preview = null; }
            _content.Children.Add(box);
            Place(box, DisplayRect(f));
            UpdateRing();
            // The tint under the editor is cleared; EndEdit restores it.
            item.Hit.Background = Brushes.Transparent;

            // The font is fitted before the first focus and again on every text change.
            FitEditorFont();
            tb.Focus();
            tb.TextChanged += (_, _) => FitEditorFont();
            tb.PreviewKeyDown += Editor_PreviewKeyDown;
            tb.LostKeyboardFocus += (_, e) =>
            {
                // A handler left from an editor that was already closed or replaced does nothing.
                if (!ReferenceEquals(tb, _editor)) return;
                // Focus lost to nothing while the window is inactive (alt-tab): keep editing.
                if (e.NewFocus == null && Window.GetWindow(this)?.IsActive != true) return;
                EndEdit(commit: true);
            };
            // Focus and caret are set again on Loaded, once the TextBox is in the tree and can
            // measure its characters.
            tb.Loaded += (_, _) =>
            {
                tb.Focus();
                Keyboard.Focus(tb);
                int caret = tb.Text.Length;
                if (click is Point p)
                {
                    // The click is translated from the hit rect into the TextBox, so character hit
                    // testing works in TextBox coordinates.
                    var local = item.Hit.TranslatePoint(p, tb);
                    int i = tb.GetCharacterIndexFromPoint(local, snapToText: true);
                    if (i >= 0)
                    {
                        // Snap to whichever side of the character the pointer is on.
                        var rect = tb.GetRectFromCharacterIndex(i);
                        // A click more than 1 unit past character i's leading edge puts the caret
                        // after that character, and any point past the trailing edge of the last
                        // character puts it at the end. Without a click the caret goes to the end.
                        caret = (local.X > rect.X + 1 && i < tb.Text.Length) ? i + 1 : i;
                        if (local.X > tb.GetRectFromCharacterIndex(Math.Max(0, tb.Text.Length - 1), true).X)
                            caret = tb.Text.Length;
                    }
                }
                // Clamping keeps the index within the text.
                tb.CaretIndex = Math.Clamp(caret, 0, tb.Text.Length);
                tb.BringIntoView();
            };
        }

        /// <summary>Shrinks the editor font to fit the field in both directions, with the same
        /// layout the preview uses.</summary>
        private void FitEditorFont()
        {
            // Nothing happens unless an edit is open.
            if (_editor == null || _editing == null) return;
            var f = _editing.Field;
            var text = _editor.Text;
            var family = new FontFamily(FormTextLayout.FontFamilyFor(text));
            // The same point-space size as PointBox, so the fitted size matches the box the editor
            // sits in.
            double w = Math.Max(1, f.Bounds.X1 - f.Bounds.X0), h = Math.Max(1, f.Bounds.Y1 - f.Bounds.Y0);
            double pad = FormTextLayout.Padding();
            double Measure(string s, double size) => FormFieldLayer.Measure(s, size, family);
            // A multiline field takes the size FormTextLayout picks for the wrapped lines. A
            // single-line field fits its text, or "Ag" when it is empty, so the size then comes
            // from the field's height.
            double size = f.IsMultiline
                ? FormTextLayout.Multiline(text, f.FontSize, w, h, pad, Measure).Item1
                : FormTextLayout.SingleLineSize(text.Length == 0 ? "Ag" : text, f.FontSize, w, h, pad, Measure);
            _editor.FontFamily = family;
            _editor.FontSize = size;
            // LineHeight matches the preview's 1.15 line step, so lines don't shift between
            // editing and preview.
            if (f.IsMultiline)
                _editor.SetValue(TextBlock.LineHeightProperty, size * 1.15);
        }

        /// <summary>
        /// Handled in the Preview phase, before the TextBox processes the key, so Enter, Tab and
        /// Escape are caught before they type anything.
        /// </summary>
        private void Editor_PreviewKeyDown(object? sender, KeyEventArgs e)
        {
            if (_editing == null) return;
            var f = _editing.Field;
            switch (e.Key)
            {
                case Key.Escape:
                    EndEdit(commit: false);   // discard what was typed
                    Keyboard.ClearFocus();
                    e.Handled = true; break;
                // Enter commits a single-line field; a multiline field needs Ctrl+Enter.
                case Key.Enter when !f.IsMultiline || Keyboard.Modifiers.HasFlag(ModifierKeys.Control):
                    EndEdit(commit: true);    // plain Enter in a multiline field types a newline
                    Keyboard.ClearFocus();
                    e.Handled = true; break;
                // Only Ctrl with no other modifier counts as save.
                case Key.S when Keyboard.Modifiers == ModifierKeys.Control:
                    EndEdit(commit: true);   // commit this field, then the same save the toolbar runs
                    Keyboard.ClearFocus();
                    e.Handled = true;
                    SaveRequested?.Invoke();
                    break;
                case Key.Tab:
                {
                    var item = _editing;            // EndEdit clears it; MoveFocus rebinds _focused
                    EndEdit(commit: true);
                    MoveFocus(item, Keyboard.Modifiers.HasFlag(ModifierKeys.Shift) ? -1 : +1);
                    e.Handled = true; break;
                }
            }
        }

        /// <param name="commit">False discards the typed text.</param>
        private void EndEdit(bool commit)
        {
            // Both fields are cleared before the box is removed, so the editor's LostKeyboardFocus
            // handler, which removal can raise, sees no open edit and returns.
            var tb = _editor;
            var item = _editing;
            if (tb == null || item == null) return;
            _editor = null;
            _editing = null;
            if (tb.Parent is FrameworkElement box) _content.Children.Remove(box);
            UpdateRing();
            var blue = FieldBlue;
            // Restores the rest tint that BeginEdit cleared.
            item.Hit.Background = WithOpacity(blue, TintOpacity);
            // Only changed text is written, and the method then returns. UpdatePreview below runs
            // only when nothing was written; a written field's preview comes through
            // Session_Changed when the session raises Changed.
            if (commit && _session != null && tb.Text != _session.ValueOf(item.Field).Text)
            {
                _session.SetValue(item.Field, new FormValue(PdfFormFieldKind.Text, tb.Text, false));
                return;
            }
            UpdatePreview(item);
        }

        /// <summary>Tab order runs across pages: going past a page's last field lands on the
        /// next page that has one.</summary>
        private void MoveFocus(Item from, int dir)
        {
            // Within the page, the next or previous item in _items is used.
            var idx = _items.IndexOf(from) + dir;
            if (idx >= 0 && idx < _items.Count) { FocusItem(_items[idx]); return; }

            var session = _session;
            var vm = _vm;
            if (session is null || vm is null) return;
            // Walks pages in the given direction, skipping pages without fields; the loop treats
            // page numbers as running from 0 to PageCount−1.
            int pages = session.Document.PageCount;
            for (int n = vm.PageNumber + dir; n >= 0 && n < pages; n += dir)
            {
                var next = session.FieldsOn(n);
                if (next.Count == 0) continue;
                int page = n;
                // Forward lands on the first field, backward on the last.
                var target = dir > 0 ? next[0] : next[^1];
                // The page is scrolled into view first. The callback then finds that page's loaded
                // layer and the item with the same AnnotIndex, because that layer's items are
                // separate objects. Only the nearest page with fields is tried.
                BringPageIntoView?.Invoke(page, () =>
                {
                    var layer = Live().FirstOrDefault(l => l._vm is { } v && v.PageNumber == page
                                                           && l.IsLoaded);
                    if (layer?._items.FirstOrDefault(i => i.Field.AnnotIndex == target.AnnotIndex) is { } item)
                        layer.FocusItem(item);
                });
                return;
            }
        }

        /// <summary>A text field opens its editor; any other field takes keyboard focus.</summary>
        private void FocusItem(Item item)
        {
            if (item.Field.Kind == PdfFormFieldKind.Text) BeginEdit(item, null);
            else { SetFocused(item); item.Hit.BringIntoView(); }
        }

        /// <summary>
        /// Per-field state: the field, its hit rect and, while the value is pending and not being
        /// edited, its preview.
        /// </summary>
        private sealed class Item
        {
            public required PdfFormField Field { get; init; }
            public required Border Hit { get; init; }
            public FrameworkElement? Preview { get; set; }
        }
}
