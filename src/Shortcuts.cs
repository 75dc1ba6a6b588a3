/*
 * Describes the app's keyboard shortcuts as a fixed list of group, action and key-text entries,
 * and renders them as a two-column cheat-sheet window. All() builds the entries with localized
 * labels. ShowSheet groups them in list order and lays out each row as action text plus the key
 * caps that KeyCaps draws. KeyCaps splits a key string first into alternatives on " / ", then
 * through SplitCombo into single keys with a marker string between them, so each key gets its own
 * bordered cap. IsQuestionKey is the Shift+/ test the sheet itself uses to close.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using PdfAnnotator.Localization;

namespace PdfAnnotator;

public static class Shortcuts
    {
        // 把热键串拆成 keys：裸的 '-' 是缩放键的一部分（Ctrl+-），只有键位之间的 '+' 当分隔符
        private const string Joiner = "\x01";

        /// <summary>
        /// Builds a new list on every call, so Loc.T is consulted again each time. The Keys text is
        /// in the format KeyCaps expects: alternatives separated by " / " with spaces, and keys
        /// within one combination joined by '+'. Key texts that contain words also go through
        /// Loc.T; the others are literal. The order of groups in this list sets both their order
        /// and their column in ShowSheet.
        /// </summary>
        public static IReadOnlyList<Entry> All() =>
        [
            new(Loc.T("文件"), Loc.T("打开"), "Ctrl+O"),
            new(Loc.T("文件"), Loc.T("在读：最近读的文档"), "Ctrl+Shift+O"),
            new(Loc.T("文件"), Loc.T("保存标记"), "Ctrl+S"),
            new(Loc.T("文件"), Loc.T("打印"), "Ctrl+P"),
            new(Loc.T("文件"), Loc.T("导出 Markdown"), "Ctrl+Shift+E"),
            new(Loc.T("阅读"), Loc.T("上一页 / 下一页"), "← / →"),
            new(Loc.T("阅读"), Loc.T("向上 / 向下滚动一屏"), "PgUp / PgDn"),
            new(Loc.T("阅读"), Loc.T("第一页 / 最后一页"), "Home / End"),
            new(Loc.T("阅读"), Loc.T("搜索"), "Ctrl+F"),
            new(Loc.T("阅读"), Loc.T("下 / 上一个结果"), "F3 / Shift+F3"),
            new(Loc.T("阅读"), Loc.T("放大 / 缩小"), Loc.T("Ctrl++ / Ctrl+- / Ctrl+滚轮")),
            new(Loc.T("阅读"), Loc.T("缩放到 100%"), "Ctrl+0"),
            new(Loc.T("阅读"), Loc.T("链接跳转后返回"), Loc.T("Alt+← / 鼠标侧键")),
            new(Loc.T("阅读"), Loc.T("全屏 / 退出全屏"), "F11 / Esc"),
            new(Loc.T("编辑"), Loc.T("撤销 / 恢复"), "Ctrl+Z / Ctrl+Y"),
            new(Loc.T("编辑"), Loc.T("复制选中的文字"), "Ctrl+C"),
            new(Loc.T("编辑"), Loc.T("收起选区"), "Esc"),
            new(Loc.T("编辑"), Loc.T("顺时针 / 逆时针旋转"), "Ctrl+R / Ctrl+Shift+R"),
            new(Loc.T("AI 与帮助"), Loc.T("问 AI（有选区时问选中的这段）"), "Alt+Q"),
            new(Loc.T("AI 与帮助"), Loc.T("命令面板：搜所有命令和设置"), "Ctrl+K"),
            new(Loc.T("AI 与帮助"), Loc.T("设置"), "Ctrl+,"),
            new(Loc.T("AI 与帮助"), Loc.T("帮助手册"), "F1"),
            new(Loc.T("AI 与帮助"), Loc.T("这张表"), "?"),
            new(Loc.T("AI 与帮助"), Loc.T("显示 / 收起晾图架"), "Ctrl+Alt+T"),
        ];

        /// <summary>把一组热键渲染成带键帽的样子：键帽描的是屏幕上的键名（+ 号也算一帽）</summary>
        public static FrameworkElement KeyCaps(string keys, double fontSize)
        {
            // Right-aligned so that in ShowSheet's Auto-width key column the caps sit against the
            // row's right edge; the WrapPanel lets a long list of alternatives wrap onto more
            // lines.
            var panel = new WrapPanel { VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Right };
            // The separator includes the surrounding spaces, so "Ctrl++ / Ctrl+-" gives two groups
            // while the '-' and '+' inside each group are left for SplitCombo.
            var groups = keys.Split(" / ", StringSplitOptions.None);
            for (var g = 0; g < groups.Length; g++)
            {
                if (g > 0) panel.Children.Add(Muted("/", fontSize, new Thickness(5, 0, 5, 0)));
                foreach (var key in SplitCombo(groups[g]))
                {
                    // The marker that SplitCombo yields between keys becomes a muted '+', while a
                    // literal "+" key arrives as an ordinary string and gets a cap; "Ctrl++"
                    // therefore renders as a Ctrl cap, a muted plus and a "+" cap.
                    if (key == Joiner) { panel.Children.Add(Muted("+", fontSize, new Thickness(2, 0, 2, 0))); continue; }
                    var label = new TextBlock { Text = key, FontSize = fontSize, VerticalAlignment = VerticalAlignment.Center };
                    label.SetResourceReference(TextBlock.ForegroundProperty, "TextColor");
                    // MinWidth scales with the font, so short keys such as "?" or "0" get caps at
                    // least 1.8 font sizes wide; the thicker bottom border gives the cap a raised
                    // look.
                    var cap = new Border
                    {
                        Child = label,
                        MinWidth = fontSize * 1.8,
                        Padding = new Thickness(6, 1, 6, 2),
                        CornerRadius = DesignTokens.RadiusSmall,
                        BorderThickness = new Thickness(1, 1, 1, 2),
                        Margin = new Thickness(0, 1, 0, 1)
                    };
                    label.HorizontalAlignment = HorizontalAlignment.Center;
                    // Resource references instead of fixed brushes, so the caps follow changes to
                    // these resource keys while the sheet is open.
                    cap.SetResourceReference(Border.BackgroundProperty, "ButtonBackground");
                    cap.SetResourceReference(Border.BorderBrushProperty, "BorderColor");
                    panel.Children.Add(cap);
                }
            }
            return panel;
        }

        /// <summary>
        /// A '+' counts as a separator only when it ends a non-empty key; at i == start it is kept
        /// as the first character of the next key. Trace "Ctrl++": at index 4 "Ctrl" is cut and
        /// start becomes 5; index 5 is a '+' at start, so it stays, and the tail "+" becomes the
        /// last part, giving Ctrl, marker, "+". "Ctrl+-" gives Ctrl, marker, "-".
        /// </summary>
        private static IEnumerable<string> SplitCombo(string combo)
        {
            var parts = new List<string>();
            var start = 0;
            for (var i = 0; i < combo.Length; i++)
            {
                if (combo[i] != '+' || i == start) continue;
                parts.Add(combo[start..i]);
                start = i + 1;
            }
            // The tail is always added, so a combination with no separator such as "F1" or "?"
            // yields just itself, and a trailing separator as in "Ctrl+" leaves an empty tail.
            parts.Add(combo[start..]);
            for (var i = 0; i < parts.Count; i++)
            {
                if (i > 0) yield return Joiner;
                // Empty parts, from an empty combo or the tail after a trailing '+', are shown as
                // "+", so no cap is rendered blank.
                yield return parts[i].Length == 0 ? "+" : parts[i];
            }
        }

        /// <summary>
        /// Builds the dimmed separators, '/' between alternatives and '+' between keys, in the
        /// secondary text colour.
        /// </summary>
        private static TextBlock Muted(string text, double fontSize, Thickness margin)
        {
            var block = new TextBlock
            {
                Text = text, FontSize = fontSize, Margin = margin, VerticalAlignment = VerticalAlignment.Center
            };
            block.SetResourceReference(TextBlock.ForegroundProperty, "SecondaryTextColor");
            return block;
        }

        /// <summary>
        /// Opens non-modal and owned by the given window, so the sheet stays above its owner while
        /// the reader keeps working.
        /// </summary>
        public static void ShowSheet(Window owner)
        {
            // 已经开着就别再开一张
            var existing = Application.Current.Windows.OfType<Window>()
                .FirstOrDefault(w => w.Tag as string == "shortcuts");
            if (existing is not null) { existing.Activate(); return; }
            // 两栏等宽：按顺序前一半的组放左栏，后一半放右栏
            var page = new Grid { Margin = new Thickness(24, 18, 24, 22) };
            page.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            page.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(28) });
            page.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var left = new StackPanel();
            var right = new StackPanel();
            Grid.SetColumn(right, 2);
            page.Children.Add(left);
            page.Children.Add(right);
            // GroupBy keeps groups in order of first appearance in All(), so the list order
            // decides which group lands in which column.
            var groups = All().GroupBy(e => e.Group).ToList();
            for (var gi = 0; gi < groups.Count; gi++)
            {
                // Rounds up, so the left column gets the extra group when the count is odd: 4
                // groups give (4+1)/2 = 2 left and 2 right, while 5 would give 3 left.
                var column = gi < (groups.Count + 1) / 2 ? left : right;
                // The first header in each column gets no top margin so both columns start level;
                // later headers are spaced 16 below the previous group.
                var header = new TextBlock
                {
                    Text = groups[gi].Key, FontWeight = FontWeights.SemiBold, FontSize = DesignTokens.FontSizeCaption,
                    Margin = new Thickness(0, column.Children.Count == 0 ? 0 : 16, 0, 6)
                };
                header.SetResourceReference(TextBlock.ForegroundProperty, "SecondaryTextColor");
                column.Children.Add(header);
                foreach (var entry in groups[gi])
                {
                    var row = new Grid { Margin = new Thickness(0, 3, 0, 3) };
                    row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                    // The action text takes the remaining width and wraps, while the key column
                    // sizes to its caps, so long key lists narrow the description instead of being
                    // clipped.
                    row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                    var action = new TextBlock
                    {
                        Text = entry.Action, VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap,
                        Margin = new Thickness(0, 0, 12, 0)
                    };
                    action.SetResourceReference(TextBlock.ForegroundProperty, "TextColor");
                    row.Children.Add(action);
                    // 一个动作可能有几种键（缩放：Ctrl++ / Ctrl+-）——每一种都描键帽
                    var keys = KeyCaps(entry.Keys, DesignTokens.FontSizeCaption);
                    Grid.SetColumn(keys, 1);
                    row.Children.Add(keys);
                    column.Children.Add(row);
                }
            }
            // Width is fixed and only height follows the content, so the two star columns split
            // the 720 width, less margins and the 28 gap, evenly.
            var win = new Window
            {
                Title = Loc.T("快捷键"), Tag = "shortcuts", Owner = owner, Width = 720,
                SizeToContent = SizeToContent.Height, ResizeMode = ResizeMode.NoResize,
                ShowInTaskbar = false, WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Content = page
            };
            win.SetResourceReference(Control.BackgroundProperty, "BackgroundColor");
            WindowChromeHelper.Attach(win, null, true);
            // A preview handler, so Esc and Shift+/ close the sheet before child elements see
            // them; marking the event handled stops the key from going further.
            win.PreviewKeyDown += (_, e) =>
            {
                if (e.Key == Key.Escape || IsQuestionKey(e)) { e.Handled = true; win.Close(); }
            };
            win.Show();
        }

        /// <summary>
        /// Shift must be the only modifier, so Ctrl+Shift+/ does not count.
        /// </summary>
        public static bool IsQuestionKey(KeyEventArgs e) => e.Key == Key.OemQuestion && Keyboard.Modifiers == ModifierKeys.Shift;

        /// <summary>
        /// Plain display record; Keys is the text that KeyCaps parses, not a bindable gesture.
        /// </summary>
        public sealed record Entry(string Group, string Action, string Keys);
    }
