/*
 * Holds the app's built-in shortcut table and turns it into on-screen key caps and a small,
 * non-modal window that lists them. The table is rebuilt on every call to All, so its group and
 * action names pass through Loc.T at that moment. ShowSheet groups the entries, splits the groups
 * over two columns and draws each key string with KeyCaps. KeyCaps uses SplitCombo to cut a combo
 * into keys and joiners, and Muted to draw the thin "/" and "+" separators. Only one sheet window
 * is kept open, found by its Tag.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using PdfAnnotator.Localization;

namespace PdfAnnotator;

/// <summary>内置快捷键的权威表。
///
/// 分组复用菜单栏的顶层菜单名（「文件 / 阅读 / 编辑」），加上本来就成行的「AI 与帮助」；
/// 组名照旧是中文，按界面语言走词表切换。动作名进 L10n 词表。
/// ShowSheet 弹出一个小窗口显示这张表；Esc / ? 收起。</summary>
public static class Shortcuts
{
    /// <summary>
    /// Group and Action are display text that is already localized. Keys is a display string: " / "
    /// separates alternatives and '+' joins the keys of one combo; KeyCaps relies on exactly this
    /// format.
    /// </summary>
    public sealed record Entry(string Group, string Action, string Keys);

    /// <summary>界面文字的动作名见 L10n 对照表。</summary>
    public static IReadOnlyList<Entry> All() => new[]
    {
        new Entry(Loc.T("文件"), Loc.T("打开"), "Ctrl+O"),
        new Entry(Loc.T("文件"), Loc.T("在读：最近读的书"), "Ctrl+Shift+O"),
        new Entry(Loc.T("文件"), Loc.T("保存标记"), "Ctrl+S"),
        new Entry(Loc.T("文件"), Loc.T("打印"), "Ctrl+P"),
        new Entry(Loc.T("文件"), Loc.T("导出 Markdown"), "Ctrl+Shift+E"),
        new Entry(Loc.T("阅读"), Loc.T("搜索"), "Ctrl+F"),
        new Entry(Loc.T("阅读"), Loc.T("下 / 上一个结果"), "F3 / Shift+F3"),
        new Entry(Loc.T("阅读"), Loc.T("放大 / 缩小"), Loc.T("Ctrl++ / Ctrl+- / Ctrl+滚轮")),
        new Entry(Loc.T("阅读"), Loc.T("缩放到 100%"), "Ctrl+0"),
        new Entry(Loc.T("阅读"), Loc.T("链接跳转后返回"), Loc.T("Alt+← / 鼠标侧键")),
        new Entry(Loc.T("阅读"), Loc.T("全屏 / 退出全屏"), "F11 / Esc"),
        new Entry(Loc.T("编辑"), Loc.T("撤销 / 恢复"), "Ctrl+Z / Ctrl+Y"),
        new Entry(Loc.T("编辑"), Loc.T("复制选中的文字"), "Ctrl+C"),
        new Entry(Loc.T("编辑"), Loc.T("收起选区"), "Esc"),
        new Entry(Loc.T("编辑"), Loc.T("顺时针 / 逆时针旋转"), "Ctrl+R / Ctrl+Shift+R"),
        new Entry(Loc.T("AI 与帮助"), Loc.T("问 AI（有选区时问选中的这段）"), "Alt+Q"),
        new Entry(Loc.T("AI 与帮助"), Loc.T("命令面板：搜所有命令和设置"), "Ctrl+K"),
        new Entry(Loc.T("AI 与帮助"), Loc.T("设置"), "Ctrl+,"),
        new Entry(Loc.T("AI 与帮助"), Loc.T("帮助手册"), "F1"),
        new Entry(Loc.T("AI 与帮助"), Loc.T("这张表"), "?"),
        new Entry(Loc.T("AI 与帮助"), Loc.T("显示 / 收起晾图架"), "Ctrl+Alt+T"),
    };

    /// <summary>把一条 "Ctrl+Shift+O" 排成一串键帽：每个键一个方框，键之间是细的 "+"，
    /// 「或」那一格是斜杠分隔。</summary>
    public static FrameworkElement KeyCaps(string keys, double fontSize)
    {
        // Right alignment makes the caps line up against the right edge of the Auto column they
        // sit in inside ShowSheet rows.
        var wrap = new WrapPanel { VerticalAlignment = VerticalAlignment.Center,
                                   HorizontalAlignment = HorizontalAlignment.Right };
        // The separator includes the spaces, so a bare '/' inside a combo is not a separator. For
        // example, "F3 / Shift+F3" becomes two combos and is drawn as F3, a muted "/", Shift, a
        // muted "+", and F3.
        var combos = keys.Split(" / ");
        for (int ci = 0; ci < combos.Length; ci++)
        {
            if (ci > 0)
                wrap.Children.Add(Muted("/", fontSize, new Thickness(5, 0, 5, 0)));
            foreach (var part in SplitCombo(combos[ci]))
            {
                // The Joiner marker from SplitCombo becomes a thin muted plus sign. Every other
                // part is a real key and gets its own cap.
                if (part == Joiner)
                { wrap.Children.Add(Muted("+", fontSize, new Thickness(2, 0, 2, 0))); continue; }
                var label = new TextBlock { Text = part, FontSize = fontSize, HorizontalAlignment = HorizontalAlignment.Center,
                                            VerticalAlignment = VerticalAlignment.Center };
                // Resource references are looked up dynamically, so the caps follow a theme change
                // without being rebuilt.
                label.SetResourceReference(TextBlock.ForegroundProperty, "TextColor");
                // MinWidth keeps one-character keys such as "?" or "+" from producing very narrow
                // caps. The thicker bottom border gives the cap its raised look.
                var cap = new Border
                {
                    MinWidth = fontSize * 1.8,
                    Padding = new Thickness(6, 1, 6, 2),
                    CornerRadius = DesignTokens.RadiusSmall,
                    BorderThickness = new Thickness(1, 1, 1, 2),
                    Margin = new Thickness(0, 1, 0, 1),
                    Child = label,
                };
                cap.SetResourceReference(Border.BackgroundProperty, "ButtonBackground");
                cap.SetResourceReference(Border.BorderBrushProperty, "BorderColor");
                wrap.Children.Add(cap);
            }
        }
        return wrap;
    }

    private const string Joiner = "\u0001";   // "+" 连接符的占位，KeyCaps 排版时画成细文字

    // 按 '+' 切开且保留连接符：表里 "+" 自己就是个键（放大 "Ctrl++" → [Ctrl, +]），直接 Split('+') 会切出空串。
    private static IEnumerable<string> SplitCombo(string combo)
    {
        // A '+' at the start of a segment is taken as a key, not a separator. Trace for "Ctrl++":
        // i=4 cuts "Ctrl" and sets start=5; at i=5, i==start, so it is skipped; the tail "+" is
        // added. The result is [Ctrl, Joiner, +].
        var parts = new List<string>();
        int start = 0;
        for (int i = 0; i < combo.Length; i++)
        {
            if (combo[i] != '+' || i == start) continue;   // 开头的 '+' 就是个键
            parts.Add(combo[start..i]);
            start = i + 1;
        }
        // The tail is empty when the combo ends in a lone joining '+', as in "Ctrl+". The empty
        // part is turned back into the "+" key below.
        parts.Add(combo[start..]);
        for (int i = 0; i < parts.Count; i++)
        {
            // A joiner goes only between parts, never before the first part or after the last.
            if (i > 0) yield return Joiner;
            yield return parts[i].Length == 0 ? "+" : parts[i];
        }
    }

    /// <summary>
    /// Used only for the "/" and "+" separators, in the secondary text colour.
    /// </summary>
    private static TextBlock Muted(string text, double fontSize, Thickness margin)
    {
        var tb = new TextBlock { Text = text, FontSize = fontSize, Margin = margin,
                                 VerticalAlignment = VerticalAlignment.Center };
        tb.SetResourceReference(TextBlock.ForegroundProperty, "SecondaryTextColor");
        return tb;
    }

    /// <summary>快捷键表的窗口版：已经开着就激活它，否则按分组排成两列显示。</summary>
    public static void ShowSheet(Window owner)
    {
        // The Tag "shortcuts" marks the sheet window. Calling this again while one is open brings
        // that window forward instead of opening a second one.
        var existing = Application.Current.Windows.OfType<Window>()
            .FirstOrDefault(w => w.Tag as string == "shortcuts");
        if (existing != null) { existing.Activate(); return; }

        var grid = new Grid { Margin = new Thickness(24, 18, 24, 22) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // The middle column is a fixed 28-pixel gutter. The right panel goes in column 2, and the
        // left panel stays in the default column 0.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(28) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var left = new StackPanel();
        var right = new StackPanel();
        Grid.SetColumn(right, 2);
        grid.Children.Add(left);
        grid.Children.Add(right);

        // 分组对半分到左右两列，分组头不跨列。
        var groups = All().GroupBy(e => e.Group).ToList();
        for (int g = 0; g < groups.Count; g++)
        {
            // The first (Count+1)/2 groups go on the left. With the four groups in All, the first
            // two go left and the last two go right; with three groups it would be two and one.
            // GroupBy keeps the order in which groups first appear, so the columns follow the
            // table order.
            StackPanel col = g < (groups.Count + 1) / 2 ? left : right;
            var header = new TextBlock
            {
                Text = groups[g].Key,
                FontWeight = FontWeights.SemiBold,
                FontSize = DesignTokens.FontSizeCaption,
                Margin = new Thickness(0, col.Children.Count == 0 ? 0 : 16, 0, 6)
            };
            header.SetResourceReference(TextBlock.ForegroundProperty, "SecondaryTextColor");
            col.Children.Add(header);
            foreach (var entry in groups[g])
            {
                var row = new Grid { Margin = new Thickness(0, 3, 0, 3) };
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                // The action text takes the star column and wraps, while the key caps keep their
                // natural width.
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                var action = new TextBlock { Text = entry.Action, VerticalAlignment = VerticalAlignment.Center,
                                             TextWrapping = TextWrapping.Wrap,
                                             Margin = new Thickness(0, 0, 12, 0) };
                action.SetResourceReference(TextBlock.ForegroundProperty, "TextColor");
                row.Children.Add(action);
                var keys = KeyCaps(entry.Keys, DesignTokens.FontSizeCaption);
                Grid.SetColumn(keys, 1);
                row.Children.Add(keys);
                col.Children.Add(row);
            }
        }

        // The width is fixed and the height follows the content. Show (below) does not block, so
        // this method returns while the sheet stays open.
        var win = new Window
        {
            Title = Loc.T("快捷键"),
            Tag = "shortcuts",
            Owner = owner,
            Width = 720,
            SizeToContent = SizeToContent.Height,
            ResizeMode = ResizeMode.NoResize,
            ShowInTaskbar = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Content = grid
        };
        win.SetResourceReference(Control.BackgroundProperty, "BackgroundColor");
        WindowChromeHelper.Attach(win);
        win.PreviewKeyDown += (_, e) =>
        {
            // PreviewKeyDown tunnels down before the focused element sees the key, so Esc and ?
            // close the sheet from anywhere inside it. Setting Handled stops the key from going
            // further. IsQuestionKey counts Shift alone, so Ctrl+Shift with the same key does not
            // close the sheet.
            if (e.Key == Key.Escape || IsQuestionKey(e)) { e.Handled = true; win.Close(); }
        };
        win.Show();
    }

    // "?" 键：Shift + /（OemQuestion）。
    public static bool IsQuestionKey(System.Windows.Input.KeyEventArgs e) =>
        e.Key is System.Windows.Input.Key.Oem2
        && System.Windows.Input.Keyboard.Modifiers == System.Windows.Input.ModifierKeys.Shift;
}
