/*
 * Three attached string properties share one change handler. It makes sure the element's ToolTip
 * is a private Card and redraws that card from all three current values. Each change re-reads
 * every value, so the properties can be set in any order and give the same tooltip. A card set up
 * earlier is reused, not replaced. The card shows a head line with the title and gesture above a
 * wrapping hint line, and hides whichever part is empty.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace PdfAnnotator;

/// <summary>Attached properties for the two-part tooltip: bold title, key badge, and a
/// secondary-colour hint line. Attach via Style.Setters, e.g.
/// <c>&lt;Setter Property="attached:ScreenTip.Title" Value="打开文档"
/// /&gt;&lt;Setter Property="attached:ScreenTip.Gesture" Value="⌘O" /&gt;
/// &lt;Setter Property="attached:ScreenTip.Text" Value="选择 PDF …" /&gt;</c></summary>
public static class ScreenTip
{
    /// <summary>
    /// Defaults to null, and all three properties use OnChanged, so clearing one also refreshes the
    /// card.
    /// </summary>
    public static readonly DependencyProperty TitleProperty =
        DependencyProperty.RegisterAttached("Title", typeof(string), typeof(ScreenTip), new PropertyMetadata(null, OnChanged));
    public static readonly DependencyProperty GestureProperty =
        DependencyProperty.RegisterAttached("Gesture", typeof(string), typeof(ScreenTip), new PropertyMetadata(null, OnChanged));
    public static readonly DependencyProperty TextProperty =
        DependencyProperty.RegisterAttached("Text", typeof(string), typeof(ScreenTip), new PropertyMetadata(null, OnChanged));

    public static string? GetTitle(DependencyObject d) => (string?)d.GetValue(TitleProperty);
    public static void SetTitle(DependencyObject d, string? value) => d.SetValue(TitleProperty, value);
    public static string? GetGesture(DependencyObject d) => (string?)d.GetValue(GestureProperty);
    public static void SetGesture(DependencyObject d, string? value) => d.SetValue(GestureProperty, value);
    public static string? GetText(DependencyObject d) => (string?)d.GetValue(TextProperty);
    public static void SetText(DependencyObject d, string? value) => d.SetValue(TextProperty, value);

    /// <summary>
    /// Ignores targets that are not FrameworkElements, because ToolTip is a FrameworkElement
    /// property.
    /// </summary>
    private static void OnChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not FrameworkElement fe) return;
        // Overwrites any other ToolTip value, such as a plain string, with a Card; an existing
        // Card is kept and updated.
        if (fe.ToolTip is not Card card)
        {
            card = new Card();
            fe.ToolTip = card;
        }
        card.Show(GetTitle(fe), GetGesture(fe), GetText(fe));
    }

    /// The visual content displayed inside the native ToolTip popup.
    private sealed class Card : StackPanel
    {
        private readonly TextBlock _head = new();
        private readonly TextBlock _body = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 3, 0, 0) };

        public Card()
        {
            MaxWidth = 260;
            Margin = new Thickness(2, 3, 2, 3);
            _head.SetResourceReference(TextBlock.FontSizeProperty, "FontSizeBody");
            _body.SetResourceReference(TextBlock.FontSizeProperty, "FontSizeBody");
            _body.SetResourceReference(TextBlock.ForegroundProperty, "SecondaryTextColor");
            Children.Add(_head);
            Children.Add(_body);
        }

        public void Show(string? title, string? gesture, string? text)
        {
            // Starts from an empty head so runs from an earlier call do not pile up.
            _head.Inlines.Clear();
            if (!string.IsNullOrEmpty(title)) _head.Inlines.Add(new Run(title) { FontWeight = FontWeights.SemiBold });
            if (!string.IsNullOrEmpty(gesture))
            {
                // Adds the three-space gap only after a title run. For example, title "Save" with
                // gesture "Ctrl+S" gives "Save   Ctrl+S", while a gesture alone starts flush.
                var r = new Run((_head.Inlines.Count > 0 ? "   " : "") + gesture);
                r.SetResourceReference(TextElement.ForegroundProperty, "SecondaryTextColor");
                _head.Inlines.Add(r);
            }
            // Collapses the head when both title and gesture are null or empty.
            _head.Visibility = _head.Inlines.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            _body.Text = text ?? "";
            // Collapses the body for null or empty text; if the head is collapsed too, the card
            // shows nothing.
            _body.Visibility = string.IsNullOrEmpty(text) ? Visibility.Collapsed : Visibility.Visible;
            // Only put space between the lines when both are showing.
            _body.Margin = new Thickness(0, _head.Visibility == Visibility.Visible ? 3 : 0, 0, 0);
        }
    }
}
