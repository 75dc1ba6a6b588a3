/*
 * Overlay that narrows a command list as the user types and runs the chosen command. Show stores
 * the list and remembers which element had keyboard focus. Every text change reruns Filter, which
 * rebuilds the ListBox as group header items mixed with command rows and selects the first command
 * row. Arrow keys in the search box move the selection through Move and NextRow, which tell
 * headers apart from rows by checking for a PaletteCommand DataContext. Execute and Escape both go
 * through Hide, which gives focus back, and the command itself runs later on the dispatcher.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using PdfAnnotator.Localization;

namespace PdfAnnotator;

/// <summary>
///     命令面板：一个搜索框 + 可执行命令列表。输入即按标题/分组/关键词/快捷键
///     过滤并排名，回车或单击执行。
///     执行前会先 Hide()，被执行的命令弹出的对话框因此永远不会被面板盖住。
/// </summary>
public sealed class CommandPalette : Grid
{
    /// <summary>
    /// Limit passed to ranking only; when the query is empty, the list of commands is not capped by
    /// it.
    /// </summary>
    private const int MaxResults = 80;
    private readonly TextBox _input;
    private readonly ListBox _list;
    private readonly TextBlock _empty;
    /// <summary>
    /// Element that had keyboard focus when Show was called; Hide gives focus back to it.
    /// </summary>
    private IInputElement? _focusBefore;
    private List<PaletteCommand> _commands = [];

    public CommandPalette()
    {
        Visibility = Visibility.Collapsed;
        // A transparent brush, unlike a null one, makes the whole overlay hit-testable, so clicks
        // outside the box reach the MouseDown handler with this grid as OriginalSource.
        Background = Brushes.Transparent;
        // 命令面板：点面板外关闭
        MouseDown += (_, e) =>
        {
            if (e.OriginalSource == this) Hide();
        };

        var searchIcon = new Path
        {
            Width = 14, Height = 14, Stretch = Stretch.Uniform, StrokeThickness = 1.6,
            Margin = new Thickness(10, 0, 6, 0), VerticalAlignment = VerticalAlignment.Center
        };
        searchIcon.SetResourceReference(Path.DataProperty, "SearchIcon");
        searchIcon.SetResourceReference(Shape.StrokeProperty, "SecondaryTextColor");
        _input = new TextBox
        {
            FontSize = DesignTokens.FontSizeBodyLarge, BorderThickness = new Thickness(0),
            Background = Brushes.Transparent, VerticalContentAlignment = VerticalAlignment.Center
        };
        _input.SetResourceReference(Control.ForegroundProperty, "TextColor");
        Placeholder.SetText(_input, Loc.T("搜索功能和设置"));
        _input.TextChanged += (_, _) => Filter();
        _input.PreviewKeyDown += Input_PreviewKeyDown;
        var searchRow = new DockPanel { Height = 34 };
        DockPanel.SetDock(searchIcon, Dock.Left);
        searchRow.Children.Add(searchIcon);
        searchRow.Children.Add(_input);
        var searchBox = new Border
        {
            Child = searchRow, CornerRadius = DesignTokens.RadiusSmall,
            Margin = new Thickness(0, 0, 0, 4)
        };
        searchBox.SetResourceReference(Border.BackgroundProperty, "SearchFieldBackground");
        // Not focusable, so keyboard focus stays in the search box and the arrow keys are handled
        // by Input_PreviewKeyDown instead of the ListBox.
        _list = new ListBox
        {
            BorderThickness = new Thickness(0), Background = Brushes.Transparent,
            Focusable = false, MaxHeight = 440, Padding = new Thickness(0)
        };
        ScrollViewer.SetHorizontalScrollBarVisibility(_list, ScrollBarVisibility.Disabled);
        _list.SetResourceReference(ItemsControl.ItemContainerStyleProperty, "SidebarListItem");
        _list.PreviewMouseLeftButtonUp += (_, e) =>
        {
            // 单击内容 TextBlock 时 OriginalSource 是 TextBlock，DataContext 在
            // 宿主 Grid 上——经 FrameworkElement 接口取，统一两种命中情况
            if ((e.OriginalSource as FrameworkElement)?.DataContext is PaletteCommand c) Execute(c);
        };
        _empty = new TextBlock { Text = Loc.T("没有找到"), Margin = new Thickness(10, 8, 10, 8), Visibility = Visibility.Collapsed };
        _empty.SetResourceReference(TextBlock.ForegroundProperty, "SecondaryTextColor");
        var content = new StackPanel();
        content.Children.Add(searchBox);
        content.Children.Add(_list);
        content.Children.Add(_empty);
        var panel = new Border
        {
            Child = content, Padding = new Thickness(6), CornerRadius = DesignTokens.RadiusLarge,
            BorderThickness = new Thickness(1)
        };
        panel.SetResourceReference(Border.BackgroundProperty, "BackgroundColor");
        panel.SetResourceReference(Border.BorderBrushProperty, "BorderColor");
        var shadow = new Border
        {
            IsHitTestVisible = false, CornerRadius = DesignTokens.RadiusLarge,
            Effect = new System.Windows.Media.Effects.DropShadowEffect
                { BlurRadius = 14, ShadowDepth = 3, Direction = 270, Opacity = 0.22 }
        };
        shadow.SetResourceReference(Border.BackgroundProperty, "BackgroundColor");
        var box = new Grid
            { Width = 520, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(16, 70, 16, 16) };
        // The shadow border is added before the panel so it draws underneath it, and it ignores
        // hit testing so clicks fall through to the panel.
        box.Children.Add(shadow);
        box.Children.Add(panel);
        Children.Add(box);
    }

    public bool IsOpen => Visibility == Visibility.Visible;

    public void Show(List<PaletteCommand> commands)
    {
        _commands = commands;
        _focusBefore = Keyboard.FocusedElement;
        // Setting the text raises TextChanged only if the box was not already empty, so Filter is
        // also called explicitly on the next line.
        _input.Text = string.Empty;
        Filter();
        Visibility = Visibility.Visible;
        // Focus is deferred to Input priority so it runs after the visibility change has been
        // processed.
        Dispatcher.BeginInvoke(() => _input.Focus(), System.Windows.Threading.DispatcherPriority.Input);
    }

    public void Hide()
    {
        // Repeated calls, such as Escape followed by a click, do nothing after the first, so focus
        // is not moved twice.
        if (!IsOpen) return;
        Visibility = Visibility.Collapsed;
        // Focus is restored only if the earlier element is still visible; otherwise it is left
        // where it is.
        if (_focusBefore is UIElement e && e.IsVisible) e.Focus();
    }

    private void Filter()
    {
        // The query becomes space-separated tokens, so "  save  as " gives ["save", "as"] and a
        // blank query gives none.
        var tokens = _input.Text.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // An IsEnabled of null counts as enabled; the delegate is called again on every filter
        // pass.
        var enabled = _commands.Where(c => c.IsEnabled?.Invoke() ?? true);
        List<PaletteCommand> ranked;
        if (tokens.Length == 0)
        {
            // With no query, every enabled command that is not SearchOnly is listed in its given
            // order, without ranking.
            ranked = enabled.Where(c => !c.SearchOnly).ToList();
        }
        else
        {
            ranked = PaletteCommand.Rank(enabled, tokens, MaxResults);
        }
        _list.Items.Clear();
        // A header is emitted whenever the group differs from the previous row's group, so a group
        // that appears in two separate runs gets two headers.
        string? lastGroup = null;
        foreach (var c in ranked)
        {
            if (c.Group != lastGroup)
            {
                // The first header gets a smaller top padding because nothing sits above it.
                _list.Items.Add(Header(c.Group, lastGroup == null));
                lastGroup = c.Group;
            }
            _list.Items.Add(Row(c));
        }
        // With [header, command, command], NextRow(-1, 1) returns 1; it returns -1 when there are
        // no command rows, which leaves nothing selected.
        _list.SelectedIndex = NextRow(-1, 1);
        // Scrolling to item 0 rather than to the selection keeps the first group header visible.
        if (_list.SelectedItem != null) _list.ScrollIntoView(_list.Items[0]);
        _list.Visibility = ranked.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        _empty.Visibility = ranked.Count > 0 ? Visibility.Collapsed : Visibility.Visible;
    }

    private static ListBoxItem Header(string text, bool first)
    {
        var label = new TextBlock { Text = text, FontSize = DesignTokens.FontSizeCaption };
        label.SetResourceReference(TextBlock.ForegroundProperty, "SecondaryTextColor");
        return new ListBoxItem
        {
            Content = label,
            Focusable = false, IsHitTestVisible = false,
            Padding = new Thickness(10, first ? 4 : 10, 10, 4)
        };
    }

    private static ListBoxItem Row(PaletteCommand c)
    {
        // The transparent background makes the empty space beside the title clickable; the
        // TextBlocks inherit this DataContext, which the mouse-up handler reads.
        var grid = new Grid { DataContext = c, Background = Brushes.Transparent };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var title = new TextBlock
        {
            Text = c.Title, FontSize = DesignTokens.FontSizeBodyLarge,
            VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis
        };
        title.SetResourceReference(TextBlock.ForegroundProperty, "TextColor");
        grid.Children.Add(title);
        // The shortcut column is added only for commands that have key text.
        if (c.Keys.Length > 0)
        {
            var keys = new TextBlock
            {
                Text = c.Keys, FontSize = DesignTokens.FontSizeBody, Margin = new Thickness(12, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            keys.SetResourceReference(TextBlock.ForegroundProperty, "SecondaryTextColor");
            Grid.SetColumn(keys, 1);
            grid.Children.Add(keys);
        }
        // The DataContext is also set on the item itself, which is what the Enter handler, NextRow
        // and Move inspect.
        return new ListBoxItem { Content = grid, DataContext = c, Padding = new Thickness(10, 7, 10, 7) };
    }

    private void Input_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        switch (e.Key)
        {
            case Key.Down:
                Move(1); e.Handled = true; break;
            case Key.Up:
                Move(-1); e.Handled = true; break;
            case Key.Enter:
                // Enter with no selected row, for example when nothing matches, runs nothing but
                // is still marked handled.
                if ((_list.SelectedItem as ListBoxItem)?.DataContext is PaletteCommand c) Execute(c);
                e.Handled = true; break;
            case Key.Escape:
                Hide(); e.Handled = true; break;
        }
    }

    /// <summary>
    /// Returns the index of the nearest command row stepping from `from` in direction `step`,
    /// wrapping around the list, or -1 if there is none.
    /// </summary>
    private int NextRow(int from, int step)
    {
        var count = _list.Items.Count;
        // At most count steps visit each item once; an empty list skips the loop, so the modulo
        // never divides by zero.
        for (var i = 1; i <= count; i++)
        {
            // The double modulo keeps negative values in range: with count 5, from 0 and step -1,
            // (-1 % 5 + 5) % 5 = 4, which wraps to the last item.
            var idx = ((from + step * i) % count + count) % count;
            if (_list.Items[idx] is ListBoxItem { DataContext: PaletteCommand }) return idx;
        }
        return -1;
    }

    private void Move(int step)
    {
        var next = NextRow(_list.SelectedIndex, step);
        if (next < 0) return;
        _list.SelectedIndex = next;
        // 上移到某分组的第一行时也露出分组标题（否则标题被裁掉）
        var idx = step < 0 && next > 0 && _list.Items[next - 1] is ListBoxItem { DataContext: not PaletteCommand } ? next - 1 : next;
        _list.ScrollIntoView(_list.Items[idx]);
    }

    private void Execute(PaletteCommand c)
    {
        // Hide runs first, so focus is already back on the earlier element when the command
        // starts.
        Hide();
        // 执行放到下一轮派发，面板先收起
        Dispatcher.BeginInvoke(() =>
        {
            try
            {
                c.Run();
            }
            catch (Exception ex)
            {
                // Exceptions from a command are logged and not rethrown, so a failing command does
                // not escape the dispatcher callback.
                Logger.LogError($"命令面板执行「{c.Title}」失败", ex);
            }
        }, System.Windows.Threading.DispatcherPriority.Input);
    }
}
