/*
 * Builds a per-page text context: the page content stream is parsed and matched to the object list
 * from PdfObjectDocument, which gives each object an anchor and a clip box, and each text-showing
 * object its text state. Fonts those text objects use are found through the page's /Font
 * resources. PdfFontReader turns each font dictionary into a Unicode-to-code map, either from a
 * /ToUnicode CMap or from WinAnsi plus /Differences. Fonts with a non-empty map go to the
 * document's ReadFonts, and the tables it returns are kept by resource name for Font and
 * InsertBefore to query.
 */
using System.Text;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Pdf.IO;

namespace PdfAnnotator.Engine;

/// <summary>一页的文字上下文：按对象号查文字显示的状态，按资源名查字体表，另有每个对象的锚点和裁剪框。</summary>
public sealed class PageTextInfo
{
    /// <summary>文字显示对象按对象号查这里。</summary>
    public IReadOnlyDictionary<int, TextOpInfo> Texts { get; init; } = new Dictionary<int, TextOpInfo>();
    /// <summary>资源名 → 字体表。只收这一页文字显示用到、且读得出候选映射的字体。</summary>
    public IReadOnlyDictionary<string, PdfFontTable> Fonts { get; init; } = new Dictionary<string, PdfFontTable>();

    /// <summary>每个对象的插入锚点（对象号）。</summary>
    public int[] Anchor { get; init; } = Array.Empty<int>();

    /// <summary>每个对象所在的裁剪框。</summary>
    public PdfBox?[] Clip { get; init; } = Array.Empty<PdfBox?>();

    /// <summary>按资源名取字体表，没有就是 null。</summary>
    public PdfFontTable? Font(string? res)
    {
        // A null name and an unknown name both return null, so callers need only one null check.
        if (res is null || !Fonts.TryGetValue(res, out var table)) { return null; }
        return table;
    }

    /// <summary>被丢弃的对象里编号最大的那个的锚点；没有可用编号、或它的裁剪框装不下 <paramref name="userBounds"/> 时返回 -1。</summary>
    public int InsertBefore(IEnumerable<int> dropped, PdfBox userBounds)
    {
        // Indices outside Anchor are ignored and the largest valid one wins. For example, dropped
        // {3, 7, 99} with 10 anchors gives k = 7, so the result is Anchor[7] if Clip[7] holds the
        // bounds.
        int k = dropped.Where(k => k >= 0 && k < Anchor.Length).DefaultIfEmpty(-1).Max();
        if (k < 0) { return -1; }
        return FitsClip(Clip[k], userBounds) ? Anchor[k] : -1;
    }

    /// <summary>四缘都落在裁剪框内（容差 1 pt）才算装得下；没有裁剪框算装得下，空裁剪框（X0 &gt; X1）装不下。</summary>
    public static bool FitsClip(PdfBox? clip, PdfBox b)
    {
        PdfBox? c = clip;
        if (c is not { } cc) { return true; }
        // An inverted box means the clip region is empty, so nothing can fit in it.
        if (cc.X0 > cc.X1) { return false; }
        const float eps = 1f;
        // With the 1 pt tolerance, a clip with X1 = 100 still accepts b.X1 = 100.8 but rejects
        // 101.5.
        return b.X0 >= cc.X0 - eps && b.Y0 >= cc.Y0 - eps && b.X1 <= cc.X1 + eps && b.Y1 <= cc.Y1 + eps;
    }

    /// <summary>把页面内容流和 PDFium 的对象对上，收集每个文字显示的状态、锚点和裁剪框，再读出用到的字体。
    /// 内容流读不到或对不上时返回 null。</summary>
    public static PageTextInfo Build(PdfPage sharpPage, PdfObjectDocument doc, int pageIndex, Action<string>? log = null)
        {
            // Entries of ups equal to 1 are the ones treated as text below; ups also fixes how
            // many objects the anchor and clip arrays hold.
            var ups = doc.PagePlan(pageIndex).inline;
            var content = PdfSharpUtil.ReadPageContent(sharpPage);
            if (content is null) { return null!; }

            var editor = ContentStreamEditor.Parse(content);
            // A null map means the parsed operators could not be lined up with the document's
            // objects, so no state from the stream can be trusted.
            var objIndexByUPlan = editor.MapObjects(ups, PdfSharpUtil.XObjectTypeLookup(sharpPage));
            if (objIndexByUPlan is null) {
                log?.Invoke($"[改字] 第 {pageIndex + 1} 页内容流和 PDFium 的对象对不上，原文字体不能沿用");
                return null!;
            }

            var ops = editor.Analyze();

            int n = ups.Count;
            var anchor = new int[n];
            var clip = new PdfBox?[n];
            // 锚点：同一 DeftBlock 或同一 BT 块里的对象都挂到块里第一个对象上。
            var texts = new Dictionary<int, TextOpInfo>();
            var seen = new Dictionary<int, int>(); // BT 起始 → 块里第一个对象
            var textAt = new Dictionary<int, int>();
            for (int k = 0; k < n; k++) {
                // objIndexByUPlan turns the document's object index into an index into the
                // analyzed operator list.
                var s = ops[objIndexByUPlan[k]];
                clip[k] = s.Clip;
                int a = k;
                if (s.DeftBlock >= 0) {
                    // TryGetValue writes 0 into a when the key is missing, so a must be set to k
                    // here. The first object of each DeftBlock becomes the anchor for the later
                    // objects in it.
                    if (!textAt.TryGetValue(s.DeftBlock, out a)) { textAt[s.DeftBlock] = a = k; }
                } else if (ups[k] == 1 && s.Bt >= 0 && !seen.TryGetValue(s.Bt, out a)) { seen[s.Bt] = a = k; }
                // If the BT lookup succeeds, a already holds the block's first object. Objects not
                // equal to 1 in ups, or with no BT, keep their own index.
                anchor[k] = a;

                // Only text objects with a show operator get a TextOpInfo, so Texts can have gaps
                // in its keys.
                if (ups[k] != 1 || s.Show is not { } show) { continue; }
                texts[k] = new TextOpInfo
                {
                    Font = show.Font.TrimStart('/'), TfSize = s.TfSize, Tc = Num(show.Tc), Tw = Num(show.Tw), Tz = Num(show.Tz, 100), Ts = s.Rise,
                    Tr = (int)Num(show.Tr), ColorOp = (show.FillSpace + show.FillColor).Trim(),
                };
            }
            // If the page has no /Font resources, fontRes is null and every group below is
            // skipped.
            var fontRes = FontResources(sharpPage);
            var fontc = new List<FontCandidates>();
            // Objects are grouped by font resource name. Each group's candidate records the
            // smallest object number that uses it.
            foreach (var g in texts.GroupBy(t => t.Value.Font)) {
                if (fontRes?.Elements.GetDictionary($"/{g.Key}") is not { } fd) { continue; }
                var cand = PdfFontReader.Candidates(fd);
                // A font whose map comes out empty is left out, so Fonts holds only names with
                // usable mappings.
                if (cand is { } c && c.map.Count > 0) { fontc.Add(new(g.Key, g.Min(t => t.Key), c.map, c.nb, c.wn)); }
            }

            // ReadFonts is only called when at least one candidate exists.
            var fonts = fontc.Count > 0 ? doc.ReadFonts(pageIndex, fontc) : new Dictionary<string, PdfFontTable>();

            return new PageTextInfo { Fonts = fonts, Texts = texts, Anchor = anchor, Clip = clip };
        }

        /// <summary>页面的 /Font 资源（沿 /Parent 向上找第一个 /Resources）；找不到就是 null。</summary>
        private static PdfSharp.Pdf.PdfDictionary FontResources(PdfPage page)
        {
            // The walk goes from the page up the /Parent chain. The first dictionary with
            // /Resources decides the result, even if it has no /Font entry.
            for (PdfSharp.Pdf.PdfDictionary? d = page; d is not null; d = d.Elements.GetDictionary("/Parent")){
                if (d.Elements.GetDictionary("/Resources") is not { } res) { continue; }return res.Elements.GetDictionary("/Font"); }

            return null!;
        }
        /// <summary>
        /// Parsing uses the invariant culture. A null or unparsable operand gives the fallback,
        /// which is 100 for Tz and 0 for the rest.
        /// </summary>
        private static double Num(string? s, double fallback = 0) => !double.TryParse(s, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double v) ? fallback : v;
}

/// <summary>
/// Carries one font's resource name, the smallest object number using it, its Unicode-to-code map,
/// its code width in bytes and its base name to ReadFonts.
/// </summary>
public sealed record FontCandidates(string Res, int Object, Dictionary<int, uint> Map, int CodeBytes, string BaseName);

/// <summary>从 PDF 字体字典读出 Unicode → 字码 的映射：有 /ToUnicode 就解析它；simple font 没有 /ToUnicode 时用 WinAnsi + /Differences + 字形名。
/// Type0 只收 Identity-H（2 字节码），simple font 的字码是单字节。同一码点只保留最小的字码。</summary>
internal static class PdfFontReader
{
    /// <summary>
    /// Caps how many code entries a single ToUnicode CMap may add, including across large bfrange
    /// spans.
    /// </summary>
    private const int MaxCandidates = 24000;

    /// <summary>返回 (Unicode → 字码, 字码字节数, 去掉子集前缀的 BaseFont)；不支持或证明不了映射的字体返回 null。</summary>
    public static (Dictionary<int, uint> map, int nb, string wn)? Candidates(PdfDictionary font)
    {
        string? sub = font.Elements.GetName("/Subtype");
        string bn = font.Elements.GetName("/BaseFont").TrimStart('/');
        int p = bn.IndexOf('+');
        // Only a six-character prefix before '+' is treated as a subset tag, so "ABCDEF+Arial"
        // becomes "Arial".
        if (p == 6) { bn = bn[(p + 1)..]; }
        var tu = font.Elements.GetDictionary("/ToUnicode");

        if (sub == "/Type0")
        {
            // A Type0 font is accepted only with Identity-H and a first descendant font whose
            // descriptor has an embedded font file.
            if (font.Elements.GetName("/Encoding") != "/Identity-H") { return null; } if (font.Elements.GetArray("/DescendantFonts")?.Elements.GetDictionary(0) is not { } desc || !Embedded(desc.Elements.GetDictionary("/FontDescriptor"))) { return null; }

            // Without a /ToUnicode stream, a Type0 font has no way to tie codes to characters, so
            // it is rejected.
            if (tu?.Stream is null) { return null; } return (ParseToUnicode(tu.Stream.UnfilteredValue, 2), 2, bn);
        }

        if (sub is not ("/TrueType" or "/Type1" or "/MMType1")) { return null; }

        PdfDictionary? fd = font.Elements.GetDictionary("/FontDescriptor");
        // 没嵌入、没写 /Widths、又不是标准字体的不收。
        if (!Embedded(fd) && font.Elements.GetArray("/Widths") is null && !Standard14(bn)) { return null; }

        Dictionary<int, uint> map;
        if (tu?.Stream is not null) { map = ParseToUnicode(tu.Stream.UnfilteredValue, 1); } else
        {
            // /Encoding may be an indirect reference, so it is resolved before its type is
            // checked.
            object? enc = font.Elements["/Encoding"] is PdfReference er ? er.Value : font.Elements["/Encoding"];
            string baseEnc = enc is PdfName ne ? ne.Value : (enc as PdfDictionary)?.Elements.GetName("/BaseEncoding") ?? "";
            // Flags bit 3 (value 4) is the PDF Symbolic flag. Without a descriptor, only Symbol
            // and ZapfDingbats count as symbolic.
            bool symbolic = fd != null ? (fd.Elements.GetInteger("/Flags") & 4) != 0 : bn is "Symbol" or "ZapfDingbats";
            if (baseEnc is not ("/WinAnsiEncoding" or "/StandardEncoding" or "") || baseEnc == "" && symbolic && enc is not PdfDictionary)
            {
                return null; // 字体内置编码：不知道字码对应的字形名
            }

            map = new();
            var table = new Dictionary<int, int>();

            // The starting table covers codes 32 to 255 that WinAnsi maps; /Differences then
            // overrides it.
            for (int c = 32; c < 256; c++)
            {
                int? u = WinAnsi(c);
                if (u is { } v) { table[c] = v; }
            }

            if (enc is PdfDictionary ed && ed.Elements.GetArray("/Differences") is { } diff)
            {
                int code = 0;

                foreach (object item in diff.Elements)
                {
                    // An integer sets the next code and each name after it advances by one, so [65
                    // /a /b] assigns codes 65 and 66. A glyph name with no code point removes that
                    // code instead.
                    if (item is PdfInteger i) { code = i.Value; continue; }
                    if (item is not PdfName nm) { continue; }
                    int? cp = GlyphNames.ToUnicode(nm.Value.TrimStart('/'));
                    if (cp is { } v) { table[code] = v; }else { table.Remove(code); }

                    code++;
                }
            }
            // Codes are visited in ascending order, so TryAdd keeps the smallest code for each
            // code point.
            foreach (var (c, u) in table.OrderBy(p => p.Key)) { map.TryAdd(u, (uint)c); }
        }

        return (map, 1, bn);
    }

    private static bool Standard14(string name) =>
        name.Split([',', '-'])[0] is "Times" or "Arial" or "Helvetica" or "Courier" or "ArialMT" or "TimesNewRoman" or "TimesNewRomanPS" or "CourierNew";

    private static bool Embedded(PdfDictionary? fd) =>
        fd is not null && (fd.Elements.ContainsKey("/FontFile") || fd.Elements.ContainsKey("/FontFile2") || fd.Elements.ContainsKey("/FontFile3"));

    internal static Dictionary<int, uint> ParseToUnicode(byte[] data, int codeBytes)
    {
        uint? Code(byte[] bytes)
        {
            if (bytes.Length == 0 || bytes.Length > 4) { return null; }
            // Bytes combine big-endian; for one-byte fonts, <0041> reads as 65 and passes the 255
            // limit.
            var code = bytes.Aggregate(0u, (acc, b) => acc << 8 | b);

            if (codeBytes == 1) { return code <= 255 ? code : null; }
            return bytes.Length == 2 ? code : null;
        }

        var table = new SortedDictionary<uint, int>(); // 码按数值升序：同一码点对应多个码时取最小的码，确定且与文件顺序无关
        var toks = Tokens(data).ToList();

        for (int i = 0; i < toks.Count && table.Count < MaxCandidates; i++)
        {
            if (toks[i] == "beginbfchar")
            {
                for (i++; i + 1 < toks.Count && toks[i] != "endbfchar"; i += 2)
                    if (Hex(toks[i]) is { } k && Utf16(toks[i + 1]) is { } u && Code(k) is { } c && Single(u) is { } cp) { table.TryAdd(c, cp); }

            } else if (toks[i] == "beginbfrange")
            {
                for (i++; i + 2 < toks.Count && toks[i] != "endbfrange";)
                {
                    byte[]? lo = Hex(toks[i]), hi = Hex(toks[i + 1]);
                    // In the array form, the number of array entries sets how many consecutive
                    // codes from lo are mapped.
                    if (toks[i + 2] == "[")
                    {
                        int j = i + 3;
                        var items = new List<string>();

                        while (j < toks.Count && toks[j] != "]") { items.Add(toks[j++]); }if (lo is not null && Code(lo) is { } c)
                        {
                            for (int k = 0; k < items.Count && table.Count < MaxCandidates; k++)
                                if (Utf16(items[k]) is { } u && Single(u) is { } cp) { table.TryAdd(c + (uint)k, cp); }
                        }

                        // Skips past the closing bracket so the next range starts on a fresh
                        // token.
                        i = j + 1;
                    }
                    else
                    {
                        if (lo is not null && hi is not null && Code(lo) is { } c0 && Code(hi) is { } c1 && c1 >= c0 && Utf16(toks[i + 2]) is { Length: > 0 } u0)
                            for (uint code = c0; code <= c1 && table.Count < MaxCandidates; code++)
                            { var u = (char[])u0.Clone(); u[^1] = (char)(u[^1] + (code - c0)); if (Single(u) is { } cp) { table.TryAdd(code, cp); }}

                        // A malformed three-token entry is still skipped, so one bad range does
                        // not stop the rest of the parse.
                        i += 3;
                    }
                }
            }
        }

        var dict = new Dictionary<int, uint>();
        // Inverts code → code point into code point → code; the ascending order keeps the smallest
        // code.
        foreach (var (c, cp) in table) { dict.TryAdd(cp, c); }
        return dict;
    }

    /// <summary>WinAnsiEncoding（PDF Annex D）：单字节码 → Unicode，没有对应字符的码返回 null。</summary>
    internal static int? WinAnsi(int c)
    {
        if (c is >= 32 and < 127 or >= 160 and <= 255) { return c; }
        int[] hi =
        [
            0x20AC, 0, 0x201A, 0x192, 0x201E, 0x2026, 0x2020, 0x2021, 0x2C6, 0x2030, 0x160,
            0x2039, 0x152, 0, 0x17D, 0, 0, 0x2018, 0x2019, 0x201C, 0x201D, 0x2022, 0x2013,
            0x2014, 0x2DC, 0x2122, 0x161, 0x203A, 0x153, 0, 0x17E, 0x178,
        ];
        // Codes 128 to 159 are looked up in the table. A zero entry and any code below 32 give
        // null.
        return c is >= 128 and < 160 && hi[c - 128] != 0 ? hi[c - 128] : null;
    }

    /// <summary>一个码只接受恰好一个码点（单个字符或一对代理项）；控制字符、孤立代理项和 U+FFFD 不收。</summary>
    private static int? Single(char[] s)
    {
        int cp;
        if (s.Length == 1) { cp = s[0]; }else if (s.Length == 2 && char.IsHighSurrogate(s[0]) && char.IsLowSurrogate(s[1])) { cp = char.ConvertToUtf32(s[0], s[1]); } else { return null; }

        // The lower bound of 0x20 rejects control characters.
        return cp is >= 0x20 and not (>= 0xD800 and <= 0xDFFF) and not 0xFFFD ? cp : null;
    }
    /// <summary>把 <c>&lt;…&gt;</c> 十六进制串按 <b>UTF-16BE</b> 解成字符；空串或奇数字节返回 null。</summary>
    private static char[]? Utf16(string token)
    {
        byte[]? b = Hex(token);
        if (b is null || b.Length == 0 || b.Length % 2 != 0) { return null; }
        var s = new char[b.Length / 2];
        // Each pair of bytes forms one big-endian UTF-16 unit, so <0041> gives the single char
        // U+0041.
        for (int i = 0; i < s.Length; i++) { s[i] = (char)(b[2 * i] << 8 | b[2 * i + 1]); }
        return s;
    }

    private static byte[]? Hex(string token)
    {
        if (token.Length < 2 || token[0] != '<' || token[^1] != '>') { return null; }
        var digits = new StringBuilder();

        // Whitespace and other non-hex characters inside the brackets are skipped.
        foreach (char c in token[1..^1])
            if (Uri.IsHexDigit(c)) { digits.Append(c); }

        // An odd digit count is padded with a trailing zero, so <4> gives the byte 0x40; <> gives
        // an empty array.
        if (digits.Length % 2 == 1) { digits.Append('0'); }
        var b = new byte[digits.Length / 2];

        for (int i = 0; i < b.Length; i++) { b[i] = byte.Parse(digits.ToString(2 * i, 2), System.Globalization.NumberStyles.HexNumber); }

        return b;
    }

    /// <summary>CMap 分词：跳过空白和注释；<c>&lt;&lt;</c>、<c>&gt;&gt;</c>、<c>&lt;…&gt;</c> 串、<c>[</c>、<c>]</c> 和关键字各成一个记号，<c>(…)</c> 字符串只记作 <c>()</c>。</summary>
    private static IEnumerable<string> Tokens(byte[] d)
    {
        int i = 0, n = d.Length;

        while (i < n)
        {
            byte c = d[i];
            if (c is 0 or 9 or 10 or 12 or 13 or 32) { i++; continue; }

            if (c == '%') { while (i < n && d[i] is not (10 or 13)) { i++; } continue; }
            if (c == '<' && i + 1 < n && d[i + 1] == '<')
            { i += 2; yield return "<<"; continue; }
            if (c == '>' && i + 1 < n && d[i + 1] == '>')
            { i += 2; yield return ">>"; continue; }
            // An unterminated hex string runs to the end of the data; Math.Min keeps the slice
            // inside the array.
            if (c == '<') { int s = i; while (i < n && d[i] != '>') { i++; }i++; yield return Encoding.ASCII.GetString(d, s, Math.Min(i, n) - s); continue; }
            if (c == '(')
            {
                int depth = 0;
                // A backslash skips the next byte, so an escaped parenthesis does not change the
                // nesting depth.
                while (i < n) { if (d[i] == '\\') { i++; } else if (d[i] == '(') { depth++; } else if (d[i] == ')' && --depth == 0) { i++; break; }

                    i++; }yield return "()"; continue; // 串的内容不参与解析
            }
            if (c is (byte)'[' or (byte)']') { i++; yield return ((char)c).ToString(); continue; }
            {
                int s = i;
                while (i < n && d[i] is not (0 or 9 or 10 or 12 or 13 or 32 or (byte)'(' or (byte)'/' or (byte)'<' or (byte)'>' or (byte)'[' or (byte)']')) { i++; }

                // A lone delimiter such as '/' or a single '>' is consumed without a token, so
                // "/CIDInit" yields "CIDInit".
                if (i == s) { i++; continue; }
                yield return Encoding.ASCII.GetString(d, s, i - s);
            }
        }
    }
}

/// <summary>一个文字显示对象在内容流里的文字状态：字体资源名、Tf 字号、Tc/Tw/Tz/Ts、Tr 和填色操作符。</summary>
public sealed class TextOpInfo
{
    public string Font { get; init; } = "";
    public double TfSize { get; init; }
    public double Tc { get; init; }
    public double Tw { get; init; }
    /// <summary>
    /// Defaults to 100, the scale used when no Tz operand parses.
    /// </summary>
    public double Tz { get; init; } = 100;
    public double Ts { get; init; }
    public int Tr { get; init; }
    /// <summary>
    /// The fill color space and fill color operator text, joined and trimmed.
    /// </summary>
    public string ColorOp { get; init; } = "";
}
