using PdfAnnotator.Reading;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;

namespace PdfAnnotator.Annotations;

/// <summary>
/// Draws a page's text highlights and underlines from its marker strokes:
///  - Light theme (when MultiplyTintEffect is available): each rect is filled with the
///    matching slice of the page image and tinted through MultiplyTintEffect, so the text
///    stays crisp while the paper takes the colour.
///  - Dark theme: a translucent tinted rect.
/// Rects are stored in logical orientation and mapped with the live rotation here, so
/// highlights follow page turns. A stroke passed to WipeOnNextShow sweeps open in the
/// text-flow direction the next time it is shown.
/// </summary>
public class HighlightLayer : Canvas
{
    /// <summary>
    /// Live instances. The theme is process-wide, so a theme change rebuilds every live
    /// layer and each repaints for the current theme.
    /// </summary>
    private static readonly List<WeakReference<HighlightLayer>> _instances = new();

    /// <summary>
    /// Alpha of the dark-theme overlay, out of 255, so roughly 44% opaque and the text under it
    /// still shows.
    /// </summary>
    private const byte DarkAlpha = 112;

    static HighlightLayer()
    {
        // The handler is attached once per process and never removed; ThemeManager.Instance keeps
        // it alive for the app's lifetime.
        ThemeManager.Instance.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(ThemeManager.IsDarkTheme))
                RefreshAll();
        };
    }

    private PdfPageViewModel? _vm;

    public HighlightLayer()
    {
        // Registered weakly so the static list does not keep closed pages alive; dead entries are
        // pruned in RefreshAll.
        IsHitTestVisible = false; // input passes through to the ink canvas
        lock (_instances)
            _instances.Add(new WeakReference<HighlightLayer>(this));

        DataContextChanged += (_, _) => Attach(DataContext as PdfPageViewModel);
        SizeChanged += (_, _) => Rebuild();
        Loaded += (_, _) => Rebuild();
    }

    /// <summary>Strokes that sweep open the next time they are shown.</summary>
    private static readonly HashSet<System.Windows.Ink.Stroke> _pendingWipe = new();

    /// <summary>
    /// Not locked and keyed by stroke identity; the entry is consumed by the first Rebuild that
    /// draws this stroke, so only one layer animates it.
    /// </summary>
    public static void WipeOnNextShow(System.Windows.Ink.Stroke stroke) => _pendingWipe.Add(stroke);

    /// <summary>
    /// Re-paints every live highlight layer from its page's strokes with the current theme.
    /// </summary>
    public static void RefreshAll()
    {
        lock (_instances)
        {
            // Prune collected layers first so the list does not grow with every page ever shown.
            _instances.RemoveAll(w => !w.TryGetTarget(out _));
            foreach (var w in _instances)
                if (w.TryGetTarget(out var layer))
                    layer.Rebuild();
        }
    }

    private void Attach(PdfPageViewModel? vm)
    {
        // Unhook the previous page before switching, or a recycled container would keep rebuilding
        // for a page it no longer shows.
        if (_vm != null)
        {
            _vm.Strokes.StrokesChanged -= Strokes_Changed;
            _vm.PropertyChanged -= Vm_PropertyChanged;
        }
        _vm = vm;
        if (_vm != null)
        {
            _vm.Strokes.StrokesChanged += Strokes_Changed;
            _vm.PropertyChanged += Vm_PropertyChanged;
        }
        Rebuild();
    }

    private void Strokes_Changed(object sender, System.Windows.Ink.StrokeCollectionChangedEventArgs e)
    {
        // Only marker strokes change what this layer draws; ordinary ink edits skip the rebuild.
        if (e.Added.Cast<System.Windows.Ink.Stroke>().Concat(e.Removed.Cast<System.Windows.Ink.Stroke>())
            .Any(TextHighlight.IsHighlight))
            Rebuild();
    }

    private void Vm_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        // Rotation/PageWidth land before the canvas re-measures; defer to the queue so the
        // rebuild sees the new geometry.
        if (e.PropertyName == nameof(PdfPageViewModel.Rotation)
            || e.PropertyName == nameof(PdfPageViewModel.PageWidth))
            Dispatcher.BeginInvoke(Rebuild);
    }

    /// <summary>
    /// Always repaints from scratch: every child is dropped and recreated, so no shape carries over
    /// between themes, rotations or sizes.
    /// </summary>
    private void Rebuild()
    {
        Children.Clear();
        var vm = _vm;
        // Without a page size there is nothing to map into, and the multiply viewbox would divide
        // by zero.
        if (vm == null || vm.PageWidth <= 0 || vm.PageHeight <= 0) return;
        bool multiply = !ThemeManager.Instance.IsDarkTheme && MultiplyTintEffect.IsAvailable;
        // Iterates a snapshot so collection changes raised during the rebuild cannot break the
        // loop.
        foreach (var stroke in vm.Strokes.ToList())
        {
            var h = TextHighlight.FromStroke(stroke);
            if (h == null) continue;
            // Effective rotation of the text: page rotation plus the mark's own angle.
            int r = ((vm.Rotation + h.Angle) % 360 + 360) % 360;
            var shapes = new List<Rectangle>();
            foreach (var logical in h.Rects)
            {
                var d = PageGeometry.PdfRectToDisplay(vm, PageGeometry.LogicalToPdf(logical));
                var mark = h.Kind == TextMarkKind.Underline
                    ? Underline(vm, d, h.ColorValue, r)
                    : Highlight(vm, d, h.ColorValue, multiply, r);
                Children.Add(mark);
                shapes.Add(mark);
            }
            // Remove both tests and consumes the request, so the sweep plays once and later
            // rebuilds show the mark at rest.
            if (_pendingWipe.Remove(stroke))
                Wipe(shapes, r);
        }
    }

    private static Rectangle Highlight(PdfPageViewModel vm, Rect d, Color color, bool multiply, int rotation)
    {
        // Pad across the text line only; the 1-unit pad along the line keeps neighbouring rects
        // from leaving gaps.
        if (rotation == 90 || rotation == 270)
            d.Inflate(Math.Max(1, d.Width * 0.08), 1); // Widen by ~8% for vertical pages
        else
            d.Inflate(1, Math.Max(1, d.Height * 0.08)); // Taller by ~8% for horizontal pages
        Rectangle shape = new()
        {
            Width = Math.Max(1, d.Width),
            Height = Math.Max(1, d.Height),
            IsHitTestVisible = false,
        };
        if (multiply)
        {
            double pw = vm.PageWidth, ph = vm.PageHeight;
            var brush = new ImageBrush
            {
                ViewboxUnits = BrushMappingMode.RelativeToBoundingBox,
                Viewbox = new Rect(d.Left / pw, d.Top / ph, d.Width / pw, d.Height / ph),
                Stretch = Stretch.Fill,
            };
            // Bound rather than copied so the slice follows the page image when it is re-rendered.
            BindingOperations.SetBinding(brush, ImageBrush.ImageSourceProperty,
                new Binding(nameof(PdfPageViewModel.PageImage)) { Source = vm });
            shape.Fill = brush;
            shape.Effect = new MultiplyTintEffect { Tint = color };
        }
        else
        {
            shape.Fill = new SolidColorBrush(Color.FromArgb(DarkAlpha, color.R, color.G, color.B));
        }
        Canvas.SetLeft(shape, d.Left);
        Canvas.SetTop(shape, d.Top);
        return shape;
    }

    /// <summary>
    /// Thin ink-coloured underline along the bottom edge of the text box in the rotated
    /// text direction.
    /// </summary>
    private static Rectangle Underline(PdfPageViewModel vm, Rect d, Color color, int rotation)
    {
        // At least 1.5 units thick so the line stays visible when the page is zoomed out.
        double thickness = Math.Max(1.5, PageGeometry.PdfToDisplayScale(vm) * 1.1);
        Rectangle u = new() { Fill = new SolidColorBrush(color), IsHitTestVisible = false };
        switch (rotation)
        {
            // For each rotation the line sits on the side that is "below" the text once turned,
            // outside the box by its own thickness.
            case 90:
                u.Width = thickness;
                u.Height = Math.Max(1, d.Height);
                Canvas.SetLeft(u, d.Left - thickness);
                Canvas.SetTop(u, d.Top);
                break;
            case 180:
                u.Width = Math.Max(1, d.Width);
                u.Height = thickness;
                Canvas.SetLeft(u, d.Left);
                Canvas.SetTop(u, d.Top - thickness);
                break;
            case 270:
                u.Width = thickness;
                u.Height = Math.Max(1, d.Height);
                Canvas.SetLeft(u, d.Right);
                Canvas.SetTop(u, d.Top);
                break;
            default:
                u.Width = Math.Max(1, d.Width);
                u.Height = thickness;
                Canvas.SetLeft(u, d.Left);
                Canvas.SetTop(u, d.Bottom);
                break;
        }
        return u;
    }

    /// <summary>
    /// Each strip sweeps open in the text-flow direction, one after another; the total
    /// duration is shared out by each strip's length along that direction.
    /// </summary>
    private static void Wipe(List<Rectangle> shapes, int rotation)
    {
        // Zero or negative motion time (for example with animations turned off) skips the sweep
        // entirely.
        double total = DesignTokens.MotionBase.TimeSpan.TotalMilliseconds;
        if (total <= 0 || shapes.Count == 0) return;
        // horizontal layout = rotation 0 or 180; vertical layout = rotation 90 or 270
        bool vertical = rotation == 90 || rotation == 270;
        // Each segment stretches along its own flow axis; total the flow-axis lengths.
        double axisTotal = shapes.Sum(s => vertical ? s.Height : s.Width);
        // Guards the division below when every strip has zero length along the flow axis.
        if (axisTotal <= 0) return;
        double at = 0;
        foreach (var s in shapes)
        {
            double w = s.Width, h = s.Height;
            double dur = total * (vertical ? h : w) / axisTotal;
            // Each start rect is a zero-thickness edge on the side the text begins from, growing
            // to cover the whole strip.
            Rect baseRect = rotation switch
            {
                90 => new Rect(0, 0, w, 0),
                180 => new Rect(w, 0, 0, h),
                270 => new Rect(0, h, w, 0),
                _ => new Rect(0, 0, 0, h),
            };
            var g = new System.Windows.Media.RectangleGeometry(baseRect);
            s.Clip = g;
            var a = new RectAnimation(baseRect, new Rect(0, 0, w, h),
                TimeSpan.FromMilliseconds(dur)) { BeginTime = TimeSpan.FromMilliseconds(at), EasingFunction = DesignTokens.EaseOut };
            // Dropping the clip after the sweep stops the shape staying tied to the animated
            // geometry.
            a.Completed += (_, _) => s.Clip = null; // release the clip once the sweep ends
            g.BeginAnimation(System.Windows.Media.RectangleGeometry.RectProperty, a);
            at += dur;
        }
    }
}
