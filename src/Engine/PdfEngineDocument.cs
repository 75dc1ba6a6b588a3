/*
 * Describes the engine-neutral view of an open PDF: page geometry, a structured text layer,
 * rendered bitmaps, links, outline, tables and form fields. The text layer nests blocks, then
 * lines, then optional characters, and each level is placed with a PdfBox in points with a
 * top-left origin. IPdfEngineDocument is the required contract. IPdfRuledTableSource and
 * IPdfImageRegionSource are extras an engine may also implement, so callers test for them rather
 * than assume them.
 */
namespace PdfAnnotator.Engine;

/// <summary>
/// 页面坐标系中的矩形（单位：点）。原点在页面左上角，Y 向下，与显示方向一致。
/// </summary>
public readonly record struct PdfBox(float X0, float Y0, float X1, float Y1)
{
    /// <summary>
    /// Width and Height assume X1 ≥ X0 and Y1 ≥ Y0; a box with swapped corners gives negative
    /// sizes.
    /// </summary>
    public float Width => X1 - X0;
    public float Height => Y1 - Y0;
}

/// <summary>
/// Image blocks appear only when structured text is requested from GetPageText.
/// </summary>
public enum PdfTextBlockKind { Text, Image }

/// <summary>一页的文字层：按阅读顺序排好的块。</summary>
public sealed class PdfPageText
{
    /// <summary>
    /// required forces every page text to be built with its block list.
    /// </summary>
    public required IReadOnlyList<PdfTextBlock> Blocks { get; init; }
}

public sealed class PdfTextBlock
{
    public PdfTextBlockKind Kind { get; init; }
    public PdfBox Bounds { get; init; }
    /// <summary>竖排块（按列而非按行）。</summary>
    public bool Vertical { get; init; }
    /// <summary>
    /// The empty default lets consumers iterate lines without a null check.
    /// </summary>
    public IReadOnlyList<PdfTextLine> Lines { get; init; } = Array.Empty<PdfTextLine>();
}

public sealed class PdfTextLine
{
    /// <summary>
    /// required forces every line and character to be created with its text.
    /// </summary>
    public required string Text { get; init; }
    public PdfBox Bounds { get; init; }
    /// <summary>只有请求了字符级信息时才有内容。</summary>
    public IReadOnlyList<PdfTextChar> Chars { get; init; } = Array.Empty<PdfTextChar>();
}

public sealed class PdfTextChar
{
    public required string Text { get; init; }
    /// <summary>字号（点）。</summary>
    public float Size { get; init; }
    public bool HasFont { get; init; }
    public bool IsBold { get; init; }
    public string? FontName { get; init; }
    public float QuadX0 { get; init; }
    public float QuadY0 { get; init; }
    public float QuadX1 { get; init; }
    public float QuadY1 { get; init; }
}

/// <summary>渲染结果：BGRA 像素，行距为 Width*4。</summary>
public sealed record PdfRawBitmap(byte[] Bgra, int Width, int Height);

/// <summary>页面上的链接：内部跳转（TargetPage ≥ 0）或外部 URI。</summary>
public sealed class PdfLink
{
    public IReadOnlyList<PdfBox> Bounds { get; init; } = Array.Empty<PdfBox>();
    /// <summary>0 起的目标页；没有页内目标时为 -1。</summary>
    public int TargetPage { get; init; } = -1;
    /// <summary>目标页内自上而下的 Y（点）；目标没给位置时为 null。</summary>
    public float? TargetY { get; init; }
    public string? Uri { get; init; }
}

/// <summary>书签（大纲）条目。</summary>
public sealed class PdfOutlineEntry
{
    public string Title { get; init; } = "";
    /// <summary>0 起的页下标；没有页目标时为 -1。</summary>
    public int PageNumber { get; init; } = -1;
    /// <summary>目标页内自上而下的 Y（点）；没有位置时为 0。</summary>
    public float Y { get; init; }
    public string? Uri { get; init; }
    /// <summary>
    /// Children has no setter and starts empty, so nested entries are added to the list rather than
    /// assigned.
    /// </summary>
    public List<PdfOutlineEntry> Children { get; } = new();
}

public sealed class PdfTable
{
    public PdfBox Bounds { get; init; }
    public int Rows { get; init; }
    public int Cols { get; init; }
    public IReadOnlyList<PdfTableCell> Cells { get; init; } = Array.Empty<PdfTableCell>();
}

public sealed class PdfTableCell
{
    /// <summary>
    /// Row and Col give the cell's first position; RowSpan and ColSpan default to 1 for a cell that
    /// spans nothing.
    /// </summary>
    public int Row { get; init; }
    public int Col { get; init; }
    public int RowSpan { get; init; } = 1;
    public int ColSpan { get; init; } = 1;
    public PdfBox Bounds { get; init; }
    public string Text { get; init; } = "";
}

/// <summary>PDF 引擎打开的一份文档。实例不跨线程共用。</summary>
public interface IPdfEngineDocument : IDisposable
{
    int PageCount { get; }
    /// <summary>文档带打开密码（用已存的密码打开的）。</summary>
    bool HasOpenPassword { get; }
    int SignatureCount { get; }
    /// <summary>不能改写原文件的原因；可以改写时为 null。</summary>
    string? RewriteBlockReason { get; }
    PdfBox GetPageBounds(int pageIndex);
    /// <summary>includeStructuredText 时图片也作为块返回，线框表格的每一格各成一块（框即格子的框）；includeChars 时每行带字符。</summary>
    PdfPageText? GetPageText(int pageIndex, bool includeStructuredText, bool includeChars);
    /// <summary>
    /// One overload scales the page size and the other fits an exact pixel size; both return BGRA
    /// rows of Width*4 bytes.
    /// </summary>
    PdfRawBitmap RenderPage(int pageIndex, double scale);
    PdfRawBitmap RenderPage(int pageIndex, int pixelWidth, int pixelHeight);
    IReadOnlyList<PdfLink> GetLinks(int pageIndex);
    IReadOnlyList<PdfOutlineEntry> GetOutline();
    /// <summary>页面上的表单控件，按 /Annots 顺序。</summary>
    IReadOnlyList<PdfFormField> GetFormFields(int pageIndex);
    void ClearCache();
}

/// <summary>能识别线框表格的引擎。</summary>
public interface IPdfRuledTableSource
{
    IReadOnlyList<PdfTable> GetRuledTables(int pageIndex);
}

/// <summary>能给出图片区域与不可见文字份额的引擎。</summary>
public interface IPdfImageRegionSource
{
    IReadOnlyList<PdfBox> GetImageRegions(int pageIndex);
    double GetInvisibleTextShare(int pageIndex);
}
