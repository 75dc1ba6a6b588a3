/*
 * Implements a command-line mode that opens a PDF, detects ruled tables on the chosen pages and
 * writes them, together with the remaining text lines, to a JSON file. Run validates the
 * arguments, opens the document and parses the page list. It then streams one object per page
 * through WritePage into a temporary file, which is moved onto the output path only once complete.
 * Every failure goes through Fail, which logs, prints to standard error, writes a small JSON error
 * object to the output path when one is known, and returns the exit code.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Encodings.Web;
using System.Text.Json;
using PdfAnnotator.Engine;

namespace PdfAnnotator;

public static class TableExtractCommand
{
    public const string Format = "orchidnote-tables";
    public const int Version = 1;

    private static readonly JsonWriterOptions WriterOptions = new()
    {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
    };

    // 每处理这么多页清一次页内容缓存，页数多的文件也不堆爆内存
    private const int ClearCacheEvery = 20;

    /// <summary>OrchidNote.exe --extract-tables &lt;pdf&gt; &lt;out.json&gt; [--pages 1-5,120-140]
    ///
    /// 把 PDF 里的表真正的「格子」吐成 JSON：每张表的框、行列数、每格的文字与行列合并关系，
    /// 一并附上页面上没落进任何表格框的正文行（截断、表头、表外的字都在这里）。
    /// 退出码：0 成功 / 1 处理出错 / 2 参数不对 / 3 文件打不开。
    /// 页码 1 起算；表格框与文字块的 box 沿用引擎坐标（PDF 点，左下角为原点，y 朝上）。</summary>
    public static int Run(IReadOnlyList<string> args)
    {
        // With fewer than two arguments there is no output path yet, so the usage message goes
        // only to the log and stderr.
        if (args.Count < 2)
            return Fail(null, "用法：OrchidNote.exe --extract-tables <PDF> <输出.json> [--pages 1-5,120-140]", 2);
        var file = args[0];
        var outPath = args[1];
        string? pages = null;
        // Only --pages is accepted after the two positional arguments, and only with a value after
        // it. A trailing "--pages" with nothing after it falls through to the unknown-argument
        // error, and a repeated --pages overrides the earlier one.
        for (var i = 2; i < args.Count; i++)
        {
            if (args[i].Equals("--pages", StringComparison.OrdinalIgnoreCase) && i + 1 < args.Count)
            {
                pages = args[++i];
                continue;
            }
            return Fail(outPath, "不认识的参数：" + args[i], 2);
        }
        if (!File.Exists(file)) return Fail(outPath, "找不到文件：" + file, 3);
        IPdfEngineDocument doc;
        try { doc = PdfEngine.Open(file); }
        catch (PdfPasswordException) { return Fail(outPath, "文件有打开密码，不支持", 3); }
        catch (Exception ex) { return Fail(outPath, "打不开文件：" + ex.Message, 3); }
        using (doc)
        {
            List<int> indices;
            // Page parsing needs the page count, so it runs only after the document has opened; a
            // bad range is still reported with exit code 2.
            try { indices = ParsePages(pages, doc.PageCount); }
            catch (FormatException ex) { return Fail(outPath, ex.Message, 2); }
            // Writing to a sibling temp file and moving it afterwards means outPath never holds
            // half-written JSON. On any exception the temp file is deleted and Fail replaces
            // outPath with the error object.
            var tmp = outPath + ".tmp";
            var tableTotal = 0;
            try
            {
                using (var file2 = new FileStream(tmp, FileMode.Create, FileAccess.Write))
                using (var w = new Utf8JsonWriter(file2, WriterOptions))
                {
                    w.WriteStartObject();
                    w.WriteString("format", Format);
                    w.WriteNumber("version", Version);
                    w.WriteString("file", Path.GetFullPath(file));
                    w.WriteNumber("page_count", doc.PageCount);
                    w.WriteStartArray("pages");
                    for (var k = 0; k < indices.Count; k++)
                    {
                        tableTotal += WritePage(w, doc, indices[k]);
                        // Clears after every 20th processed page (k = 19, 39, …), counting the
                        // selected pages rather than page numbers.
                        if ((k + 1) % ClearCacheEvery == 0) doc.ClearCache();
                    }
                    w.WriteEndArray();
                    w.WriteEndObject();
                }
                File.Move(tmp, outPath, overwrite: true);
            }
            catch (Exception ex)
            {
                TryDelete(tmp);
                Logger.LogError("[取表] 失败", ex);
                return Fail(outPath, "取表失败：" + ex.Message, 1);
            }
            Logger.Log($"[取表] 完成：{indices.Count} 页，{tableTotal} 张表");
            return 0;
        }
    }

    /// <summary>写一页：页面尺寸、非表格文字行、表格。返回这页的表格数。</summary>
    private static int WritePage(Utf8JsonWriter w, IPdfEngineDocument doc, int pageIndex)
    {
        var bounds = doc.GetPageBounds(pageIndex);
        var image = AppPdfDocument.ClassifyImagePage(doc, pageIndex);
        var text = doc.GetPageText(pageIndex, false, false);
        // Image pages skip table detection and report no tables, but their text lines are still
        // written; an engine without IPdfRuledTableSource also yields an empty table list.
        var tables = doc is IPdfRuledTableSource source && !image ? source.GetRuledTables(pageIndex) : [];
        w.WriteStartObject();
        w.WriteNumber("page", pageIndex + 1);
        w.WriteNumber("width", Round(bounds.Width));
        w.WriteNumber("height", Round(bounds.Height));
        w.WriteBoolean("image", image);
        // 表格框之外的字：表头、截断行、表外正文——按坐标能和表格对上
        w.WriteStartArray("lines");
        if (text is not null)
            foreach (var block in text.Blocks)
            {
                if (block.Kind != PdfTextBlockKind.Text) continue;
                foreach (var line in block.Lines)
                {
                    // Lines whose centre falls inside a table are left out, because their text
                    // belongs to the cells; blank lines are dropped and the rest are trimmed.
                    if (string.IsNullOrWhiteSpace(line.Text) || InsideAny(line.Bounds, tables)) continue;
                    w.WriteStartObject();
                    w.WriteString("text", line.Text.Trim());
                    WriteBox(w, line.Bounds);
                    w.WriteEndObject();
                }
            }
        w.WriteEndArray();
        w.WriteStartArray("tables");
        foreach (var table in tables)
        {
            w.WriteStartObject();
            WriteBox(w, table.Bounds);
            w.WriteNumber("rows", table.Rows);
            w.WriteNumber("cols", table.Cols);
            // 文字为空的格子照写：空位得靠它判出来，而不是当没有
            w.WriteStartArray("cells");
            // Sorted by row, then column, so readers get row-major order whatever order the engine
            // returns.
            foreach (var cell in table.Cells.OrderBy(c => c.Row).ThenBy(c => c.Col))
            {
                w.WriteStartObject();
                w.WriteNumber("r", cell.Row);
                w.WriteNumber("c", cell.Col);
                w.WriteNumber("rs", cell.RowSpan);
                w.WriteNumber("cs", cell.ColSpan);
                WriteBox(w, cell.Bounds);
                w.WriteString("text", cell.Text);
                w.WriteEndObject();
            }
            w.WriteEndArray();
            w.WriteEndObject();
        }
        w.WriteEndArray();
        w.WriteEndObject();
        return tables.Count;
    }

    /// <summary>质心落在表格框内的正文行归表格；边界框相交算不得数——表本体下面那段注脚
    /// 贴边会碰到框底，相交法会把这段贴边注脚整行当成表内容吐出去。</summary>
    private static bool InsideAny(PdfBox b, IReadOnlyList<PdfTable> tables)
    {
        // Example: a line box from (100,700) to (200,712) has its centre at (150,706), and a table
        // box whose top edge is 706 still contains it, because the test is inclusive on every
        // side.
        var cx = (b.X0 + b.X1) / 2;
        var cy = (b.Y0 + b.Y1) / 2;
        foreach (var t in tables)
        {
            // Table bounds are normalized first, so the test holds whichever corner order the
            // engine gives.
            var box = Normalize(t.Bounds);
            if (cx >= box.X0 && cx <= box.X1 && cy >= box.Y0 && cy <= box.Y1) return true;
        }
        return false;
    }

    private static void WriteBox(Utf8JsonWriter w, PdfBox b)
    {
        // Boxes are always written as [minX, minY, maxX, maxY], whichever corners the engine
        // supplied.
        var n = Normalize(b);
        w.WriteStartArray("box");
        w.WriteNumberValue(Round(n.X0)); w.WriteNumberValue(Round(n.Y0));
        w.WriteNumberValue(Round(n.X1)); w.WriteNumberValue(Round(n.Y1));
        w.WriteEndArray();
    }

    private static PdfBox Normalize(PdfBox b) =>
        new(Math.Min(b.X0, b.X1), Math.Min(b.Y0, b.Y1), Math.Max(b.X0, b.X1), Math.Max(b.Y0, b.Y1));

    /// <summary>
    /// Rounding to hundredths of a point keeps the numbers short; 595.276 becomes 595.28.
    /// </summary>
    private static double Round(float v) => Math.Round(v, 2);

    /// <summary>"1-5,120-140" / "3" / 空（全部）→ 0 起算的页下标。超出页数的页码截掉，
    /// 一页都不剩时报错。</summary>
    internal static List<int> ParsePages(string? spec, int pageCount)
    {
        if (string.IsNullOrWhiteSpace(spec)) return Enumerable.Range(0, pageCount).ToList();
        // NumberStyles.None rejects signs and inner spaces, so "-3", "3-" and "5-3" all throw, as
        // does page 0. Duplicates and overlaps collapse in the sorted set: "1-3,2,10" on a 5-page
        // file gives indices 0, 1, 2 with 10 dropped silently, while "8-9" on the same file leaves
        // nothing and throws.
        var set = new SortedSet<int>();
        foreach (var part in spec.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var ends = part.Split('-', StringSplitOptions.TrimEntries);
            if (ends.Length > 2 || !int.TryParse(ends[0], NumberStyles.None, CultureInfo.InvariantCulture, out var a) || a < 1)
                throw new FormatException("页码范围写法不对：" + part + "（例：1-5,120-140）");
            var b = a;
            if (ends.Length == 2 && (!int.TryParse(ends[1], NumberStyles.None, CultureInfo.InvariantCulture, out b) || b < a))
                throw new FormatException("页码范围写法不对：" + part + "（例：1-5,120-140）");
            for (var p = a; p <= Math.Min(b, pageCount); p++) set.Add(p - 1);
        }
        if (set.Count == 0) throw new FormatException($"页码范围 {spec} 超出了文件的页数 {pageCount}");
        return set.ToList();
    }

    private static int Fail(string? outPath, string message, int code)
    {
        Logger.Log("[取表] " + message);
        // Writing to stderr can throw when the process has no console attached; the message is
        // already in the log, so that exception is swallowed.
        try { Console.Error.WriteLine(message); }
        catch { /* 无控制台时静默，错误已进日志 */ }
        // The error object overwrites any existing output file, so a caller reading outPath sees
        // the error rather than stale results. A failure to write it is only logged, and the exit
        // code is returned either way.
        if (outPath is not null)
        {
            try
            {
                using var file = new FileStream(outPath, FileMode.Create, FileAccess.Write);
                using var w = new Utf8JsonWriter(file, WriterOptions);
                w.WriteStartObject();
                w.WriteString("format", Format);
                w.WriteNumber("version", Version);
                w.WriteString("error", message);
                w.WriteEndObject();
            }
            catch (Exception ex) { Logger.Log("[取表] 写错误信息失败: " + ex.Message); }
        }
        return code;
    }

    private static void TryDelete(string path)
    {
        try { File.Delete(path); } catch { /* 临时文件清理失败不影响结果 */ }
    }
}
