using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace PdfAnnotator;

// Custom title bar: our own caption buttons, with the maximize button reporting
// HTMAXBUTTON so Windows 11 Snap Layouts still appear.
public partial class MainWindow
{
    /// <summary>
    /// Recomputes content margin, caption band and title width from the current window state.
    /// Callers may run it before the window has a handle or chrome object; it then does nothing.
    /// </summary>
    void UpdateTitleBarLayout()
    {
        if (_chrome == null) return;

        var hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
        // WindowInteropHelper.Handle stays zero until the window's source exists, so there is
        // nothing to measure against yet.
        if (hwnd == IntPtr.Zero) return;

        // When maximised, WindowChrome bleeds the frame ResizeBorderThickness (8px)
        // past the screen edge – the content grid sits off-screen and the whole window
        // content looks misaligned compared to a normal maximised app. Push the grid
        // back by that bleed amount when maximised, restore it when not.
        var contentBleed = WindowState == WindowState.Maximized
            ? OffscreenOverhang(hwnd, _isFullscreen)
            : new Thickness(0);
        WindowContentGrid.Margin = contentBleed;

        var customBarShown = !_isFullscreen;
        TitleBar.Visibility = customBarShown ? Visibility.Visible : Visibility.Collapsed;

        // Restored window without Snap Layouts: draw a 1px top edge in place of the
        // native frame border, so windowed feels as bounded as a maximised window.
        TitleBarTopEdge.Visibility = !CanColorCaption && customBarShown
            && WindowState == WindowState.Normal ? Visibility.Visible : Visibility.Collapsed;
        // one device pixel
        TitleBarTopEdge.Height = 1 / VisualTreeHelper.GetDpi(this).DpiScaleY;

        // The offscreen bleed only counts when the caption bar is shown; fullscreen hides both.
        var visibleTopBleed = customBarShown ? contentBleed.Top : 0;
        // WindowChrome.CaptionHeight(total, including top inset) = drag band + title-bar height.
        var captionHeight = customBarShown ? TitleBarHeight + visibleTopBleed : 0;
        // The bleed is included so the drag band still covers the whole bar after the grid is
        // pushed down. For example, a 36 bar with an 8 top bleed gives 44.
        _chrome.CaptionHeight = captionHeight;
        // Extend the DWM frame over the caption band. Invisible – the title bar is opaque everywhere.
        _chrome.GlassFrameThickness = new Thickness(0, captionHeight, 0, 0);

        // Narrow windows: squeeze the centered title out before the caption buttons collide.
        var captionReserveWidth = CaptionButtons.ActualWidth + TitleBarActions.ActualWidth
            + TitleBarActions.Margin.Right + TitleTextGap;
        // The reserve is taken twice because the title is centred and needs equal room on both
        // sides. For example, width 1000, no bleed and a reserve of 150 give 700. A window
        // narrower than twice the reserve clamps to 0.
        TitleBarText.MaxWidth = Math.Max(0,
            ActualWidth - contentBleed.Left - contentBleed.Right - 2 * captionReserveWidth);
    }

    void ToggleMaximize()
    {
        if (WindowState == WindowState.Maximized)
            SystemCommands.RestoreWindow(this);
        else
            SystemCommands.MaximizeWindow(this);
    }

    void CaptionMinimize_Click(object sender, RoutedEventArgs e) => SystemCommands.MinimizeWindow(this);
    void CaptionClose_Click(object sender, RoutedEventArgs e) => SystemCommands.CloseWindow(this);

    void UpdateMaxButtonGlyph()
    {
        CaptionMaxGlyph.Text = WindowState == WindowState.Maximized
            ? "\uE923"
            : "\uE922";
    }

    /// <summary>
    /// The button area reports HTMAXBUTTON, so mouse input there arrives as non-client messages
    /// that WPF never turns into mouse events. Hover and pressed visuals are therefore driven from
    /// this hook.
    /// </summary>
    IntPtr CaptionHook(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        switch (msg)
        {
            case WM_NCHITTEST:
            {
                var overButton = TitleBar.Visibility == Visibility.Visible && IsOverMaxButton(lParam);
                if (!overButton) _maxPressed = false; // press slid away → revert to plain hot
                SetMaxState(hot: overButton, pressed: overButton && _maxPressed);
                if (overButton)
                {
                    handled = true;
                    return new IntPtr(HTMAXBUTTON); // DefWindowProc opens Snap Layouts
                }
                break;
            }
            case WM_NCMOUSEMOVE:
            {
                // For non-client mouse messages, wParam carries the hit-test code.
                if (wParam.ToInt32() == HTMAXBUTTON)
                {
                    // Request WM_NCMOUSELEAVE so the hover state can be cleared again.
                    var tme = new TRACKMOUSEEVENT
                    {
                        cbSize = System.Runtime.InteropServices.Marshal.SizeOf<TRACKMOUSEEVENT>(),
                        dwFlags = TME_NONCLIENT | TME_LEAVE,
                        hwndTrack = hwnd
                    };
                    // A leave request ends once the leave is posted, so it is renewed on each move
                    // over the button.
                    TrackMouseEvent(ref tme);
                    SetMaxState(hot: true, _maxPressed);
                }
                break;
            }
            case WM_NCMOUSELEAVE:
                _maxPressed = false;
                SetMaxState(hot: false, pressed: false);
                break;
            case WM_NCLBUTTONDOWN:
            // The second press of a double-click arrives as a double-click message. Treating it as
            // a press keeps quick clicks toggling and stops the default double-click action.
            case WM_NCLBUTTONDBLCLK:
                if (wParam.ToInt32() == HTMAXBUTTON)
                {
                    _maxPressed = true;
                    SetMaxState(hot: true, pressed: true);
                    handled = true;
                    // Returning handled here keeps DefWindowProc from running its own
                    // caption-button press handling.
                    return IntPtr.Zero;
                }
                break;
            case WM_NCLBUTTONUP:
                if (wParam.ToInt32() == HTMAXBUTTON)
                {
                    // Swallow the default action and toggle ourselves, only if the press
                    // started on the button.
                    var wasPressed = _maxPressed;
                    _maxPressed = false;
                    SetMaxState(hot: true, pressed: false);
                    handled = true;
                    // A release after a press that began elsewhere and slid onto the button does
                    // not toggle.
                    if (wasPressed) ToggleMaximize();
                    return IntPtr.Zero;
                }
                break;
        }
        // Unhandled messages return with handled left false, so WPF's default processing
        // continues.
        return IntPtr.Zero;
    }

    bool IsOverMaxButton(IntPtr lParam)
    {
        if (!CaptionMaxButton.IsVisible) return false; // hidden → no hit
        var packed = lParam.ToInt64(); // GET_X_LPARAM is a signed 16-bit
        // The short cast keeps negative coordinates on monitors left of or above the primary one.
        // Without it, -10 would read as 65526.
        var cursor = new Point((short)(packed & 0xFFFF), (short)((packed >> 16) & 0xFFFF));
        // PointToScreen yields device pixels, the same space as lParam, so no DPI conversion is
        // needed.
        var topLeft = CaptionMaxButton.PointToScreen(new Point(0, 0));
        var bottomRight = CaptionMaxButton.PointToScreen(
            new Point(CaptionMaxButton.ActualWidth, CaptionMaxButton.ActualHeight));
        // Half-open bounds keep a shared edge pixel from counting for both this button and its
        // neighbour.
        return cursor.X >= topLeft.X && cursor.X < bottomRight.X
            && cursor.Y >= topLeft.Y && cursor.Y < bottomRight.Y;
    }

    void SetMaxState(bool hot, bool pressed)
    {
        // Hit tests arrive on every move. Returning early avoids resetting the background resource
        // each time.
        if (hot == _maxHot && pressed == _maxShownPressed) return;
        _maxHot = hot;
        _maxShownPressed = pressed;

        // Pressed outranks hot. ClearValue hands the background back to the style.
        if (pressed)
            CaptionMaxButton.SetResourceReference(Control.BackgroundProperty, "CaptionButtonPressedBackground");
        else if (hot)
            CaptionMaxButton.SetResourceReference(Control.BackgroundProperty, "CaptionButtonHoverBackground");
        else
            CaptionMaxButton.ClearValue(Control.BackgroundProperty);
    }
}
