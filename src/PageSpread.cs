namespace PdfAnnotator
{
    /// <summary>One page to a row, or two side by side.</summary>
    public enum PageSpread
    {
        Single,
        Double,
    }

    /// <summary>A page as the row layout sees it: its size on screen.</summary>
    public interface IPageLayoutItem
    {
        double LayoutWidth { get; }
        double LayoutHeight { get; }
    }
}
