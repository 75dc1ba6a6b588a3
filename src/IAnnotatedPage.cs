using System.Windows.Ink;

namespace PdfAnnotator
{
    /// <summary>
    /// A page's marks as export, print and write-into-PDF read them: its ink, its display rotation
    /// and the logical size (DIP) the page was measured at before rotation.
    /// </summary>
    public interface IAnnotatedPage
    {
        StrokeCollection Strokes { get; }
        int Rotation { get; }
        double BaseLogicalWidth { get; }
        double BaseLogicalHeight { get; }
    }
}
