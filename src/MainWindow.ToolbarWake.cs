using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace PdfAnnotator;

// Auto-fade: fade the floating toolbar after the cursor has been away from it for a
// while; a mouse move near it reveals it again and the countdown restarts.
public partial class MainWindow
{
#if REPEAT // FitToolbar(): built from MainWindow.Toolbar.cs
    void FitToolbar()
    {
        // This skips before layout has given the canvas a width, or when there are no features.
        if (_toolbarFeatures.Count == 0 || ToolbarCanvas.ActualWidth <= 0) return;

        // Progressive overflow: measure natural size, drop the lowest-priority visible
        // feature until it fits.
        if (!_toolbarCollapsed)
        {
            // Clearing and reapplying measures from every pinned feature, not from the last fit.
            _toolbarOverflow.Clear();
            ApplyToolbarLayout();
            var vertical = ToolbarStackPanel.Orientation == System.Windows.Controls.Orientation.Vertical;
            var avail = (vertical ? ToolbarCanvas.ActualHeight : ToolbarCanvas.ActualWidth) - 16;
            var visible = VisibleIds();
            // Walks from the end and re-measures before each drop, stopping as soon as the bar
            // fits. If it never fits, every visible feature overflows.
            foreach (var f in _toolbarFeatures.AsEnumerable().Reverse().Where(f => visible.Contains(f.Id)))
            {
                var size = MeasureToolbar();
                if ((vertical ? size.Height : size.Width) <= avail) break;
                _toolbarOverflow.Add(f.Id);
                ApplyToolbarLayout();
            }
        }
        PlaceToolbar();
    }
#endif

#if REPEAT // MeasureToolbar(): built from MainWindow.Toolbar.cs
    System.Windows.Size MeasureToolbar() => LayoutMeasure.Fresh(DraggableToolbar);
#endif

#if REPEAT // PlaceToolbar(): built from MainWindow.Features.cs
    void PlaceToolbar()
    {
        var cw = ToolbarCanvas.ActualWidth;
        var ch = ToolbarCanvas.ActualHeight;
        if (cw <= 0 || ch <= 0 || _isDraggingToolbar) return; // mid-drag: the drag owns the position

        var size = MeasureToolbar();
        var left = Canvas.GetLeft(DraggableToolbar);
        var top = Canvas.GetTop(DraggableToolbar);
        if (double.IsNaN(left)) left = 0;
        // Never fall back to 0 (title bar).
        if (double.IsNaN(top)) top = ToolbarDefaultTop;

        if (!IsToolbarUserPlaced() && !_toolbarCollapsed)
        {
            // Default anchoring: a fixed top offset under the title bar.
            // Vertical = a vertical-oriented bar hugging the left edge; horizontal = the centred pill.
            left = ToolbarStackPanel.Orientation == System.Windows.Controls.Orientation.Vertical
                ? 12.0 : Math.Round((cw - size.Width) / 2);
            top = ToolbarDefaultTop;
        }
        // Shrink-safety (both axes): keep position, but a window that got smaller may
        // push the pill out of view – slide it (to 0 if still too big) to stay fully visible
        left = Math.Max(0, Math.Min(left, cw - size.Width));
        top = Math.Max(0, Math.Min(top, ch - size.Height));

        Canvas.SetLeft(DraggableToolbar, left);
        Canvas.SetTop(DraggableToolbar, top);
    }
#endif

    /// <summary>
    /// When the flag was never set, any departure from left 400, the default top or horizontal
    /// orientation counts as user-placed.
    /// </summary>
#if REPEAT // IsToolbarUserPlaced(): built from MainWindow.Features.cs
    bool IsToolbarUserPlaced() => _settings.ToolbarUserPlaced ?? (
        _settings.ToolbarLeft != 400 ||
        _settings.ToolbarTop != ToolbarDefaultTop ||
        _settings.ToolbarOrientation == "Vertical");
#endif

#if REPEAT // InvokeFeature(ToolbarFeature): built from MainWindow.Features.cs
    void InvokeFeature(ToolbarFeature f)
    {
        // Unchecked tool: select it; an already active tool or a plain button gets a click
        if (f.Element is RadioButton rb && rb.IsChecked != true)
        {
            rb.IsChecked = true;
            _justSwitchedTool = false;
            return;
        }
        f.Element.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent, f.Element));
    }
#endif

#if REPEAT // InitToolbarAutoFade(): built from MainWindow.Features.cs
    void InitToolbarAutoFade()
    {
        // Handlers are added below, so a second run would subscribe them twice.
        if (_toolbarFadeTimer != null) return; // 只初始化一次 (handlers persist)
        _toolbarFadeTimer = new DispatcherTimer { Interval = ToolbarFadeDelay };
        _toolbarFadeTimer.Tick += (_, _) =>
        {
            _toolbarFadeTimer.Stop();
            // The setting is checked again on tick because it may have been switched off while
            // counting.
            if (_settings.ToolbarAutoFade && !ToolbarShouldStayAwake()) SetToolbarFaded(true);
        };

        // Mouse moves near the bar wake it (window-level, so moving into the bar itself counts)
        PreviewMouseMove += (_, e) => UpdateToolbarWake(e);
        // Tool switches (also by keyboard) refresh the fade
        foreach (var tool in ToolbarFadeTargets().OfType<System.Windows.Controls.Primitives.ToggleButton>())
        {
            tool.Checked += (_, _) => RefreshToolbarFade(tool);
            tool.Unchecked += (_, _) => RefreshToolbarFade(tool);
        }
        // Cursor left the window: restart the countdown so fade-out is deterministic
        // (no dependence on WPF's last MouseMove reporting the exact leave coordinates)
        MouseLeave += (_, _) => RestartToolbarFadeTimer();

        RestartToolbarFadeTimer();
    }
#endif

    void UpdateToolbarWake(MouseEventArgs e)
    {
        if (IsNear(DraggableToolbar, e) || FadingPills().Any(p => IsNear(p, e)))
        {
            _toolbarFadeTimer?.Stop();
            SetToolbarFaded(false);
        }
        else if (!_toolbarFaded && _toolbarFadeTimer is { IsEnabled: false })
            RestartToolbarFadeTimer(); // panel opened with the cursor on the window: countdown resumes
    }

    static bool IsNear(System.Windows.FrameworkElement el, MouseEventArgs e)
    {
        if (!el.IsVisible) return false;
        var p = e.GetPosition(el);
        var dx = Math.Max(0, Math.Max(-p.X, p.X - el.ActualWidth));
        var dy = Math.Max(0, Math.Max(-p.Y, p.Y - el.ActualHeight));
        // Distance is measured to the element's rectangle and is zero inside it. Offsets of (30,
        // 0) are near, while (40, 40) gives 3200, which is over 3136, so it is not.
        return dx * dx + dy * dy <= ToolbarWakeDistance * ToolbarWakeDistance;
    }

    FrameworkElement[] FadingPills() => [];

#if REPEAT // RestartToolbarFadeTimer(): built from MainWindow.Features.cs
    void RestartToolbarFadeTimer()
    {
        // With auto-fade off, the timer never starts.
        if (_toolbarFadeTimer == null || !_settings.ToolbarAutoFade) return;
        _toolbarFadeTimer.Stop();
        // Stop followed by Start restarts the full interval.
        _toolbarFadeTimer.Start(); // Interval set ⇒ start() resets the countdown
    }
#endif
}
