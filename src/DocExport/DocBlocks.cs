namespace PdfAnnotator.DocExport;

public enum DocExportFormat
{
    Docx,
    Markdown,
}

public enum DocParagraphKind
{
    Body,
    Caption,
    Footnote,
    Formula,
}

/// <summary>How a paragraph in the page margin looks: not furniture, a bare margin line (page
/// number), or a labelled running head or foot.</summary>
public enum PageFurniture
{
    None,
    Margin,
    Labeled,
}

/// <summary>One structural block of the exported document; Page is 1-based.</summary>
public abstract class DocBlock
{
    public int Page { get; set; }
}

public sealed class DocParagraph : DocBlock
{
    public string Text { get; set; } = string.Empty;
    public DocParagraphKind Kind { get; set; }
    public PageFurniture Furniture { get; set; }
    /// <summary>The text with whitespace removed and digit runs as '#', lower case: equal keys repeat.</summary>
    public string FurnitureKey { get; set; } = string.Empty;
    /// <summary>Distance to the nearer page edge plus one: negative at the top, positive at the bottom.</summary>
    public double FurnitureEdge { get; set; }
    public bool OuterMargin { get; set; }
}

public sealed class DocHeading : DocBlock
{
    public string Text { get; set; } = string.Empty;
    public double FontSize { get; set; }
    /// <summary>1 = the largest heading size; set by <see cref="HeadingLevels.Assign"/>.</summary>
    public int Level { get; set; } = 1;
}

public sealed class DocTableCell
{
    public int Row { get; set; }
    public int Col { get; set; }
    public int RowSpan { get; set; } = 1;
    public int ColSpan { get; set; } = 1;
    public string Text { get; set; } = string.Empty;
    /// <summary>The page a cell came from when a table continues over pages; 0 = the table's page.</summary>
    public int Page { get; set; }
}

public sealed class DocTable : DocBlock
{
    public int Rows { get; set; }
    public int Cols { get; set; }
    public List<DocTableCell> Cells { get; set; } = new();
    /// <summary>Column widths in points when every column has a single-column cell; else null.</summary>
    public double[]? ColumnWidths { get; set; }
    /// <summary>The last page the table reaches after continued parts are merged into it.</summary>
    public int LastPage => Cells.Count == 0 ? Page : Math.Max(Page, Cells.Max(c => c.Page));
}

public sealed class DocImage : DocBlock
{
    public byte[] Png { get; set; } = Array.Empty<byte>();
    public int PixelWidth { get; set; }
    public int PixelHeight { get; set; }
    public double WidthPt { get; set; }
    public double HeightPt { get; set; }
}
