/*
 * Bottom-centred vertical stack that keeps its children in a fixed order: toasts first, then
 * progress cards, then an optional pinned banner last. Show evicts the oldest toasts to keep at
 * most three, builds a new one with BuildItem, animates it in, and starts a timer that runs the
 * close action returned by BuildItem. Cards are added and removed through their own methods and
 * never close on their own. The constructor registers the host with Toast.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;
using PdfAnnotator.Localization;

namespace PdfAnnotator;

/// <summary>轻提示宿主: 非模态、底部居中、自动消失。</summary>
public class ToastHost : StackPanel
{
    /// <summary>
    /// When set, this is always the last child.
    /// </summary>
    private UIElement? _pinned;   // 恒驻在底部的元素 (如横幅), 不被挤出
    private const int MaxVisible = 3;
    public ToastHost()
    {
        Orientation = Orientation.Vertical;
        HorizontalAlignment = HorizontalAlignment.Center;
        VerticalAlignment = VerticalAlignment.Bottom;
        Margin = new Thickness(0, 0, 20, 56);
        IsHitTestVisible = true;
        UseLayoutRounding = true;
        Toast.Register(this);
    }

    /// <summary>横幅与任务卡片的个数 (排在轻提示之后)。</summary>
    private int PinnedCount => (_pinned != null ? 1 : 0) + _cards.Count;

    /// <summary>
    /// Progress cards that are still children, including ones fading out; PinnedCount counts them.
    /// </summary>
    private readonly List<ProgressCard> _cards = new();

    /// <summary>设置或清除恒驻的横幅。</summary>
    public void SetPinned(UIElement? element)
    {
        // The old banner is removed before the new one is appended, so at most one pinned child
        // exists.
        if (_pinned != null) Children.Remove(_pinned);
        _pinned = element;
        if (element != null) Children.Add(element);
    }

    /// <summary>登记一张任务卡片、创建动画。 它不自动收起, 也不占 <see cref="MaxVisible"/> 那个名额。</summary>
    internal void AddCard(ProgressCard card)
    {
        // The card goes just before the banner, after all toasts and earlier cards.
        Children.Insert(Children.Count - (_pinned != null ? 1 : 0), card);
        _cards.Add(card);
        card.Opacity = 0;
        card.BeginAnimation(OpacityProperty,
            new DoubleAnimation(0, 1, DesignTokens.MotionBase));
    }

    internal void RemoveCard(ProgressCard card)
    {
        // The fade starts from the current opacity, so a card that is still fading in does not
        // jump. It is removed from Children and _cards only when the animation completes.
        var fadeOut = new DoubleAnimation(card.Opacity, 0, DesignTokens.MotionFast)
        {
            EasingFunction = DesignTokens.EaseIn
        };
        fadeOut.Completed += (_, _) =>
        {
            Children.Remove(card);
            _cards.Remove(card);
        };
        card.BeginAnimation(OpacityProperty, fadeOut);
    }

    public void Show(string message, ToastKind kind, string? actionText, Action? action, int durationMs,
                     string? secondaryText = null, Action? secondary = null)
    {
        // Index 0 is always the oldest toast, because toasts sit before cards and the banner. The
        // count includes toasts that are still fading out.
        while (Children.Count - PinnedCount >= MaxVisible)
            Children.RemoveAt(0);

        var item = BuildItem(message, kind, actionText, action, secondaryText, secondary, out var close);
        // Count - PinnedCount is the slot after the existing toasts and before the cards and
        // banner.
        Children.Insert(Children.Count - PinnedCount, item);
        item.Opacity = 0;
        // The toast slides up 8 px while it fades in.
        var slide = new TranslateTransform(0, 8);
        item.RenderTransform = slide;
        item.BeginAnimation(OpacityProperty,
            new DoubleAnimation(0, 1, DesignTokens.MotionBase));
        slide.BeginAnimation(TranslateTransform.YProperty,
            new DoubleAnimation(8, 0, DesignTokens.MotionBase) { EasingFunction = DesignTokens.EaseOut });

        var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(durationMs) };
        timer.Tick += (_, _) => { timer.Stop(); close(); };
        // Hovering pauses the auto-close. Leaving starts the timer again, so the countdown
        // restarts at the full duration.
        item.MouseEnter += (_, _) => timer.Stop();
        item.MouseLeave += (_, _) => timer.Start();
        timer.Start();
    }

    private FrameworkElement BuildItem(string message, ToastKind kind, string? actionText, Action? action,
        string? secondaryText, Action? secondary, out Action close)
    {
        var root = new Grid { Margin = new Thickness(0, 6, 0, 0), MinWidth = 220, MaxWidth = 380, UseLayoutRounding = true };
        TextOptions.SetTextFormattingMode(root, TextFormattingMode.Display);
        // The shadow border and the card border share one grid cell; the drop shadow is drawn
        // under the card.
        var shadow = new Border
        {
            CornerRadius = DesignTokens.RadiusLarge,
            Effect = new System.Windows.Media.Effects.DropShadowEffect
            {
                BlurRadius = 14, ShadowDepth = 2, Direction = 270, Opacity = 0.28
            }
        };
        shadow.SetResourceReference(Border.BackgroundProperty, "ToolbarBackgroundBrush");
        root.Children.Add(shadow);

        var card = new Border
        {
            Padding = new Thickness(12, 8, 8, 8),
            CornerRadius = DesignTokens.RadiusLarge,
            BorderThickness = new Thickness(1)
        };
        card.SetResourceReference(Border.BackgroundProperty, "ToolbarBackgroundBrush");
        card.SetResourceReference(Border.BorderBrushProperty, "BorderColor");
        root.Children.Add(card);

        // The five columns are the status dot, the stretching message, the action link, the
        // secondary link and the close button.
        var inner = new Grid { ColumnDefinitions = { new ColumnDefinition { Width = GridLength.Auto }, new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }, new ColumnDefinition { Width = GridLength.Auto }, new ColumnDefinition { Width = GridLength.Auto }, new ColumnDefinition { Width = GridLength.Auto } } };

        var dot = new Ellipse { Width = 8, Height = 8, Margin = new Thickness(0, 0, 10, 0), VerticalAlignment = VerticalAlignment.Center };
        // The dot colour comes from the kind; Info uses AccentColor.
        dot.SetResourceReference(Ellipse.FillProperty, kind switch
        {
            ToastKind.Success => "SuccessColor",
            ToastKind.Warning => "WarningColor",
            ToastKind.Error => "DangerColor",
            _ => "AccentColor"
        });
        Grid.SetColumn(dot, 0);
        inner.Children.Add(dot);

        var text = new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center, FontSize = DesignTokens.FontSizeBodyLarge };
        text.SetResourceReference(TextBlock.ForegroundProperty, "TextColor");
        Grid.SetColumn(text, 1);
        inner.Children.Add(text);

        // The button handlers capture this variable rather than its value, so the real closer
        // assigned further down is what they run.
        Action doClose = () => { };
        if (!string.IsNullOrEmpty(actionText) && action != null)
        {
            var act = MakeTextButton(actionText, accent: true);
            act.Margin = new Thickness(10, 0, 0, 0);
            // An exception from the callback is swallowed, and the toast still closes.
            act.Click += (_, _) => { try { action(); } catch { } doClose(); };
            Grid.SetColumn(act, 2);
            inner.Children.Add(act);
        }
        if (!string.IsNullOrEmpty(secondaryText) && secondary != null)
        {
            var sec = MakeTextButton(secondaryText, accent: false);
            sec.Margin = new Thickness(2, 0, 0, 0);
            sec.Click += (_, _) => { try { secondary(); } catch { } doClose(); };
            Grid.SetColumn(sec, 3);
            inner.Children.Add(sec);
        }
        var close_ = MakeTextButton("✕", accent: false);
        close_.Margin = new Thickness(4, 0, 0, 0);
        close_.ToolTip = Loc.T("关闭");
        close_.Click += (_, _) => doClose();
        Grid.SetColumn(close_, 4);
        inner.Children.Add(close_);

        card.Child = inner;

        // The closed flag makes closing idempotent when the timer and a button both fire.
        var closed = false;
        doClose = () =>
        {
            if (closed) return;
            closed = true;
            var fadeOut = new DoubleAnimation(1, 0, DesignTokens.MotionFast) { EasingFunction = DesignTokens.EaseIn };
            fadeOut.Completed += (_, _) => Children.Remove(root);
            root.BeginAnimation(OpacityProperty, fadeOut);
        };
        // The timer and the buttons share this delegate, and with it the same closed flag.
        close = doClose;
        return root;
    }

    /// <summary>
    /// The template replaces the default button chrome with a rounded Border that follows the
    /// button's Background and Padding. On mouse-over it switches to the ToolbarIconHoverBackground
    /// resource.
    /// </summary>
    internal static Button MakeTextButton(string content, bool accent)
    {
        var b = new Button
        {
            Content = content,
            Padding = new Thickness(8, 3, 8, 3),
            BorderThickness = new Thickness(0),
            Background = Brushes.Transparent,
            Cursor = Cursors.Hand,
            FontSize = DesignTokens.FontSizeBody,
            VerticalAlignment = VerticalAlignment.Center,
            FocusVisualStyle = null
        };
        b.SetResourceReference(Button.ForegroundProperty, accent ? "AccentColor" : "SecondaryTextColor");

        var template = new ControlTemplate(typeof(Button));
        var bd = new FrameworkElementFactory(typeof(Border), "bd");
        bd.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Button.BackgroundProperty));
        bd.SetValue(Border.CornerRadiusProperty, DesignTokens.RadiusSmall);
        bd.SetValue(Border.PaddingProperty, new TemplateBindingExtension(Button.PaddingProperty));
        var cp = new FrameworkElementFactory(typeof(ContentPresenter));
        cp.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Center);
        cp.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
        bd.AppendChild(cp);
        template.VisualTree = bd;
        var trigger = new Trigger { Property = IsMouseOverProperty, Value = true };
        // The setter targets the border named "bd" inside the template.
        trigger.Setters.Add(new Setter(Border.BackgroundProperty, new DynamicResourceExtension("ToolbarIconHoverBackground"), "bd"));
        template.Triggers.Add(trigger);
        b.Template = template;
        return b;
    }
}
