using System;
using PdfAnnotator.Localization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Effects;

namespace PdfAnnotator;

/// A document operation shown above the toasts while its worker runs, with its
/// own progress bar. ProgressCard is just its visual; start and progress go
/// through ProgressTask.
public sealed class ProgressCard : Grid
{
    private readonly TextBlock _title;
    private readonly TextBlock _count;
    private readonly ProgressBar _bar;
    private readonly Button _cancel;

    public event Action? CancelRequested;

    public ProgressCard(string title, bool cancellable)
    {
        _title = new TextBlock { VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
        // The count beside the bar shows the progress as a number.
        _count = new TextBlock { VerticalAlignment = VerticalAlignment.Center, Margin = new(10, 0, 0, 0) };
        // Starts indeterminate until a total arrives; the 0 to 1 range matches the fraction
        // SetProgress writes.
        _bar = new ProgressBar
        {
            Height = 4, Minimum = 0, Maximum = 1, IsIndeterminate = true,
            VerticalAlignment = VerticalAlignment.Center
        };
        Width = 320;
        Margin = new(0, 6, 0, 0);
        UseLayoutRounding = true;

        // Drawn on a same-rounded shadow layer so the card's own rounded fill
        // and border keep drawing whole and anti-aliased.
        Border shadow = new() { CornerRadius = DesignTokens.RadiusLarge,
            Effect = new DropShadowEffect { BlurRadius = 14, ShadowDepth = 2, Direction = 270, Opacity = 0.28 } };
        shadow.SetResourceReference(Border.BackgroundProperty, "ToolbarBackgroundBrush");
        Border card = new()
        {
            Padding = new(14, 10, 8, 12), CornerRadius = DesignTokens.RadiusLarge,
            BorderThickness = new(1)
        };
        card.SetResourceReference(Border.BackgroundProperty, "ToolbarBackgroundBrush");
        card.SetResourceReference(Border.BorderBrushProperty, "BorderColor");
        Children.Add(shadow);
        Children.Add(card);

        _title.Text = title;
        _title.FontSize = DesignTokens.FontSizeBodyLarge;
        _title.SetResourceReference(TextBlock.ForegroundProperty, "TextColor");
        _count.FontSize = DesignTokens.FontSizeBody;
        _count.SetResourceReference(TextBlock.ForegroundProperty, "SecondaryTextColor");

        _cancel = ToastHost.MakeTextButton(Loc.T("取消"), false);
        _cancel.Margin = new(4, 0, 0, 0);
        _cancel.Visibility = cancellable ? Visibility.Visible : Visibility.Collapsed;
        // Disabled after one click so the cancel is raised once; the title changes at once because
        // the worker may take a while to stop.
        _cancel.Click += (_, _) =>
        {
            _cancel.IsEnabled = false;
            _title.Text = Loc.T("正在取消…");
            CancelRequested?.Invoke();
        };

        Grid titleRow = new();
        titleRow.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
        titleRow.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        Grid.SetColumn(_cancel, 1);
        titleRow.Children.Add(_title);
        titleRow.Children.Add(_cancel);

        // Aligned together whether or not the count is showing, so the card
        // does not resize when it starts or stops.
        Grid barRow = new() { Margin = new(0, 8, 6, 0) };
        barRow.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
        barRow.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        Grid.SetColumn(_count, 1);
        barRow.Children.Add(_bar);
        barRow.Children.Add(_count);

        StackPanel stack = new();
        stack.Children.Add(titleRow);
        stack.Children.Add(barRow);
        card.Child = stack;
    }

    /// <summary>
    /// A total of zero or less means unknown: the bar goes indeterminate and the count clears. For
    /// 3 of 12 the bar sits at 0.25 and reads "3 / 12"; done past total is clamped to a full bar.
    /// </summary>
    public void SetProgress(int done, int total)
    {
        _bar.IsIndeterminate = total <= 0;
        if (total > 0) _bar.Value = Math.Clamp((double)done / total, 0d, 1d);
        _count.Text = total > 0 ? $"{done} / {total}" : string.Empty;
    }
}
