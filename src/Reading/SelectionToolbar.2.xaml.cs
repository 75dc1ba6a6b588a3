/*
 * Shows a floating bar for a text selection that turns clicks into events for its owner, and the
 * owner pushes the selection's current marks back in. The constructor builds one round color
 * button per palette color, and each one raises HighlightRequested with its color; the fixed
 * buttons raise their own parameterless events. SetState updates the ring on the matching color,
 * the underline tag and the clear button, and it also hides the translation card, so the owner
 * calls it for each new selection. The translation card switches between ShowTranslating,
 * ShowTranslation and ShowTranslationError, and HideTranslation drops any pending fix callback.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using PdfAnnotator.Annotations;
using PdfAnnotator.Localization;

namespace PdfAnnotator.Reading
{
    /// <summary>
    /// 选中文本浮条:高亮按钮是可对选中色逐个切换的彩色小球(再点一下取消这段高亮)、
    /// 下划线按钮点一下标/再点一下去掉这段的下划线、清除只在这段已有高亮或下划线时才显示。
    /// 点面板内任意控件不会被当成"点空白处"去关掉浮条。翻译结果与出错提示在浮条下方的卡片里原地展示。
    /// </summary>
    public partial class SelectionToolbar : UserControl
    {
        public event Action<string>? HighlightRequested;
        public event Action? UnderlineRequested;
        public event Action? ClearRequested;
        public event Action? CopyRequested;
        public event Action? TranslateRequested;
        public event Action? NoteRequested;
        // 传"问 AI"按钮本身给订阅方
        public event Action<FrameworkElement>? AskRequested;

        // 每个色球:它的颜色、表示"当前色"的外环、按钮本身
        private readonly List<(string Color, Ellipse Ring, Button Btn)> _swatches = new();

        public SelectionToolbar()
        {
            InitializeComponent();
            var colors = AnnotationPalette.HighlighterColors();
            // There are only four names; if the palette has more colors, Math.Min gives every
            // extra swatch the last name, so a fifth color at index 4 gets names[3].
            var names = new[]
            {
                Loc.T("黄色高亮"), Loc.T("绿色高亮"), Loc.T("粉色高亮"), Loc.T("蓝色高亮"),
            };
            for (int i = 0; i < colors.Count; i++)
                AddSwatch(colors[i], names[Math.Min(i, names.Length - 1)]);
            // 面板内点击不冒泡到 ReaderWindow(避免点按钮时被当成"点空白处"关掉浮条)
            MouseLeftButtonDown += (_, e) => e.Handled = true;
        }

        /// <summary>彩色小球按钮:实心色球 + 外环(只在这段是该色高亮时显示);点击请求该色高亮。</summary>
        private void AddSwatch(string color, string name)
        {
            var brush = new SolidColorBrush(TextHighlight.ParseColor(color));

            // The 14px dot is added after the 20px ring in the same Grid cell, so it draws on top
            // and the ring shows as an outline 3px wide around it.
            var solid = new Ellipse { Width = 14, Height = 14, Fill = brush, StrokeThickness = 1 };
            solid.SetResourceReference(Shape.StrokeProperty, "ToolbarBorderBrush");
            // Hidden rather than Collapsed keeps the ring's 20px in layout, so the button keeps
            // its size when SetState toggles the ring.
            var ring = new Ellipse { Width = 20, Height = 20, StrokeThickness = 1.5, Visibility = Visibility.Hidden };
            ring.SetResourceReference(Shape.StrokeProperty, "TextColor");
            var content = new Grid();
            content.Children.Add(ring);
            content.Children.Add(solid);

            var btn = new Button
            {
                Content = content,
                Padding = new Thickness(0),
                Width = 28,
            };
            btn.SetResourceReference(FrameworkElement.StyleProperty, "SelBarButton");
            ScreenTip.SetTitle(btn, name);
            // Each button's lambda captures its own color, so the clicked swatch reports its own
            // value and not the loop's last one.
            btn.Click += (_, e) => { e.Handled = true; HighlightRequested?.Invoke(color); };
            SwatchPanel.Children.Add(btn);
            _swatches.Add((color, ring, btn));
        }

        /// <summary>按这段现状更新按钮状态:是哪个高亮色、带没带下划线、有没有打过任何标。</summary>
        public void SetState(string? highlightColor, bool underlined, bool hasMarks)
        {
            foreach (var s in _swatches)
            {
                // The comparison ignores case, and a null highlightColor matches no swatch, so
                // every ring is hidden and every tip is cleared.
                bool selected = string.Equals(s.Color, highlightColor, StringComparison.OrdinalIgnoreCase);
                s.Ring.Visibility = selected ? Visibility.Visible : Visibility.Hidden;
                ScreenTip.SetText(s.Btn, selected ? Loc.T("再点一下取消高亮") : null);
            }
            // The underline state is kept only as the Tag value "on" or null; it is not kept in
            // any field here.
            UnderlineButton.Tag = underlined ? "on" : null;
            ScreenTip.SetText(UnderlineButton, underlined ? Loc.T("再点一下取消下划线") : null);
            ClearButton.Visibility = hasMarks ? Visibility.Visible : Visibility.Collapsed;
            // Hiding the card here means a translation or error from the previous selection never
            // stays under a new one.
            HideTranslation();
        }

        /// <summary>问 AI 已经有对话在跑(/已打开)时按钮改叫"加入提问",悬停提示里说清是加进现有对话而不是新开。</summary>
        public void SetAskJoins(bool joins)
        {
            AskButton.Content = joins ? Loc.T("加入提问") : Loc.T("问 AI");
            ScreenTip.SetText(AskButton, joins ? Loc.T("把这段加到正在进行的问 AI 对话里") : Loc.T("把这段发给 AI 提问"));
        }

        /// <summary>翻译:选中段原地下方弹一张译文卡片;忙的时候给个占位(灰字、不给复制)。</summary>
        public void ShowTranslating()
        {
            TranslationPanel.Visibility = Visibility.Visible;
            TranslationText.Text = Loc.T("正在翻译…");
            // A resource reference rather than a fixed brush keeps the gray text following theme
            // resource changes.
            TranslationText.SetResourceReference(Control.ForegroundProperty, "SecondaryTextColor");
            CopyTranslationButton.Visibility = Visibility.Collapsed;
            TranslationFixButton.Visibility = Visibility.Collapsed;
        }

        /// <summary>原地展示翻译结果(主色字 + 复制按钮)。</summary>
        public void ShowTranslation(string text)
        {
            TranslationPanel.Visibility = Visibility.Visible;
            TranslationText.Text = text;
            TranslationText.SetResourceReference(Control.ForegroundProperty, "TextColor");
            CopyTranslationButton.Visibility = Visibility.Visible;
            TranslationFixButton.Visibility = Visibility.Collapsed;
        }

        /// <summary>原地提示出错(灰字)。带 fix 时同时给一个动作按钮(文字为 <paramref name="fixLabel"/>),点了才触发。</summary>
        public void ShowTranslationError(string message, string? fixLabel = null, Action? fix = null)
        {
            TranslationPanel.Visibility = Visibility.Visible;
            TranslationText.Text = message;
            TranslationText.SetResourceReference(Control.ForegroundProperty, "SecondaryTextColor");
            CopyTranslationButton.Visibility = Visibility.Collapsed;
            // The callback is overwritten on every error, so a call with no fix clears any earlier
            // one and also collapses the button.
            _translationFix = fix;
            TranslationFixButton.Content = fixLabel;
            TranslationFixButton.Visibility = fix != null ? Visibility.Visible : Visibility.Collapsed;
        }

        public void HideTranslation()
        {
            TranslationPanel.Visibility = Visibility.Collapsed;
            // Clearing the callback makes a late click on a stale fix button do nothing.
            _translationFix = null;
        }

        // 翻译卡片出错提示里动作按钮的回调(有 fix 时挂上,否则 null)
        private Action? _translationFix;

        /// <summary>
        /// Each handler marks the routed Click as handled before raising its event, so ancestors of
        /// the toolbar never see it.
        /// </summary>
        private void Underline_Click(object sender, RoutedEventArgs e) { e.Handled = true; UnderlineRequested?.Invoke(); }
        private void Clear_Click(object sender, RoutedEventArgs e) { e.Handled = true; ClearRequested?.Invoke(); }
        private void Copy_Click(object sender, RoutedEventArgs e) { e.Handled = true; CopyRequested?.Invoke(); }
        private void Translate_Click(object sender, RoutedEventArgs e) { e.Handled = true; TranslateRequested?.Invoke(); }
        private void Note_Click(object sender, RoutedEventArgs e) { e.Handled = true; NoteRequested?.Invoke(); }
        private void Ask_Click(object sender, RoutedEventArgs e) { e.Handled = true; AskRequested?.Invoke(AskButton); }
        private void TranslationFix_Click(object sender, RoutedEventArgs e) { e.Handled = true; _translationFix?.Invoke(); }
        private void CopyTranslation_Click(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
            // A null Text is replaced with an empty string, and the bool result picks between the
            // success toast and the warning toast.
            if (ClipboardHelper.TrySetText(TranslationText.Text ?? ""))
                Toast.Success(Loc.T("译文已复制"));
            else
                Toast.Warning(Loc.T("复制失败：剪贴板被其他程序占用，请稍后重试"));
        }
    }
}
