/*
 * Runs a document export without a window: parses arguments, checks the PDF and page selection,
 * builds the layout service plus optional table-structure and OCR services, then hands them to
 * DocumentExporter. Each failure class maps to an exit code through Fail. Pages are recognized on
 * demand through the provide callback, which RecognizePage serves by rendering, deskewing,
 * analysing layout and running OCR on one page. Async calls are waited on synchronously with
 * GetAwaiter().GetResult(), and the services are disposed when Run returns.
 */
using System;
using System.Collections.Generic;
using System.IO;
using PdfAnnotator.DocExport;
using PdfAnnotator.Engine;

namespace PdfAnnotator;

/// <summary>
/// `--export-doc`：把一个 PDF 识别成 Markdown / Word——**没有界面**。
///
/// 输出到 **文件**，不是 stdout；`--page-marks` 时在输出里保留页标记。
/// 退出码：0 = 成功 · 1 = 导出失败 · 2 = 参数不对 · 3 = 读不出文件 · 4 = 没有版面识别组件。
/// 错误写 stderr；导出的正文**不碰** stdout。
/// </summary>
public static class DocExportCommand
{
    public static int Run(IReadOnlyList<string> args)
    {
        var positional = new List<string>();
        string? pages = null;
        bool marks = false;
        // Options may appear anywhere; each argument not starting with "--" is positional: first
        // the PDF, then one or more outputs.
        for (int i = 0; i < args.Count; i++)
        {
            // "--pages" as the last argument has no value, so it falls to the "--" branch and
            // returns usage code 2.
            if (args[i].Equals("--pages", StringComparison.OrdinalIgnoreCase) && i + 1 < args.Count)
                pages = args[++i];
            else if (args[i].Equals("--page-marks", StringComparison.OrdinalIgnoreCase))
                marks = true;
            else if (args[i].StartsWith("--", StringComparison.Ordinal))
                return Fail("用法：OrchidNote.exe --export-doc <PDF> <输出.md|输出.docx> [更多输出…] [--pages 1-5,120-140] [--page-marks]", 2);
            else positional.Add(args[i]);
        }
        // Needs at least the PDF and one output.
        if (positional.Count < 2)
            return Fail("用法：OrchidNote.exe --export-doc <PDF> <输出.md|输出.docx> [更多输出…] [--pages 1-5,120-140] [--page-marks]", 2);

        string pdf = positional[0];
        var outputs = new List<string>();
        // Relative output paths are resolved against the current directory here, before any other
        // work.
        foreach (string raw in positional.GetRange(1, positional.Count - 1))
            outputs.Add(Path.GetFullPath(raw));

        // 解析选页——要打开文件才知道页数；选页写错是 2，读不出文件是 3
        if (!File.Exists(pdf)) return Fail("找不到文件：" + pdf, 3);
        List<int> chosen;
        try
        {
            // Opened only to learn the page count and disposed right after.
            using var doc = PdfEngine.Open(pdf);
            chosen = TableExtractCommand.ParsePages(pages, doc.PageCount);
        }
        catch (FormatException ex) { return Fail(ex.Message, 2); }
        catch (PdfPasswordException) { return Fail("文件有打开密码，不支持", 3); }
        catch (Exception ex) { return Fail("打不开文件：" + ex.Message, 3); }

        using var layout = new LayoutAnalysisService();
        // Missing layout is fatal, while missing table or OCR models only leave those services
        // null.
        if (!layout.IsAvailable) return Fail("没有版面识别组件（models\\layout）", 4);

        // 表格结构恢复（SLANet-plus）：版面识别圈出来的表格区是*图像*区域，里面没有单元格——
        // 把它喂给 SLANet 才有单元格/行列信息（见 TableStructureService）。
        using var tableSvc = TableStructureService.IsModelAvailable ? new TableStructureService() : null;

        using var ocr = PaddleOcrService.IsModelAvailable ? new PaddleOcrService() : null;
        // The table service may be null here, leaving OCR without table-structure recovery.
        if (ocr != null) ocr.TableService = tableSvc;
        OcrPageData? provide(int page) => RecognizePage(pdf, page, layout, ocr);

        try
        {
            IReadOnlyList<int> unreadable = DocumentExporter.ExportAsync(
                layout, tableSvc, provide, pdf, chosen, outputs, marks, null, System.Threading.CancellationToken.None).GetAwaiter().GetResult();
            // Unreadable pages are only reported on stderr; the exit code stays 0.
            if (unreadable.Count > 0)
                Console.Error.WriteLine("这些页没导出来：" + string.Join(", ", unreadable));
        }
        catch (Exception ex)
        {
            Logger.LogError("[导出] 失败", ex);
            return Fail("导出失败：" + ex.Message, 1);
        }
        // The count covers all chosen pages, including any reported as unreadable.
        Logger.Log($"[导出] 完成：{chosen.Count} 页");
        return 0;
    }

    /// <summary>识别一页：渲染、纠偏、版面分析、OCR，再把文字坐标映射回原页。</summary>
    private static OcrPageData? RecognizePage(string pdf, int page,
        LayoutAnalysisService layout, PaddleOcrService? ocr)
    {
        // Without a usable OCR service every page yields null, leaving the exporter to handle
        // pages with no recognized text.
        if (ocr == null || !ocr.IsAvailable) return null;
        // Each call opens its own document instance for the page being recognized.
        using var td = new AppPdfDocument.ThreadLocalDocument(pdf);
        var (rgb, w, h, dpi) = td.RenderForOcr(page, 2048, 250);
        double skew = PageDeskew.EstimateSkew(rgb, w, h);
        // Rotation keeps w and h, so the same buffer size feeds layout and OCR.
        if (skew != 0) rgb = PageDeskew.Rotate(rgb, w, h, skew);
        var regions = layout.AnalyzeAsync(rgb, w, h, dpi).GetAwaiter().GetResult();
        var words = ocr.RecognizeAsync(rgb, w, h, dpi, regions).GetAwaiter().GetResult();
        // Word coordinates are mapped back through the skew so they match the unrotated page.
        PageDeskew.MapBack(words, w, h, dpi, skew);
        return OcrPageData.FromWords(words, false);
    }

    /// <summary>stderr 写一行、也记日志，返回退出码。</summary>
    private static int Fail(string message, int code)
    {
        Logger.Log($"[导出] {message}");
        // The stderr write is guarded so a console failure cannot replace the exit code.
        try { Console.Error.WriteLine(message); } catch { }
        return code;
    }
}
