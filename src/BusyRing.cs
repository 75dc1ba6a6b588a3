/*
 * Draws a small busy indicator: a faint full circle with an arc over it that spins while the
 * control is visible and stops when it is hidden.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
namespace PdfAnnotator;
public class BusyRing : Grid
{
	private readonly RotateTransform _rotate;
	/// <summary>
	/// One turn every 0.9 seconds, repeated without end; From is 0, so each restart begins again at
	/// 0 degrees.
	/// </summary>
	private readonly DoubleAnimation _spin;
	public BusyRing()
	{
		_rotate = new RotateTransform();
		_spin = new DoubleAnimation(0, 360, TimeSpan.FromSeconds(0.9))
		{
			RepeatBehavior = RepeatBehavior.Forever
		};
		Width = Height = 12;
		Ellipse circle = new Ellipse
		{
			StrokeThickness = 1.6,
			Opacity = 0.25
		};
		circle.SetResourceReference(Shape.StrokeProperty, "SecondaryTextColor");
		Path arc = new Path();
		// The arc is drawn in a unit square, and Stretch.Fill scales it to the 12x12 grid.
		arc.Data = Geometry.Parse("M 0.5,0 A 0.5,0.5 0 1 1 0,0.5");
		arc.Stretch = Stretch.Fill;
		arc.StrokeThickness = 1.6;
		arc.StrokeStartLineCap = PenLineCap.Round;
		arc.StrokeEndLineCap = PenLineCap.Round;
		arc.RenderTransformOrigin = new Point(0.5, 0.5);
		arc.RenderTransform = _rotate;
		arc.SetResourceReference(Shape.StrokeProperty, "SecondaryTextColor");
		Children.Add(circle);
		Children.Add(arc);
		IsVisibleChanged += delegate
		{
			Animate();
		};
	}
	private void Animate()
	{
		if (IsVisible)
		{
			_rotate.BeginAnimation(RotateTransform.AngleProperty, _spin);
		}
		else
		{
			// Passing null removes the animation, so the angle goes back to its base value.
			_rotate.BeginAnimation(RotateTransform.AngleProperty, null);
		}
	}
}
