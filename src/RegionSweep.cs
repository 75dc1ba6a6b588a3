using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;

namespace PdfAnnotator;

// One pass of the accent sheen over a finished OCR region — a band a little
// brighter than the rectangle itself drifts across it while it is on screen,
// then goes.
public sealed class RegionSweep
{
    private static readonly Duration Pass = new(TimeSpan.FromMilliseconds(900));
    private readonly Rectangle _band;
    private bool _stopped;

    private RegionSweep(Rectangle band) => _band = band;

    /// Starts a pass right after the region lands. Null when motion is turned
    /// off, when the region is not on a canvas, or when it has no size — the
    /// region simply stays.
    public static RegionSweep? Start(FrameworkElement region, bool loop)
    {
        // The band is a sibling on the same canvas, so a region in any other panel gets no sweep.
        if (!DesignTokens.MotionEnabled || region.Parent is not Canvas layer) return null;
        // Before the first layout ActualWidth is zero, so the set Width is used; an unset Width is
        // NaN and fails the check below.
        double width = region.ActualWidth > 0 ? region.ActualWidth : region.Width;
        double height = region.ActualHeight > 0 ? region.ActualHeight : region.Height;
        if (!(width > 0) || !(height > 0)) return null;
        Color accent;
        if (Application.Current?.TryFindResource("AccentColor") is SolidColorBrush brush)
            accent = brush.Color;
        else return null;
        Color Mix(byte alpha) => Color.FromArgb(alpha, accent.R, accent.G, accent.B);
        // Starts one full brush width to the left, so the band begins off the rectangle and the
        // animation from -1 to 1 carries it fully across.
        TranslateTransform shift = new(-1, 0);
        LinearGradientBrush sweep = new()
        {
            StartPoint = new(0, 0), EndPoint = new(1, 0.25), RelativeTransform = shift,
            GradientStops =
            {
                new(Mix(0), 0.30), new(Mix(34), 0.42), new(Mix(102), 0.50),
                new(Mix(34), 0.58), new(Mix(0), 0.70),
            },
        };
        Rectangle fleck = new() { Width = width, Height = height, Fill = sweep, IsHitTestVisible = false };
        Canvas.SetLeft(fleck, Canvas.GetLeft(region));
        Canvas.SetTop(fleck, Canvas.GetTop(region));
        // Inserted right after the region so it draws above it but under anything added later.
        layer.Children.Insert(layer.Children.IndexOf(region) + 1, fleck);
        RegionSweep handle = new(fleck);
        DoubleAnimation move = new(-1, 1, Pass) { EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut } };
        if (loop) move.RepeatBehavior = RepeatBehavior.Forever;
        else move.Completed += (_, _) => handle.Remove();
        // After a layout pass, never while building.
        DesignTokens.AfterNextFrame(() => { if (!handle._stopped) shift.BeginAnimation(TranslateTransform.XProperty, move); });
        return handle;
    }

    /// Looping passes end with the region. A single pass ends itself from its
    /// own Completed, so this is a no-op once the band is gone.
    public void Stop()
    {
        if (_stopped) return;
        _stopped = true;
        // Fades from the current opacity to 0 and removes the band once the fade ends.
        DoubleAnimation fade = new(0, DesignTokens.MotionBase) { EasingFunction = DesignTokens.EaseOut };
        fade.Completed += (_, _) => Remove();
        _band.BeginAnimation(UIElement.OpacityProperty, fade);
    }

    private void Remove()
    {
        // Marked stopped so a later Stop does not start a fade on a band already gone.
        _stopped = true;
        (_band.Parent as Canvas)?.Children.Remove(_band);
    }
}
