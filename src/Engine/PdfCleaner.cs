/*
 * Passes the cleaning workflow through to the PDFium implementation and defines the data it moves
 * around. Scan yields a CleanScanResult whose candidates each carry their occurrences. The caller
 * chooses occurrences and hands them to Apply, which writes a cleaned copy, then to
 * FindDamagedPages with the scan's Rotations to compare the two files. Boxes stay as fractions of
 * the unrotated page until ToDisplay turns them to display orientation.
 */
using PdfAnnotator.Engine.Pdfium;

namespace PdfAnnotator.Engine;

/// <summary>清除广告 / 重复页眉页脚 / 水印：找候选、删除、前后渲染比对（PDFium 上的实现见 PdfiumCleaner）。</summary>
public static class PdfCleaner
{
    public static CleanScanResult Scan(string path, Action<int, int>? progress, CancellationToken token, IReadOnlyList<string>? keywords = null) =>
        PdfiumCleaner.Scan(path, progress, token, keywords);

    /// <summary>
    /// src and dst are separate paths, which leaves the source in place for FindDamagedPages to
    /// compare against; the result pairs a removal count with a list of skipped page numbers.
    /// </summary>
    public static (int Removed, List<int> Skipped) Apply(string src, string dst, IReadOnlyList<CleanOccurrence> targets,
        IReadOnlyCollection<int> skipPages, Action<string>? log) =>
        PdfiumCleaner.Apply(src, dst, targets, skipPages, log);

    /// <summary>
    /// Takes the same targets and the Rotations from the scan and returns the page numbers judged
    /// damaged; token lets a long comparison be cancelled.
    /// </summary>
    public static List<int> FindDamagedPages(string src, string dst, IReadOnlyList<CleanOccurrence> targets, int[] rotations,
        Action<int, int>? progress, CancellationToken token) =>
        PdfiumCleaner.FindDamagedPages(src, dst, targets, rotations, progress, token);

    /// <summary>对象编辑里「删除所有页上相同的」：别的页上与 page 页选中对象签名相同、位置相近的对象（页 → 对象下标）。</summary>
    public static Dictionary<int, List<int>> FindSame(string path, int page, IReadOnlyList<int> objects) =>
        PdfiumCleaner.FindSame(path, page, objects);

    /// <summary>未旋转页面上的比例框换到显示方向（rotation 为顺时针度数）。</summary>
    public static (double L, double T, double R, double B) ToDisplay(double x0, double y0, double x1, double y1, int rotation) =>
        PdfiumCleaner.ToDisplay(x0, y0, x1, y1, rotation);
}

/// <summary>一次分析的结果。Rotations 是每页的 /Rotate（度）。</summary>
public sealed class CleanScanResult
{
    /// <summary>
    /// Rotations holds one /Rotate value per page, indexed like the pages.
    /// </summary>
    public List<CleanCandidate> Candidates { get; init; } = new();
    public int PageCount { get; init; }
    public int[] Rotations { get; init; } = Array.Empty<int>();
}

/// <summary>一类可清除的内容：同一位置反复出现的对象，或零散的推广文字。</summary>
public sealed class CleanCandidate
{
    public string Key { get; init; } = "";
    public string Title { get; init; } = "";
    /// <summary>文字 / 图片 / 图形 / 链接。</summary>
    public string Kind { get; init; } = "";
    public int PageCount { get; init; }
    public string Position { get; init; } = "";
    public bool Suggested { get; init; }
    public string? Reason { get; init; }
    public int SamplePage { get; init; }
    /// <summary>样例页上的范围（页面比例，未旋转，原点左上）。</summary>
    public (double XMin, double YMin, double XMax, double YMax) SampleBox { get; init; }
    /// <summary>
    /// Apply and FindDamagedPages work on these occurrences, not on the candidate itself.
    /// </summary>
    public List<CleanOccurrence> Occurrences { get; init; } = new();
}

/// <summary>一处出现：页内对象下标（IsAnnot 时为注释下标）与页面比例框。</summary>
public sealed class CleanOccurrence
{
    public int Page { get; init; }
    /// <summary>
    /// When IsAnnot is true, Index counts annotations rather than page objects, so the two index
    /// spaces must not be mixed.
    /// </summary>
    public bool IsAnnot { get; init; }
    public int Index { get; init; }
    public string Signature { get; init; } = "";
    /// <summary>
    /// X0..Y1 are the page-fraction box, ready for ToDisplay together with the page's rotation.
    /// </summary>
    public double X0 { get; init; }
    public double Y0 { get; init; }
    public double X1 { get; init; }
    public double Y1 { get; init; }
}
