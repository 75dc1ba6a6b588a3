/*
 * Shows text-box annotations, which are stored as strokes in a page view model's stroke
 * collection, as WPF elements over the page, and turns mouse and keyboard input into creating,
 * selecting, moving, resizing, editing and deleting them. Boxes are built from strokes through
 * TextBoxAnnotation.FromStroke and written back by Commit, which adds or replaces a stroke while
 * _suppress keeps the resulting change event from rebuilding the view. Boxes sit on an inner
 * surface sized in the page's base logical units, which is rotated and scaled to match the
 * displayed page, so every box position is a logical coordinate. Static state shared by all layers
 * (tool state, the one layer holding a selection, style and change hooks) keeps at most one page
 * showing a selection and format bar. A drag starts in OnMouseDown, updates in OnMouseMove and
 * ends in FinishDrag, which commits, starts editing or creates a box.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Ink;
using System.Windows.Shapes;
using PdfAnnotator.Localization;

namespace PdfAnnotator.Annotations;

public class TextBoxLayer : Canvas
{
    /// <summary>
    /// Weak references let layers be collected without unregistering; Live prunes dead entries, and
    /// the lock guards this shared static list.
    /// </summary>
    private static readonly List<WeakReference<TextBoxLayer>> _instances = new();

    /// <summary>
    /// Layer that currently holds a selection; Select on another layer ends editing and deselects
    /// this one first.
    /// </summary>
    private static TextBoxLayer? _activeLayer;

    private PdfPageViewModel? _vm;
    /// <summary>
    /// Holds the boxes and adorners; its layout transform rotates then scales logical page
    /// coordinates into view, so Canvas positions set on its children are in logical units.
    /// </summary>
    private readonly Canvas _surface = new();
    private readonly RotateTransform _rotate = new();
    private readonly ScaleTransform _scale = new();
    private readonly List<Box> _boxes = new();
    /// <summary>
    /// The frame, width handle and creation preview live on the surface, so they follow the same
    /// rotation and scale as the boxes.
    /// </summary>
    private readonly Rectangle _selFrame;
    private readonly Border _handle;
    private readonly Rectangle _createPreview;
    /// <summary>
    /// Created lazily by EnsureBar and added to the layer, not the surface, so it is neither
    /// rotated nor scaled and is placed in layer coordinates.
    /// </summary>
    private TextBoxFormatBar? _bar;
    private Box? _selected;
    /// <summary>
    /// True while the selected box shows a TextBox editor; only the selected box can be in edit
    /// mode.
    /// </summary>
    private bool _editing;
    /// <summary>
    /// Set around this layer's own stroke changes so Strokes_Changed does not rebuild every box in
    /// response to them.
    /// </summary>
    private bool _suppress;
    private DragKind _drag;
    /// <summary>
    /// Pointer position at mouse-down, in surface (logical) coordinates.
    /// </summary>
    private Point _dragStart;
    /// <summary>
    /// Box top-left at mouse-down; a move sets the new position to this plus the pointer delta.
    /// </summary>
    private Point _boxStart;
    private double _widthStart;
    /// <summary>
    /// Becomes true once a move passes the drag threshold or a resize changes width; FinishDrag
    /// uses it to choose between commit and click handling.
    /// </summary>
    private bool _dragMoved;
    /// <summary>
    /// Whether the pressed box was already selected, so a click without movement on a selected box
    /// starts editing while a first click only selects.
    /// </summary>
    private bool _wasSelected;

    /// <summary>
    /// Layers take hit tests and show the text cursor only while this is true.
    /// </summary>
    public static bool ToolActive { get; private set; }

    /// <summary>
    /// Supplies the style for new boxes; the result is cloned so later bar edits do not change the
    /// source.
    /// </summary>
    public static Func<TextBoxStyle>? DefaultStyle { get; set; }

    /// <summary>
    /// Receives a clone of the style after every format-bar edit.
    /// </summary>
    public static Action<TextBoxStyle>? StyleUsed { get; set; }

    /// <summary>
    /// Called with the page view model before each stroke add, replace or remove made here.
    /// </summary>
    public static Action<PdfPageViewModel>? BeforeChange { get; set; }

    /// <summary>
    /// Switching off deselects in every live layer, which also ends and commits any edit through
    /// Deselect.
    /// </summary>
    public static void SetToolActive(bool on)
    {
        ToolActive = on;
        foreach (var layer in Live())
        {
            if (!on) layer.Deselect();
            layer.UpdateHitTest();
        }
    }

    /// <summary>
    /// Ends editing on every live layer; EndEdit commits the text or removes a box left empty.
    /// </summary>
    public static void CommitAll()
    {
        foreach (var layer in Live())
            layer.EndEdit();
    }

    /// <summary>
    /// Returns a snapshot list, so callers can iterate while the layers they call change selection
    /// state.
    /// </summary>
    private static List<TextBoxLayer> Live()
    {
        lock (_instances)
        {
            _instances.RemoveAll(w => !w.TryGetTarget(out _));
            return _instances.Select(w => w.TryGetTarget(out var layer) ? layer : null)
                             .OfType<TextBoxLayer>().ToList();
        }
    }

    public TextBoxLayer()
    {
        // A transparent background, unlike none, makes blank areas hit-testable so clicks on empty
        // page space can start box creation.
        Background = Brushes.Transparent;
        Focusable = true;
        FocusVisualStyle = null;
        ClipToBounds = false;
        _surface.ClipToBounds = false;
        _surface.LayoutTransform = new TransformGroup
        {
            Children = { _rotate, _scale }
        };
        Children.Add(_surface);

        _selFrame = new Rectangle
        {
            Stroke = new SolidColorBrush(Color.FromRgb(0x8a, 0x88, 0x80)),
            StrokeDashArray = new DoubleCollection { 4, 3 },
            IsHitTestVisible = false,
            Visibility = Visibility.Collapsed
        };
        _handle = new Border
        {
            Background = Brushes.White,
            BorderBrush = new SolidColorBrush(Color.FromRgb(0x8a, 0x88, 0x80)),
            Cursor = Cursors.SizeWE,
            Visibility = Visibility.Collapsed,
            ToolTip = Loc.T("拖动调整宽度")
        };
        _createPreview = new Rectangle
        {
            Stroke = new SolidColorBrush(Color.FromRgb(0x8a, 0x88, 0x80)),
            StrokeDashArray = new DoubleCollection { 4, 3 },
            IsHitTestVisible = false,
            Visibility = Visibility.Collapsed
        };
        // Adorners get high z-indexes so they draw over boxes added to the surface later.
        SetZIndex(_selFrame, 1000);
        SetZIndex(_handle, 1001);
        SetZIndex(_createPreview, 1000);
        _surface.Children.Add(_selFrame);
        _surface.Children.Add(_handle);
        _surface.Children.Add(_createPreview);

        lock (_instances)
            _instances.Add(new WeakReference<TextBoxLayer>(this));

        DataContextChanged += (_, _) => Attach(DataContext as PdfPageViewModel);
        // The theme handler is removed on Unloaded so the shared ThemeManager does not keep
        // calling an unloaded layer.
        Loaded += (_, _) => { ThemeManager.Instance.PropertyChanged += Theme_Changed; ApplyTheme(); UpdateHitTest(); };
        Unloaded += (_, _) => ThemeManager.Instance.PropertyChanged -= Theme_Changed;
        SizeChanged += (_, _) => PositionAdorners();

        // Marks bring-into-view requests targeting the layer itself as handled, so
        // Keyboard.Focus(this) does not make an enclosing scroll viewer scroll.
        RequestBringIntoView += (_, ev) =>
        {
            if (ReferenceEquals(ev.TargetObject, this)) ev.Handled = true;
        };

        MouseLeftButtonDown += OnMouseDown;
        MouseMove += OnMouseMove;
        MouseLeftButtonUp += OnMouseUp;
        // If capture is lost mid-drag, the drag is still finished and committed.
        LostMouseCapture += (_, _) => { if (_drag != DragKind.None) FinishDrag(); };
        KeyDown += OnKeyDown;
    }

    private void Theme_Changed(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(ThemeManager.IsDarkTheme)) ApplyTheme();
    }

    private void ApplyTheme()
    {
        // The invert effect covers the whole surface in dark theme, and only when the shader is
        // available; otherwise there is no effect.
        _surface.Effect = ThemeManager.Instance.IsDarkTheme && InvertWithOffsetEffect.IsShaderAvailable
            ? new InvertWithOffsetEffect { OffsetRatio = 0.2549 }
            : null;
    }

    private void UpdateHitTest()
    {
        // With the tool off the layer is invisible to hit testing, so clicks pass through to
        // whatever lies beneath.
        IsHitTestVisible = ToolActive;
        Cursor = ToolActive ? Cursors.IBeam : null;
    }

    /// <summary>
    /// Ends any edit and commits into the old view model before unsubscribing, since Commit writes
    /// to _vm; then re-sizes the surface and rebuilds boxes from the new model, or clears them when
    /// it is null.
    /// </summary>
    private void Attach(PdfPageViewModel? vm)
    {
        if (_vm != null)
        {
            EndEdit();
            Deselect();
            _vm.Strokes.StrokesChanged -= Strokes_Changed;
            _vm.PropertyChanged -= Vm_PropertyChanged;
        }
        _vm = vm;
        if (_vm != null)
        {
            _vm.Strokes.StrokesChanged += Strokes_Changed;
            _vm.PropertyChanged += Vm_PropertyChanged;
        }
        UpdateTransform();
        Rebuild();
    }

    private void Vm_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Only page size, rotation and base width affect the transform; other property changes are
        // ignored.
        if (e.PropertyName is not nameof(PdfPageViewModel.PageWidth)
                           and not nameof(PdfPageViewModel.PageHeight)
                           and not nameof(PdfPageViewModel.Rotation)
                           and not nameof(PdfPageViewModel.BaseLogicalWidth))
            return;
        // The update is queued on the dispatcher rather than run inside the change notification.
        Dispatcher.BeginInvoke(() =>
        {
            UpdateTransform();
            PositionAdorners();
        });
    }

    /// <summary>
    /// Surface keeps the unrotated base size; scale maps the rotated visual width to the displayed
    /// width, for example base 600x800 at rotation 90 with PageWidth 1200 gives visual width 800
    /// and scale 1.5.
    /// </summary>
    private void UpdateTransform()
    {
        var vm = _vm;
        // Without a base size there is nothing to scale from, so the previous transform is kept.
        if (vm == null || vm.BaseLogicalWidth <= 0) return;
        _surface.Width = vm.BaseLogicalWidth;
        _surface.Height = vm.BaseLogicalHeight;
        var visualWidth = (vm.Rotation == 90 || vm.Rotation == 270) ? vm.BaseLogicalHeight : vm.BaseLogicalWidth;
        double scale = vm.PageWidth / visualWidth;
        // A NaN or non-positive ratio falls back to 1 so the surface never collapses.
        if (double.IsNaN(scale) || scale <= 0) scale = 1;
        _rotate.Angle = vm.Rotation;
        _scale.ScaleX = _scale.ScaleY = scale;
    }

    /// <summary>
    /// Guards divisions by the scale against a zero value.
    /// </summary>
    private double Scale => _scale.ScaleX <= 0 ? 1 : _scale.ScaleX;

    private void Strokes_Changed(object sender, StrokeCollectionChangedEventArgs e)
    {
        if (_suppress) return;
        // Rebuilds only when an added or removed stroke is a text box, or when some box's stroke
        // is no longer in the collection; ink-only changes return early.
        if (!e.Added.Cast<Stroke>().Concat(e.Removed.Cast<Stroke>()).Any(TextBoxAnnotation.IsTextBox)
            && _boxes.All(b => b.Stroke == null || _vm!.Strokes.Contains(b.Stroke)))
            return;
        Rebuild();
    }

    /// <summary>
    /// Discards every box view and recreates them from the strokes, reselecting the box whose
    /// stroke is the same object as before; an edit in progress is dropped, not committed, because
    /// the editor goes with the old views.
    /// </summary>
    private void Rebuild()
    {
        var keepStroke = _selected?.Stroke;
        if (_editing) _editing = false;
        foreach (var box in _boxes)
            _surface.Children.Remove(box.Root);
        _boxes.Clear();
        _selected = null;
        if (_vm != null)
            foreach (var stroke in _vm.Strokes.ToList())
            {
                var data = TextBoxAnnotation.FromStroke(stroke);
                if (data == null) continue;
                var box = CreateBox(data, stroke);
                if (ReferenceEquals(stroke, keepStroke)) _selected = box;
            }
        // Deselect hides the adorners and bar when the old selection no longer exists; otherwise
        // they are moved to the rebuilt box.
        if (_selected == null) Deselect();
        else PositionAdorners();
    }

    /// <summary>
    /// Stroke is null for a box not yet committed; the border is rotated by the box angle about its
    /// top-left and placed at the annotation's origin in logical coordinates.
    /// </summary>
    private TextBoxLayer.Box CreateBox(TextBoxAnnotation data, Stroke? stroke)
    {
        var box = new Box { Data = data, Stroke = stroke };
        box.Label = new TextBlock { TextWrapping = TextWrapping.NoWrap, LineStackingStrategy = LineStackingStrategy.BlockLineHeight };
        box.Root = new Border { Child = box.Label, Cursor = Cursors.SizeAll,
                                 RenderTransform = new RotateTransform((double)data.Angle) };
        // Keeps the frame and handle in step as the selected box grows with its text.
        box.Root.SizeChanged += (_, _) => { if (ReferenceEquals(box, _selected)) PositionAdorners(); };
        ApplyStyle(box);
        var o = data.Origin;
        Canvas.SetLeft(box.Root, o.X);
        Canvas.SetTop(box.Root, o.Y);
        _surface.Children.Add(box.Root);
        _boxes.Add(box);
        return box;
    }

    private static void ApplyStyle(Box box)
    {
        var d = box.Data;
        var color = new SolidColorBrush(TextBoxAnnotation.ParseColor(d.Style.Color));
        var root = box.Root;
        // Width is at least 8 logical units; the minimum height keeps an empty box visible.
        root.Width = Math.Max(8, d.Width);
        root.MinHeight = d.ContentHeightLogical(1);
        root.Background = d.Style.Fill ? Brushes.White : Brushes.Transparent;
        root.BorderBrush = color;
        root.BorderThickness = new Thickness(d.BorderLogical);
        root.Padding = new Thickness(d.PaddingLogical);
        // Applies the same text settings to the editor when one exists.
        foreach (var edit in new Control?[] { box.Editor }.OfType<TextBox>())
            ApplyText(edit, d, color);
        ApplyText(box.Label, d, color);
        box.Label.LineHeight = d.LineHeightLogical;
        // The label does not wrap and shows the lines from LayoutLines, so the line breaks
        // TextBoxAnnotation computes are the ones drawn.
        box.Label.Text = string.Join("\n", d.LayoutLines());
    }

    /// <summary>
    /// Sets font, weight, colour and alignment on a label or editor; TextBlock is not a Control, so
    /// each type has its own case, and other element types get only the effect.
    /// </summary>
    private static void ApplyText(FrameworkElement el, TextBoxAnnotation d, Brush color)
    {
        var family = new FontFamily(d.Style.FontFamily);
        var weight = d.UsesRealBold ? FontWeights.Bold : FontWeights.Normal;
        // Align 1 is centre, 2 is right and any other value is left.
        var align = d.Style.Align switch
        {
            1 => TextAlignment.Center,
            2 => TextAlignment.Right,
            _ => TextAlignment.Left
        };
        // Faux bold draws an unblurred, fully opaque shadow in the text colour, offset to the
        // right by FauxBoldOffsetLogical, which thickens the strokes.
        el.Effect = d.UsesFauxBold
            ? new System.Windows.Media.Effects.DropShadowEffect
            {
                Color = TextBoxAnnotation.ParseColor(d.Style.Color),
                Direction = 0, ShadowDepth = d.FauxBoldOffsetLogical, BlurRadius = 0, Opacity = 1
            }
            : null;
        switch (el)
        {
            case TextBlock tb:
                tb.FontFamily = family; tb.FontSize = d.FontSizeLogical; tb.FontWeight = weight;
                tb.Foreground = color; tb.TextAlignment = align;
                break;
            case TextBox box:
                box.FontFamily = family; box.FontSize = d.FontSizeLogical; box.FontWeight = weight;
                box.Foreground = color; box.TextAlignment = align;
                box.CaretBrush = color;
                break;
        }
    }

    /// <summary>
    /// Takes the selection from any other layer, ends editing when switching to a different box
    /// here, shows the bar with this box's style, and focuses the layer unless editing so OnKeyDown
    /// receives Delete, Enter, F2 and Escape.
    /// </summary>
    private void Select(TextBoxLayer.Box box)
    {
        if (_activeLayer != null && !ReferenceEquals(_activeLayer, this))
        {
            _activeLayer.EndEdit();
            _activeLayer.Deselect();
        }
        _activeLayer = this;
        if (!ReferenceEquals(_selected, box))
            EndEdit();
        _selected = box;
        EnsureBar();
        _bar!.Show(box.Data.Style);
        _bar.Visibility = Visibility.Visible;
        PositionAdorners();
        if (!_editing) Keyboard.Focus(this);
    }

    /// <summary>
    /// Ends editing first, so leaving a box commits its text, then hides the adorners and bar and
    /// gives up the shared active-layer slot.
    /// </summary>
    private void Deselect()
    {
        EndEdit();
        _selected = null;
        _selFrame.Visibility = Visibility.Collapsed;
        _handle.Visibility = Visibility.Collapsed;
        if (_bar != null) _bar.Visibility = Visibility.Collapsed;
        if (ReferenceEquals(_activeLayer, this)) _activeLayer = null;
    }

    private void EnsureBar()
    {
        if (_bar != null) return;
        _bar = new TextBoxFormatBar(false) { Visibility = Visibility.Collapsed };
        SetZIndex(_bar, 2000);
        _bar.StyleEdited += OnStyleEdited;
        // Deletes whichever box is selected when the bar asks.
        _bar.DeleteRequested += () => { if (_selected != null) DeleteBox(_selected); };
        Children.Add(_bar);
    }

    private void PositionAdorners()
    {
        var box = _selected;
        if (box == null || !_boxes.Contains(box))
        {
            _selFrame.Visibility = Visibility.Collapsed;
            _handle.Visibility = Visibility.Collapsed;
            if (_bar != null) _bar.Visibility = Visibility.Collapsed;
            return;
        }
        double s = Scale;
        var origin = new Point(Canvas.GetLeft(box.Root), Canvas.GetTop(box.Root));
        // Before layout has run the set width and minimum height stand in for the actual size.
        double width = box.Root.ActualWidth > 0 ? box.Root.ActualWidth : box.Root.Width;
        double height = box.Root.ActualHeight > 0 ? box.Root.ActualHeight : box.Root.MinHeight;
        double pad = 3d / s;
        double lw = 1 / s, hs = 8 / s;

        int angle = box.Data.Angle;
        _selFrame.StrokeThickness = lw;
        // The frame is the axis-aligned bound of the padded box rotated about its origin.
        var r = RotatedBounds(origin, new Rect(-pad, -pad, width + 2 * pad, height + 2 * pad), angle);
        _selFrame.Width = r.Width; _selFrame.Height = r.Height;
        Canvas.SetLeft(_selFrame, r.X); Canvas.SetTop(_selFrame, r.Y);
        _selFrame.Visibility = Visibility.Visible;

        // The handle is 1.8 times longer along the box's vertical side, which is horizontal on the
        // surface when the box angle is not a multiple of 180.
        double baseW = hs * (angle % 180 != 0 ? 1.8 : 1), baseH = hs * (angle % 180 != 0 ? 1 : 1.8);
        _handle.Width = baseW; _handle.Height = baseH;
        _handle.BorderThickness = new Thickness(lw);
        _handle.CornerRadius = new CornerRadius(lw * 2);
        var h = origin + Rotate(new Vector(width + pad, height / 2), angle);
        Canvas.SetLeft(_handle, h.X - baseW / 2); Canvas.SetTop(_handle, h.Y - baseH / 2);
        // Adds the page rotation to the box angle; the double modulo keeps the result in 0..179
        // for any sum, for example 270 plus 90 gives 0 and a horizontal resize cursor.
        int pageAngle = ((angle + (_vm?.Rotation ?? 0)) % 180 + 180) % 180;
        _handle.Cursor = pageAngle == 0 ? Cursors.SizeWE : Cursors.SizeNS;
        _handle.Visibility = Visibility.Visible;

        if (_bar == null) return;
        _bar.Visibility = Visibility.Visible;
        // Measuring with unlimited space gives DesiredSize before layout so the bar can be placed
        // now.
        _bar.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        var bounds = _surface.TransformToVisual(this).TransformBounds(r);
        double x = bounds.Left, y = bounds.Top - _bar.DesiredSize.Height - 6;
        // Above the frame by default, below it when it would pass the top edge, and clamped
        // horizontally inside the layer.
        if (y < 0) y = bounds.Bottom + 6;
        x = Math.Clamp(x, 0, Math.Max(0, ActualWidth - _bar.DesiredSize.Width));
        Canvas.SetLeft(_bar, x); Canvas.SetTop(_bar, y);
    }

    /// <summary>
    /// The bar hands over a change that is applied to the live style; while editing it is marked
    /// dirty and committed when editing ends, otherwise a saved box is committed at once.
    /// </summary>
    private void OnStyleEdited(Action<TextBoxStyle> change)
    {
        var box = _selected;
        if (box == null) return;
        change(box.Data.Style);
        StyleUsed?.Invoke(box.Data.Style.Clone());
        ApplyStyle(box);
        if (_editing)
        {
            box.StyleDirty = true;
            box.Editor?.Focus();
        }
        else if (box.Stroke != null)
        {
            Commit(box);
        }
        // Repositioning waits for Loaded priority so layout has produced the new size first.
        Dispatcher.BeginInvoke(PositionAdorners, System.Windows.Threading.DispatcherPriority.Loaded);
    }

    /// <summary>
    /// Replaces the label with a wrapping TextBox inside the same border; calling it again for the
    /// box already being edited does nothing.
    /// </summary>
    private void BeginEdit(TextBoxLayer.Box box)
    {
        if (_editing && ReferenceEquals(box, _selected)) return;
        Select(box);
        _editing = true;
        var editor = new TextBox
        {
            Text = box.Data.Text,
            AcceptsReturn = true,
            AcceptsTab = false,
            TextWrapping = TextWrapping.Wrap,
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(0),
            Margin = new Thickness(-2, 0, -2, 0),
            Cursor = Cursors.IBeam
        };
        ApplyText(editor, box.Data, new SolidColorBrush(TextBoxAnnotation.ParseColor(box.Data.Style.Color)));
        editor.PreviewKeyDown += (_, e) =>
        {
            // Escape or Ctrl+Enter ends editing; plain Enter inserts a newline because
            // AcceptsReturn is set.
            if (e.Key == Key.Escape || e.Key == Key.Return && Keyboard.Modifiers == ModifierKeys.Control)
            {
                EndEdit();
                Keyboard.Focus(this);
                e.Handled = true;
            }
        };
        editor.TextChanged += (_, _) => PositionAdorners();
        box.Editor = editor;
        box.Root.Child = editor;
        box.Root.Cursor = Cursors.IBeam;
        // Focus waits for Input priority so the editor is in the tree first; the caret goes to the
        // end of the text.
        Dispatcher.BeginInvoke(() =>
        {
            editor.Focus();
            editor.CaretIndex = editor.Text.Length;
        }, System.Windows.Threading.DispatcherPriority.Input);
    }

    /// <summary>
    /// Normalises CRLF to LF and trims trailing newlines and spaces, so "Hi \r\n\r\n" becomes "Hi";
    /// the label is restored before the result is applied.
    /// </summary>
    private void EndEdit()
    {
        if (!_editing || _selected == null) { _editing = false; return; }
        var box = _selected;
        _editing = false;
        var text = box.Editor?.Text ?? box.Data.Text;
        text = text.Replace("\r\n", "\n").TrimEnd('\n', ' ');
        box.Root.Child = box.Label;
        box.Root.Cursor = Cursors.SizeAll;
        box.Editor = null;
        bool styleChanged = text != box.Data.Text || box.StyleDirty;
        box.StyleDirty = false;
        box.Data.Text = text;
        ApplyStyle(box);
        // Whitespace-only text removes the box: an unsaved one just loses its view, a saved one
        // also loses its stroke.
        if (text.Trim().Length == 0)
        {
            if (box.Stroke == null) RemoveView(box);
            else DeleteBox(box);
            return;
        }
        // Writes only when text or style changed, or when the box has never been saved.
        if (styleChanged || box.Stroke == null) Commit(box);
    }

    /// <summary>
    /// Forces layout so the actual size reflects the current text, derives the centre from top-left
    /// plus the rotated half size (at angle 0, origin (10,20) with size 100x40 gives (60,40)), then
    /// adds or replaces the stroke.
    /// </summary>
    private void Commit(TextBoxLayer.Box box)
    {
        if (_vm == null) return;
        box.Root.UpdateLayout();
        var d = box.Data;
        d.Width = box.Root.ActualWidth > 0 ? box.Root.ActualWidth : d.Width;
        d.Height = box.Root.ActualHeight > 0 ? box.Root.ActualHeight : d.Height;
        d.Center = new Point(Canvas.GetLeft(box.Root), Canvas.GetTop(box.Root))
                 + Rotate(new Vector(d.Width / 2, d.Height / 2), d.Angle);
        var stroke = d.ToStroke();
        BeforeChange?.Invoke(_vm);
        // The try/finally ensures an exception cannot leave later stroke changes ignored.
        _suppress = true;
        try
        {
            if (box.Stroke != null && _vm.Strokes.Contains(box.Stroke))
                _vm.Strokes.Replace(box.Stroke, new StrokeCollection { stroke });
            else
                _vm.Strokes.Add(stroke);
        }
        finally
        {
            _suppress = false;
        }
        // Later commits replace this new stroke instead of adding another.
        box.Stroke = stroke;
    }

    /// <summary>
    /// An edit on this box is dropped without committing; the stroke is removed only if it is still
    /// in the collection.
    /// </summary>
    private void DeleteBox(TextBoxLayer.Box box)
    {
        if (_editing && ReferenceEquals(box, _selected))
        {
            _editing = false;
            box.Editor = null;
        }
        if (box.Stroke != null && _vm != null && _vm.Strokes.Contains(box.Stroke))
        {
            BeforeChange?.Invoke(_vm);
            _suppress = true;
            try
            {
                _vm.Strokes.Remove(box.Stroke);
            }
            finally
            {
                _suppress = false;
            }
        }
        RemoveView(box);
    }

    private void RemoveView(TextBoxLayer.Box box)
    {
        _surface.Children.Remove(box.Root);
        _boxes.Remove(box);
        if (ReferenceEquals(box, _selected)) Deselect();
    }

    /// <summary>
    /// Walks up from the clicked element, using the logical parent for non-visual elements, until
    /// it reaches a box border or the layer; clicks on the handle return null.
    /// </summary>
    private TextBoxLayer.Box? BoxFromSource(object source)
    {
        DependencyObject? d = source as DependencyObject;
        while (d != null && !ReferenceEquals(d, this))
        {
            if (ReferenceEquals(d, _handle)) return null;
            var box = _boxes.FirstOrDefault(b => ReferenceEquals(b.Root, d));
            if (box != null) return box;
            d = VisualTreeHelper.GetParent(d) ?? LogicalTreeHelper.GetParent(d);
        }
        return null;
    }

    /// <summary>
    /// Same walk as BoxFromSource but without stopping at the layer.
    /// </summary>
    private bool IsInside(object source, DependencyObject ancestor)
    {
        DependencyObject? d = source as DependencyObject;
        while (d != null)
        {
            if (ReferenceEquals(d, ancestor)) return true;
            d = VisualTreeHelper.GetParent(d) ?? LogicalTreeHelper.GetParent(d);
        }
        return false;
    }

    /// <summary>
    /// Order: bar clicks are ignored, then the handle starts a resize, then a box hit selects or
    /// edits, then a blank click with a selection only deselects, and only a blank click with
    /// nothing selected starts creating.
    /// </summary>
    private void OnMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (!ToolActive || _vm == null) return;
        if (_bar != null && IsInside(e.OriginalSource, _bar)) return;
        var p = e.GetPosition(_surface);

        if (_selected != null && IsInside(e.OriginalSource, _handle))
        {
            _drag = DragKind.Resize;
            _dragStart = p;
            _widthStart = _selected.Root.ActualWidth;
            CaptureMouse();
            e.Handled = true;
            return;
        }

        var hit = BoxFromSource(e.OriginalSource);
        if (hit != null)
        {
            // Clicks inside the box being edited are left unhandled so the TextBox places the
            // caret.
            if (_editing && ReferenceEquals(hit, _selected)) return;
            if (e.ClickCount >= 2)
            {
                BeginEdit(hit);
                e.Handled = true;
                return;
            }
            _wasSelected = ReferenceEquals(hit, _selected);
            Select(hit);
            _drag = DragKind.Move;
            _dragStart = p;
            _boxStart = new Point(Canvas.GetLeft(hit.Root), Canvas.GetTop(hit.Root));
            _dragMoved = false;
            CaptureMouse();
            e.Handled = true;
            return;
        }

        // Clicking away from a selection only deselects, so one click never both leaves a box and
        // creates a new one.
        if (_selected != null)
        {
            Deselect();
            Keyboard.Focus(this);
            e.Handled = true;
            return;
        }

        if (_activeLayer != null && !ReferenceEquals(_activeLayer, this))
            _activeLayer.Deselect();
        _drag = DragKind.Create;
        _dragStart = p;
        _createPreview.StrokeThickness = 1 / Scale;
        Canvas.SetLeft(_createPreview, p.X);
        Canvas.SetTop(_createPreview, p.Y);
        _createPreview.Width = 0;
        _createPreview.Height = 0;
        _createPreview.Visibility = Visibility.Visible;
        CaptureMouse();
        e.Handled = true;
    }

    /// <summary>
    /// Positions are in surface units, so the move threshold is scaled to 3 screen pixels; at scale
    /// 2 the box moves once the pointer has gone 1.5 logical units.
    /// </summary>
    private void OnMouseMove(object sender, MouseEventArgs e)
    {
        if (_drag == DragKind.None) return;
        var p = e.GetPosition(_surface);
        var delta = p - _dragStart;
        switch (_drag)
        {
            case DragKind.Move when _selected != null:
                if (!_dragMoved && delta.Length * Scale < 3) break;
                _dragMoved = true;
                Canvas.SetLeft(_selected.Root, _boxStart.X + delta.X);
                Canvas.SetTop(_selected.Root, _boxStart.Y + delta.Y);
                PositionAdorners();
                break;
            case DragKind.Resize when _selected != null:
                _dragMoved = true;
                // Width is at least two font sizes plus both paddings, for example 12 and 4 give
                // 32.
                double minWidth = _selected.Data.FontSizeLogical * 2 + 2 * _selected.Data.PaddingLogical;
                // Projects the pointer delta onto the box's rotated x-axis so dragging along the
                // text direction changes width at any angle.
                var uxR = Rotate(new Vector(1, 0), _selected.Data.Angle);
                _selected.Data.Width = Math.Max(minWidth, _widthStart + delta.X * uxR.X + delta.Y * uxR.Y);
                // While editing only the border width changes, since the editor is shown instead
                // of the label.
                if (_editing) _selected.Root.Width = _selected.Data.Width;
                else ApplyStyle(_selected);
                PositionAdorners();
                break;
            case DragKind.Create:
                // Normalises the two corners so dragging up or left still gives a positive-size
                // rectangle.
                Canvas.SetLeft(_createPreview, Math.Min(p.X, _dragStart.X));
                Canvas.SetTop(_createPreview, Math.Min(p.Y, _dragStart.Y));
                _createPreview.Width = Math.Abs(delta.X);
                _createPreview.Height = Math.Abs(delta.Y);
                break;
        }
    }

    private void OnMouseUp(object sender, MouseButtonEventArgs e)
    {
        // ReleaseMouseCapture raises LostMouseCapture, whose handler runs FinishDrag; the recheck
        // then finds no drag and does not finish twice.
        if (_drag == DragKind.None) return;
        e.Handled = true;
        ReleaseMouseCapture();
        if (_drag != DragKind.None) FinishDrag();
    }

    private void FinishDrag()
    {
        var drag = _drag;
        // Clearing the drag first stops the LostMouseCapture raised by the release below from
        // finishing again.
        _drag = DragKind.None;
        if (IsMouseCaptured) ReleaseMouseCapture();
        var box = _selected;
        switch (drag)
        {
            case DragKind.Move when box != null:
                // An unmoved click on a box that was already selected starts editing; a first
                // click only selects.
                if (_dragMoved) Commit(box);
                else if (_wasSelected) BeginEdit(box);
                break;
            case DragKind.Resize when box != null && _dragMoved:
                // A resize during editing is saved when the edit ends.
                if (_editing) box.StyleDirty = true;
                else Commit(box);
                break;
            case DragKind.Create:
                _createPreview.Visibility = Visibility.Collapsed;
                CreateAt(new Rect(Canvas.GetLeft(_createPreview), Canvas.GetTop(_createPreview),
                                   _createPreview.Width, _createPreview.Height));
                break;
        }
    }

    /// <summary>
    /// Builds an empty, unsaved box from the dragged rectangle and starts editing it; if left
    /// empty, EndEdit removes it.
    /// </summary>
    private void CreateAt(Rect r)
    {
        if (_vm == null) return;
        var style = DefaultStyle?.Invoke()?.Clone() ?? new TextBoxStyle();
        // Counter-rotates the page rotation so text reads upright on screen; page rotation 90
        // gives box angle 270.
        int angle = TextBoxAnnotation.NormalizeAngle(360 - _vm.Rotation);
        var uxC = Rotate(new Vector(1, 0), angle);
        var uyC = Rotate(new Vector(0, 1), angle);
        bool swapped = angle % 180 != 0;
        // For a box rotated a quarter turn the text runs along the rectangle's height.
        double length = swapped ? r.Height : r.Width;
        // A drag shorter than 12 screen pixels, such as a plain click, uses the fixed default
        // width instead.
        double width = length * Scale >= 12 ? length : 200d / 0.75d;
        double lineH = style.FontSize * 1.3333333333333333;
        // Width is kept between two line heights and the page's logical extent along the text
        // direction.
        double minWidth = lineH * 2, maxWidth = Math.Max(minWidth, swapped ? _vm.BaseLogicalHeight : _vm.BaseLogicalWidth);
        width = Math.Clamp(width, minWidth, maxWidth);
        // Picks the corner with the smallest projection onto the box's x plus y axes, which
        // becomes its top-left; at angle 0 that sums X and Y and gives TopLeft.
        var origin = new[] { r.TopLeft, r.TopRight, r.BottomLeft, r.BottomRight }
            .OrderBy(c => c.X * uxC.X + c.Y * uxC.Y + c.X * uyC.X + c.Y * uyC.Y).First();
        var data = new TextBoxAnnotation { Style = style, Width = width, Text = "", Angle = angle };
        var box = CreateBox(data, null);
        Canvas.SetLeft(box.Root, origin.X);
        Canvas.SetTop(box.Root, origin.Y);
        BeginEdit(box);
    }

    private static Vector Rotate(Vector v, int angle) => TextBoxAnnotation.RotateVector(v, angle);

    private static Rect RotatedBounds(Point origin, Rect local, int angle)
            => TextBoxAnnotation.RotatedRect(origin, local, angle);

    /// <summary>
    /// Only acts on a selected box that is not being edited, so these keys reach the editor
    /// normally while typing.
    /// </summary>
    private void OnKeyDown(object sender, KeyEventArgs e)
    {
        if (_selected == null || _editing) return;
        switch (e.Key)
        {
            case Key.Delete:
            case Key.Back:
                DeleteBox(_selected);
                e.Handled = true;
                break;
            case Key.F2:
            case Key.Enter:
                BeginEdit(_selected);
                e.Handled = true;
                break;
            case Key.Escape:
                Deselect();
                e.Handled = true;
                break;
        }
    }

    /// <summary>
    /// View state for one annotation: Stroke is null until the first commit, Editor is set only
    /// while editing, and StyleDirty records edits made during editing so EndEdit commits them.
    /// </summary>
    private sealed class Box
    {
        public Stroke? Stroke;
        public TextBoxAnnotation Data = null!;
        public Border Root = null!;
        public TextBlock Label = null!;
        public TextBox? Editor;
        public bool StyleDirty;
    }

    private enum DragKind
    {
        /// <summary>
        /// No drag in progress; mouse move and up events are ignored.
        /// </summary>
        None,
        Create,
        Move,
        Resize
    }
}
