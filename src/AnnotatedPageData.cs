using System.Windows.Ink;

namespace PdfAnnotator
{
    /// <summary>
    /// One page's worth of annotation content for export: the ink collected on the page,
    /// the page's rotation, and the logical size the page was measured at before rotation.
    /// </summary>
    public sealed class AnnotatedPageData : IAnnotatedPage
    {
        public AnnotatedPageData(StrokeCollection strokes, int rotation,
            double baseLogicalWidth, double baseLogicalHeight)
        {
            // Holds the caller's StrokeCollection itself, not a copy, so later changes to it are
            // visible through Strokes.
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
