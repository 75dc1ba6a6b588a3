using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using PdfAnnotator.Annotations;
using PdfAnnotator.Localization;

namespace PdfAnnotator
{
    /// <summary>页内插入文字框：默认样式、撤销接入与工具切换。</summary>
    public partial class MainWindow
    {
        /// <summary>文字框图层的默认样式、记住用过的样式，以及改动前的撤销快照。</summary>
#if REPEAT // InitTextBoxes(): built from MainWindow.xaml.TextBoxes.cs
        private void InitTextBoxes()
        {
            TextBoxLayer.DefaultStyle = () =>
            {
                // With no saved style a fresh default is used.
                var style = _settings.TextBoxStyle ?? new TextBoxStyle();
                var font = TextBoxFont.Find(style.FontFamily);
                // A saved font that is unknown or no longer available falls back to the default
                // family. A style taken from settings is changed in place.
                if (font == null || !TextBoxFont.Available.Contains(font))
                    style.FontFamily = TextBoxFont.Default.Family;
                return style;
            };
            TextBoxLayer.StyleUsed = style =>
            {
                _settings.TextBoxStyle = style;
                SaveSettingsDelayed();
            };
            // A snapshot is pushed before every text-box change, so undo returns to the state
            // before it.
            TextBoxLayer.BeforeChange = PushUndoSnapshot;
        }
#endif

        /// <summary>切到插入文字工具，其他工具的状态一并清掉。</summary>
        private void TextBoxMode_Checked(object sender, RoutedEventArgs e)
        {
            if (RejectToolIfProtected()) return;
            // Other tool flags are cleared before UpdateInkMode so the ink mode it sets reflects
            // no other tool.
            _isMoveMode = _isTextSelectionMode = _isEraserMode = _isHighlighter = _isRectMode = false;
            ExitRegionAskTool();
            _lastClickedTool = "TextBox";
            HideAllOptionPanels();
            UpdateInkMode();
            TextBoxLayer.SetToolActive(true);
        }

#if REPEAT // TextBoxMode_Unchecked(object,RoutedEventArgs): built from MainWindow.xaml.TextBoxes.cs
        private void TextBoxMode_Unchecked(object sender, RoutedEventArgs e) => TextBoxLayer.SetToolActive(false);
#endif
    }
}
