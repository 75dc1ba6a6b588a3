/*
 * Replaces the system title bar with a WindowChrome-based bar. Its caption area matches the bar
 * height, and it keeps the maximize glyph, the title text, the active or inactive text colour and
 * the bar layout up to date through window events. Work that needs the native handle waits for
 * SourceInitialized. There it keeps the system side frames and round corners, and adds CaptionHook
 * when the caption can be coloured. UseCustomTitleBar becomes true only once InitTitleBar has set
 * _chrome.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Shell;
using PdfAnnotator.Localization;
using Sys = System.Windows;

namespace PdfAnnotator
{
    public partial class MainWindow
    {
        /// <summary>
        /// False until InitTitleBar runs, so other code can tell whether the custom bar is in use.
        /// </summary>
        private bool UseCustomTitleBar => _chrome != null;

        /// <summary>
        /// 能否给标题栏着色。为真时由 CaptionHook 处理标题栏消息，
        /// 否则最大化按钮自己处理点击。
        /// </summary>
        private static bool CanColorCaption => WindowChromeHelper.CanColorCaption;

        /// <summary>系统画的窗口顶边跟自绘标题栏同色（取标题栏的实心底色，没有就取窗口底色）。</summary>
        private System.Windows.Media.Color? CaptionColor =>
            (TitleBar?.Background ?? Background) is System.Windows.Media.SolidColorBrush { Color.A: 255 } brush ? brush.Color : null;

        /// <summary>
        /// 自绘标题栏：WindowChrome 的标题区高度等于栏高，最大化按钮图标、标题文字、
        /// 激活状态下的文字颜色和栏内布局随窗口变化更新。
        /// </summary>
        private void InitTitleBar()
        {
            // The top glass frame and the caption height both equal the bar height, so dragging
            // anywhere on the bar moves the window.
            _chrome = new WindowChrome
            {
                CaptionHeight = TitleBarHeight,
                GlassFrameThickness = new Thickness(0, TitleBarHeight, 0, 0),
                // 缩放边框直接用系统值。
                ResizeBorderThickness = Sys.SystemParameters.WindowResizeBorderThickness,
                UseAeroCaptionButtons = false, // 别名非常误导：false 代表关闭默认大按钮
                CornerRadius = new CornerRadius(0)
            };
            WindowChrome.SetWindowChrome(this, _chrome);

            // A resource reference, not a fixed brush, so the background follows theme switches.
            SetResourceReference(BackgroundProperty, "SurfaceColor");
            TitleBar.Visibility = Visibility.Visible;

            StateChanged += (_, _) => UpdateMaxButtonGlyph();
            // Called once here so the glyph matches the initial state before any StateChanged
            // occurs.
            UpdateMaxButtonGlyph();

            // Title has no change event of its own. The property descriptor is what notifies when
            // it changes.
            DependencyPropertyDescriptor.FromProperty(TitleProperty, typeof(Window))
                .AddValueChanged(this, (_, _) => UpdateTitleText());
            UpdateTitleText();
            // 失活时标题文字变灰
            Activated += (_, _) => TitleBarText.SetResourceReference(TextBlock.ForegroundProperty, "TextColor");
            Deactivated += (_, _) => TitleBarText.SetResourceReference(TextBlock.ForegroundProperty, "SecondaryTextColor");

            // The window handle only exists from this point on, so the handle-based calls wait for
            // it.
            SourceInitialized += (_, _) =>
            {
                var hwnd = new WindowInteropHelper(this).Handle;
                WindowChromeHelper.KeepSystemSideFrames(hwnd);
                WindowChromeHelper.UseRoundCorners(hwnd);
                // 能着色时由 CaptionHook 处理标题栏消息。
                if (CanColorCaption) HwndSource.FromHwnd(hwnd)?.AddHook(CaptionHook);
                // The first layout pass runs once the handle and frame settings are in place.
                UpdateTitleBarLayout();
            };

            if (!CanColorCaption)
            {
                // Without caption colouring there is no hook handling this button, so its click is
                // wired directly.
                CaptionMaxButton.Click += (_, _) => ToggleMaximize();
            }

            // 栏内按钮、窗口大小、窗口状态、DPI 变了都重排一次标题栏。
            TitleBarActions.SizeChanged += (_, _) => UpdateTitleBarLayout();
            CaptionButtons.SizeChanged += (_, _) => UpdateTitleBarLayout();
            StateChanged += (_, _) => UpdateTitleBarLayout();
            SizeChanged += (_, _) => UpdateTitleBarLayout();
            DpiChanged += (_, _) => UpdateTitleBarLayout();
        }

        /// <summary>标题栏的提问按钮，打开提问框。</summary>
        private void TitleBarAsk_Click(object sender, RoutedEventArgs e)
        {
            // While the document is protected, the ask box does not open.
            if (BlockIfProtected()) return;
            AskComposer.Open();
        }

        /// <summary>标题栏文字去掉窗口标题末尾的 TitleSuffix。</summary>
        private void UpdateTitleText()
        {
            // A null Title is treated as empty text.
            var title = Title ?? string.Empty;
            // An ordinal, case-sensitive match: if the title ends with TitleSuffix, exactly that
            // many characters are cut from the end. Otherwise the title is shown unchanged.
            TitleBarText.Text = title.EndsWith(TitleSuffix, StringComparison.Ordinal)
                ? title[..^TitleSuffix.Length]
                : title;
        }
    }
}
