namespace PdfAnnotator;

/// <summary>
/// One recognized word or line of an OCR result, in page units (upper-left corner and extent).
/// Stored as JSON in ocr_cache.db with default values left out, so false/0/null mean "not set".
/// </summary>
public class OcrWord
{
    public string Text { get; set; } = string.Empty;
    public double X { get; set; }
    public double Y { get; set; }
    public double W { get; set; }
    public double H { get; set; }
    /// <summary>The first word of a visual line.</summary>
    public bool LineStart { get; set; }
    /// <summary>The first word of a layout block (paragraph, title, table).</summary>
    public bool BlockStart { get; set; }
    /// <summary>The word lies in a layout title region.</summary>
    public bool IsTitle { get; set; }
    /// <summary>The word is the whole text of one table cell; TableRow/TableCol place it.</summary>
    public bool IsTableCell { get; set; }
    public int TableRow { get; set; }
    public int TableCol { get; set; }
    public int TableRowSpan { get; set; }
    public int TableColSpan { get; set; }
    /// <summary>Per character: left then width, in page units.</summary>
    public double[]? CharX { get; set; }
    /// <summary>Per character: top then height; null when every character spans the word's height.</summary>
    public double[]? CharY { get; set; }
}
