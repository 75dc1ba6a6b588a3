/*
 * Stamps a small grey text near the displayed bottom-right corner of every page and can later find
 * and strip it. It wraps each page's content between two added content streams, and both carry a
 * marker key in their stream dictionaries. Apply opens the file for modification, clears any
 * earlier mark from each page, creates one Helvetica font object that all pages share, adds the
 * new streams and saves over the same path. Remove counts marked pages on a separately opened copy
 * and rewrites the file only when that count is non-zero. The marker inside the PDF is the only
 * record of whether a page carries the mark.
 */
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using System.Globalization;
using System.Text;

namespace PdfAnnotator.Engine;

/// <summary>免費版浮水印：每頁右下角、工具品牌小字。
/// 用 PDFsharp 直接加進每頁內容流（標成 /Artifact 不進文字層），存檔即永久。
/// 解除狀態只看「內容裡有沒有」這個標記（不靠旗標、不靠快取）；升級付費再撤銷。</summary>
public static class FreeWatermark
{
    /// <summary>
    /// HasMark and RemoveFrom find the added streams only through this key, so renaming it leaves
    /// previously marked files undetectable.
    /// </summary>
    const string MarkerKey = "/DeftFree";    // 內容流字典標記（也讓 HasMark 能偵測到）
    const string FontRes = "/DeftFreeF";     // 資源裡的字型名（不撞既有 F1…）
    const double FontSize = 7d;
    const double Margin = 10d;               // 離裁切框右緣與下緣的距離

    public static void Apply(string path, string text, Action<string>? log = null)
    {
        using var doc = PdfSharpUtil.OpenForModify(path, log);
        PdfDictionary? font = null;
        foreach (PdfPage page in doc.Pages)
        {
            RemoveFrom(page);              // 重複套用時不累積（每頁只會有一份，這是保險）
            // The font is created inside the loop, so a document with no pages gets no font
            // object.
            font ??= CreateFont(doc);      // 標準字型（免嵌入、所有頁共用一個字型物件）
            AddTo(page, text, font);
        }
        doc.Save(path);
    }

    /// <summary>去除免費版浮水印標記。回傳有標記的頁數（0 = 本來就沒有標記）。</summary>
    public static int Remove(string path, Action<string>? log = null)
    {
        int n;
        // The count is taken before opening for modification so an unmarked file is never
        // rewritten; it counts pages, so a page holding both marked streams counts once.
        using (var probe = PdfSharpUtil.OpenForImport(path))
            n = probe.Pages.Cast<PdfPage>().Count(HasMark);
        if (n == 0) return 0;
        using var doc = PdfSharpUtil.OpenForModify(path, log);
        foreach (PdfPage page in doc.Pages)
            RemoveFrom(page);
        doc.Save(path);
        return n;
    }

    // ── 偵測／移除（標記內容流 = 產品狀態，永久、純 PDF 本身） ──

    static bool HasMark(PdfPage page)
    {
        var raw = page.Elements["/Contents"];
        // A /Contents that is a single stream rather than an array is treated as unmarked.
        if ((raw is PdfReference r ? r.Value : raw) is not PdfArray arr) return false;
        for (int i = 0; i < arr.Elements.Count; i++)
            if (arr.Elements.GetDictionary(i)?.Elements.ContainsKey(MarkerKey) == true) return true;
        return false;
    }

    /// <summary>
    /// Walks backwards so RemoveAt does not shift entries not yet visited. Both marked streams go
    /// together, keeping the q/Q pair they form balanced.
    /// </summary>
    static void RemoveFrom(PdfPage page)
    {
        var raw = page.Elements["/Contents"];
        if (raw is PdfReference r) raw = r.Value;
        if (raw is PdfArray arr)
            // 只拿掉「我們加的那兩段」，其餘內容一律原樣。
            for (int i = arr.Elements.Count - 1; i >= 0; i--)
                if (arr.Elements.GetDictionary(i)?.Elements.ContainsKey(MarkerKey) == true)
                    arr.Elements.RemoveAt(i);
        // Runs even when no marked stream was found, so a leftover font entry is cleared as well.
        page.Resources.Elements.GetDictionary("/Font")?.Elements.Remove(FontRes);
    }

    // ── 標準字型（Helvetica；免嵌入） ──

    static PdfDictionary CreateFont(PdfDocument pdf)
    {
        // A standard Type1 font needs no embedded font file, and WinAnsiEncoding is what makes the
        // octal code written by Escape print as a middle dot.
        var d = new PdfDictionary(pdf);
        d.Elements["/Type"] = new PdfName("/Font");
        d.Elements["/Subtype"] = new PdfName("/Type1");
        d.Elements["/BaseFont"] = new PdfName("/Helvetica");
        d.Elements["/Encoding"] = new PdfName("/WinAnsiEncoding");
        // Registering the dictionary as an indirect object gives it the Reference stored in each
        // page's font resources.
        pdf.Internals.AddObject(d);
        return d;
    }

    // ── 加內容（前後各貼一段狀態保護 + 印記） ──

    static void AddTo(PdfPage page, string text, PdfDictionary font)
    {
        // 資源（合併既有、不覆蓋；共用同一個字型物件）
        var fonts = page.Resources.Elements.GetDictionary("/Font");
        // Existing font entries are kept; only the FontRes name is set or overwritten.
        if (fonts == null) { fonts = new PdfDictionary(page.Owner); page.Resources.Elements["/Font"] = fonts; }
        fonts.Elements[FontRes] = font.Reference;

        // 版面：CropBox + 旋轉
        var (cx0, cy0, cx1, cy1) = PdfSharpUtil.CropBox(page);
        int rot = PdfSharpUtil.NormalizeRotation(page.Rotate);
        double bw = cx1 - cx0, bh = cy1 - cy0;
        // For 90 and 270 the displayed width and height are the crop box's height and width, e.g.
        // a 595 × 842 box rotated 90 displays as 842 × 595.
        double dispW = rot % 180 == 0 ? bw : bh, dispH = rot % 180 == 0 ? bh : bw;
        // vy is measured downward from the displayed top. Worked example: a 595 × 842 box at the
        // origin, rotation 0, text 50 pt wide gives vx = 535 and vy = 832, so the matrix is [1 0 0
        // 1 535 10].
        double vx = dispW - Margin - Width(text), vy = dispH - Margin;   // 顯示座標（靠右、貼底）
        // The rotation part turns the text against /Rotate so it reads upright. The translation
        // turns the display point (vx, vy) back into unrotated crop-box coordinates.
        var M = rot switch
        {
            90 => new[] { 0d, 1d, -1d, 0d, cx0 + vy, cy0 + vx },
            180 => new[] { -1d, 0d, 0d, -1d, cx1 - vx, cy0 + vy },
            270 => new[] { 0d, -1d, 1d, 0d, cx1 - vy, cy1 - vx },
            _ => new[] { 1d, 0d, 0d, 1d, cx0 + vx, cy1 - vy },
        };

        var body = new StringBuilder();
        // The leading Q closes the q in the prepended stream, so graphics state left by the
        // original content cannot affect the mark. The /Artifact marked content keeps the mark out
        // of extracted text, and the inner q/Q confines the 0.55 grey fill.
        body.Append("Q\n")   // 先收回前段的 q（原內容的繪圖狀態不外漏到浮水印）
            .Append("/Artifact <</Type /Pagination ").Append(MarkerKey).Append(" true>> BDC\n")
            .Append("q 0.55 g BT ").Append(FontRes).Append(' ').Append(N(FontSize)).Append(" Tf ")
            .Append(string.Join(" ", M.Select(N))).Append(" Tm (").Append(Escape(text)).Append(") Tj ET Q\n")
            .Append("EMC\n");

        var contents = page.Contents;
        // 前段 q、後段 Q 包住原內容（狀態不外漏）
        var first = (PdfDictionary)contents.PrependContent();
        first.CreateStream(Encoding.ASCII.GetBytes("q\n"));
        first.Elements[MarkerKey] = new PdfBoolean(true);
        var last = (PdfDictionary)contents.AppendContent();
        // Escape has already reduced the text to ASCII plus an octal escape, so every character
        // encodes to a single byte.
        last.CreateStream(Encoding.Latin1.GetBytes(body.ToString()));
        last.Elements[MarkerKey] = new PdfBoolean(true);
    }

    /// <summary>
    /// Rounds to three decimals with an invariant culture so the separator is always a dot, e.g.
    /// 534.98765 becomes "534.988".
    /// </summary>
    static string N(double v) => Math.Round(v, 3).ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Backslash-escapes parentheses and backslash for a PDF literal string, writes the middle dot
    /// as \267 and drops every other non-ASCII character.
    /// </summary>
    static string Escape(string s)
    {
        var sb = new StringBuilder();
        foreach (char ch in s)
        {
            if (ch is '(' or ')' or '\\') sb.Append('\\').Append(ch);
            else if (ch == '·') sb.Append("\\267");          // WinAnsi 8-bit octal
            else if (ch < 128) sb.Append(ch);                // 其餘只收純 ASCII
        }
        return sb.ToString();
    }

    // ── Helvetica 寬度近似（僅定位用；免嵌入無 FontFile 可量） ──

    static double Width(string s)
    {
        // Sums Helvetica advance widths in thousandths of an em and scales them by FontSize, e.g.
        // "Free" = 556 + 333 + 556 + 556 = 2001, giving 14.007 pt at 7 pt.
        double u = 0;
        foreach (char ch in s)
            u += ch switch
            {
                ' ' or '.' or '/' or ':' or 'f' or 't' or '·' => 278,
                'i' or 'j' or 'l' => 222,
                '(' or ')' or '-' or 'r' => 333,
                'c' or 'k' or 's' or 'v' or 'x' or 'y' or 'z' => 500,
                'm' => 833,
                'w' => 722,
                'D' => 722,
                'E' => 667,
                'W' => 944,
                'M' => 833,
                _ => 556,        // 其餘字元的估計寬度
            };
        return u / 1000d * FontSize;
    }
}
