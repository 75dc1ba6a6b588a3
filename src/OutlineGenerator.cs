/*
 * Builds candidate outline entries from a PDF's styled text lines, using OCR words for pages that
 * have no text layer. Analyze collects lines page by page and asks BookTocParser for a printed
 * table of contents on whole-book runs. It takes the body size to be the half-point band with the
 * most characters, and keeps short lettered lines that are larger, bold, numbered or marked as
 * layout titles. It also replaces the shared BandSizes map. Callers then pick candidates with
 * Filter, give them levels with AssignLevels and nest them with BuildTree, while GenSettings keeps
 * those choices as JSON for later runs.
 */
using System.Text.Json;
using System.Text.RegularExpressions;

namespace PdfAnnotator;

/// <summary>
/// 自动生成大纲：逐页取出带字号/粗细的文本行（没有文字层的页取 OCR 结果），
/// 按字号分档，比正文大、加粗、带编号或版面识别为标题的短行作为候选标题；
/// 同时交给 <see cref="BookTocParser"/> 找书里印的目录。
/// </summary>
public static class OutlineGenerator
{
    /// <summary>一行文本：所在页、文本块、字号、粗细，以及在页上的位置（点，页顶为 0）。</summary>
    public sealed class TextLineInfo
    {
        public TextLineInfo(int pageIndex, int blockIndex, string text, float size, bool bold = false,
            double yFraction = 0, double xLeft = 0, double xRight = 0, double yTop = 0)
        {
            PageIndex = pageIndex;
            BlockIndex = blockIndex;
            Text = text;
            FontSize = size;
            IsBold = bold;
            YFraction = yFraction;
            X0 = xLeft;
            X1 = xRight;
            TopPt = yTop;
        }

        public int PageIndex { get; }
        public int BlockIndex { get; }
        public string Text { get; }
        public float FontSize { get; }
        public bool IsBold { get; }
        /// <summary>行顶在页上的比例（0 = 页顶）。</summary>
        public double YFraction { get; }
        public double X0 { get; }
        public double X1 { get; }
        public double TopPt { get; }
        /// <summary>版面分析认定的标题区（只有 OCR 页会有）。</summary>
        public bool IsTitle { get; init; }
    }

    /// <summary>一条候选标题。</summary>
    public sealed class Candidate
    {
        public int PageIndex { get; set; }
        public string Text { get; set; } = string.Empty;
        /// <summary>字号档（见 <see cref="BandSizes"/>）。</summary>
        public float FontSize { get; set; }
        public bool IsBold { get; set; }
        public bool IsNumbered { get; set; }
        public bool IsTitle { get; set; }
        public bool IsLarge { get; set; }
        public double YFraction { get; set; }
        public int Level { get; set; }
        /// <summary>书中目录条目的印刷页码；字号候选为 null。</summary>
        public string? PrintedPage { get; set; }
        public bool Selected { get; set; } = true;
    }

    /// <summary>分析结果。</summary>
    public sealed class Analysis
    {
        public List<Candidate> Candidates { get; init; } = new();
        public BookTocParser.BookToc? BookToc { get; init; }
        public float BodyFontSize { get; init; }
        public int OcrPageCount { get; init; }
    }

    /// <summary>上一次分析得出的字号 → 字号档；不在表里的字号没有档。</summary>
    public static Dictionary<float, float?> BandSizes { get; private set; } = new();

    /// <summary>用户的筛选条件。</summary>
    public sealed class Filter
    {
        public HashSet<float> Sizes { get; set; } = new();
        public List<string> Include { get; set; } = new();
        public List<string> Exclude { get; set; } = new();
        public bool IncludeBold { get; set; }
        public bool IncludeNumbered { get; set; }

        /// <summary>关键词以逗号、顿号、分号或空白分隔。</summary>
        public static List<string> ParseKeywords(string? text) =>
            (text ?? string.Empty).Split(new[] { ',', '，', '、', ';', '；', ' ', '\t', '\n', '\r' },
                StringSplitOptions.RemoveEmptyEntries).ToList();

        /// <summary>含排除词的一律不要；含包含词的一律要；其余按字号档、粗体、编号取。</summary>
        public bool Matches(Candidate c)
        {
            // Exclude wins over Include, so a title holding both kinds of keyword is dropped.
            // Matching is a case-insensitive substring search, so the keyword "part" also hits
            // "department".
            if (Exclude.Any(k => c.Text.Contains(k, StringComparison.OrdinalIgnoreCase))) return false;
            if (Include.Any(k => c.Text.Contains(k, StringComparison.OrdinalIgnoreCase))) return true;
            // Sizes holds bands and is compared with Candidate.FontSize, which Analyze also sets
            // to the band.
            return Sizes.Contains(c.FontSize) || (IncludeBold && c.IsBold) || (IncludeNumbered && c.IsNumbered);
        }
    }

    /// <summary>生成时用的条件（存进注释库，重新生成 / 只更新一章时照用）。</summary>
    public sealed class GenSettings
    {
        public List<float> Sizes { get; set; } = new();
        public string Include { get; set; } = string.Empty;
        public string Exclude { get; set; } = string.Empty;
        public bool IncludeBold { get; set; }
        public bool IncludeNumbered { get; set; }
        public int LevelCount { get; set; } = 2;
        /// <summary>"font" 或 "toc"。</summary>
        public string Mode { get; set; } = "font";
        public int? TocOffset { get; set; }
        public List<UncheckedItem> Unchecked { get; set; } = new();

        public sealed class UncheckedItem
        {
            public int Page { get; set; }
            public string Text { get; set; } = string.Empty;
        }

        /// <summary>
        /// Uses default serializer options, the same ones FromJson reads with.
        /// </summary>
        public string ToJson() => JsonSerializer.Serialize(this);

        /// <summary>空串或读不懂时返回 null（页面改动时原样保留这段 JSON）。</summary>
        public static GenSettings? FromJson(string? json)
        {
            if (string.IsNullOrWhiteSpace(json)) return null;
            // A JSON literal null also gives null here, and any other malformed text is caught as
            // JsonException.
            try { return JsonSerializer.Deserialize<GenSettings>(json); }
            catch (JsonException) { return null; }
        }
    }

    /// <summary>
    /// Checked in order and the first match wins, with the bare digit forms last. For example "第三章
    /// 总论" gives 1, "Chapter 3 Methods" gives 1 and "12 Methods" gives 4.
    /// </summary>
    private static readonly (Regex Rx, int Rank)[] Numberings =
    {
        (new Regex(@"^第\s*[一二三四五六七八九十百零〇\d]+\s*[部篇编卷]", RegexOptions.Compiled), 0),
        (new Regex(@"^(part|book)\s+([ivxlcdm]+|\d+|[a-z]+)\b", RegexOptions.IgnoreCase | RegexOptions.Compiled), 0),
        (new Regex(@"^第\s*[一二三四五六七八九十百零〇\d]+\s*[章讲课]", RegexOptions.Compiled), 1),
        (new Regex(@"^(chapter|lecture|appendix)\s+([ivxlcdm]+|\d+|[a-z])\b", RegexOptions.IgnoreCase | RegexOptions.Compiled), 1),
        (new Regex(@"^第\s*[一二三四五六七八九十百零〇\d]+\s*节", RegexOptions.Compiled), 2),
        (new Regex(@"^(section|§)\s*\d+", RegexOptions.IgnoreCase | RegexOptions.Compiled), 2),
        (new Regex(@"^[一二三四五六七八九十]+\s*[、.．]", RegexOptions.Compiled), 3),
        (new Regex(@"^\d{1,3}\s*[、.．]?\s+\S|^\d{1,3}\s*[、．]\s*\S", RegexOptions.Compiled), 4),
        (new Regex(@"^[（(]\s*[一二三四五六七八九十\d]+\s*[)）]", RegexOptions.Compiled), 5),
    };

    /// <summary>标题开头的编号样式：越小越靠上层（第…部 0，第…章 1，第…节 2，一、3，1. 4，（一）5）；不是编号返回 null。</summary>
    public static int? NumberingRank(string title)
    {
        // Trimmed because every pattern is anchored at the start with ^. A null title counts as
        // not numbered.
        var t = (title ?? string.Empty).Trim();
        foreach (var (rx, rank) in Numberings)
            if (rx.IsMatch(t)) return rank;
        return null;
    }

    private static readonly string[] HeavyNames = { "bold", "heavy", "black", "semibold", "demibold", "demi", "hei", "黑" };

    /// <summary>粗体，或字体名是黑体 / Bold / Heavy 一类。</summary>
    public static bool IsHeadingWeightFont(bool isBold, string? fontName)
    {
        if (isBold) return true;
        if (string.IsNullOrEmpty(fontName)) return false;
        var n = fontName.ToLowerInvariant();
        // Substring match on the lowercased name, so "SimHei" matches "hei" and "Arial-BoldMT"
        // matches "bold".
        return HeavyNames.Any(n.Contains);
    }

    /// <summary>
    /// Rounds to the nearest half point: 10.3 → Math.Round(20.6) = 21 → 10.5, and 10.2 → 20 → 10.
    /// Body-size voting, candidate sizes and BandSizes all use these bands.
    /// </summary>
    private static float Band(float size) => (float)Math.Round(size * 2f) / 2f;

    /// <summary>
    /// 分析 [start, end] 页（end &lt; 0 为到末页）。没有文字层的页用 <paramref name="ocrPages"/> 里的字；
    /// 整本分析时顺带找书里印的目录。
    /// </summary>
    public static Analysis Analyze(string path, Dictionary<int, IReadOnlyList<OcrWord>>? ocrPages,
        Action<int, int>? progress, CancellationToken token, int start = 0, int end = -1)
    {
        using var doc = new AppPdfDocument.ThreadLocalDocument(path);
        int pageCount = doc.PageCount;
        // Clamps the range to the pages that exist. With zero pages, last is -1 and the loop does
        // nothing.
        int first = Math.Clamp(start, 0, Math.Max(0, pageCount - 1));
        int last = end < 0 ? pageCount - 1 : Math.Min(end, pageCount - 1);
        var pages = new List<List<TextLineInfo>>();
        int ocrCount = 0;
        for (int p = first; p <= last; p++)
        {
            token.ThrowIfCancellationRequested();
            var lines = doc.GetTextLinesWithStyle(p);
            // OCR words are used only when the text layer yields no lines at all, so a page with
            // any extracted text keeps its own lines.
            if (lines.Count == 0 && ocrPages != null && ocrPages.TryGetValue(p, out var words) && words.Count > 0)
            {
                lines = LinesFromOcr(p, words, doc.GetPageHeight(p));
                if (lines.Count > 0) ocrCount++;
            }
            pages.Add(lines);
            // Reports pages done out of the range total, e.g. (3, 10) after the third page of a
            // ten-page range.
            progress?.Invoke(p - first + 1, last - first + 1);
        }

        // 书里印的目录只在整本分析时找（只分析一章时目录页不在范围里）。
        BookTocParser.BookToc? toc = null;
        if (first == 0 && last == pageCount - 1)
            toc = BookTocParser.Parse(pages, pageCount, doc.GetLinks, doc.GetPageHeight);
        // Lines on pages the parser marked as contents pages are skipped below, so printed
        // contents entries don't also become size-based candidates.
        var tocPages = toc?.TocPages.ToHashSet() ?? new HashSet<int>();

        // 正文字号：字数最多的那一档。
        var weight = new Dictionary<float, int>();
        foreach (var line in pages.SelectMany(l => l))
            weight[Band(line.FontSize)] = weight.GetValueOrDefault(Band(line.FontSize)) + line.Text.Length;
        float body = weight.Count == 0 ? 0 : weight.OrderByDescending(kv => kv.Value).First().Key;

        var bands = new Dictionary<float, float?>();
        var candidates = new List<Candidate>();
        foreach (var line in pages.SelectMany(l => l))
        {
            if (tocPages.Contains(line.PageIndex)) continue;
            var text = line.Text.Trim();
            // 标题是短行，且要有字（页码、纯数字不算）。
            if (text.Length == 0 || text.Length > 80 || !text.Any(char.IsLetter)) continue;
            float band = Band(line.FontSize);
            // Bands step by 0.5, so this needs at least one band above the body size: with body
            // 10.5, a size of 11 is large and 10.5 is not.
            bool large = band > body + 0.25f;
            bool numbered = NumberingRank(text) != null;
            // A line needs at least one heading signal. Bold alone is enough, even at body size.
            if (!large && !line.IsBold && !numbered && !line.IsTitle) continue;
            // Both the raw size and its band map to the band, so a lookup by either value finds
            // the same band.
            bands[line.FontSize] = band;
            bands[band] = band;
            candidates.Add(new Candidate
            {
                PageIndex = line.PageIndex,
                Text = text,
                FontSize = band,
                IsBold = line.IsBold,
                IsNumbered = numbered,
                IsTitle = line.IsTitle,
                IsLarge = large,
                YFraction = Math.Max(0, line.YFraction - 0.01),
            });
        }
        // Replaced as a whole on every call, so a chapter-only run also drops the bands from an
        // earlier whole-book run.
        BandSizes = bands;
        return new Analysis { Candidates = candidates, BookToc = toc, BodyFontSize = body, OcrPageCount = ocrCount };
    }

    /// <summary>OCR 的字（页面坐标，点）按行首 / 块首标记拼成行；字号取字框高度，只是估算。</summary>
    private static List<TextLineInfo> LinesFromOcr(int page, IReadOnlyList<OcrWord> words, double pageHeightPt)
    {
        var result = new List<TextLineInfo>();
        var current = new List<OcrWord>();
        // Starts at -1 so the first BlockStart makes it 0. Math.Max below puts any words before
        // the first BlockStart into block 0 as well.
        int block = -1;
        void Flush()
        {
            if (current.Count == 0) return;
            var text = string.Join(" ", current.Select(w => w.Text)).Trim();
            double top = current.Min(w => w.Y);
            if (text.Length > 0)
                result.Add(new TextLineInfo(page, Math.Max(0, block), text, (float)current.Average(w => w.H), bold: false,
                    yFraction: pageHeightPt > 0 ? Math.Clamp(top / pageHeightPt, 0, 0.9999) : 0,
                    xLeft: current.Min(w => w.X), xRight: current.Max(w => w.X + w.W), yTop: top)
                { IsTitle = current.Any(w => w.IsTitle) });
            current.Clear();
        }
        foreach (var w in words)
        {
            // A block start also closes the current line, so a line never spans two blocks.
            if (w.BlockStart) { Flush(); block++; }
            else if (w.LineStart) Flush();
            current.Add(w);
        }
        // Closes the last line, which no later marker would flush.
        Flush();
        return result;
    }

    /// <summary>按字号档（大者在上）、同档粗体在上分层，最多 <paramref name="levelCount"/> 层。</summary>
    public static void AssignLevels(List<Candidate> candidates, int levelCount)
    {
        // Every candidate's style is in this list, so IndexOf never returns -1. With levelCount 2,
        // the styles (18, bold), (18, regular) and (14, bold) get levels 0, 1 and 1. A levelCount
        // of 0 or less is treated as 1.
        var styles = candidates.Select(c => (c.FontSize, c.IsBold)).Distinct()
            .OrderByDescending(s => s.FontSize).ThenByDescending(s => s.IsBold).ToList();
        foreach (var c in candidates)
            c.Level = Math.Min(styles.IndexOf((c.FontSize, c.IsBold)), Math.Max(1, levelCount) - 1);
    }

    /// <summary>按文档顺序建树：每条挂在前面最近一个层级更高的节点下。</summary>
    public static List<PdfOutlineNode> BuildTree(IEnumerable<Candidate> candidates)
    {
        var roots = new List<PdfOutlineNode>();
        var stack = new List<(int Level, PdfOutlineNode Node)>();
        // Sorting by page and then by vertical position makes the input order irrelevant.
        foreach (var c in candidates.OrderBy(c => c.PageIndex).ThenBy(c => c.YFraction))
        {
            var node = new PdfOutlineNode { Title = c.Text, PageIndex = c.PageIndex, YFraction = c.YFraction };
            while (stack.Count > 0 && stack[^1].Level >= c.Level) stack.RemoveAt(stack.Count - 1);
            if (stack.Count == 0) roots.Add(node);
            else stack[^1].Node.Children.Add(node);
            stack.Add((c.Level, node));
        }
        return roots;
    }
}
