using PdfAnnotator.Annotations;
using System;
using System.Linq;
using System.Windows;
namespace PdfAnnotator
{
    public partial class MainWindow
    {
        private void InitTextBoxes()
        {
            // A saved font that is no longer available falls back to the default family.
            TextBoxLayer.DefaultStyle = () =>
            {
                var s = _settings.TextBoxStyle ?? new TextBoxStyle();
                var font = TextBoxFont.Find(s.FontFamily);
                if (font == null || !TextBoxFont.Available.Contains(font))
                {
                    s.FontFamily = TextBoxFont.Default.Family;
                }
                return s;
            };
            TextBoxLayer.StyleUsed = style => { _settings.TextBoxStyle = style; SaveSettingsDelayed(); };
            // Takes an undo snapshot before each text box change.
            TextBoxLayer.BeforeChange = PushUndoSnapshot;
        }

        /// <summary>
        /// Clears the other tool flags before turning on the text box tool, so only one tool is
        /// active.
        /// </summary>
#if REPEAT // TextBoxMode_Checked(object,RoutedEventArgs): built from MainWindow.PageEditText.cs
        private void TextBoxMode_Checked(object sender, RoutedEventArgs e)
        {
            _isMoveMode = false;
            _isTextSelectionMode = false;
            _isEraserMode = false;
            _isHighlighter = false;
            _isRectMode = false;
            ExitRegionAskTool();
            _lastClickedTool = "TextBox";
            HideAllOptionPanels();
            UpdateInkMode();
            TextBoxLayer.SetToolActive(true);
        }
#endif

        private void TextBoxMode_Unchecked(object sender, RoutedEventArgs e)
        {
            TextBoxLayer.SetToolActive(false);
        }
    }
}
