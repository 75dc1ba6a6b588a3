/*
 * Holds one positioned line of text: its box, font size and string, all settable, with Text
 * starting empty rather than null.
 */
using System.Windows;
using System.Windows.Ink;
using PdfAnnotator.Annotations;

namespace PdfAnnotator
{
    public class TextLineViewModel
    {
        public double X { get; set; }
        public double Y { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }
        public double FontSize { get; set; }
        public string Text { get; set; } = "";
    }
}
