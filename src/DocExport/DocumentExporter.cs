/*
 * Extracts content blocks from the chosen PDF pages once, then writes those same blocks to every
 * requested output path, choosing Word or Markdown per path by its extension. It returns the pages
 * the extractor recorded as OCR failures.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace PdfAnnotator.DocExport;

/// <summary>文書エクスポートの入口。拡張子から出力形式を決める。</summary>
public static class DocumentExporter
{
    /// <summary>出力パスの拡張子から形式を決める。</summary>
    public static DocExportFormat FormatOf(string path)
        => Path.GetExtension(path).Equals(".docx", StringComparison.OrdinalIgnoreCase)
            ? DocExportFormat.Docx
            : DocExportFormat.Markdown;

    /// <summary>
    /// 対象ページを抽出して各出力形式で保存し、OCR 失敗ページを返す。
    /// </summary>
    public static async Task<IReadOnlyList<int>> ExportAsync(
        LayoutAnalysisService layout,
        TableStructureService table,
        Func<int, OcrPageData?> ocrProvider,
        string pdfPath,
        IReadOnlyList<int> pages,
        IReadOnlyList<string> outPaths,
        bool pageMarks,
        Action<int, int>? progress,
        CancellationToken token)
    {
        var extractor = new DocumentExtractor(layout, table, ocrProvider);
        var blocks = await extractor.ExtractAsync(pdfPath, pages, progress, token).ConfigureAwait(false);
        // Checked before any writer runs, so a cancellation during extraction leaves no output
        // files written.
        token.ThrowIfCancellationRequested();

        foreach (var path in outPaths)
        {
            // Only ".docx", in any letter case, gives Word output; "a.DOCX" is Docx, while "a.txt"
            // or a path without extension becomes Markdown.
            if (FormatOf(path) == DocExportFormat.Docx)
                DocxWriter.Write(path, blocks, Path.GetFileNameWithoutExtension(pdfPath), pageMarks);
            else
                MarkdownWriter.Write(path, blocks, pageMarks);
        }
        // Read only after extraction has finished, so it covers this run's pages.
        return extractor.FailedPages;
    }
}
