/*
 * Shows a guidance bubble beside an anchor element, at most one per launch, and only if this tip
 * id is not already in the saved settings and the anchor is visible. It builds the bubble, opens
 * it at once and starts a 12-second timer. The bubble closes when the dismiss button is clicked,
 * the timer fires or the anchor is hidden. On close it stops the timer, unhooks the anchor
 * handler, records the id and saves the settings. Returns true only when the bubble was opened.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using PdfAnnotator.Localization;

namespace PdfAnnotator;

// The one-time guidance bubble: opened directly with IsOpen=true, so
// IsVisibleChanged can close it the instant the anchor collapses.
public static class OneTimeTip
{
    /// <summary>
    /// Set before the bubble opens, so a second call in the same launch returns false even if the
    /// first tip has not closed and been saved yet.
    /// </summary>
    private static bool _shownThisLaunch;
    public static bool Show(string id, FrameworkElement anchor, string text, PlacementMode placement = PlacementMode.Bottom)
    {
        AppSettings settings = SettingsManager.Instance;
        // Loaded settings may lack the list; creating it here lets the Contains and Add below run
        // without null checks.
        settings.TipsShown ??= new();
        if (_shownThisLaunch || settings.TipsShown.Contains(id) || !anchor.IsVisible) return false;
        _shownThisLaunch = true;
        TextBlock label = new() { Text = text, TextWrapping = TextWrapping.Wrap, MaxWidth = 280, VerticalAlignment = VerticalAlignment.Center };
        label.SetResourceReference(TextBlock.ForegroundProperty, "TextColor");
        Button dismiss = new() { Content = Loc.T("知道了"), Padding = new(10, 2, 10, 2),
            Margin = new Thickness(12, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        dismiss.SetResourceReference(FrameworkElement.StyleProperty, "LearnSecondaryButton");
        StackPanel panel = new() { Orientation = Orientation.Horizontal };
        panel.Children.Add(label);
        panel.Children.Add(dismiss);
        Border box = new() { Child = panel, Padding = new(12, 8, 8, 8), CornerRadius = DesignTokens.RadiusLarge, BorderThickness = new(1) };
        box.SetResourceReference(Border.BackgroundProperty, "BackgroundColor");
        box.SetResourceReference(Border.BorderBrushProperty, "AccentColor");
        // The popup floats over other content, so it carries its own ground
        // and a shadow to lift off that.
        Border shadow = new() { CornerRadius = DesignTokens.RadiusLarge, IsHitTestVisible = false,
            Effect = new DropShadowEffect { BlurRadius = 14, ShadowDepth = 2, Direction = 270, Opacity = 0.22 } };
        shadow.SetResourceReference(Border.BackgroundProperty, "BackgroundColor");
        Grid content = new() { Margin = new(8) };
        content.Children.Add(shadow);
        content.Children.Add(box);
        UiScale.Attach(content);
        Popup popup = new()
        {
            Child = content, PlacementTarget = anchor, Placement = placement,
            AllowsTransparency = true, StaysOpen = true,
            PopupAnimation = PopupAnimation.Fade
        };
        DispatcherTimer timer = new() { Interval = TimeSpan.FromSeconds(12) };
        timer.Tick += (_, _) => popup.IsOpen = false;
        // Kept in a variable so the Closed handler can unsubscribe the same delegate; otherwise
        // the anchor would keep referencing the closed popup.
        DependencyPropertyChangedEventHandler hidden = (_, e) =>
        {
            if (e.NewValue is bool visible && !visible) popup.IsOpen = false;
        };
        anchor.IsVisibleChanged += hidden;
        dismiss.Click += (_, _) => popup.IsOpen = false;
        popup.Closed += (_, _) =>
        {
            timer.Stop();
            anchor.IsVisibleChanged -= hidden;
            // Guards against recording the same id twice and saving again for no change.
            if (settings.TipsShown.Contains(id)) return;
            settings.TipsShown.Add(id);
            SettingsManager.Save();
        };
        // StaysOpen is true, so outside clicks do not close it; only the button, the timer or the
        // anchor hiding do.
        popup.IsOpen = true;
        timer.Start();
        return true;
    }
}
