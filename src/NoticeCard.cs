using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace PdfAnnotator;

/// <summary>
/// 提示卡片：轻提示、进度卡、Word 转换卡和快捷操作通知共用的一张卡。
/// 标题一行 + 可选的逐行列表 + 说明行；右上角默认是关闭按钮，可换成别的元素；
/// 下方 <see cref="Extra"/> 放进度条之类，再下面是行内操作按钮。
/// </summary>
public sealed class NoticeCard : Border
{
    private readonly bool _tinted;
    private readonly Ellipse _mark = new() { Width = 8, Height = 8, Margin = new Thickness(0, 5, 8, 0), VerticalAlignment = VerticalAlignment.Top };
    private readonly BusyRing _busy = new() { Width = 12, Height = 12, Margin = new Thickness(0, 3, 8, 0), VerticalAlignment = VerticalAlignment.Top, Visibility = Visibility.Collapsed };
    private readonly TextBlock _title = new() { TextWrapping = TextWrapping.Wrap, MaxWidth = 320 };
    private readonly TextBlock _count = new() { Margin = new Thickness(6, 0, 0, 0), Visibility = Visibility.Collapsed };
    private readonly StackPanel _rows = new();
    private readonly TextBlock _detail = new() { TextWrapping = TextWrapping.Wrap, MaxWidth = 320, Margin = new Thickness(0, 2, 0, 0) };
    private readonly StackPanel _actions = new() { Orientation = Orientation.Horizontal, Margin = new Thickness(-8, 4, 0, 0) };
    private readonly ContentControl _corner = new() { VerticalAlignment = VerticalAlignment.Top, Focusable = false };

    /// <summary>关闭按钮或行内操作按钮点了：宿主负责收起卡片。</summary>
    public event Action? CloseRequested;

    /// <summary>正文下方的附加区（进度条等）。</summary>
    public StackPanel Extra { get; } = new();

    /// <summary>当前标题。</summary>
    public string Title => _title.Text;

    /// <param name="tinted">true：标题前有一个按种类着色的圆点；false：纯文字卡。</param>
    public NoticeCard(bool tinted = true)
    {
        _tinted = tinted;
        MinWidth = 220;
        MaxWidth = 380;
        Padding = new Thickness(14, 10, 8, 10);
        BorderThickness = new Thickness(1);
        CornerRadius = DesignTokens.RadiusLarge;
        SetResourceReference(BackgroundProperty, "ToolbarBackgroundBrush");
        SetResourceReference(BorderBrushProperty, "ToolbarBorderBrush");
        Effect = new System.Windows.Media.Effects.DropShadowEffect { BlurRadius = 16, ShadowDepth = 2, Opacity = 0.18 };

        _title.FontSize = DesignTokens.FontSizeBody;
        _title.SetResourceReference(TextBlock.ForegroundProperty, "TextColor");
        _count.FontSize = DesignTokens.FontSizeCaption;
        _count.SetResourceReference(TextBlock.ForegroundProperty, "SecondaryTextColor");
        _detail.FontSize = DesignTokens.FontSizeCaption;
        _detail.SetResourceReference(TextBlock.ForegroundProperty, "SecondaryTextColor");
        _mark.Visibility = tinted ? Visibility.Visible : Visibility.Collapsed;

        var close = ToastHost.MakeTextButton("", accent: false);
        close.Content = ToastHost.CloseGlyph(12);
        close.Padding = new Thickness(3);
        close.Click += (_, _) => CloseRequested?.Invoke();
        _corner.Content = close;

        var head = new StackPanel { Orientation = Orientation.Horizontal };
        head.Children.Add(_title);
        head.Children.Add(_count);
        var body = new StackPanel();
        body.Children.Add(head);
        body.Children.Add(_rows);
        body.Children.Add(_detail);
        body.Children.Add(Extra);
        body.Children.Add(_actions);

        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var markHost = new Grid();
        markHost.Children.Add(_mark);
        markHost.Children.Add(_busy);
        Grid.SetColumn(body, 1);
        Grid.SetColumn(_corner, 2);
        grid.Children.Add(markHost);
        grid.Children.Add(body);
        grid.Children.Add(_corner);
        Child = grid;
        SetKind(ToastKind.Info);
    }

    /// <summary>「标题\n说明」拆成标题和说明；没有换行时说明为 null。</summary>
    public static (string message, string? detail) Split(string text)
    {
        int nl = text.IndexOf('\n');
        return nl < 0 ? (text, null) : (text[..nl].TrimEnd('\r'), text[(nl + 1)..].Trim());
    }

    /// <summary>卡片角上、行内用的文字按钮。</summary>
    public static Button TextButton(string text) => ToastHost.MakeTextButton(text, accent: false);

    public void ShowMessage(string message)
    {
        var (title, detail) = Split(message);
        Show(title, Array.Empty<string>(), detail);
    }

    public void Show(string title, IReadOnlyList<string> rows, string? detail = null)
    {
        _title.Text = title;
        _rows.Children.Clear();
        foreach (var row in rows)
        {
            var line = new TextBlock { Text = row, FontSize = DesignTokens.FontSizeCaption, TextTrimming = TextTrimming.CharacterEllipsis, MaxWidth = 320, Margin = new Thickness(0, 2, 0, 0) };
            line.SetResourceReference(TextBlock.ForegroundProperty, "SecondaryTextColor");
            _rows.Children.Add(line);
        }
        _detail.Text = detail ?? "";
        _detail.Visibility = string.IsNullOrEmpty(detail) ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>同一条提示重复出现的次数（2 起显示）。</summary>
    public void SetCount(int count)
    {
        _count.Text = "×" + count;
        _count.Visibility = count > 1 ? Visibility.Visible : Visibility.Collapsed;
    }

    public void SetKind(ToastKind kind)
    {
        _busy.Visibility = Visibility.Collapsed;
        _mark.Visibility = _tinted ? Visibility.Visible : Visibility.Collapsed;
        _mark.SetResourceReference(Shape.FillProperty, kind switch
        {
            ToastKind.Success => "SuccessColor",
            ToastKind.Warning => "WarningColor",
            ToastKind.Error => "DangerColor",
            ToastKind.Ready => "SecondaryTextColor",
            _ => "AccentColor",
        });
    }

    /// <summary>忙碌：圆点换成转圈。</summary>
    public void SetBusy()
    {
        _mark.Visibility = Visibility.Collapsed;
        _busy.Visibility = Visibility.Visible;
    }

    /// <summary>换掉右上角的关闭按钮。</summary>
    public void SetCorner(UIElement element) => _corner.Content = element;

    /// <summary>行内操作（最多两个）；不传参数即清空。点了先执行操作再请求关闭。</summary>
    public void SetActions(string? actionText = null, Action? action = null, string? secondaryText = null, Action? secondary = null)
    {
        _actions.Children.Clear();
        void Add(string? text, Action? act, bool accent)
        {
            if (text is null || act is null) return;
            var button = ToastHost.MakeTextButton(text, accent);
            button.Click += (_, _) => { act(); CloseRequested?.Invoke(); };
            _actions.Children.Add(button);
        }
        Add(actionText, action, true);
        Add(secondaryText, secondary, false);
        _actions.Visibility = _actions.Children.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
    }
}
