/*
 * Replaces the system caption with an in-window title bar, but only when WindowChromeHelper
 * reports the caption can be coloured. A WindowChrome reserves the top TitleBarHeight band as
 * caption and glass, and the XAML TitleBar is shown over it. Window and button events then keep
 * the title text, its colour and the bar layout in step.
 */
using PdfAnnotator.Engine;
using System;
using System.Buffers.Binary;
using System.ComponentModel;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using ColdColors = PdfAnnotator.Ui.ColdColors;
using Drawing = System.Drawing;
using Forms = System.Windows.Forms;
namespace PdfAnnotator
{
    public partial class MainWindow
    {
        /// <summary>
        /// True only once InitTitleBar has installed the chrome.
        /// </summary>
        private bool UseCustomTitleBar => _chrome != null;

        private void InitTitleBar()
        {
            // Keeps the standard caption; _chrome stays null, so UseCustomTitleBar is false.
            if (!WindowChromeHelper.CanColorCaption)
            {
                return;
            }
            _chrome = new System.Windows.Shell.WindowChrome
            {
                CaptionHeight = TitleBarHeight,
                GlassFrameThickness = new Thickness(0, TitleBarHeight, 0, 0),
                ResizeBorderThickness = SystemParameters.WindowResizeBorderThickness,
                UseAeroCaptionButtons = true,
                CornerRadius = new CornerRadius(0),
            };
            System.Windows.Shell.WindowChrome.SetWindowChrome(this, _chrome);
            Background = System.Windows.Media.Brushes.Transparent;
            TitleBar.Visibility = Visibility.Visible;

            // Window has no title-changed event, so the Title property is watched through its
            // descriptor; the text is also set once now.
            DependencyPropertyDescriptor.FromProperty(TitleProperty, typeof(Window)).AddValueChanged(this, (_, _) => UpdateTitleText());
            UpdateTitleText();

            // 文字颜色跟着窗口是否有焦点变
            Activated += (_, _) => TitleBarText.SetResourceReference(TextBlock.ForegroundProperty, "TextColor");
            Deactivated += (_, _) => TitleBarText.SetResourceReference(TextBlock.ForegroundProperty, "SecondaryTextColor");

            SourceInitialized += (_, _) =>
            {
                // The native handle exists only from SourceInitialized onward, so the corner call
                // and the first layout wait for it.
                WindowChromeHelper.UseRoundCorners(new WindowInteropHelper(this).Handle);
                UpdateTitleBarLayout();
            };
            StateChanged += (_, _) => UpdateTitleBarLayout();
            SizeChanged += (_, _) => UpdateTitleBarLayout();
            DpiChanged += (_, _) => UpdateTitleBarLayout();
            // The sidebar button's size also feeds the layout, so a change in it re-runs the
            // layout.
            TitleBarSidebarButton.SizeChanged += (_, _) => UpdateTitleBarLayout();
        }

        private void UpdateTitleText()
        {
            // A null Title shows as empty. A title ending in TitleSuffix is shown without that
            // ending; any other title is shown whole.
            var title = Title ?? string.Empty;
            TitleBarText.Text = title.EndsWith(TitleSuffix, StringComparison.Ordinal)
                ? title[..^TitleSuffix.Length]
                : title;
        }
    }
}
