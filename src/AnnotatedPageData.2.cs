using System.Windows.Ink;

namespace PdfAnnotator
{
    /// <summary>
    /// Read-only accessor for a page's ink and transform state, used by export code.
    /// </summary>
    public sealed class AnnotatedPageData : IAnnotatedPage
    {
        public AnnotatedPageData(StrokeCollection strokes, int rotation, double baseLogicalWidth, double baseLogicalHeight)
        {
            Strokes = strokes;
            Rotation = rotation;
            BaseLogicalWidth = baseLogicalWidth;
            BaseLogicalHeight = baseLogicalHeight;
        }

        public StrokeCollection Strokes { get; }

        public int Rotation { get; }

        public double BaseLogicalWidth { get; }

        public double BaseLogicalHeight { get; }
    }
}
