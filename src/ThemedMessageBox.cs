/*
 * Shows a modal dialog styled from the app's theme resources in place of the WPF MessageBox, and
 * returns the same MessageBoxResult values. Every Show overload funnels into the full Show, which
 * moves the call onto the UI thread, briefly changes the shutdown mode, picks an owner window,
 * plays a system sound and then shows the nested Dialog modally. It falls back to the native
 * MessageBox when no Application exists, when theme resources are not loaded, or when building or
 * showing the custom window throws. Dialog is a borderless window built entirely in code; its
 * buttons set Result and close it, while Esc and the close button leave the default result chosen
 * in its constructor.
 */
using System;
using System.Linq;
using System.Media;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using PdfAnnotator.Localization;

namespace PdfAnnotator;

/// <summary>
/// 和应用界面同款的消息弹窗,用来替换原生 MessageBox —— 原生灰底灰标题的样子跟软件其余窗口没有一点关系,生硬得像另一个程序冒出来的。
///
/// 颜色、阴影、描边走 Theme 资源,弹窗和主窗口永远只隔着一记颜色切换。
///
/// 只复刻了原生按钮枚举的子集(确定 / 确定取消 / 是否 / 是否取消),不是完整 MessageBox —— 调用方只会拿到枚举的结果。
/// </summary>
public static class ThemedMessageBox
{
    /// <summary>
    /// Ownerless shorthands: missing arguments become an empty caption, a single OK button and no
    /// icon, and the empty caption later turns into the fixed fallback title.
    /// </summary>
    public static MessageBoxResult Show(string text)
        => Show(null, text, string.Empty, MessageBoxButton.OK, MessageBoxImage.None);

    public static MessageBoxResult Show(string text, string caption)
        => Show(null, text, caption, MessageBoxButton.OK, MessageBoxImage.None);

    public static MessageBoxResult Show(string text, string caption, MessageBoxButton button)
        => Show(null, text, caption, button, MessageBoxImage.None);

    public static MessageBoxResult Show(string text, string caption, MessageBoxButton button, MessageBoxImage icon)
        => Show(null, text, caption, button, icon);

    /// <summary>
    /// Same defaults as the ownerless shorthands, but they keep the caller's owner, which is still
    /// checked for being loaded and visible before it is used.
    /// </summary>
    public static MessageBoxResult Show(Window? owner, string text)
        => Show(owner, text, string.Empty, MessageBoxButton.OK, MessageBoxImage.None);

    public static MessageBoxResult Show(Window? owner, string text, string caption)
        => Show(owner, text, caption, MessageBoxButton.OK, MessageBoxImage.None);

    public static MessageBoxResult Show(Window? owner, string text, string caption, MessageBoxButton button)
        => Show(owner, text, caption, button, MessageBoxImage.None);

    /// <summary>
    /// 兜底场景的常用弹窗:一句话说明 + 复制诊断信息 + 继续使用。
    /// </summary>
    public static void ShowProblem(Window? owner, string text, string? diagnostics)
        => Show(owner, text, Loc.T("OrchidNote 遇到了一个问题"), MessageBoxButton.OK, MessageBoxImage.Error,
            yesText: Loc.T("继续使用"), copyText: diagnostics);

    // yesText / noText / copyText / cancelText 只替换显示文字,
    // 仍然返回按钮类型对应的 MessageBoxResult,调用方省一层自己的枚举映射。
    public static MessageBoxResult Show(
        Window? owner,
        string text,
        string caption,
        MessageBoxButton button,
        MessageBoxImage icon,
        string? yesText = null,
        string? noText = null,
        string? copyText = null,
        string? cancelText = null)
    {
        var app = Application.Current;
        if (app is null)
        {
            // 应用没建起来之前(启动极早期的校验)没有资源,也没有主题可言 —— 走原生的。
            return Native(owner, text, caption, button, icon);
        }
        // 弹窗是 UI 对象,涉及它的部分必须在 UI 线程。
        if (!app.Dispatcher.CheckAccess())
        {
            // Invoke blocks the calling thread until the dialog closes on the UI thread, then
            // hands back its result; the recursive call passes the CheckAccess test.
            return app.Dispatcher.Invoke(() => Show(
                owner, text, caption, button, icon, yesText, noText, copyText, cancelText));
        }
        // 主题资源还没载入时同样走原生的。
        if (app.TryFindResource("BackgroundColor") is null)
        {
            return Native(owner, text, caption, button, icon);
        }
        // 主窗口不存在或不可见时,弹窗一关应用不能跟着退出 —— 临时改成显式关闭,结束后还原。
        // 弹窗若被 WPF 自动当成了 MainWindow,要把原来的主窗口写回去。
        var restoreShutdownMode = app.ShutdownMode;
        // Read before the Dialog is constructed, because WPF may make the first window it creates
        // the MainWindow; this saved value is what gets written back below.
        var mainWindow = app.MainWindow;
        // For example, during startup before the main window is shown, or after it has been
        // hidden, closing the dialog would otherwise count as the last window closing.
        var mainWindowIdle = mainWindow is null || !mainWindow.IsVisible;
        if (mainWindowIdle)
            app.ShutdownMode = ShutdownMode.OnExplicitShutdown;
        try
        {
            var dialog = new Dialog(text, caption, button, icon, yesText, noText, copyText, cancelText);
            if (app.MainWindow == dialog)
                app.MainWindow = mainWindow;   // null 是合法值
            // 没有传入宿主时,落到当前活动窗口,再不行就是可见的主窗口。
            // Owner 必须已加载且可见,否则 ShowDialog 会抛 InvalidOperation。
            owner ??= app.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive && w != dialog)
                      ?? (mainWindow is not null && mainWindow.IsVisible ? mainWindow : null);
            // A caller-supplied owner gets the same check, so a hidden or unloaded owner leads to
            // a centered, ownerless dialog instead of an exception.
            if (owner is not null && owner.IsLoaded && owner.IsVisible && owner != dialog)
            {
                dialog.Owner = owner;
                dialog.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            }
            else
            {
                dialog.WindowStartupLocation = WindowStartupLocation.CenterScreen;
                // An ownerless dialog gets its own taskbar entry so it can still be reached if it
                // ends up behind other windows.
                dialog.ShowInTaskbar = true;
            }
            // The sound plays before ShowDialog, because ShowDialog does not return until the
            // window closes.
            PlaySound(icon);
            dialog.ShowDialog();
            // Holds the constructor's default unless a button click overwrote it.
            return dialog.Result;
        }
        catch (Exception ex)
        {
            // 自绘弹窗自己出问题时回落到原生,信息不能丢。
            Logger.Log($"[ThemedMessageBox] 自绘弹窗失败，改用系统弹窗: {ex.Message}");
            // The owner here may already be the window picked above, not only the one the caller
            // passed in.
            return Native(owner, text, caption, button, icon);
        }
        finally
        {
            // Runs on every path, including the native fallback, and only undoes the change if one
            // was made.
            if (mainWindowIdle)
                app.ShutdownMode = restoreShutdownMode;
        }
    }

    // MessageBox.Show(Window, ...) 不接受 null owner,所以分两个重载调用。
    private static MessageBoxResult Native(Window? owner, string text, string caption, MessageBoxButton button, MessageBoxImage icon)
        => owner is null
            ? MessageBox.Show(text, caption, button, icon)
            : MessageBox.Show(owner, text, caption, button, icon);

    private static void PlaySound(MessageBoxImage icon)
    {
        // MessageBoxImage.None plays nothing; aliases such as Stop or Asterisk share values with
        // these cases and behave the same.
        switch (icon)
        {
            case MessageBoxImage.Error: SystemSounds.Hand.Play(); break;
            case MessageBoxImage.Warning: SystemSounds.Exclamation.Play(); break;
            case MessageBoxImage.Question: SystemSounds.Question.Play(); break;
            case MessageBoxImage.Information: SystemSounds.Asterisk.Play(); break;
        }
    }

    /// <summary>
    /// A borderless, transparent window whose layout is a title row, a scrollable read-only body
    /// and a button row, all inside one shadowed, rounded border.
    /// </summary>
    private sealed class Dialog : Window
    {
        /// <summary>
        /// The raw text and caption are kept only for the whole-message Ctrl+C copy.
        /// </summary>
        private readonly string _text;
        private readonly string _caption;

        /// <summary>
        /// Set once in the constructor to the no-button outcome, for example No for YesNo, and
        /// overwritten only by a button click.
        /// </summary>
        public MessageBoxResult Result { get; private set; }

        public Dialog(
            string text,
            string caption,
            MessageBoxButton button,
            MessageBoxImage icon,
            string? yesText = null,
            string? noText = null,
            string? copyText = null,
            string? cancelText = null)
        {
            _text = text;
            _caption = caption;
            // 不经按钮关闭(Esc / 关闭按钮)时返回的结果。
            Result = button switch
            {
                MessageBoxButton.OKCancel or MessageBoxButton.YesNoCancel => MessageBoxResult.Cancel,
                MessageBoxButton.YesNo => MessageBoxResult.No,
                _ => MessageBoxResult.OK
            };

            Title = string.IsNullOrEmpty(caption) ? "OrchidNote" : caption;
            // WPF refuses AllowsTransparency unless WindowStyle is None; the transparent
            // background lets the rounded border and its shadow show without a square frame.
            WindowStyle = WindowStyle.None;
            AllowsTransparency = true;
            Background = Brushes.Transparent;
            ResizeMode = ResizeMode.NoResize;
            // The window follows its content, so its width ends up bounded by the border's 340 to
            // 520 limits plus its margin.
            SizeToContent = SizeToContent.WidthAndHeight;
            ShowInTaskbar = false;
            UseLayoutRounding = true;

            var root = new DockPanel { Margin = new Thickness(0, 0, 0, 10) };

            // 关闭按钮钉在标题行右侧。
            var closeButton = BuildCloseButton();
            // DockPanel hands out space in child order, so the close button claims the right edge
            // before the title fills whatever is left.
            DockPanel.SetDock(closeButton, Dock.Right);
            root.Children.Add(closeButton);

            // Null for None or any unmapped icon, in which case the title starts at the left edge.
            var iconShape = BuildIcon(icon);
            if (iconShape is not null)
            {
                DockPanel.SetDock(iconShape, Dock.Left);
                root.Children.Add(iconShape);
            }

            // The title is the last child, so it fills the space between the icon and the close
            // button and is cut off with an ellipsis when too long.
            var titleBlock = new TextBlock
            {
                Text = Title,
                FontSize = DesignTokens.FontSizeHeading,
                FontWeight = FontWeights.SemiBold,
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            // A resource reference rather than a fixed brush, so the color updates when the
            // theme's resources change.
            titleBlock.SetResourceReference(TextBlock.ForegroundProperty, "TextColor");
            root.Children.Add(titleBlock);

            // 正文用只读 TextBox,文字可以选中复制。
            var body = new TextBox
            {
                Text = text,
                IsReadOnly = true,
                IsReadOnlyCaretVisible = false,
                TextWrapping = TextWrapping.Wrap,
                BorderThickness = new Thickness(0),
                Background = Brushes.Transparent,
                Padding = new Thickness(0),
                FontSize = DesignTokens.FontSizeBodyLarge,
                MaxHeight = 360,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                Focusable = true,
                Cursor = Cursors.IBeam,
                Template = BareTextBoxTemplate()
            };
            // The bare template drops the TextBox chrome; text longer than the 360 MaxHeight
            // scrolls inside the template's ScrollViewer.
            body.SetResourceReference(Control.ForegroundProperty, "TextColor");
            body.SetResourceReference(TextBoxBase.SelectionBrushProperty, "AccentColor");

            var buttons = new StackPanel { Orientation = Orientation.Horizontal };
            DockPanel.SetDock(buttons, Dock.Right);
            // LastChildFill 关掉,按钮落在最右侧而不是被拉伸。
            var row = new DockPanel { Margin = new Thickness(0, 18, 0, 0), LastChildFill = false };
            // The button stack is added before the copy button, but docking places the stack at
            // the right edge and the copy button at the left.
            row.Children.Add(buttons);
            // 「复制诊断信息」钉在左侧;点完弹窗不关,只在按钮上显示复制结果。
            if (copyText is not null)
            {
                var copy = new Button();
                copy.Content = Loc.T("复制诊断信息");
                copy.MinWidth = 72;
                copy.Margin = new Thickness(0, 0, 16, 0);
                copy.SetResourceReference(StyleProperty, "LearnSecondaryButton");
                // The label shows the latest attempt's outcome, so after a failure the user can
                // click again; Result is not touched.
                copy.Click += (_, _) => copy.Content = ClipboardHelper.TrySetText(copyText)
                    ? Loc.T("已复制")
                    : Loc.T("复制失败，再点一次");
                DockPanel.SetDock(copy, Dock.Left);
                row.Children.Add(copy);
            }
            // Only a warning that offers a choice turns the primary button red: Warning with YesNo
            // does, Warning with OK does not.
            var danger = icon == MessageBoxImage.Warning && button != MessageBoxButton.OK;
            // Filled in by AddButton and read later by the Loaded handler to place initial focus.
            Button? primary = null;
            switch (button)
            {
                // In each case the first button is the primary one and IsDefault, so Enter
                // activates it; noText is read only by the YesNo cases and cancelText only by
                // YesNoCancel.
                case MessageBoxButton.OK:
                    AddButton(yesText ?? Loc.T("确定"), MessageBoxResult.OK, isPrimary: true);
                    break;
                case MessageBoxButton.OKCancel:
                    AddButton(yesText ?? Loc.T("确定"), MessageBoxResult.OK, isPrimary: true);
                    AddButton(Loc.T("取消"), MessageBoxResult.Cancel, isPrimary: false);
                    break;
                case MessageBoxButton.YesNo:
                    AddButton(yesText ?? Loc.T("是"), MessageBoxResult.Yes, isPrimary: true);
                    AddButton(noText ?? Loc.T("否"), MessageBoxResult.No, isPrimary: false);
                    break;
                case MessageBoxButton.YesNoCancel:
                    AddButton(yesText ?? Loc.T("是"), MessageBoxResult.Yes, isPrimary: true);
                    AddButton(noText ?? Loc.T("否"), MessageBoxResult.No, isPrimary: false);
                    // 第三个按钮只在调用方给了文字时出现;否则取消只能经关闭按钮 / Esc。
                    if (cancelText is not null)
                        AddButton(cancelText, MessageBoxResult.Cancel, isPrimary: false);
                    break;
            }

            var content = new StackPanel();
            content.Children.Add(root);
            content.Children.Add(body);
            content.Children.Add(row);

            const double paddingTop = 16, paddingRight = 20, paddingBottom = 16, paddingLeft = 20;

            // The 16 margin leaves room inside the transparent window for the shadow's blur to be
            // drawn without being clipped.
            var border = new ShadowBorder
            {
                Child = content,
                MinWidth = 340,
                MaxWidth = 520,
                Padding = new Thickness(paddingLeft, paddingTop, paddingRight, paddingBottom),
                Margin = new Thickness(16),
                BorderThickness = new Thickness(1),
                CornerRadius = DesignTokens.RadiusDialog
            };
            // Direction 270 with depth 3 moves the shadow straight down, giving a soft edge below
            // the dialog.
            ShadowBorder.SetShadow(border, new DropShadowEffect
            {
                BlurRadius = 18,
                ShadowDepth = 3,
                Opacity = 0.28,
                Direction = 270
            });
            border.SetResourceReference(Border.BackgroundProperty, "BackgroundColor");
            border.SetResourceReference(Border.BorderBrushProperty, "BorderColor");
            // 窗口没有标题栏,按住背景即可拖动弹窗。
            border.MouseLeftButtonDown += (_, e) =>
            {
                // DragMove throws unless the left button is actually down, hence the check.
                if (e.ButtonState == MouseButtonState.Pressed)
                    DragMove();
            };
            Content = border;

            // 打开后把焦点放到主按钮上。
            Loaded += (_, _) => primary?.Focus();

            // The tunneling preview event lets the window see Esc and Ctrl+C before the focused
            // body TextBox handles them.
            PreviewKeyDown += OnPreviewKeyDown;

            // Buttons join the right-docked stack in call order; every button after the first gets
            // an 8 left margin, so Yes, No and Cancel sit 8 apart.
            void AddButton(string label, MessageBoxResult result, bool isPrimary)
            {
                var b = new Button
                {
                    Content = label,
                    MinWidth = 72,
                    Margin = new Thickness(buttons.Children.Count == 0 ? 0 : 8, 0, 0, 0),
                    IsDefault = isPrimary
                };
                // The danger background set below is a local value, so it overrides whatever
                // background the primary style sets.
                b.SetResourceReference(StyleProperty, isPrimary ? "LearnPrimaryButton" : "LearnSecondaryButton");
                if (isPrimary && danger)
                {
                    b.SetResourceReference(Control.BackgroundProperty, "DangerColor");
                    b.Foreground = Brushes.White;
                }
                // Result is stored before Close, so ShowDialog returns with the value of the
                // clicked button.
                b.Click += (_, _) =>
                {
                    Result = result;
                    Close();
                };
                buttons.Children.Add(b);
                if (isPrimary)
                    primary = b;
            }
        }

        private void OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            switch (e.Key)
            {
                // Only a bare Esc closes; Esc with modifiers is left alone.
                case Key.Escape when Keyboard.Modifiers is ModifierKeys.None:
                    // Esc 直接关闭,返回构造时定下的默认结果。
                    Close();
                    e.Handled = true;
                    break;
                case Key.C when Keyboard.Modifiers is ModifierKeys.Control:
                    // Ctrl+C 默认整条文案;若正文里有选区就让 TextBox 自身复制。
                    if (Keyboard.FocusedElement is not TextBox { SelectionLength: > 0 })
                    {
                        // 标题 + 空行 + 正文:剪贴板里才分得清是哪条告示。
                        ClipboardHelper.TrySetText(string.IsNullOrEmpty(_caption) ? _text : _caption + "\r\n\r\n" + _text);
                        // Handled only in this branch, so with a selection in the body the
                        // TextBox's own copy still runs.
                        e.Handled = true;
                    }
                    break;
            }
        }

        /// <summary>
        /// Not focusable, so Tab and Enter never land on it; clicking it closes with the
        /// constructor's default result, like Esc.
        /// </summary>
        private Button BuildCloseButton()
        {
            // FindResource throws if the key is missing; the exception escapes the constructor and
            // Show falls back to the native box.
            var path = new Path
            {
                Data = (Geometry)Application.Current.FindResource("CloseXIcon"),
                Width = 16,
                Height = 16,
                Margin = new Thickness(-2)
            };
            path.SetResourceReference(StyleProperty, "LearnIconPath");

            var button = new Button
            {
                Content = path,
                Padding = new Thickness(6),
                MinWidth = 0,
                Focusable = false,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(12, -8, -12, -8),
                ToolTip = Loc.T("关闭")
            };
            button.SetResourceReference(StyleProperty, "LearnIconButton");
            button.Click += (_, _) => Close();
            return button;
        }

        private static FrameworkElement? BuildIcon(MessageBoxImage icon)
        {
            // The nullable tuple type gives the switch a result type that can hold null; for
            // example, Error yields the circle-X geometry stroked with the danger color.
            var iconKey = icon switch
            {
                MessageBoxImage.Error => ("CircleXIcon", "DangerColor"),
                MessageBoxImage.Warning => ("TriangleAlertIcon", "WarningColor"),
                MessageBoxImage.Information => ("InfoIcon", "SecondaryTextColor"),
                MessageBoxImage.Question => ("CircleHelpIcon", "SecondaryTextColor"),
                _ => ((string, string)?)null
            };
            if (iconKey is null)
                return null;

            var path = new Path
            {
                Data = (Geometry)Application.Current.FindResource(iconKey.Value.Item1),
                Stretch = Stretch.Uniform,
                Width = 28,
                Height = 28,
                StrokeThickness = 1.75,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round,
                StrokeLineJoin = PenLineJoin.Round,
                Margin = new Thickness(-3, -3, 7, -3),
                VerticalAlignment = VerticalAlignment.Center
            };
            // Only the stroke is themed, so the icon is drawn as an outline and follows theme
            // changes.
            path.SetResourceReference(Shape.StrokeProperty, iconKey.Value.Item2);
            return path;
        }

        // 底板/描边/阴影交给外层 Border,这个模板只留下内容宿主,去掉 TextBox 自带的边框外观。
        private static ControlTemplate BareTextBoxTemplate()
        {
            // PART_ContentHost is the part name TextBox looks for to host its text; marking the
            // ScrollViewer unfocusable keeps keyboard focus on the TextBox itself.
            var host = new FrameworkElementFactory(typeof(ScrollViewer), "PART_ContentHost");
            host.SetValue(UIElement.FocusableProperty, false);
            host.SetValue(ScrollViewer.VerticalScrollBarVisibilityProperty, ScrollBarVisibility.Auto);
            host.SetValue(ScrollViewer.HorizontalScrollBarVisibilityProperty, ScrollBarVisibility.Disabled);
            return new ControlTemplate(typeof(TextBox)) { VisualTree = host };
        }
    }
}
