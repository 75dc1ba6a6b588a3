/*
 * Builds one notification card: an outer Border whose inner tinted Border holds a three-column
 * grid. The grid has the kind dot or busy spinner, a body stack (title, bullet rows, detail, the
 * caller's Extra panel and action buttons) and a corner slot holding a close button by default.
 * Show and ShowMessage replace all the text at once, and SetKind and SetBusy switch the left mark.
 * SetActions wires buttons that run their action and then raise CloseRequested. Colours follow
 * theme resources through resource references, so a theme switch restyles the card without
 * rebuilding it.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;

namespace PdfAnnotator;

/// <summary>
/// 提示卡片：Toast、进度卡、Word 转换卡和资源管理器快捷操作的通知共用这一个外形。
/// 左边一个种类标记（忙碌时是转圈），中间标题 + 逐行列表 + 说明 + <see cref="Extra"/>（进度带之类）
/// + 文字按钮，右上角默认是关闭按钮，可以用 <see cref="SetCorner"/> 换成别的。
/// </summary>
public sealed class NoticeCard : Border
{
    /// <summary>
    /// When false, the inner border never gets a background, so only the theme background shows.
    /// </summary>
    private readonly bool _tinted;
    private readonly Ellipse _dot = new() { Width = 8, Height = 8, Margin = new Thickness(2, 6, 10, 0), VerticalAlignment = VerticalAlignment.Top };
    private readonly Ellipse _spinner = new()
    {
        Width = 12, Height = 12, StrokeThickness = 1.6, Margin = new Thickness(0, 3, 8, 0),
        VerticalAlignment = VerticalAlignment.Top, StrokeDashArray = new DoubleCollection { 4, 3 },
        RenderTransformOrigin = new Point(0.5, 0.5), Visibility = Visibility.Collapsed,
    };
    private readonly TextBlock _title = new() { TextWrapping = TextWrapping.Wrap, MaxWidth = 320 };
    /// <summary>
    /// One Run instance is reused across Show calls, so the ×n suffix set by SetCount survives
    /// title changes.
    /// </summary>
    private readonly Run _count = new();
    private readonly StackPanel _rows = new();
    private readonly TextBlock _detail = new() { TextWrapping = TextWrapping.Wrap, MaxWidth = 320, Margin = new Thickness(0, 2, 0, 0), Visibility = Visibility.Collapsed };
    private readonly StackPanel _actions = new() { Orientation = Orientation.Horizontal, Margin = new Thickness(-8, 4, 0, 0), Visibility = Visibility.Collapsed };
    private readonly ContentControl _corner = new() { VerticalAlignment = VerticalAlignment.Top };
    /// <summary>
    /// The inner border carries the padding and the kind tint; it shares the outer corner radius so
    /// the tint stays inside the rounded corners.
    /// </summary>
    private readonly Border _tint = new();

    /// <summary>关闭按钮点了，或文字按钮的操作执行完了（换了角上的元素之后只剩后者）。</summary>
    public event Action? CloseRequested;

    /// <summary>正文下方留给调用方的一栏（进度带等）。</summary>
    public StackPanel Extra { get; } = new();

    /// <summary>当前标题文字。</summary>
    public string Title { get; private set; } = "";

    public NoticeCard() : this(true) { }

    /// <param name="tinted">底色带一点种类的颜色；进度类的卡片用 false，保持中性。</param>
    public NoticeCard(bool tinted)
    {
        _tinted = tinted;
        CornerRadius = DesignTokens.RadiusLarge;
        _tint.CornerRadius = DesignTokens.RadiusLarge;
        _tint.Padding = new Thickness(12, 9, 8, 10);
        BorderThickness = new Thickness(1);
        MinWidth = 220;
        // Resource references, unlike one-time lookups, follow later theme changes.
        SetResourceReference(BackgroundProperty, "BackgroundColor");
        SetResourceReference(BorderBrushProperty, "BorderColor");
        Effect = new System.Windows.Media.Effects.DropShadowEffect { BlurRadius = 14, ShadowDepth = 3, Direction = 270, Opacity = 0.2 };

        _title.FontSize = DesignTokens.FontSizeBodyLarge;
        _title.SetResourceReference(TextBlock.ForegroundProperty, "TextColor");
        _count.SetResourceReference(TextElement.ForegroundProperty, "SecondaryTextColor");
        _detail.FontSize = DesignTokens.FontSizeBody;
        _detail.SetResourceReference(TextBlock.ForegroundProperty, "SecondaryTextColor");
        _spinner.SetResourceReference(Shape.StrokeProperty, "SecondaryTextColor");

        // The default close button raises CloseRequested directly; once SetCorner replaces it,
        // only action buttons raise the event.
        var close = ToastHost.MakeTextButton("", false);
        close.Content = ToastHost.CloseGlyph(12);
        close.Padding = new Thickness(3);
        close.ToolTip = Localization.Loc.T("关闭");
        close.Click += (_, _) => CloseRequested?.Invoke();
        _corner.Content = close;

        var body = new StackPanel();
        body.Children.Add(_title);
        body.Children.Add(_rows);
        body.Children.Add(_detail);
        body.Children.Add(Extra);
        body.Children.Add(_actions);

        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // Dot and spinner share one cell and only one is visible at a time, so switching to busy
        // does not shift the body.
        var mark = new Grid { Children = { _dot, _spinner } };
        grid.Children.Add(mark);
        Grid.SetColumn(body, 1);
        grid.Children.Add(body);
        Grid.SetColumn(_corner, 2);
        _corner.Margin = new Thickness(8, -2, 0, 0);
        grid.Children.Add(_corner);
        _tint.Child = grid;
        Child = _tint;
        // Starts as Info, which also leaves the dot visible and the card not busy.
        SetKind(ToastKind.Info);
    }

    /// <summary>一条消息的第一行是正文，其余是说明；没有换行就没有说明。</summary>
    public static (string message, string? detail) Split(string text)
    {
        // "Saved\r\nin folder A" gives ("Saved", "in folder A"): TrimEnd drops the CR of a CRLF
        // ending, and the detail is trimmed at both ends. Text with no LF gives a null detail.
        var i = text.IndexOf('\n');
        return i < 0 ? (text, null) : (text[..i].TrimEnd('\r'), text[(i + 1)..].Trim());
    }

    /// <summary>显示一条消息（可带换行后的说明）。</summary>
    public void ShowMessage(string message)
    {
        var (title, detail) = Split(message);
        Show(title, Array.Empty<string>(), detail);
    }

    /// <summary>标题 + 逐行列表 + 说明，整张卡的文字一次换掉。</summary>
    public void Show(string title, IReadOnlyList<string> rows, string? detail = null)
    {
        Title = title;
        // Clearing first detaches _count so it can be added again after the new title, because one
        // Run cannot sit in two places.
        _title.Inlines.Clear();
        _title.Inlines.Add(new Run(title));
        _title.Inlines.Add(_count);
        _rows.Children.Clear();
        // Each row becomes a line prefixed with a bullet; an empty list leaves the rows panel
        // empty.
        foreach (var row in rows)
        {
            var line = new TextBlock { Text = "· " + row, TextWrapping = TextWrapping.Wrap, MaxWidth = 320, FontSize = DesignTokens.FontSizeBody, Margin = new Thickness(0, 2, 0, 0) };
            line.SetResourceReference(TextBlock.ForegroundProperty, "TextColor");
            _rows.Children.Add(line);
        }
        _detail.Text = detail ?? "";
        // A null or empty detail collapses the line so it takes no space.
        _detail.Visibility = string.IsNullOrEmpty(detail) ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>种类：左边的色点，卡片着色时也带一点底色。结束忙碌状态。</summary>
    public void SetKind(ToastKind kind)
    {
        // Any change of kind ends the busy state first.
        StopBusy();
        var color = kind switch
        {
            ToastKind.Success => Color.FromRgb(0x2E, 0xA0, 0x43),
            ToastKind.Warning => Color.FromRgb(0xD9, 0x8C, 0x1E),
            ToastKind.Error => Color.FromRgb(0xD1, 0x3C, 0x3C),
            ToastKind.Info => Color.FromRgb(0x3B, 0x82, 0xF6),
            _ => Color.FromRgb(0x8A, 0x8A, 0x8A),
        };
        _dot.Fill = new SolidColorBrush(color);
        // The tint is the kind colour at a low alpha, drawn over the theme background.
        if (_tinted) _tint.Background = new SolidColorBrush(Color.FromArgb(0x1C, color.R, color.G, color.B));
    }

    /// <summary>忙碌：色点换成转圈，直到下一次 <see cref="SetKind"/>。</summary>
    public void SetBusy()
    {
        _dot.Visibility = Visibility.Collapsed;
        _spinner.Visibility = Visibility.Visible;
        // A new transform is made on every call; StopBusy drops it by setting RenderTransform to
        // null.
        var spin = new RotateTransform();
        _spinner.RenderTransform = spin;
        spin.BeginAnimation(RotateTransform.AngleProperty, new DoubleAnimation(0, 360, TimeSpan.FromSeconds(1.2)) { RepeatBehavior = RepeatBehavior.Forever });
    }

    private void StopBusy()
    {
        _spinner.Visibility = Visibility.Collapsed;
        _spinner.RenderTransform = null;
        _dot.Visibility = Visibility.Visible;
    }

    /// <summary>同一条消息又来了几次：标题后面显示 ×n（n ≤ 1 时不显示）。</summary>
    public void SetCount(int count) => _count.Text = count > 1 ? $"  ×{count}" : "";

    /// <summary>右上角换成给定的元素（取消按钮之类），替掉关闭按钮。</summary>
    public void SetCorner(UIElement element) => _corner.Content = element;

    /// <summary>最多两个文字按钮：主操作和次操作；都不给就清空。点了按钮先执行操作，再请求关闭（<see cref="CloseRequested"/>）。</summary>
    public void SetActions(string? actionText = null, Action? action = null, string? secondaryText = null, Action? secondary = null)
    {
        _actions.Children.Clear();
        if (actionText is not null && action is not null)
        {
            var b = ToastHost.MakeTextButton(actionText, true);
            // The action runs before CloseRequested, so it still sees the card open.
            b.Click += (_, _) => { action(); CloseRequested?.Invoke(); };
            _actions.Children.Add(b);
        }
        if (secondaryText is not null && secondary is not null)
        {
            var b = ToastHost.MakeTextButton(secondaryText, false);
            b.Click += (_, _) => { secondary(); CloseRequested?.Invoke(); };
            _actions.Children.Add(b);
        }
        // The bar stays hidden when no button was added, which includes a label given without its
        // action.
        _actions.Visibility = _actions.Children.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>卡片上那种无边框的文字按钮。</summary>
    public static Button TextButton(string text) => ToastHost.MakeTextButton(text, false);
}
