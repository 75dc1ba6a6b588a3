/*
 * Bundles what the print flow takes from the main window: page count, current page, per-page
 * rotations, whether marks exist, and an async callback returning the document with or without
 * marks.
 */
using PdfAnnotator.Engine;

namespace PdfAnnotator.Printing;

/// <summary>
/// 主窗口交给打印流程的上下文。
/// </summary>
public sealed class PrintContext
{
    public required int PageCount { get; init; }
    /// <summary>显示上的当前页的 0 起算索引。</summary>
    public required int CurrentPage { get; init; }

    /// <summary>取得用于打印的文档；参数控制是否去掉标记。</summary>
    public required Func<bool, Task<PdfPrintDocument>> GetSource { get; init; }

    /// <summary>每页的可见旋转（0/90/180/270）。没有就按 0。</summary>
    public IReadOnlyList<int> Rotations { get; init; } = Array.Empty<int>();

    /// <summary>编辑区里是否有标记。</summary>
    public required bool HasMarks { get; init; }
}
