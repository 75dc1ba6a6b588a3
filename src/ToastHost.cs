/*
 * A bottom-right panel that stacks short-lived notices above progress cards, with an optional
 * pinned element kept last. Show may send the message on to a screen-level host. Otherwise it
 * merges into an open notice with the same key, by raising a count or adding a group row, or it
 * creates a new card with its own timer. A new card evicts the oldest notice while three are open.
 * Each Entry's DispatcherTimer pauses while the mouse is over it. Remove marks the entry closed at
 * once and takes its visual away after a fade.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace PdfAnnotator;

/// <summary>
/// 右下角浮现的提示（无模态，可点击内嵌文字按钮）+ 进度卡堆叠。重复消息自动合并计数。
/// </summary>
public class ToastHost : StackPanel
{
    /// <summary>
    /// Limits notice entries only; progress cards and the pinned element are not counted.
    /// </summary>
    private const int MaxVisible = 3;
    private readonly bool _isScreenHost;

    public ToastHost() : this(false) { }

    internal ToastHost(bool screenHost)
    {
        _isScreenHost = screenHost;
        Orientation = Orientation.Vertical;
        HorizontalAlignment = HorizontalAlignment.Right;
        VerticalAlignment = VerticalAlignment.Bottom;
        // 56 = 底栏可视高度 48 + 8 留白
        Margin = screenHost ? new Thickness(8) : new Thickness(0, 0, 20, 56);
        IsHitTestVisible = true;
        UseLayoutRounding = true;
        // The screen-level variant does not register, so Toast calls go to the in-window host that
        // was created last.
        if (!screenHost) Toast.Register(this);   // 窗口内宿主注册为全局宿主
    }

    private readonly List<ProgressCard> _cards = new();
    private readonly List<Entry> _entries = new();      // 逐条自己管消隐
    private UIElement? _pinned;                         // 固定在最下方的元素，不消隐
    /// <summary>
    /// Children run in the order notices, progress cards, pinned element, and inserts subtract this
    /// count to stay above the fixed items.
    /// </summary>
    private int PinnedCount => (_pinned is null ? 0 : 1) + _cards.Count;   // 固定元素 + 进度卡
    public void SetPinned(UIElement? element)
    {
        if (_pinned is not null) Children.Remove(_pinned);
        _pinned = element;
        if (element is not null) Children.Add(element);
    }
    internal void AddCard(ProgressCard card)
    {
        // The card goes just before the pinned element, so that element stays at the bottom.
        Children.Insert(Children.Count - (_pinned is null ? 0 : 1), card);
        _cards.Add(card);
        card.Opacity = 0;
        card.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, DesignTokens.MotionBase));
    }

    internal void RemoveCard(ProgressCard card)
    {
        var anim = new DoubleAnimation(card.Opacity, 0, DesignTokens.MotionFast) { EasingFunction = DesignTokens.EaseIn };
        // The card leaves _cards only after its fade, so during the fade PinnedCount still counts
        // it and new notices are inserted above it.
        anim.Completed += (_, _) => { Children.Remove(card); _cards.Remove(card); };
        card.BeginAnimation(OpacityProperty, anim);
    }

    public void Show(string message, ToastKind kind, string? actionText, Action? action, int durationMs,
                     string? secondaryText = null, Action? secondary = null, string? group = null,
                     string? groupRow = null, Func<int, string>? groupTitle = null)
    {
        // 宿主窗口需要屏幕级提示时改道 ScreenToastWindow
        if (!_isScreenHost && Window.GetWindow(this) is { } hostWindow && ScreenToastWindow.ShouldUseScreen(hostWindow))
        {
            ScreenToastWindow.HostFor(hostWindow).Show(message, kind, actionText, action, durationMs, secondaryText, secondary, group, groupRow, groupTitle);
            return;
        }
        // Grouped calls merge by group name; other calls merge only with an open notice that has
        // the identical message.
        string key = group is { } g ? "group:" + g : message;                             // 同组（一次批量动作）归并：一句话总结 + 逐行列表
        if (_entries.Find(e => !e.Closed && e.Key == key) is { } grouped)
        {
            if (group is not null)
            {
                // On the first merge, the existing card's own line (its Tag, set at creation to
                // groupRow or message) becomes row one.
                if (grouped.Rows.Count == 0) grouped.Rows.Add(grouped.Card.Tag as string ?? grouped.Card.Title);
                grouped.Rows.Add(groupRow ?? message);
                // The title gets the row count, so after the second call groupTitle(2) is shown.
                grouped.Card.Show(groupTitle?.Invoke(grouped.Rows.Count) ?? message, grouped.Rows);
            }
            else { grouped.Count++; grouped.Card.SetCount(grouped.Count); }
            grouped.Card.SetKind(kind);
            grouped.Card.SetActions(actionText, action, secondaryText, secondary);
            // The merged notice restarts with the new duration, but not while the mouse is over
            // it; MouseLeave starts it again.
            grouped.Timer.Stop(); grouped.Timer.Interval = TimeSpan.FromMilliseconds(durationMs);
            if (!grouped.Root.IsMouseOver) grouped.Timer.Start();
            return;
        }
        while (_entries.Count >= MaxVisible) Remove(_entries[0], animate: false);
        var card = new NoticeCard { Tag = groupRow ?? message };
        card.SetKind(kind); card.ShowMessage(message); card.SetActions(actionText, action, secondaryText, secondary);
        var border = new Border { Margin = new Thickness(0, 6, 0, 0), Child = card, HorizontalAlignment = HorizontalAlignment.Right };
        var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(durationMs) };
        var entry = new Entry { Card = card, Root = border, Key = key, Timer = timer };
        // The timer stops itself, so each entry fires only once.
        timer.Tick += (_, _) => { timer.Stop(); Remove(entry, animate: true); };
        border.MouseEnter += (_, _) => timer.Stop();
        // Leaving a notice that is already closed does not restart its timer.
        border.MouseLeave += (_, _) => { if (!entry.Closed) timer.Start(); };
        card.CloseRequested += () => Remove(entry, animate: true);
        _entries.Add(entry);
        Children.Insert(Children.Count - PinnedCount, border);
        border.Opacity = 0;
        // The new notice slides up 8 pixels while it fades in.
        var slide = new TranslateTransform(0, 8);
        border.RenderTransform = slide;
        border.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, DesignTokens.MotionBase));
        slide.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(8, 0, DesignTokens.MotionBase) { EasingFunction = DesignTokens.EaseOut });
        timer.Start();
        Changed?.Invoke();
    }

    internal event Action? Changed;                     // 可见提示增减时触发
    internal int VisibleCount => _entries.Count;

    private sealed class Entry
    {
        public required NoticeCard Card;
        public required FrameworkElement Root;
        public required string Key;
        public required DispatcherTimer Timer;
        public bool Closed;
        public int Count = 1;
        public readonly List<string> Rows = new();
    }

    private void Remove(Entry entry, bool animate)
    {
        // Closed makes removal idempotent, so a click and a timer firing together close the notice
        // only once.
        if (entry.Closed) return;
        entry.Closed = true;
        entry.Timer.Stop();
        _entries.Remove(entry);
        // Changed fires when the visual is actually gone, which is after the fade when animated.
        if (!animate) { Children.Remove(entry.Root); Changed?.Invoke(); return; }
        var anim = new DoubleAnimation(1, 0, DesignTokens.MotionFast) { EasingFunction = DesignTokens.EaseIn };
        anim.Completed += (_, _) => { Children.Remove(entry.Root); Changed?.Invoke(); };
        entry.Root.BeginAnimation(OpacityProperty, anim);
    }

    internal static FrameworkElement CloseGlyph(double size = 16)
    {
        // 资源里的 X 图形；样式走主题资源
        var icon = new System.Windows.Shapes.Path { Data = (Geometry)Application.Current.FindResource("CloseXIcon") };
        // The style is a resource reference, so it follows theme changes.
        icon.SetResourceReference(StyleProperty, "LearnIconPath");
        icon.Width = icon.Height = size;
        return icon;
    }

    internal static Button MakeTextButton(string content, bool accent)
    {
        var b = new Button { Content = content, Padding = new Thickness(8, 3, 8, 3), BorderThickness = new Thickness(0),
            Background = Brushes.Transparent, Cursor = Cursors.Hand, FontSize = DesignTokens.FontSizeBody,
            VerticalAlignment = VerticalAlignment.Center, FocusVisualStyle = null };
        b.SetResourceReference(Control.ForegroundProperty, accent ? "AccentColor" : "SecondaryTextColor");
        // A code-built template: a Border named bd, bound to the button's Background and Padding,
        // around a centred presenter. The hover trigger changes bd's background through its name.
        var template = new ControlTemplate(typeof(Button));
        var bd = new FrameworkElementFactory(typeof(Border), "bd");
        bd.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
        bd.SetValue(Border.CornerRadiusProperty, DesignTokens.RadiusSmall);
        bd.SetValue(Border.PaddingProperty, new TemplateBindingExtension(Control.PaddingProperty));
        var presenter = new FrameworkElementFactory(typeof(ContentPresenter));
        presenter.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
        presenter.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        bd.AppendChild(presenter);
        template.VisualTree = bd;
        var hover = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
        hover.Setters.Add(new Setter(Border.BackgroundProperty, new DynamicResourceExtension("ToolbarIconHoverBackground"), "bd"));
        template.Triggers.Add(hover);
        b.Template = template;
        return b;
    }
}
