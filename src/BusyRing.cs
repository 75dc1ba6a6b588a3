using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
namespace PdfAnnotator;
/// <summary>
/// A 12x12 ring: a faint full circle with a rotating arc drawn over it in the same themed color.
/// </summary>
public class BusyRing : Grid
{
	private readonly RotateTransform _rotate;
	private readonly DoubleAnimation _spin;
	public BusyRing()
	{
		_rotate = new RotateTransform();
		_spin = new DoubleAnimation(0, 360, TimeSpan.FromSeconds(0.9))
		{
			RepeatBehavior = RepeatBehavior.Forever
		};
		Width = (Height = 12);
		Ellipse value = new Ellipse
		{
			StrokeThickness = 1.6,
			Opacity = 0.25
		};
		((FrameworkElement)value).SetResourceReference(Shape.StrokeProperty, "SecondaryTextColor");
		Ellipse element = value;
		Path arc = new Path();
		Path value2 = arc;
		// The arc runs from top centre clockwise to left centre, three quarters of a turn.
		// Stretch.Fill scales this unit geometry to the 12x12 box.
		value2.Data = Geometry.Parse("M 0.5,0 A 0.5,0.5 0 1 1 0,0.5");
		value2.Stretch = Stretch.Fill;
		value2.StrokeThickness = 1.6;
		value2.StrokeStartLineCap = PenLineCap.Round;
		value2.StrokeEndLineCap = PenLineCap.Round;
		((UIElement)value2).RenderTransformOrigin = new Point(0.5, 0.5);
		((UIElement)value2).RenderTransform = (Transform)(object)_rotate;
		arc = value2;
		((FrameworkElement)arc).SetResourceReference(Shape.StrokeProperty, "SecondaryTextColor");
		Path element2 = arc;
		Children.Add((UIElement)element);
		Children.Add((UIElement)element2);
		((UIElement)this).IsVisibleChanged += delegate
		{
			Animate();
		};
	}
	private void Animate()
	{
		if (((UIElement)this).IsVisible)
		{
			// One turn every 0.9 s, so about 400 degrees per second.
			_rotate.BeginAnimation(RotateTransform.AngleProperty, _spin);
		}
		else
		{
			// Removing the animation while hidden keeps an unseen ring from ticking every frame.
			_rotate.BeginAnimation(RotateTransform.AngleProperty, null);
		}
	}
}
