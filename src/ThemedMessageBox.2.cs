/*
 * Shows a modal message box whose colours follow the app's current theme resources, and falls back
 * to the system MessageBox when that isn't possible. Every Show overload funnels into the full
 * Show. That method moves the call onto the UI thread and checks for an Application and theme
 * resources. While it runs, it switches the app to explicit shutdown if there is no visible main
 * window, then picks an owner, plays a sound, and shows the nested Dialog modally. Dialog builds
 * its whole visual tree in code, and its Result is what Show returns.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using PdfAnnotator.Localization;

namespace PdfAnnotator;

/// <summary>
/// 主题化消息框：避免原生 MessageBox 在浅/深色模式下按最初进程主题渲染，导致浅色模式出现深色底文字。
/// </summary>
public static class ThemedMessageBox
{
    /// <summary>
    /// Overloads without an owner pass a null owner, which the full Show later resolves from the
    /// active window. Missing caption, button and icon become an empty caption, OK and None.
    /// </summary>
    public static MessageBoxResult Show(string text)
        => Show((Window?)null, text, string.Empty, MessageBoxButton.OK, MessageBoxImage.None);

    public static MessageBoxResult Show(string text, string caption)
        => Show((Window?)null, text, caption, MessageBoxButton.OK, MessageBoxImage.None);

    public static MessageBoxResult Show(string text, string caption, MessageBoxButton button)
        => Show((Window?)null, text, caption, button, MessageBoxImage.None);

    public static MessageBoxResult Show(string text, string caption, MessageBoxButton button, MessageBoxImage icon)
        => Show((Window?)null, text, caption, button, icon);

    /// <summary>
    /// Same defaults as the owner-less overloads, but keeps the given owner as the first choice for
    /// centring.
    /// </summary>
    public static MessageBoxResult Show(Window? owner, string text)
        => Show(owner, text, string.Empty, MessageBoxButton.OK, MessageBoxImage.None);

    public static MessageBoxResult Show(Window? owner, string text, string caption)
        => Show(owner, text, caption, MessageBoxButton.OK, MessageBoxImage.None);

    public static MessageBoxResult Show(Window? owner, string text, string caption, MessageBoxButton button)
        => Show(owner, text, caption, button, MessageBoxImage.None);

    /// <summary>未捕获异常的兜底弹窗：诊断信息附带"复制"按钮，便于用户反馈给开发者。</summary>
    public static void ShowProblem(Window? owner, string text, string diagnostics)
        => Show(owner, text, Loc.T("OrchidNote 遇到了一个问题"), MessageBoxButton.OK, MessageBoxImage.Error, yesText: Loc.T("继续使用"), copyText: diagnostics);

    /// <summary>
    /// yesText and noText only relabel buttons and never change the returned result. A non-null
    /// copyText adds a button that copies it, even when the string is empty.
    /// </summary>
    public static MessageBoxResult Show(
        Window? owner,
        string text,
        string caption,
        MessageBoxButton button,
        MessageBoxImage icon,
        string? yesText = null,
        string? noText = null,
        string? copyText = null)
    {
        var app = Application.Current;
        // Without an Application there is no dispatcher and no theme resources to draw with, so
        // the system box is used.
        if (app is null) return Native(owner, text, caption, button, icon);

        if (!app.Dispatcher.CheckAccess())
        {
            // Invoke blocks the calling thread until the dialog closes on the UI thread, then
            // hands back its result; the re-entered call passes this check.
            return app.Dispatcher.Invoke(() => Show(owner, text, caption, button, icon, yesText, noText, copyText));
        }

        // DynamicResource 未初始化时（如启动窗口关闭后 App 退出阶段）退回原生弹窗。
        if (app.TryFindResource("BackgroundColor") is null) return Native(owner, text, caption, button, icon);

        // 退出阶段的兜底弹窗不能让应用提前结束：先临时保护关闭模式。
        var previousShutdownMode = app.ShutdownMode;
        var previousMainWindow = app.MainWindow;
        // With no visible main window, closing the dialog as the only window could start shutdown
        // under the default shutdown modes. OnExplicitShutdown prevents that until the finally
        // block restores the previous mode.
        var shouldProtectShutdown = previousMainWindow is null || !previousMainWindow.IsVisible;
        if (shouldProtectShutdown)
        {
            app.ShutdownMode = ShutdownMode.OnExplicitShutdown;
        }

        try
        {
            // WPF assigns the first Window created to Application.MainWindow when it is null, so
            // the dialog can take that slot; the next line puts the previous value back.
            var dialog = new Dialog(text, caption, button, icon, yesText, noText, copyText);
            // 弹窗被自动设为 MainWindow 时，恢复原来的 MainWindow。
            if (app.MainWindow == dialog) app.MainWindow = previousMainWindow;

            // 没有显式 owner 时，从当前激活窗口推导（兜底种子窗等场景）。
            if (owner is null)
            {
                // The owner is the first active window other than the dialog, else the previous
                // main window if it is visible, else null.
                owner = app.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive && w != dialog)
                        ?? (previousMainWindow is { IsVisible: true } winner ? winner : null);
            }

            // A hidden or unloaded window gives no usable screen position, and a window cannot own
            // itself, so both cases fall through to centring on the screen.
            if (owner is { IsLoaded: true, IsVisible: true } anchor && anchor != dialog)
            {
                // Owner 提供屏幕坐标上下文；即使应用后来刷新 MainWindow，本轮居中仍保持稳定。
                dialog.Owner = owner;
                dialog.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            }
            else
            {
                // 启动加载/初始化阶段通常没有可用 owner。居中模式保证弹窗在当前任务窗上可见；
                // 真实任务栏/Alt+Tab 入口保留单次决议结果，不跨弹窗持久污染窗口状态。
                dialog.WindowStartupLocation = WindowStartupLocation.CenterScreen;
                // The constructor hides the dialog from the taskbar. Without an owner it would
                // then have no taskbar or Alt+Tab entry, so this dialog alone shows one.
                dialog.ShowInTaskbar = true;
            }

            // The sound plays before ShowDialog because ShowDialog blocks until the dialog closes.
            PlaySound(icon);
            dialog.ShowDialog();
            // Result is the constructor's default unless a button click replaced it, for example
            // when the window is closed with Alt+F4.
            return dialog.Result;
        }
        catch (Exception ex)
        {
            Logger.Log("[ThemedMessageBox] 自绘弹窗失败，改用系统弹窗: " + ex.Message);
            // Any exception while building or showing the custom dialog falls back to the system
            // box with the same arguments.
            return Native(owner, text, caption, button, icon);
        }
        finally
        {
            // Runs after the fallback too, so the temporary shutdown mode never outlives this
            // call.
            if (shouldProtectShutdown)
            {
                app.ShutdownMode = previousShutdownMode;
            }
        }
    }

    /// <summary>
    /// A null owner selects the MessageBox overload without an owner window.
    /// </summary>
    private static MessageBoxResult Native(Window? owner, string text, string caption, MessageBoxButton button, MessageBoxImage icon)
        => owner is null
            ? MessageBox.Show(text, caption, button, icon)
            : MessageBox.Show(owner, text, caption, button, icon);

    private static void PlaySound(MessageBoxImage icon)
    {
        // MessageBoxImage aliases share values (Hand and Stop equal Error, Exclamation equals
        // Warning, Asterisk equals Information), so they hit these cases; None plays nothing.
        switch (icon)
        {
            case MessageBoxImage.Error: System.Media.SystemSounds.Hand.Play(); break;
            case MessageBoxImage.Warning: System.Media.SystemSounds.Exclamation.Play(); break;
            case MessageBoxImage.Question: System.Media.SystemSounds.Question.Play(); break;
            case MessageBoxImage.Information: System.Media.SystemSounds.Asterisk.Play(); break;
        }
    }

    /// <summary>
    /// Borderless, transparent window that holds a single rounded card with a header, a selectable
    /// body and a button row.
    /// </summary>
    private sealed class Dialog : Window
    {
        public MessageBoxResult Result { get; private set; }

        /// <summary>
        /// Caption and text are kept so Ctrl+C can copy them without reading the controls.
        /// </summary>
        private readonly string _text;
        private readonly string _caption;

        public Dialog(string text, string caption, MessageBoxButton button, MessageBoxImage icon, string? yesText = null, string? noText = null, string? copyText = null)
        {
            _text = text;
            _caption = caption;
            Title = string.IsNullOrEmpty(caption) ? "OrchidNote" : caption;
            // The default result is what a close without a button click reports. For example,
            // YesNo closed by Alt+F4 yields No, and OK yields OK.
            Result = button switch
            {
                MessageBoxButton.OKCancel or MessageBoxButton.YesNoCancel => MessageBoxResult.Cancel,
                MessageBoxButton.YesNo => MessageBoxResult.No,
                _ => MessageBoxResult.OK
            };

            // AllowsTransparency requires WindowStyle None, and the transparent background lets
            // the card's margin and shadow show around its rounded corners.
            WindowStyle = WindowStyle.None;
            AllowsTransparency = true;
            Background = System.Windows.Media.Brushes.Transparent;
            ResizeMode = ResizeMode.NoResize;
            SizeToContent = SizeToContent.WidthAndHeight;
            ShowInTaskbar = false;
            UseLayoutRounding = true;

            // 标题行：图标 + 标题
            var header = new System.Windows.Controls.DockPanel { Margin = new Thickness(0, 0, 0, 10) };
            if (BuildIcon(icon) is { } iconElement)
            {
                System.Windows.Controls.DockPanel.SetDock(iconElement, System.Windows.Controls.Dock.Left);
                header.Children.Add(iconElement);
            }
            var titleText = new System.Windows.Controls.TextBlock
            {
                Text = Title,
                FontSize = DesignTokens.FontSizeHeading,
                FontWeight = FontWeights.SemiBold,
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            // SetResourceReference works like DynamicResource, so a theme switch recolours the
            // open dialog.
            titleText.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "TextColor");
            header.Children.Add(titleText);

            // 正文：只读选择模式 TextBox，用户可以拖选复制诊断文本
            var textBox = new System.Windows.Controls.TextBox
            {
                Text = text,
                IsReadOnly = true,
                IsReadOnlyCaretVisible = false,
                TextWrapping = TextWrapping.Wrap,
                BorderThickness = new Thickness(0),
                Background = System.Windows.Media.Brushes.Transparent,
                Padding = new Thickness(0),
                FontSize = DesignTokens.FontSizeBodyLarge,
                MaxHeight = 360,
                VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Disabled,
                Focusable = true,
                Cursor = System.Windows.Input.Cursors.IBeam
            };
            // The custom template removes the TextBox chrome so the body reads as plain text but
            // stays selectable.
            textBox.Template = BareTextBoxTemplate();
            textBox.SetResourceReference(System.Windows.Controls.Control.ForegroundProperty, "TextColor");
            textBox.SetResourceReference(System.Windows.Controls.TextBox.SelectionBrushProperty, "AccentColor");

            // 按钮行
            var buttonPanel = new System.Windows.Controls.StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 18, 0, 0)
            };
            // Only a Warning with more than an OK button counts as dangerous. Warning with YesNo
            // turns the Yes button DangerColor; Warning with OK stays normal.
            var danger = icon == MessageBoxImage.Warning && button != MessageBoxButton.OK;
            Button? primary = null;

            // Buttons are appended in call order, so the last one added sits rightmost. isPrimary
            // maps Enter through IsDefault and isCancel maps Esc through IsCancel.
            void AddButton(string label, MessageBoxResult result, bool isPrimary, bool isCancel)
            {
                var btn = new Button
                {
                    Content = label,
                    MinWidth = 72,
                    Margin = new Thickness(8, 0, 0, 0),
                    IsDefault = isPrimary,
                    IsCancel = isCancel
                };
                btn.SetResourceReference(System.Windows.FrameworkElement.StyleProperty, isPrimary ? "LearnPrimaryButton" : "LearnSecondaryButton");
                if (isPrimary && danger)
                {
                    btn.SetResourceReference(System.Windows.Controls.Control.BackgroundProperty, "DangerColor");
                    btn.Foreground = System.Windows.Media.Brushes.White;
                }
                // Setting Result before Close matters because ShowDialog returns as soon as the
                // window closes.
                btn.Click += (_, _) => { Result = result; Close(); };
                buttonPanel.Children.Add(btn);
                // Each switch branch adds exactly one primary button, which receives focus on
                // Loaded.
                if (isPrimary) primary = btn;
            }

            // Added before the switch so it sits leftmost. Clicking it doesn't close the dialog;
            // its label changes to report whether the clipboard write succeeded.
            if (copyText != null)
            {
                var copyButton = new Button { Content = Loc.T("复制诊断信息"), MinWidth = 72 };
                copyButton.SetResourceReference(System.Windows.FrameworkElement.StyleProperty, "LearnSecondaryButton");
                copyButton.Click += (_, _) =>
                {
                    copyButton.Content = ClipboardHelper.TrySetText(copyText) ? Loc.T("已复制") : Loc.T("复制失败，再点一次");
                };
                buttonPanel.Children.Add(copyButton);
            }

            // Cancel and No come first and the primary button comes last, so it ends up rightmost.
            switch (button)
            {
                case MessageBoxButton.OKCancel:
                    AddButton(Loc.T("取消"), MessageBoxResult.Cancel, false, true);
                    AddButton(Loc.T("确定"), MessageBoxResult.OK, true, false);
                    break;
                case MessageBoxButton.YesNo:
                    AddButton(noText ?? Loc.T("否"), MessageBoxResult.No, false, true);
                    AddButton(yesText ?? Loc.T("是"), MessageBoxResult.Yes, true, false);
                    break;
                case MessageBoxButton.YesNoCancel:
                    AddButton(Loc.T("取消"), MessageBoxResult.Cancel, false, true);
                    AddButton(noText ?? Loc.T("否"), MessageBoxResult.No, false, false);
                    AddButton(yesText ?? Loc.T("是"), MessageBoxResult.Yes, true, false);
                    break;
                default:
                    // The lone button is both default and cancel, so Enter and Esc both return OK.
                    // ShowProblem uses yesText to relabel it.
                    AddButton(yesText ?? Loc.T("确定"), MessageBoxResult.OK, true, true);
                    break;
            }

            // 卡片
            var stack = new System.Windows.Controls.StackPanel();
            stack.Children.Add(header);
            stack.Children.Add(textBox);
            stack.Children.Add(buttonPanel);

            // The 16-unit margin inside the transparent window gives the drop shadow room. The
            // width limits keep the window, which sizes to its content, between 372 and 552 wide.
            var card = new Border
            {
                Child = stack,
                MinWidth = 340,
                MaxWidth = 520,
                Padding = new Thickness(20, 16, 20, 16),
                Margin = new Thickness(16),
                BorderThickness = new Thickness(1),
                CornerRadius = DesignTokens.RadiusFloating,
                Effect = new System.Windows.Media.Effects.DropShadowEffect { BlurRadius = 18, ShadowDepth = 3, Opacity = 0.28, Direction = 270 }
            };
            card.SetResourceReference(Border.BackgroundProperty, "BackgroundColor");
            card.SetResourceReference(Border.BorderBrushProperty, "BorderColor");
            card.MouseLeftButtonDown += (_, e) =>
            {
                // The window has no title bar, so dragging the card moves it. DragMove throws
                // unless the left button is down, hence the check.
                if (e.ButtonState == System.Windows.Input.MouseButtonState.Pressed) DragMove();
            };
            Content = card;

            Loaded += (_, _) => primary?.Focus();
            // PreviewKeyDown tunnels, so the window sees Ctrl+C before the focused TextBox handles
            // it.
            PreviewKeyDown += OnPreviewKeyDown;
        }

        private void OnPreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Win 风格 Ctrl+C 复制标题与正文（只读文本框里没有文字被选中时）
            if (e.Key == System.Windows.Input.Key.C && System.Windows.Input.Keyboard.Modifiers == System.Windows.Input.ModifierKeys.Control)
            {
                // A selection in the body is left to the TextBox's own copy. Otherwise caption
                // "Error" and text "X" copy as "Error\r\n\r\nX", and an empty caption copies just
                // the text. Ctrl+Shift+C doesn't match, because the modifiers must be exactly
                // Control.
                if (System.Windows.Input.Keyboard.FocusedElement is not System.Windows.Controls.TextBox { SelectionLength: > 0 })
                {
                    ClipboardHelper.TrySetText(string.IsNullOrEmpty(_caption) ? _text : _caption + "\r\n\r\n" + _text);
                    e.Handled = true;
                }
            }
        }

        private static FrameworkElement? BuildIcon(MessageBoxImage icon)
        {
            // Casting the default arm to a nullable tuple lets None and other values yield null,
            // so the header shows only the title.
            var spec = icon switch
            {
                MessageBoxImage.Error => ("✕", "DangerColor"),
                MessageBoxImage.Warning => ("!", "WarningColor"),
                MessageBoxImage.Information => ("i", "AccentColor"),
                MessageBoxImage.Question => ("?", "AccentColor"),
                _ => ((string, string)?)null
            };
            if (spec is null) return null;

            var glyph = new System.Windows.Controls.TextBlock
            {
                Text = spec.Value.Item1,
                Foreground = System.Windows.Media.Brushes.White,
                FontWeight = FontWeights.Bold,
                FontSize = 13,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            // A 22×22 border with corner radius 11 makes a circle behind the glyph.
            var chip = new Border
            {
                Width = 22,
                Height = 22,
                CornerRadius = new CornerRadius(11),
                Margin = new Thickness(0, 0, 10, 0),
                VerticalAlignment = VerticalAlignment.Center,
                Child = glyph
            };
            chip.SetResourceReference(Border.BackgroundProperty, spec.Value.Item2);
            return chip;
        }

        private static System.Windows.Controls.ControlTemplate BareTextBoxTemplate()
        {
            // 自定义模板：移除 TextBox 自带的边框/焦点光圈，让选择文本框在卡片内像静态文字。
            var template = new System.Windows.Controls.ControlTemplate(typeof(System.Windows.Controls.TextBox));
            // TextBox finds its text host by the name PART_ContentHost, so the name is required.
            // The ScrollViewer isn't focusable, so keyboard focus stays on the TextBox.
            var factory = new FrameworkElementFactory(typeof(System.Windows.Controls.ScrollViewer), "PART_ContentHost");
            factory.SetValue(FocusableProperty, false);
            factory.SetValue(System.Windows.Controls.ScrollViewer.VerticalScrollBarVisibilityProperty, System.Windows.Controls.ScrollBarVisibility.Auto);
            factory.SetValue(System.Windows.Controls.ScrollViewer.HorizontalScrollBarVisibilityProperty, System.Windows.Controls.ScrollBarVisibility.Disabled);
            template.VisualTree = factory;
            return template;
        }
    }
}
