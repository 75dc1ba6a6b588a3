namespace PdfAnnotator;

/// <summary>The block classes the layout model's labels are mapped to (LayoutAnalysisService.MapLabel).</summary>
public enum LayoutCategory
{
    Title,
    PlainText,
    Abandon,
    Figure,
    FigureCaption,
    Table,
    TableCaption,
    TableFootnote,
    IsolateFormula,
    FormulaCaption,
}

/// <summary>One layout block on a page, in page units.</summary>
public class LayoutRegion
{
    public LayoutCategory Category { get; set; }
    public double X { get; set; }
    public double Y { get; set; }
    public double W { get; set; }
    public double H { get; set; }
    public float Score { get; set; }
}
