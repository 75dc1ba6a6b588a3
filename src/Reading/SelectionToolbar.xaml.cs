using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using PdfAnnotator.Annotations;
using PdfAnnotator.Localization;

namespace PdfAnnotator.Reading;

public partial class SelectionToolbar : UserControl
{
    /// <summary>A highlight button was clicked; the host toggles that color.</summary>
    public event Action<string>? HighlightRequested;
    public event Action? UnderlineRequested, ClearRequested, CopyRequested, TranslateRequested, NoteRequested;
    public event Action<FrameworkElement>? AskRequested;

    // One button per highlighter color, with the ring that marks it as on; the translation line's
    // error state keeps the action behind its fix button.
    private readonly List<(string Color, System.Windows.Shapes.Ellipse Ring, Button Button)> _swatches = [];
    private Action? _translationFix;

    public SelectionToolbar()
    {
        InitializeComponent();
        var names = new[] { Loc.T("黄色高亮"), Loc.T("绿色高亮"), Loc.T("粉色高亮"), Loc.T("蓝色高亮") };
        var colors = AnnotationPalette.HighlighterColors();
        // With more colors than names, the extra swatches reuse the last name; extra names go
        // unused.
        for (var i = 0; i < colors.Count; i++)
            AddSwatch(colors[i], names[Math.Min(i, names.Length - 1)]);
        // The bar floats over the document without taking focus, but a stray click on the gaps
        // between buttons still bubbles to the document behind it and clears the selection — so
        // swallow mouse-downs here.
        MouseLeftButtonDown += (_, e) => e.Handled = true;
    }

    /// <summary>List swatch: a color-filled ring; the pressed one shows a second (text-colored)
    /// ring just outside it.</summary>
    private void AddSwatch(string color, string name)
    {
        var fill = TextHighlight.ParseColor(color);
        var ring = new System.Windows.Shapes.Ellipse
        {
            Width = 14, Height = 14,
            Fill = new SolidColorBrush(fill), StrokeThickness = 1
        };
        ring.SetResourceReference(System.Windows.Shapes.Shape.StrokeProperty, "ToolbarBorderBrush");
        var outer = new System.Windows.Shapes.Ellipse
        {
            Width = 20, Height = 20,
            StrokeThickness = 1.5,
            Visibility = Visibility.Hidden
        };
        outer.SetResourceReference(System.Windows.Shapes.Shape.StrokeProperty, "TextColor");
        var wrap = new Grid();
        // Outer ring goes in first so the filled ring draws on top of it.
        wrap.Children.Add(outer);
        wrap.Children.Add(ring);
        var btn = new Button { Content = wrap, Padding = new Thickness(0), Width = 22 };
        btn.SetResourceReference(FrameworkElement.StyleProperty, "FloatingBarButton");
        ScreenTip.SetTitle(btn, name);
        btn.Click += (_, e) =>
        {
            // Marked handled so the click does not bubble on to the document behind the bar.
            e.Handled = true;
            HighlightRequested?.Invoke(color);
        };
        SwatchPanel.Children.Add(btn);
        _swatches.Add((color, outer, btn));
    }

    /// <summary>The marks already on the current selection → which buttons show their on state.</summary>
    public void SetState(string? highlightColor, bool underlined, bool hasMarks)
    {
        foreach (var (color, ring, btn) in _swatches)
        {
            // Case-insensitive match; a null highlightColor turns every ring off.
            var on = string.Equals(color, highlightColor, StringComparison.OrdinalIgnoreCase);
            // Hidden rather than Collapsed keeps the 20-px ring's space in the grid, so the swatch
            // does not resize when toggled.
            ring.Visibility = on ? Visibility.Visible : Visibility.Hidden;
            ScreenTip.SetText(btn, on ? Loc.T("再次点击取消高亮") : null);
        }
        // The on state is carried in Tag as "on"; null means off.
        UnderlineButton.Tag = underlined ? "on" : null;
        ScreenTip.SetText(UnderlineButton, underlined ? Loc.T("再次点击取消下划线") : null);
        ClearButton.Visibility = hasMarks ? Visibility.Visible : Visibility.Collapsed;
        // A new selection state drops any translation still shown, along with its fix action, so
        // text and repair from the previous selection never linger.
        HideTranslation();
    }

    /// <summary>Reading mode documents are read-only — highlights, underline, clear, translate, note
    /// and ask lose their buttons; copy stays.</summary>
    public void SetReadOnly(bool readOnly)
    {
        var vis = readOnly ? Visibility.Collapsed : Visibility.Visible;
        MarkSeparator.Visibility = SwatchPanel.Visibility = UnderlineButton.Visibility = vis;
        // CopyButton is left untouched, so copying works in both modes.
        CopySeparator.Visibility = TranslateButton.Visibility = vis;
        AskSeparator.Visibility = NoteButton.Visibility = AskButton.Visibility = vis;
        // Only hidden here, never re-shown: leaving read-only leaves Clear to the next SetState,
        // which shows it only when hasMarks is true.
        if (readOnly) ClearButton.Visibility = Visibility.Collapsed;
    }

    /// <summary>When the file already has an AI conversation, Ask becomes "join it".</summary>
    public void SetAskJoins(bool joins)
    {
        AskButton.Content = joins ? Loc.T("加入提问") : Loc.T("问 AI");
        ScreenTip.SetText(AskButton, joins ? Loc.T("把这段加到正在进行的问 AI 对话里") : Loc.T("把这段发给 AI 提问"));
    }

    #region Selection translation

    private void Translate_Click(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        TranslateRequested?.Invoke();
    }

    private void Note_Click(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        NoteRequested?.Invoke();
    }

    private void Ask_Click(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        AskRequested?.Invoke(AskButton);
    }

    public void ShowTranslating()
    {
        TranslationPanel.Visibility = Visibility.Visible;
        TranslationText.Text = Loc.T("正在翻译");
        // A resource reference rather than a fixed brush, so the colour follows theme changes.
        TranslationText.SetResourceReference(Control.ForegroundProperty, "SecondaryTextColor");
        CopyTranslationButton.Visibility = Visibility.Collapsed;
        TranslationFixButton.Visibility = Visibility.Collapsed;
    }

    public void ShowTranslation(string text)
    {
        TranslationPanel.Visibility = Visibility.Visible;
        TranslationText.Text = text;
        TranslationText.SetResourceReference(Control.ForegroundProperty, "TextColor");
        CopyTranslationButton.Visibility = Visibility.Visible;
        TranslationFixButton.Visibility = Visibility.Collapsed;
    }

    /// <summary>Shows a failure message in the secondary text color; when a fix is given, the fix
    /// button carries its label and runs it.</summary>
    public void ShowTranslationError(string message, string? fixLabel = null, Action? fix = null)
    {
        TranslationPanel.Visibility = Visibility.Visible;
        TranslationText.Text = message;
        TranslationText.SetResourceReference(Control.ForegroundProperty, "SecondaryTextColor");
        CopyTranslationButton.Visibility = Visibility.Collapsed;
        // Each error replaces the previous fix; with no fix the button is collapsed and its stale
        // label is never seen.
        _translationFix = fix;
        TranslationFixButton.Content = fixLabel;
        TranslationFixButton.Visibility = fix != null ? Visibility.Visible : Visibility.Collapsed;
    }

    public void HideTranslation()
    {
        TranslationPanel.Visibility = Visibility.Collapsed;
        // Cleared so a hidden panel's fix cannot run later.
        _translationFix = null;
    }

    private void TranslationFix_Click(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        _translationFix?.Invoke();
    }

    private void CopyTranslation_Click(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        // TrySetText returns false when the clipboard cannot be set, which gets a warning instead
        // of the success toast.
        if (ClipboardHelper.TrySetText(TranslationText.Text))
            Toast.Success(Loc.T("译文已复制"));
        else Toast.Warning(Loc.T("复制失败，剪贴板被其他程序占用"));
    }

    #endregion

    private void Underline_Click(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        UnderlineRequested?.Invoke();
    }

    private void Clear_Click(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        ClearRequested?.Invoke();
    }

    private void Copy_Click(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        CopyRequested?.Invoke();
    }
}
