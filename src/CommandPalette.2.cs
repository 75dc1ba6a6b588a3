/*
 * Provides a full-window overlay with a search box and a list for running commands. Show takes the
 * command list and remembers the focused element, and each text change reruns Filter, which
 * rebuilds the rows and selects the first one. Keys in the box move the selection or execute it,
 * and clicks on a row or on the empty backdrop also act. Execute hides the palette, which restores
 * the earlier focus, then runs the command on a later dispatcher pass.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace PdfAnnotator;

/// <summary>命令面板中的一条：标题、分组、快捷键、检索用关键词 + 执行。</summary>
public sealed record PaletteCommand(string Title, string Group, string Keys, string Keywords,
    Action Run, Func<bool>? IsEnabled = null);

/// <summary>命令面板：按关键词筛选 → ↑↓/回车执行；卡片带投影。</summary>
public sealed class CommandPalette : Grid
{
    private const int MaxResults = 60;
    private readonly TextBox _input;
    private readonly ListBox _list;
    private readonly TextBlock _empty;
    private List<PaletteCommand> _commands = new();
    private IInputElement? _focusBefore;

    public CommandPalette()
    {
        Visibility = Visibility.Collapsed;
        // A transparent rather than null background makes the empty area hit-testable, which the
        // backdrop click relies on.
        Background = Brushes.Transparent;
        // Only a click landing directly on this grid, outside the card, closes the palette; clicks
        // inside the card have a child as OriginalSource.
        MouseDown += (_, e) => { if (ReferenceEquals(e.OriginalSource, this)) Hide(); };

        _input = new TextBox { FontSize = DesignTokens.FontSizeBodyLarge, BorderThickness = new Thickness(0), Background = Brushes.Transparent, Padding = new Thickness(4, 6, 4, 6) };
        _input.SetResourceReference(TextBox.ForegroundProperty, "TextColor");
        Placeholder.SetText(_input, Localization.Loc.T("搜索命令和设置，如「旋转」「夜间」「OCR」"));
        _input.TextChanged += (_, _) => Filter();
        _input.PreviewKeyDown += Input_PreviewKeyDown;

        // Not focusable, so keyboard focus stays in the input and arrow keys keep reaching
        // Input_PreviewKeyDown.
        _list = new ListBox { BorderThickness = new Thickness(0), Background = Brushes.Transparent, MaxHeight = 380, Focusable = false, Padding = new Thickness(0) };
        ScrollViewer.SetHorizontalScrollBarVisibility(_list, ScrollBarVisibility.Disabled);
        _list.SetResourceReference(ItemsControl.ItemContainerStyleProperty, "SidebarListItem");
        _list.PreviewMouseLeftButtonUp += (_, e) =>
        {
            // The click usually lands on an inner TextBlock, whose DataContext is inherited from
            // the row grid that Row sets to the command.
            if ((e.OriginalSource as FrameworkElement)?.DataContext is PaletteCommand c) Execute(c);
        };

        _empty = new TextBlock { Text = Localization.Loc.T("没有找到"), Margin = new Thickness(12, 8, 12, 10), Visibility = Visibility.Collapsed };
        _empty.SetResourceReference(TextBlock.ForegroundProperty, "SecondaryTextColor");

        var hint = new TextBlock { Text = Localization.Loc.T("↑↓ 选择 · Enter 执行 · Esc 关闭"), FontSize = DesignTokens.FontSizeCaption, Margin = new Thickness(12, 6, 12, 2) };
        hint.SetResourceReference(TextBlock.ForegroundProperty, "SecondaryTextColor");

        var inputBorder = new Border
        {
            Child = _input,
            Padding = new Thickness(10, 4, 10, 4),
            BorderThickness = new Thickness(0, 0, 0, 1),
            Margin = new Thickness(0, 0, 0, 6),
        };
        inputBorder.SetResourceReference(Border.BorderBrushProperty, "BorderColor");

        var panel = new Border
        {
            Padding = new Thickness(6, 6, 6, 6),
            CornerRadius = DesignTokens.RadiusFloating,
            BorderThickness = new Thickness(1),
            Child = new StackPanel
            {
                Children =
                {
                    inputBorder,
                    _list,
                    _empty,
                    hint,
                },
            },
        };
        panel.SetResourceReference(Border.BackgroundProperty, "BackgroundColor");
        panel.SetResourceReference(Border.BorderBrushProperty, "BorderColor");

        var glow = new Border
        {
            IsHitTestVisible = false,
            CornerRadius = DesignTokens.RadiusFloating,
            Effect = new DropShadowEffect { BlurRadius = 24, ShadowDepth = 4, Direction = 270, Opacity = 0.25 },
        };
        glow.SetResourceReference(Border.BackgroundProperty, "BackgroundColor");

        var card = new Grid
        {
            Width = 580,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(16, 70, 16, 16),
            Children = { glow, panel },
        };
        Children.Add(card);
    }

    public bool IsOpen => Visibility == Visibility.Visible;

    public void Show(List<PaletteCommand> commands)
    {
        _commands = commands;
        _focusBefore = Keyboard.FocusedElement;
        // Clearing text that is already empty raises no TextChanged, so Filter is called
        // explicitly to rebuild the list from the new commands.
        _input.Text = string.Empty;
        Filter();
        Visibility = Visibility.Visible;
        // Focus is queued at Input priority so it runs after the visibility change has been
        // processed; a collapsed input cannot take focus.
        Dispatcher.BeginInvoke(() => _input.Focus(), System.Windows.Threading.DispatcherPriority.Input);
    }

    public void Hide()
    {
        if (!IsOpen) return;
        Visibility = Visibility.Collapsed;
        // Focus is handed back only to an element that is still visible; otherwise it is left
        // where it is.
        if (_focusBefore is UIElement el && el.IsVisible) el.Focus();
    }

    private void Filter()
    {
        // Tokens are split on spaces with empties removed, so "  rot  page " yields "rot" and
        // "page", and whitespace-only input yields no tokens and lists every enabled command.
        var tokens = _input.Text.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // A null IsEnabled counts as enabled; disabled commands are dropped before matching, and
        // the predicate is re-evaluated on every keystroke.
        IEnumerable<PaletteCommand> candidates = _commands.Where(c => c.IsEnabled?.Invoke() ?? true);
        if (tokens.Length > 0)
        {
            candidates = candidates
                .Select(c => (c, text: $"{c.Title} {c.Group} {c.Keywords} {c.Keys}"))
                .Where(x => tokens.All(t => x.text.Contains(t, StringComparison.OrdinalIgnoreCase)))
                .OrderBy(x => x.c.Title.StartsWith(tokens[0], StringComparison.OrdinalIgnoreCase) ? 0
                    : x.c.Title.Contains(tokens[0], StringComparison.OrdinalIgnoreCase) ? 1 : 2)
                .Select(x => x.c);
        }

        var results = candidates.Take(MaxResults).ToList();
        _list.Items.Clear();
        foreach (var c in results) _list.Items.Add(Row(c));
        // The first result is preselected so Enter works at once; with no results the list hides
        // and the empty message shows instead.
        _list.SelectedIndex = results.Count > 0 ? 0 : -1;
        _list.Visibility = results.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        _empty.Visibility = results.Count > 0 ? Visibility.Collapsed : Visibility.Visible;
    }

    private static ListBoxItem Row(PaletteCommand c)
    {
        // Putting the command in DataContext on both the grid and the item lets both mouse clicks
        // and the Enter key recover it.
        var grid = new Grid { DataContext = c, Background = Brushes.Transparent };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var left = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        var title = new TextBlock { Text = c.Title, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
        title.SetResourceReference(TextBlock.ForegroundProperty, "TextColor");
        var group = new TextBlock { Text = c.Group, FontSize = DesignTokens.FontSizeCaption, Margin = new Thickness(10, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        group.SetResourceReference(TextBlock.ForegroundProperty, "SecondaryTextColor");
        left.Children.Add(title);
        left.Children.Add(group);
        grid.Children.Add(left);
        if (c.Keys.Length > 0)
        {
            var keys = Shortcuts.KeyCaps(c.Keys, DesignTokens.FontSizeCaption);
            keys.Margin = new Thickness(12, 0, 0, 0);
            Grid.SetColumn(keys, 1);
            grid.Children.Add(keys);
        }
        return new ListBoxItem { Content = grid, DataContext = c };
    }

    /// <summary>
    /// Handled in the preview phase so the TextBox does not also act on these keys; Enter is marked
    /// handled even when nothing is selected.
    /// </summary>
    private void Input_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        switch (e.Key)
        {
            case Key.Down: Move(1); e.Handled = true; break;
            case Key.Up: Move(-1); e.Handled = true; break;
            case Key.Enter:
                if (_list.SelectedItem is ListBoxItem { DataContext: PaletteCommand c }) Execute(c);
                e.Handled = true; break;
            case Key.Escape: Hide(); e.Handled = true; break;
        }
    }

    private void Move(int step)
    {
        int n = _list.Items.Count;
        if (n == 0) return;
        // Wraps around: with 5 rows, Up from index 0 gives (0-1+5)%5=4, and Down from 4 gives 0.
        _list.SelectedIndex = (_list.SelectedIndex + step + n) % n;
        _list.ScrollIntoView(_list.SelectedItem);
    }

    private void Execute(PaletteCommand c)
    {
        // Hiding first restores the earlier focus before the command runs. The command itself is
        // queued so it runs after the palette has collapsed, and any exception it throws is logged
        // instead of escaping to the dispatcher.
        Hide();
        Dispatcher.BeginInvoke(() =>
        {
            try { c.Run(); }
            catch (Exception ex) { Logger.LogError($"命令面板执行「{c.Title}」失败", ex); }
        }, System.Windows.Threading.DispatcherPriority.Input);
    }
}
