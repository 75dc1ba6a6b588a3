/*
 * Draws a small spinner from a faint full-circle track and a rotating arc, both stroked with the
 * SecondaryTextColor resource. The rotation is attached when the control becomes visible and
 * removed when it is hidden, so a hidden ring runs no animation.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;

namespace PdfAnnotator;

/// <summary>细弧旋转的忙碌环（macOS/Fluent 风格扫描环）；颜色取副文本色，可见时旋转、隐藏时停止。</summary>
public class BusyRing : Grid
{
    private readonly RotateTransform _rotate;
    private readonly DoubleAnimation _spin;

    public BusyRing()
    {
        _rotate = new RotateTransform();
        _spin = new DoubleAnimation(0, 360, TimeSpan.FromSeconds(0.9)) { RepeatBehavior = RepeatBehavior.Forever };

        Width = Height = 12;
        var track = new Ellipse { StrokeThickness = 1.6, Opacity = 0.25 };
        track.SetResourceReference(Shape.StrokeProperty, "SecondaryTextColor");

        // The path is a large clockwise arc from top to left, three quarters of a circle; its
        // bounds span the whole unit square, so Stretch.Fill scales it to exactly match the track.
        var arc = new System.Windows.Shapes.Path
        {
            Data = Geometry.Parse("M 0.5,0 A 0.5,0.5 0 1 1 0,0.5"),
            Stretch = Stretch.Fill,
            StrokeThickness = 1.6,
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round,
            RenderTransformOrigin = new Point(0.5, 0.5),
            RenderTransform = _rotate,
        };
        arc.SetResourceReference(Shape.StrokeProperty, "SecondaryTextColor");

        Children.Add(track);
        Children.Add(arc);
        IsVisibleChanged += (_, _) => Animate();
    }

    private void Animate()
    {
        if (IsVisible) _rotate.BeginAnimation(RotateTransform.AngleProperty, _spin);
        else _rotate.BeginAnimation(RotateTransform.AngleProperty, null);
    }
}
