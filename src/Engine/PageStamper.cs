/*
 * Stamps headers, footers and watermarks into the pages of a PDF by adding marked content streams,
 * and strips them out again. Apply opens the document and walks every page. For each page it first
 * removes earlier stamp parts and resources with RemoveFrom, then has one Writer build new ones.
 * Finally it writes or clears the settings JSON in the catalog. Preview does the same for one
 * copied page in a fresh document. A Writer keeps caches of fonts, text forms, the watermark image
 * and its graphics state across the pages of one target document.
 */
using System.IO;
using System.Globalization;
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;

using PdfAnnotator.Annotations;
using PdfAnnotator.Localization;

using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Pdf.Content;
using PdfSharp.Pdf.Content.Objects;

using XCopy = (PdfSharp.Pdf.Advanced.PdfFormXObject form, double width, double height, double ascent, double horizPadding);

namespace PdfAnnotator.Engine;

/// <summary>写进内容流的变量：文件名、日期、章节（按页序号查）。</summary>
public sealed record StampContext(
    string FileName, DateTime Date,
    Func<int, string> ChapterOf);

/// <summary>
/// 页眉页脚：直接写进每一页的内容流（后补一段），不叠图层。块标在
/// /Artifact /Pagination 里（无障碍工具和文本抽取按约定跳过），外面套一层 q…Q
/// 不影响页面原本的渲染状态。顶端给 /DeftStampSettings 记着上次做的设置，重开能
/// 反讲出来；重做是整批替换，不会一个叠一个。
/// </summary>
public static class PageStamper
{
    /// <summary>
    /// Each stream part and each marked block the stamper writes carries this key set to true;
    /// HasStamps, RemoveFrom and the MarkedBlock pattern all find stamps by it.
    /// </summary>
    private const string MarkerKey = "/DeftStamp";
    /// <summary>
    /// Catalog entry holding the settings as a Unicode JSON string; Apply writes or removes it and
    /// ReadSettings parses it back.
    /// </summary>
    private const string CatalogKey = "/DeftStampSettings";
    /// <summary>
    /// The names passed to AddResource ("DeftStX", "DeftStG") start with this, so RemoveFrom drops
    /// every XObject or ExtGState key that begins with "/DeftSt".
    /// </summary>
    private const string ResPrefix = "DeftSt";

    /// <summary>把一个 {字段} 映射到它的种类；认不出来的返回 null。</summary>
    internal static string TokenKind(string name) =>
        name.Trim().ToLowerInvariant() switch
        {
            "页码" or "page" => "page",
            "总页数" or "pages" => "pages",
            "file" or "文件名" => "file",
            "日期" or "date" => "date",
            "章节" or "chapter" => "chapter",
            _ => null
        };

    /// <summary>页码范围的写法：`1-3,5,8-` 这样，以及范围外的页会报出来。</summary>
    public static bool[] ParseRange(string text, int pageCount, out string error)
    {
        error = null;
        var mask = new bool[pageCount];
        // Blank text selects every page and is not an error.
        if (string.IsNullOrWhiteSpace(text))
        {
            Array.Fill(mask, true);
            return mask;
        }
        // Both ASCII and full-width separators are accepted, and spaces also split; spaces around
        // a dash are dropped first, so "1 - 3" stays one range.
        text = Regex.Replace(text, @"\s*([-－—~～])\s*", "$1");
        foreach (var raw in text.Split(new[] { ',', '，', ';', '；', ' ', '、' },
                     StringSplitOptions.RemoveEmptyEntries))
        {
            // Every dash variant becomes an ASCII hyphen so only one character is searched for; a
            // leading "-3" therefore reads as 1-3.
            var part = raw.Replace('－', '-').Replace('—', '-').Replace('~', '-').Replace('～', '-');
            int from, to;
            var dash = part.IndexOf('-');
            if (dash < 0)
            {
                if (!int.TryParse(part, out from)) { error = Loc.F("看不懂「{0}」", raw); return null; }
                to = from;
            }
            else
            {
                var a = part[..dash]; var b = part[(dash + 1)..];
                // An empty side gets its default by assignment inside the condition: a missing
                // start means 1 and a missing end means pageCount, so "8-" on a 10-page file
                // becomes 8..10.
                if (!((a.Length == 0 ? (from = 1) > 0 : int.TryParse(a, out from))
                      && (b.Length == 0 ? (to = pageCount) > 0 : int.TryParse(b, out to))))
                { error = Loc.F("看不懂「{0}」", raw); return null; }
            }
            // An end past the last page is allowed and clipped in the loop below, but a start past
            // it is an error; with 10 pages "5-20" selects 5..10 while "12" fails.
            if (from < 1 || to < from || from > pageCount)
            { error = Loc.F("「{0}」超出了 1~{1} 页", raw, pageCount); return null; }
            for (var p = from; p <= Math.Min(to, pageCount); p++) mask[p - 1] = true;
        }
        // Text made only of separators, such as ",,", yields no parts and ends here.
        if (!mask.Any(x => x)) { error = Loc.T("没有选中任何页"); return null; }
        return mask;
    }

    /// <summary>
    /// 按这份设置重做文档里的页眉页脚：先拆掉之前盖的块，再逐页重盖，设置记到目录里。
    /// 返回盖了章的页数。
    /// </summary>
    public static int Apply(string src, string dst, StampSettings settings, StampContext ctx,
                            Action<string> log)
    {
        using var doc = PdfSharpUtil.OpenForModify(src, log);
        var writer = new Writer(doc, settings, ctx, doc.PageCount);
        var stamped = 0;
        // RemoveFrom runs on every page, selected or not, so old stamps also vanish from pages the
        // new range leaves out.
        for (var i = 0; i < doc.PageCount; i++)
        {
            var page = doc.Pages[i];
            RemoveFrom(page);
            if (writer.StampPage(page, i)) stamped++;
        }
        // Empty settings remove the catalog entry, so ReadSettings and HasStamps stop reporting a
        // stamp setup.
        if (settings.IsEmpty) doc.Internals.Catalog.Elements.Remove(CatalogKey);
        else doc.Internals.Catalog.Elements[CatalogKey] = new PdfString(settings.ToJson(), PdfStringEncoding.Unicode);
        doc.Save(dst);
        return stamped;
    }

    /// <summary>
    /// Copies the requested page into a new document, strips old stamps from the copy and stamps it
    /// with the source's page count, so numbers and totals match a real Apply; returns the saved
    /// bytes.
    /// </summary>
    public static byte[] Preview(PdfDocument source, int pageIndex, StampSettings settings, StampContext ctx)
    {
        var doc = PdfSharpUtil.NewDocument();
        var page = doc.AddPage(source.Pages[pageIndex]);
        RemoveFrom(page);
        new Writer(doc, settings, ctx, source.PageCount).StampPage(page, pageIndex);
        using var ms = new MemoryStream();
        doc.Save(ms, false);
        return ms.ToArray();
    }

    public static StampSettings ReadSettings(PdfDocument doc)
        => StampSettings.FromJson(doc.Internals.Catalog.Elements.GetString(CatalogKey));

    /// <summary>
    /// Either the catalog entry or a content part that carries the marker key counts; blocks
    /// embedded in unmarked streams are not searched here.
    /// </summary>
    public static bool HasStamps(PdfDocument doc)
    {
        if (doc.Internals.Catalog.Elements.ContainsKey(CatalogKey)) return true;
        foreach (var page in doc.Pages)
            if (ContentParts(page).Any(p => p.Elements.ContainsKey(MarkerKey))) return true;
        return false;
    }

    /// <summary>
    /// Returns /Contents as a list of stream dictionaries, resolving an indirect reference first;
    /// non-dictionary array entries are skipped and any other shape yields an empty list.
    /// </summary>
    private static List<PdfDictionary> ContentParts(PdfPage page)
    {
        var list = new List<PdfDictionary>();
        var contents = page.Elements["/Contents"];
        if (contents is PdfReference r) contents = r.Value;
        if (contents is PdfArray arr)
        {
            for (var i = 0; i < arr.Elements.Count; i++)
                if (arr.Elements.GetDictionary(i) is { } d) list.Add(d);
        }
        else if (contents is PdfDictionary one) list.Add(one);
        return list;
    }

    /// <summary>
    /// Parts carrying the marker are whole stamper streams and are dropped; other parts are edited
    /// in place to cut out marked blocks, which also covers a page whose content is a single
    /// stream.
    /// </summary>
    private static void RemoveFrom(PdfPage page)
    {
        var contents = page.Elements["/Contents"];
        if (contents is PdfReference r) contents = r.Value;
        if (contents is PdfArray stream)
        {
            // Walks backwards so RemoveAt does not shift entries still to be visited.
            for (var i = stream.Elements.Count - 1; i >= 0; i--)
            {
                if (stream.Elements.GetDictionary(i) is not { } part) continue;
                if (part.Elements.ContainsKey(MarkerKey)) stream.Elements.RemoveAt(i);
                else StripMarkedBlocks(part);
            }
        }
        else if (contents is PdfDictionary single)
            StripMarkedBlocks(single);
        if (page.Elements.GetDictionary("/Resources") is not { } res) return;
        foreach (var cat in new[] { "/XObject", "/ExtGState" })
        {
            if (res.Elements.GetDictionary(cat) is not { } dict) continue;
            // ToList snapshots the keys first, because the dictionary cannot be changed while its
            // keys are being enumerated.
            foreach (var key in dict.Elements.Keys.Where(k => k.StartsWith("/" + ResPrefix, StringComparison.Ordinal)).ToList())
                dict.Elements.Remove(key);
        }
    }

    /// <summary>只拆掉水印块，其它带标记的块留着。</summary>
    public static int RemoveWatermarkBlocks(PdfPage page)
        => ContentParts(page).Sum(part => StripMarkedBlocks(part, WatermarkBlock));

    /// <summary>拆掉内容流里所有带 /DeftStamp 标的 Artifact 块（或按给定的模式），别的内容不动。
    /// 逐字节当 Latin1 读写，字节原样保留。</summary>
    private static int StripMarkedBlocks(PdfDictionary stream, Regex pattern = null)
    {
        pattern ??= MarkedBlock;
        if (stream.Stream is null) return 0;
        byte[] raw;
        // A stream whose filter cannot be decoded is left as it is and counts as nothing removed.
        try { raw = stream.Stream.UnfilteredValue; } catch { return 0; }
        // Latin1 maps each byte to one char and back, so binary data inside the stream survives
        // the regex round trip unchanged.
        var text = Encoding.Latin1.GetString(raw);
        // A quick ordinal check skips the regex and the recompression for streams that hold no
        // stamp.
        if (!text.Contains(MarkerKey, StringComparison.Ordinal)) return 0;
        var removed = 0;
        var cleaned = pattern.Replace(text, _ => { removed++; return ""; });
        if (removed == 0) return 0;
        using var ms = new MemoryStream();
        var body = Encoding.Latin1.GetBytes(cleaned);
        // ZLibStream writes the zlib header and checksum that FlateDecode expects, so the stream
        // is stored Flate-compressed whatever its filter was before.
        using (var z = new ZLibStream(ms, CompressionLevel.Optimal, leaveOpen: true))
            z.Write(body, 0, body.Length);
        // Old decode parameters would not fit the new Flate data, so they go and the filter is
        // replaced.
        stream.Elements.Remove("/DecodeParms");
        stream.Elements["/Filter"] = new PdfName("/FlateDecode");
        stream.Stream.Value = ms.ToArray();
        return removed;
    }

    /// <summary>
    /// Covers CJK radicals through the unified ideographs, the compatibility ideographs and the
    /// half- and full-width forms; TextForm uses it to switch Latin fonts to one with Chinese
    /// glyphs.
    /// </summary>
    private static bool IsCjk(char c)
        => c >= 0x2E80 && c <= 0x9FFF || c >= 0xF900 && c <= 0xFAFF || c >= 0xFF00 && c <= 0xFFEF;

    /// <summary>
    /// Matches a brace field of 1 to 12 characters without braces or line breaks, e.g. "{页码}"
    /// captures "页码"; "{}" and longer names stay as plain text.
    /// </summary>
    internal static readonly Regex TokenPattern = new(@"\{([^{}\r\n]{1,12})\}", RegexOptions.Compiled);
    /// <summary>
    /// Cuts from an /Artifact property list containing /DeftStamp true up to the first following
    /// EMC plus one whitespace char. Singleline lets the lazy body span lines, and [^&lt;&gt;]*
    /// keeps the match inside one flat property dictionary.
    /// </summary>
    private static readonly Regex MarkedBlock = new(
        @"/Artifact\s*<<[^<>]*/DeftStamp\s+true[^<>]*>>\s*BDC.*?EMC\s?",
        RegexOptions.Compiled | RegexOptions.Singleline);
    /// <summary>
    /// Same shape as MarkedBlock but keyed on the /DeftKind (Watermark) entry that only Watermark
    /// writes.
    /// </summary>
    private static readonly Regex WatermarkBlock = new(
        @"/Artifact\s*<<[^<>]*/DeftKind\s*\(Watermark\)[^<>]*>>\s*BDC.*?EMC\s?",
        RegexOptions.Compiled | RegexOptions.Singleline);

    /// <summary>页面的坐标变换（含 cropbox 和 /Rotate）以及按显示方向算的宽、高。</summary>
    private static (Affine toUser, double width, double height) Geometry(PdfPage page)
    {
        var (bx, by, bx2, by2) = PdfSharpUtil.CropBox(page);
        // The rotation becomes a quarter-turn count from 0 to 3.
        var rot = PdfSharpUtil.NormalizeRotation(page.Elements.GetInteger("/Rotate")) / 90;
        var w = bx2 - bx; var h = by2 - by;
        // 用户空间里原点在左下，水平向右，垂直向上。页面空间里原点在左上，x向右，y向下。
        var flip = new Affine(1, 0, 0, -1, -bx, by2);
        // Each case turns the flipped space to the displayed orientation; the product applies flip
        // first, then spin.
        var spin = rot switch
        {
            1 => new Affine(0, 1, -1, 0, h, 0),
            2 => new Affine(-1, 0, 0, -1, w, h),
            3 => new Affine(0, -1, 1, 0, 0, w),
            _ => Affine.Identity
        };
        var odd = rot % 2 == 1;
        // Odd quarter-turns swap the displayed size, so a 612×792 crop box with /Rotate 90 returns
        // width 792 and height 612.
        return (flip * spin, odd ? h : w, odd ? w : h);
    }

    /// <summary>
    /// Emits the six numbers in a b c d e f order for a cm operator, rounded to 6 decimals.
    /// </summary>
    private static string Cm(Affine m)
        => string.Join(" ", new[] { m.A, m.B, m.C, m.D, m.E, m.F }.Select(v => PdfSharpUtil.Num(Math.Round(v, 6))));

    /// <summary>
    /// Builds stamp content for one document. The caches mean repeated text, fonts, the image and
    /// its graphics state are created in that document only once, however many pages use them.
    /// </summary>
    private sealed class Writer
    {
        private readonly PdfDocument _doc;
        private readonly StampSettings _s;
        private readonly StampContext _ctx;
        private readonly bool[] _inRange;
        private readonly int[] _numbers;
        private readonly int _total;
        private XGraphics _measure;
        private PdfDictionary _gs;
        private PdfSharpUtil.PdfImage _image;
        private readonly Dictionary<string, XCopy> _forms = new();
        private readonly Dictionary<(string, double), XFont> _fonts = new();

        public Writer(PdfDocument doc, StampSettings s, StampContext ctx, int pageCount)
        {
            _doc = doc; _s = s; _ctx = ctx;
            // An invalid range falls back to all pages instead of failing, since the error text is
            // discarded.
            _inRange = ParseRange(s.PageRange, pageCount, out _) ?? Enumerable.Repeat(true, pageCount).ToArray();
            _numbers = new int[pageCount];
            var n = s.StartNumber;
            // Only selected pages are numbered, counting up from StartNumber: with StartNumber 1
            // and range "3-5" on 10 pages, pages 3, 4 and 5 get 1, 2 and 3, and the rest keep 0.
            for (var i = 0; i < pageCount; i++) if (_inRange[i]) _numbers[i] = n++;
            // _total is the last number handed out, so with StartNumber 5 and three selected pages
            // the pages field expands to 7.
            _total = n - 1;
        }

        public bool StampPage(PdfPage page, int index)
        {
            if (index >= _inRange.Length || !_inRange[index] || _s.IsEmpty) return false;
            var (toUser, w, h) = Geometry(page);
            // A degenerate crop box or a transform that cannot be inverted leaves the page
            // unstamped.
            if (!toUser.IsInvertible || w <= 0 || h <= 0) return false;
            var inv = toUser.Invert();
            var below = new StringBuilder();   // 垫在正文下面
            var above = new StringBuilder();   // 盖在正文上面
            if (_s.HasWatermark) (_s.WatermarkBehind ? below : above).Append(Watermark(page, inv, w, h));
            if (_s.HasHeaderFooter)
            {
                // With Mirror, odd indices (the second, fourth, … pages) swap the left and right
                // slots; the centre slot stays.
                var swap = _s.Mirror && index % 2 == 1;
                string L(string a, string b) => swap ? b : a;
                above.Append(Band(page, inv, w, index, "/Header", _s.TopMargin,
                    L(_s.HeaderLeft, _s.HeaderRight), _s.HeaderCenter, L(_s.HeaderRight, _s.HeaderLeft)));
                // Band centres are measured in top-down display space, so the footer line sits
                // BottomMargin above the bottom edge.
                above.Append(Band(page, inv, w, index, "/Footer", h - _s.BottomMargin,
                    L(_s.FooterLeft, _s.FooterRight), _s.FooterCenter, L(_s.FooterRight, _s.FooterLeft)));
            }
            if (below.Length == 0 && above.Length == 0) return false;
            // 垫底的块画在最前面，正文套在 q ... Q 里
            var wrap = page.Contents.PrependContent();
            // The prepended part ends with q and the appended part starts with Q, so the page's
            // own content runs inside a save/restore pair and cannot shift the stamps drawn after
            // it. Both parts carry the marker so RemoveFrom drops them whole.
            wrap.Elements[MarkerKey] = new PdfBoolean(true);
            wrap.CreateStream(Encoding.ASCII.GetBytes(below + "q\n"));
            var ours = page.Contents.AppendContent();
            ours.Elements[MarkerKey] = new PdfBoolean(true);
            ours.CreateStream(Encoding.ASCII.GetBytes("\nQ\n" + above));
            return true;
        }

        private string Band(PdfPage page, Affine inv, double pageW, int index,
                            string subtype, double centerY,
                            string left, string center, string right)
        {
            var sb = new StringBuilder();
            void Slot(string raw, int align)   // 0 左 1 中 2 右
            {
                // Tokens are expanded before trimming, so a slot whose fields expand to nothing
                // draws nothing.
                var text = Expand(raw, index).Trim();
                if (text.Length == 0) return;
                var (form, textW, textH, textDy, pad) = TextForm(text, _s.Font, _s.FontSize, _s.Color);
                // TextForm's width includes the padding on both sides; this removes it to get the
                // glyph width used for alignment.
                var width = textW - 2 * pad;
                var x = align switch { 0 => _s.SideMargin, 1 => (pageW - width) / 2, _ => pageW - _s.SideMargin - width };
                // Moves left by pad so the glyphs, not the form's padded edge, start at x.
                var ty = x - pad;
                // Puts the baseline 0.35×FontSize below centerY; with centerY 36 and size 10 the
                // baseline lands at 39.5 and the form's top at 27.5.
                var ux = centerY + _s.FontSize * 0.35 - textDy;
                // Flips the form's y-up space into display space, with the top at ux and the
                // bottom at ux+textH, then inv maps it to user space.
                var toUser = new Affine(1, 0, 0, -1, ty, ux + textH) * inv;
                var name = PdfSharpUtil.AddResource(page, "/XObject", "DeftStX", form);
                sb.Append($"q {Cm(toUser)} cm /{name} Do Q\n");
            }
            Slot(left, 0); Slot(center, 1); Slot(right, 2);
            return sb.Length == 0 ? ""
                : $"/Artifact <</Type /Pagination /Subtype {subtype} {MarkerKey} true>> BDC\n"
                + sb + "EMC\n";
        }

        private string Watermark(PdfPage page, Affine inv, double pageW, double pageH)
        {
            string xobj;
            double cellW, cellH;
            Affine content;
            if (_s.WatermarkIsImage)
            {
                _image ??= PdfSharpUtil.CreateImage(_doc, _s.WatermarkImageData);
                cellW = pageW * Math.Clamp(_s.WatermarkImageScale, 0.02, 1.5);
                // The scale is clamped to between 2% and 150% of page width; the height follows
                // the pixel aspect ratio, and Math.Max guards against a zero width.
                cellH = cellW * _image.PixelHeight / Math.Max(1, _image.PixelWidth);
                // Maps the image's unit square onto a cell centred on the origin, with y flipped
                // because display space points down.
                content = new Affine(cellW, 0, 0, -cellH, -cellW / 2, cellH / 2);
                xobj = PdfSharpUtil.AddResource(page, "/XObject", "DeftStX", _image.XObject);
            }
            else
            {
                var (form, formW, formH, _, _) = TextForm(_s.WatermarkText.Trim(),
                    _s.WatermarkFont, _s.WatermarkFontSize, _s.WatermarkColor,
                    _s.WatermarkOpacity);
                cellW = formW; cellH = formH;
                content = new Affine(1, 0, 0, -1, -formW / 2, formH / 2);
                xobj = PdfSharpUtil.AddResource(page, "/XObject", "DeftStX", form);
            }
            var radians = _s.WatermarkAngle * Math.PI / 180.0;
            var cs = Math.Cos(radians); var sn = Math.Sin(radians);
            var spin = new Affine(cs, -sn, sn, cs, 0, 0);
            var gsPart = "";
            // Text opacity is baked into the brush alpha in TextForm, so only the image needs an
            // ExtGState, created once and reused.
            if (_s.WatermarkIsImage)
            {
                _gs ??= CreateGs(_s.WatermarkOpacity);
                gsPart = $"/{PdfSharpUtil.AddResource(page, "/ExtGState", "DeftStG", _gs)} gs";
            }
            var cells = new List<(double x, double y)>();
            if (!_s.WatermarkTiled)
                cells.Add((pageW / 2, pageH / 2));
            else
            {
                // Grid steps in the rotated frame: along the watermark by the cell width plus at
                // least 36 points, and across it by three cell heights.
                var rowGap = cellW + Math.Max(36, cellH * 1.5);
                var colGap = cellH * 3;
                // Half the page diagonal plus one cell lets the rotated grid reach every corner.
                // For 612×792 with a 200×40 cell, extent ≈ 700.4, rowGap 260 and colGap 120 give i
                // = 4 and j = 7, a 9×15 grid before culling.
                var extent = Math.Sqrt(pageW * pageW + pageH * pageH) / 2 + Math.Max(cellW, cellH);
                int i = (int)Math.Ceiling(extent / rowGap) + 1;
                int j = (int)Math.Ceiling(extent / colGap) + 1;
                for (var c = -j; c <= j; c++)
                    for (var r = -i; r <= i; r++)
                    {
                        // Odd rows shift half a step so the cells stagger like bricks.
                        var ox = r * rowGap + (Math.Abs(c) % 2 == 1 ? rowGap / 2 : 0);
                        var oy = c * colGap;
                        var x = pageW / 2 + ox * cs + oy * sn;
                        var y = pageH / 2 - ox * sn + oy * cs;
                        // Cells whose centre lies well outside the page are dropped; the margins
                        // keep cells that are partly visible.
                        if (x < -cellW / 4 || x > pageW + cellW / 4 || y < -cellH || y > pageH + cellH) continue;
                        cells.Add((x, y));
                    }
            }
            var sb = new StringBuilder();
            // The outer q…Q limits the gs opacity to the watermark, and /DeftKind lets
            // RemoveWatermarkBlocks find these blocks alone.
            sb.Append(
                $"/Artifact <</Type /Pagination /Subtype /Watermark {MarkerKey} true /DeftKind (Watermark)>> BDC\nq {gsPart}\n");

            foreach (var (x, y) in cells)
            {
                // The product applies right to left in effect: centre the content, rotate it, move
                // it to the cell, then convert to user space.
                var toUser = content * spin * new Affine(1, 0, 0, 1, x, y) * inv;
                sb.Append($"q {Cm(toUser)} cm /{xobj} Do Q\n");
            }
            sb.Append("Q\nEMC\n");
            return sb.ToString();
        }

        /// <summary>
        /// Fill (/ca) and stroke (/CA) alpha both get the same opacity, clamped to 0.02–1.
        /// </summary>
        private PdfDictionary CreateGs(double opacity) =>
            new(_doc)
            {
                Elements =
                {
                    ["/Type"] = new PdfName("/ExtGState"),
                    ["/ca"] = new PdfLiteral(PdfSharpUtil.Num(Math.Clamp(opacity, 0.02, 1))),
                    ["/CA"] = new PdfLiteral(PdfSharpUtil.Num(Math.Clamp(opacity, 0.02, 1)))
                }
            };

        private XCopy TextForm(string text, string family, double size, uint color, double opacity = 1)
        {
            size = Math.Clamp(size, 2, 400);
            // 拉丁字体没有中文字形，遇到中文就退成雅黑
            if (TextBoxFont.Find(family) is { Latin: true }
                && text.Any(IsCjk)) family = "Microsoft YaHei";
            var key = $"{family}|{size}|{color}|{opacity}|{text}";          // 同样的字体/字号/颜色/透明度/文字重复用同一个 XForm，别每页建一个
            if (_forms.TryGetValue(key, out var hit)) return hit;
            FreeTextWriter.EnsureFontResolver();
            if (!_fonts.TryGetValue((family, size), out var font))
                _fonts[(family, size)] = font = new XFont(family, size,
                    PdfSharp.Drawing.XFontStyleEx.Regular,
                    new PdfSharp.Drawing.XPdfFontOptions(PdfFontEncoding.Unicode));
            _measure ??= XGraphics.CreateMeasureContext(new XSize(1000, 1000), XGraphicsUnit.Point,
                XPageDirection.Downwards);
            var textWidth = _measure.MeasureString(text, font).Width;
            // Pad is 0.3×size on each side and the box is 1.6×size high, with the baseline
            // 1.2×size below the top; size 10 gives a 16-point box with baseline at 12, the fourth
            // tuple value Band uses.
            var pad = size * 0.3;
            var boxH = size * 1.6;
            var form = new XForm(_doc, new XRect(0, 0, textWidth + 2 * pad, boxH));
            // Opacity 0.5 becomes alpha 128.
            var alpha = (int)Math.Round(Math.Clamp(opacity, 0.02, 1) * 255);
            var brush = new PdfSharp.Drawing.XSolidBrush(
                XColor.FromArgb(alpha, (int)color >> 16 & 0xFF, (int)color >> 8 & 0xFF, (int)color & 0xFF));
            using (var gfx = XGraphics.FromForm(form))
                gfx.DrawString(text, font, brush,
                    pad, size * 1.2, XStringFormats.BaseLineLeft);
            var result = (FreeTextWriter.GetPdfForm(form),textWidth + 2 * pad, boxH, size * 1.2, pad);
            _forms[key] = result;
            return result;
        }

        /// <summary>
        /// Swaps known fields for this page's values. A missing ChapterOf gives an empty string,
        /// and the date is always written in yyyy-MM-dd form.
        /// </summary>
        private string Expand(string raw, int index)
        {
            return TokenPattern.Replace(raw, m => PageStamper.TokenKind(m.Groups[1].Value) switch
            {
                "page" => _numbers[index].ToString(CultureInfo.InvariantCulture),
                "pages" => _total.ToString(CultureInfo.InvariantCulture),
                "file" => _ctx.FileName,
                "date" => _ctx.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                "chapter" => _ctx.ChapterOf?.Invoke(index) ?? "",
                _ => m.Value   // 不认识的 {xxx} 原样留着，不替换
            });
        }
    }
}
