/*
 * Finds the table-of-contents pages near the front of a PDF from its extracted text lines, reads
 * their rows into entries with a title, an optional printed page number (Arabic or Roman) and an
 * optional link target, and maps each entry onto a PDF page. Parse runs the pipeline in order:
 * group segments into rows per page, drop running headers and footers, index each page's
 * normalized text, pick the TOC pages from layout statistics, read the entries, assign levels and
 * vote on the printed-to-PDF page offset. The returned BookToc keeps only the indexed body pages
 * after the last TOC page. Resolve later uses that index, with offsets chosen by the caller, to
 * search near each predicted page and build outline candidates.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using PdfAnnotator.Engine;

namespace PdfAnnotator;

/// <summary>
/// 目录页解析。目录行的结构是"标题 + 点引导 + 页码 + 指向正文的链接注解"
/// 或仅"标题 + 页码"。解析出表格后，用目录自己的页码做种子，
/// 反向定位正文页码→PDF 页码的偏移，再把每条目对齐到正文实际出现的位置。
/// 号码栏可以是数字也可以是罗马数字——有的书把前言部分编成小写罗马数字，单看数字会把
/// "前言 i" 和 "1 Introduction" 两条目录算成顺序相反从而整页不通过。
/// </summary>
public static class BookTocParser
{
    /// <summary>
    /// Compared against text that has been lower-cased and stripped of whitespace, so "Table of
    /// Contents" matches "tableofcontents".
    /// </summary>
    private static readonly string[] TocHeaders = ["目录", "目錄", "目次", "contents", "tableofcontents"];
    /// <summary>
    /// A row whose squashed text equals one of these is the heading of the page-number column, not
    /// an entry.
    /// </summary>
    private static readonly string[] ColumnHeaders = ["page", "pages", "页码", "页次", "页"];

    /// <summary>
    /// Lazy title ending in a non-leader character, an optional gap of spaces, leaders, dashes,
    /// slashes or bars, then 1–4 digits or 1–7 Roman letters at the end. For "Introduction .......
    /// 12" this gives t="Introduction" and n="12". Because the match ignores case, n can be
    /// upper-case Roman; TryTrailingPage filters that.
    /// </summary>
    private static readonly Regex TrailingPage = new(
        @"^(?<t>.*?[^\s.．…·•_\-–—⋯/|]+?)(?<gap>[\s.．…·•_\-–—⋯/|]*)(?<n>\d{1,4}|[ivxlcdm]{1,7})\s*$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Matches from the first run of two or more leader characters to the end of the text, so
    /// removing it drops the leader together with any page number after it.
    /// </summary>
    private static readonly Regex LeaderRun = new(@"\s*(?:[.．…·•_⋯]\s*){2,}.*$", RegexOptions.Compiled);

    /// <summary>
    /// Trailing separators that can be left over once the page number has been cut off.
    /// </summary>
    private static readonly Regex LeaderTail = new(@"[\s.．…·•_\-–—⋯,，/|]+$", RegexOptions.Compiled);

    /// <summary>
    /// A leader followed by a number, a comma and another digit, as in "Index ..... 12, 15". Group
    /// 1 captures the first number.
    /// </summary>
    private static readonly Regex MultiPage = new(@"(?:[.．…·•_⋯]\s*){2,}\s*(\d{1,4})\s*[,，]\s*\d", RegexOptions.Compiled);

    /// <summary>
    /// Any Unicode letter, CJK included.
    /// </summary>
    private static readonly Regex HasWordChar = new(@"\p{L}", RegexOptions.Compiled);

    /// <summary>
    /// Rows made only of digits, or only of Roman letters, plus spaces, dashes, dots and
    /// parentheses. This covers a bare page number such as "- 12 -" or "(iv)".
    /// </summary>
    private static readonly Regex PureNumber =
        new(@"^[\s\-–—·.()（）\d]+$|^[\s\-–—·.()（）ivxlcdm]+$", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Standalone digit or Roman-letter runs that touch no other letters, or a "第 N 页" marker.
    /// These are blanked so that headers differing only in their page number compare equal.
    /// </summary>
    private static readonly Regex RunningNumber =
        new(@"(?<![\p{L}])(\d+|[ivxlcdm]+)(?![\p{L}])|第\s*\d+\s*页", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Single digits separated by single spaces, such as "1 2 3". Unspace collapses them to "123".
    /// </summary>
    private static readonly Regex SpacedDigits = new(@"(?<!\d)\d(?: \d)+(?!\d)", RegexOptions.Compiled);

    /// <summary>
    /// Whitespace between two non-ASCII characters, or between a digit and "、" or "．".
    /// </summary>
    private static readonly Regex SpacedCjk =
        new(@"(?<=[^\u0000-\u007F])\s+(?=[^\u0000-\u007F])|(?<=\d)\s+(?=[、．])", RegexOptions.Compiled);

    /// <summary>目录里的一条：标题、印刷页码（可为罗马数字）、链接目标与版式</summary>
    public sealed class Entry
    {
        public string Title { get; init; } = string.Empty;
        /// <summary>
        /// Null when the row had no page number. For Roman numbers this holds the numeric value, so
        /// "iv" is stored as 4.
        /// </summary>
        public int? Printed { get; set; }
        public bool IsRoman { get; set; }
        /// <summary>
        /// Target page of the link annotation that overlaps the row; null when no link overlaps.
        /// </summary>
        public int? LinkPage { get; init; }
        /// <summary>
        /// Link target Y divided by the target page height, clamped to 0–0.98. It stays 0 when
        /// there is no link, no TargetY or no height provider.
        /// </summary>
        public double LinkY { get; init; }
        /// <summary>
        /// 0 to 2, set by AssignLevels.
        /// </summary>
        public int Level { get; set; }
        /// <summary>
        /// Rounded to the nearest half point.
        /// </summary>
        public float FontSize { get; init; }
        public bool IsBold { get; init; }
        /// <summary>
        /// Distance from the leftmost start of the rows on the same page that overlap this row
        /// horizontally; never negative.
        /// </summary>
        internal double Indent { get; init; }

        /// <summary>
        /// Printed 4 with IsRoman gives "iv"; a null Printed gives an empty label.
        /// </summary>
        public string PrintedLabel => Printed is int n
            ? IsRoman ? ToRoman(n) : n.ToString(CultureInfo.InvariantCulture)
            : string.Empty;
    }

    /// <summary>解析结果：目录页、条目，以及印刷页码到 PDF 页码的偏移</summary>
    public sealed class BookToc
    {
        /// <summary>
        /// Added to an Arabic printed page to get the PDF page index. It comes from Vote, or falls
        /// back to the last TOC page index, so printed page 1 lands on the first page after the
        /// TOC.
        /// </summary>
        public int Offset { get; set; }
        /// <summary>
        /// True only when Vote produced the Arabic offset.
        /// </summary>
        public bool OffsetVerified { get; set; }
        public int RomanOffset { get; set; }
        public int PrintedCount => Entries.Count(e => e.Printed.HasValue);
        public int LinkedCount => Entries.Count(e => e.LinkPage.HasValue);
        internal int PageCount { get; init; }
        public List<int> TocPages { get; init; } = [];
        public List<Entry> Entries { get; init; } = [];
        /// <summary>
        /// Holds only the pages after the last TOC page, keyed by page index. This keeps offset
        /// voting and Resolve's title search from matching the TOC itself.
        /// </summary>
        internal SortedDictionary<int, PageIndex> Pages { get; init; } = new();
    }

    /// <summary>
    /// Text is the normalized text of all rows concatenated. Each entry of Rows holds the offset in
    /// Text where a row starts plus that row's YFraction, in row order, so a match position can be
    /// mapped back to a row.
    /// </summary>
    internal sealed class PageIndex
    {
        public string Text = string.Empty;
        public List<(int Start, double YFraction)> Rows = [];
    }

    // 一行目录：可能由同一 y 上的多个文本段组成（标题"2.1" 与 "Introduction" 可能是两个段）
    private sealed class Row
    {
        /// <summary>
        /// TopPt and Bottom are compared directly with link bounds, so both must use the same
        /// vertical coordinate space.
        /// </summary>
        public double X0, X1, TopPt, Bottom, YFraction;
        public float FontSize;
        public bool IsBold;
        public string Text = string.Empty;
    }

    // 正文文字的拼接：对每个候选条目只需知道它是否出现在所在页之后
    private sealed class LaterText
    {
        /// <summary>
        /// Every page's normalized text, joined in page order with \x1 separators. Normalize keeps
        /// only letters and digits, so no key can match across a page boundary.
        /// </summary>
        private readonly string _all;
        /// <summary>
        /// Maps each page to the offset where its text starts in _all.
        /// </summary>
        private readonly SortedList<int, int> _starts = [];

        public LaterText(Dictionary<int, PageIndex> index)
        {
            var sb = new StringBuilder();
            foreach (var (p, pi) in index.OrderBy(kv => kv.Key))
            {
                _starts[p] = sb.Length;
                sb.Append(pi.Text).Append('\x1');
            }
            _all = sb.ToString();
        }

        /// <summary>
        /// Finds the first page after the given one (the SortedList enumerates keys in order) and
        /// searches from that page's start to the end. When no later page exists, start stays at
        /// _all.Length and the result is false.
        /// </summary>
        public bool FoundAfter(int page, string key)
        {
            var start = _all.Length;
            foreach (var (p, s) in _starts)
                if (p > page) { start = s; break; }
            return start < _all.Length && _all.IndexOf(key, start, StringComparison.Ordinal) >= 0;
        }
    }

    /// <summary>
    /// 版面统计：候选行数、带页码的行数、页码的单调比例、落在链接上的行数、
    /// 能在后文找回的行数、前几行有无目录标题、页码中位数。
    /// </summary>
    private readonly record struct PageStats(
        int Candidates,
        int Numbered,
        double Monotonic,
        int Linked,
        int FoundLater,
        bool Header,
        int MedianNumber);

    /// <summary>
    /// The page index of each list is taken from its first line, so empty lists are skipped.
    /// Returns null when there is no text, no TOC page or fewer than 3 entries. links returns the
    /// link annotations for a page index; pageHeight must use the same units as the links' TargetY.
    /// </summary>
    public static BookToc? Parse(IReadOnlyList<List<OutlineGenerator.TextLineInfo>> pages, int pageCount,
        Func<int, IReadOnlyList<PdfLink>>? links = null, Func<int, double>? pageHeight = null)
    {
        var rowsByPage = new SortedDictionary<int, List<Row>>();
        foreach (var lines in pages)
            if (lines.Count != 0) rowsByPage[lines[0].PageIndex] = BuildRows(lines);
        if (rowsByPage.Count == 0) return null;

        // Headers and footers are removed before indexing, so repeated header text adds no matches
        // to the later-text search or to the offset votes.
        RemoveRunningHeaders(rowsByPage);
        var index = rowsByPage.ToDictionary(kv => kv.Key, kv => IndexPage(kv.Value));
        var later = new LaterText(index);

        var tocPages = DetectTocPages(rowsByPage, pageCount, later, links);
        if (tocPages.Count == 0) return null;

        // Every page returned by DetectTocPages came from rowsByPage, so this lookup cannot miss.
        var entries = ParseEntries(tocPages.Select(p => (p, rowsByPage[p])).ToList(), links, pageHeight);
        if (entries.Count < 3) return null;

        AssignLevels(entries);
        var toc = new BookToc
        {
            TocPages = tocPages,
            Entries = entries,
            PageCount = pageCount,
            Pages = new SortedDictionary<int, PageIndex>(
                index.Where(kv => kv.Key > tocPages[^1]).ToDictionary(kv => kv.Key, kv => kv.Value)),
        };
        // Runs after the object is built because voting reads both Entries and Pages.
        EstimateOffsets(toc);
        return toc;
    }

    private static List<Row> BuildRows(List<OutlineGenerator.TextLineInfo> lines)
    {
        // Sorted top to bottom, then left to right; blank segments are dropped.
        var sorted = lines
            .Where(l => !string.IsNullOrWhiteSpace(l.Text))
            .OrderBy(l => l.TopPt).ThenBy(l => l.X0)
            .ToList();

        var groups = new List<List<OutlineGenerator.TextLineInfo>>();
        var current = new List<OutlineGenerator.TextLineInfo>();
        foreach (var line in sorted)
        {
            if (current.Count > 0)
            {
                var refLine = current[0];
                // A segment joins the current row when its top is within 45% of the smaller font
                // size of the row's first segment, with a minimum of 2pt. At 10pt and 12pt the
                // threshold is 4.5, so tops 100 and 104 join while 105 starts a new row. Comparing
                // with the first segment rather than the previous one stops small drifts from
                // chaining rows together.
                var threshold = Math.Max(2.0, Math.Min(refLine.FontSize, line.FontSize) * 0.45);
                if (Math.Abs(line.TopPt - refLine.TopPt) > threshold)
                {
                    groups.Add(current);
                    current = [];
                }
            }
            current.Add(line);
        }
        if (current.Count > 0) groups.Add(current);

        // 目录常编成两栏：同一 y 上的左右两栏要拆开，否则两条目录会被读成一行
        var split = groups.Select(SplitColumns).ToList();

        // With fewer than three y-groups that split into several columns, the page is treated as a
        // single column and keeps plain top-to-bottom order.
        if (split.Count(g => g.Count > 1) < 3)
            return groups.Select(MakeRow).ToList();

        var rows = new List<(Row Row, int Column)>();
        foreach (var g in split)
            for (var c = 0; c < g.Count; c++)
                rows.Add((MakeRow(g[c]), c));

        // 每行按同栏往下最近的页码排序（罗马数字页码排在前面），页码相同按栏、再按 y
        var keys = new double[rows.Count];
        // A row's key is the page number of the first row at or after it, in list order, that has
        // the same column index and a trailing page number. Roman values get 10000 subtracted so
        // they sort before Arabic ones. Rows with no such row get MaxValue and go last.
        for (var i = 0; i < rows.Count; i++)
        {
            keys[i] = double.MaxValue;
            for (var j = i; j < rows.Count; j++)
                if (rows[j].Column == rows[i].Column && TryTrailingPage(rows[j].Row.Text, out _, out var v, out var rv))
                { keys[i] = rv ? v - 10000 : v; break; }
        }

        // An unnumbered wrapped first line gets the same key as the numbered line below it, and
        // the tie on column and TopPt keeps it directly above. With left-column pages 1–40 and
        // right-column pages 41–80, this yields the whole left column and then the right.
        return Enumerable.Range(0, rows.Count).OrderBy(i => keys[i]).ThenBy(i => rows[i].Column).ThenBy(i => rows[i].Row.TopPt)
            .Select(i => rows[i].Row).ToList();
    }

    // 同一 y 上的文本段遇到宽空隙、且空隙一侧已是"标题 + 页码"时，从这里切成两栏
    private static List<List<OutlineGenerator.TextLineInfo>> SplitColumns(List<OutlineGenerator.TextLineInfo> group)
    {
        var ordered = group.OrderBy(l => l.X0).ToList();
        var columns = new List<List<OutlineGenerator.TextLineInfo>>();
        var current = new List<OutlineGenerator.TextLineInfo>();
        for (var i = 0; i < ordered.Count; i++)
        {
            if (current.Count > 0)
            {
                // The gap is measured from the rightmost end of the segments collected so far to
                // the start of the next segment.
                var gap = ordered[i].X0 - current.Max(p => p.X1);
                var left = string.Join(" ", current.Select(p => p.Text.Trim()));
                var right = string.Join(" ", ordered.Skip(i).Select(p => p.Text.Trim()));
                // The left part already ends in a page number and the rest contains letters.
                var leftComplete = TryTrailingPage(left, out _, out _, out _) && HasWordChar.IsMatch(right);
                // The right part is a complete entry in its own right: at least 4 characters,
                // ending in a page number and not a bare number, with a left part of at least 4
                // characters that contains letters.
                var rightComplete = HasWordChar.IsMatch(left) && left.Length >= 4
                    && TryTrailingPage(right, out _, out _, out _) && !PureNumber.IsMatch(right) && right.Length >= 4;
                // A split also needs a gap wider than 2.5 times the larger font size, which is
                // 25pt at 10pt. "Intro ........" followed by a distant "5" is not split, since the
                // left part has no page number yet and "5" is a bare number.
                if (gap > Math.Max(ordered[i].FontSize, current[0].FontSize) * 2.5 && (leftComplete || rightComplete))
                {
                    columns.Add(current);
                    current = [];
                }
            }
            current.Add(ordered[i]);
        }
        // Adds the last column, so every group yields at least one column.
        columns.Add(current);
        return columns;
    }

    /// <summary>
    /// Segments are joined left to right with single spaces. Position, font size and boldness come
    /// from the leftmost segment, and the bounds are the union of all segments. Bottom is estimated
    /// as top plus font size, at least 1.
    /// </summary>
    private static Row MakeRow(List<OutlineGenerator.TextLineInfo> group)
    {
        var ordered = group.OrderBy(l => l.X0).ToList();
        var sb = new StringBuilder();
        for (var i = 0; i < ordered.Count; i++)
        {
            if (i > 0) sb.Append(' ');
            sb.Append(ordered[i].Text.Trim());
        }
        var first = ordered[0];
        return new Row
        {
            Text = Unspace(sb.ToString()),
            X0 = first.X0,
            X1 = ordered.Max(p => p.X1),
            TopPt = ordered.Min(p => p.TopPt),
            Bottom = ordered.Max(p => p.TopPt + Math.Max(1, p.FontSize)),
            YFraction = ordered.Min(p => p.YFraction),
            FontSize = first.FontSize,
            IsBold = first.IsBold,
        };
    }

    // 页眉页脚：页面上下边缘、去掉数字后文字相同、位置相同且在至少 3 页重复出现的行
    private static void RemoveRunningHeaders(SortedDictionary<int, List<Row>> rowsByPage)
    {
        var freq = new Dictionary<string, int>();
        foreach (var rows in rowsByPage.Values)
        {
            // 同一页里重复的行只记一次频率
            var keys = rows.Where(r => r.YFraction < 0.12 || r.YFraction > 0.88)
                .Select(r => Normalize(RunningNumber.Replace(r.Text, " ")) + "@" + Math.Round(r.TopPt / 6.0))
                .Where(k => k.IndexOf('@') >= 2)
                .Distinct();
            foreach (var k in keys) freq[k] = freq.GetValueOrDefault(k) + 1;
        }
        // Only keys that appear on three or more pages are removed.
        var running = new HashSet<string>(freq.Where(kv => kv.Value >= 3).Select(kv => kv.Key));
        if (running.Count == 0) return;
        foreach (var rows in rowsByPage.Values)
            rows.RemoveAll(r => (r.YFraction < 0.12 || r.YFraction > 0.88) &&
                running.Contains(Normalize(RunningNumber.Replace(r.Text, " ")) + "@" + Math.Round(r.TopPt / 6.0)));
    }

    // 去掉被拆散的数字间空格；非 ASCII 字符大多被空格隔开时，把这些空格一并去掉
    private static string Unspace(string text)
    {
        // "1 2 3" becomes "123".
        text = SpacedDigits.Replace(text, m => m.Value.Replace(" ", string.Empty));
        var cjk = text.Count(c => c > 0x7F);
        var spacedCjk = SpacedCjk.Matches(text).Count;
        // Spaces are removed only when there are at least 4 non-ASCII characters and the spaced
        // gaps number at least 40% of them. "第 一 章 概 述" has 5 such characters and 4 gaps, so it
        // becomes "第一章概述". A mixed title such as "中文 English 标题" has no gap between two non-ASCII
        // characters and is left unchanged.
        return cjk >= 4 && spacedCjk >= cjk * 0.4 ? SpacedCjk.Replace(text, string.Empty) : text;
    }

    private static string Squash(string s) =>
        new string(s.Where(c => !char.IsWhiteSpace(c)).ToArray()).ToLowerInvariant();

    /// <summary>
    /// Removes any leader and what follows, squashes the text, then trims trailing digits and i/v/x
    /// so that "Contents v" or "目录 1" reduce to a bare header word. Only an exact match with a
    /// header counts.
    /// </summary>
    private static bool IsHeaderText(string text)
    {
        var sq = Squash(LeaderRun.Replace(text, string.Empty));
        sq = sq.TrimEnd('0', '1', '2', '3', '4', '5', '6', '7', '8', '9', 'i', 'v', 'x');
        return sq.Length <= 20 && Array.Exists(TocHeaders, h => sq == h);
    }

    // 正文行：含文字，不是裸页码，不是目录标题，也不是页码栏的列头
    private static bool IsCandidateRow(Row r) =>
        HasWordChar.IsMatch(r.Text) && !PureNumber.IsMatch(r.Text)
        && !IsHeaderText(r.Text) && !Array.Exists(ColumnHeaders, h => Squash(r.Text) == h);

    // 版面统计：这一页有多少行长得像 "标题 + 页码"（罗马数字页码不计入单调性）、
    // 又有多少行落在指向后文的链接上、其中多少能在后文里找回自己
    private static PageStats Stats(int page, List<Row> rows, LaterText later, IReadOnlyList<PdfLink>? links)
    {
        // Only the first three rows are checked for a TOC heading.
        var header = rows.Take(3).Any(r => IsHeaderText(r.Text));
        var cands = rows.Where(IsCandidateRow).ToList();
        var numbered = 0;
        var linked = 0;
        var foundLater = 0;
        var nums = new List<int>();
        // Only links whose target is after this page count as TOC links. The list is null when no
        // link provider was given.
        var pageLinks = links?.Where(l => l.TargetPage > page).ToList();

        foreach (var r in cands)
        {
            if (TryTrailingPage(r.Text, out _, out var nv, out var rv))
            {
                numbered++;
                // Roman numbers count as numbered rows but are kept out of the monotonic ratio and
                // the median.
                if (!rv) nums.Add(nv);
            }
            if (pageLinks is not null && LinkOnRow(pageLinks, r) is not null) linked++;
        }
        // 短行为主、很少以句号结尾的页才像目录，值得去后文里逐条找回
        var tocLike = cands.Count >= 4 && cands.Average(r => r.Text.Length) <= 60
            && cands.Count(r => r.Text.Contains('。') || (r.Text.EndsWith('.') && !r.Text.EndsWith("..")))
                <= cands.Count / 4;

        // The later-text search runs only on pages that pass the header or list-like test. Keys
        // shorter than 4 characters are not counted.
        if (header || tocLike)
            foreach (var r in cands)
            {
                var key = SearchKey(TitleOf(r.Text));
                if (key.Length >= 4 && later.FoundAfter(page, key)) foundLater++;
            }

        var mono = 0;
        for (var i = 1; i < nums.Count; i++) if (nums[i] >= nums[i - 1]) mono++;
        // This is the share of consecutive number pairs that do not decrease. For 3, 7, 5, 9 that
        // is 2 of 3, about 0.67. With fewer than two numbers it is 1.0.
        var monotonic = nums.Count >= 2 ? (double)mono / (nums.Count - 1) : 1.0;
        // The median takes the upper middle value, so for four numbers it is the third after
        // sorting.
        return new PageStats(
            cands.Count, numbered, monotonic, linked, foundLater, header,
            nums.Count > 0 ? nums.OrderBy(x => x).ElementAt(nums.Count / 2) : 0);
    }

    // 判定一页是否是目录：带目录标题的页门槛最低，续页次之，其余页要求最严
    private static bool IsTocPage(PageStats s, bool continuation)
    {
        if (s.Candidates == 0) return false;
        // Every ratio is relative to the candidate rows. In each branch, && binds tighter than ||,
        // so the monotonic requirement applies only to the numbered test.
        var numbered = (double)s.Numbered / s.Candidates;
        var linked = (double)s.Linked / s.Candidates;
        var found = (double)s.FoundLater / s.Candidates;
        // A page with a TOC heading passes with two candidates and, for example, 2 numbered rows
        // out of 5 (0.4).
        if (s.Header && s.Candidates >= 2
            && (numbered >= 0.35 || linked >= 0.35 || found >= 0.5)) return true;
        if (continuation)
            return s.Candidates >= 2 && (numbered >= 0.45 && s.Monotonic >= 0.6 || linked >= 0.5 || found >= 0.6);
        // A page that neither has a heading nor continues a run needs at least 4 candidates and
        // the strictest ratios.
        return s.Candidates >= 4 && (numbered >= 0.6 && s.Monotonic >= 0.7 || linked >= 0.6 || found >= 0.75);
    }

    // 只在书的前部找目录；第二段目录必须有自己的标题，续页的页码中位数回落则不再算作续页
    private static List<int> DetectTocPages(SortedDictionary<int, List<Row>> rowsByPage, int pageCount,
        LaterText later, Func<int, IReadOnlyList<PdfLink>>? links)
    {
        // Only the first max(40, pageCount/6) pages are scanned, capped at pageCount. That is 100
        // pages for a 600-page book, 40 for 120 and 30 for 30.
        var limit = Math.Min(pageCount, Math.Max(40, pageCount / 6));
        var result = new List<int>();
        var continuation = false;
        var lastMedian = 0;
        for (var p = 0; p < limit; p++)
        {
            // A page with no rows ends any run of TOC pages.
            if (!rowsByPage.TryGetValue(p, out var rows) || rows.Count == 0)
            {
                continuation = false;
                continue;
            }
            var s = Stats(p, rows, later, links?.Invoke(p));
            // A page is accepted only if it continues a run, is the first TOC page found or has
            // its own heading. Once a run has ended, a second block needs a heading.
            var isToc = IsTocPage(s, continuation) && (continuation || result.Count == 0 || s.Header);
            // A continuation page without a heading is rejected when its median page number drops
            // below the previous page's. A median of 12 after 48 breaks the run.
            if (isToc && continuation && !s.Header && s.Numbered >= 2 && lastMedian > 0 && s.MedianNumber < lastMedian)
                isToc = false;
            if (isToc)
            {
                result.Add(p);
                continuation = true;
                // lastMedian updates only when the page has at least two numbered rows; otherwise
                // the earlier value stays.
                if (s.Numbered >= 2) lastMedian = s.MedianNumber;
            }
            else
            {
                continuation = false;
                lastMedian = 0;
            }
        }
        return result;
    }

    // 与该行纵向重叠最多（至少半个行高）的链接
    private static PdfLink? LinkOnRow(IReadOnlyList<PdfLink> links, Row r)
    {
        PdfLink? best = null;
        var bestOverlap = 0.0;
        // Boxes that do not overlap the row horizontally are skipped. The vertical overlap must
        // exceed half the row height: for a row from 100 to 110 it must be more than 5. The box
        // with the largest overlap across all links wins.
        var height = Math.Max(1.0, r.Bottom - r.TopPt);
        foreach (var link in links)
            foreach (var box in link.Bounds)
            {
                if (box.X1 < r.X0 || box.X0 > r.X1) continue;
                var overlap = Math.Min(box.Y1, r.Bottom) - Math.Max(box.Y0, r.TopPt);
                if (overlap > height * 0.5 && overlap > bestOverlap)
                {
                    bestOverlap = overlap;
                    best = link;
                }
            }
        return best;
    }

    private static bool TryTrailingPage(string text, out string title, out int number, out bool roman)
    {
        title = string.Empty;
        number = 0;
        roman = false;

        // "标题……12, 15" 这类多页码的行取第一个页码
        var multi = MultiPage.Match(text);
        // This branch is used only when the text before the leader contains letters. The first
        // number is taken and the title comes from TitleOf, which cuts at the leader.
        if (multi.Success && HasWordChar.IsMatch(text[..multi.Index]))
        {
            int.TryParse(multi.Groups[1].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out number);
            title = TitleOf(text);
            return number > 0 && title.Length > 0;
        }

        var m = TrailingPage.Match(text.Trim());
        if (!m.Success) return false;
        var t = m.Groups["t"].Value;
        var gap = m.Groups["gap"].Value;
        var n = m.Groups["n"].Value;
        // The title part must contain a letter.
        if (!HasWordChar.IsMatch(t)) return false;

        if (char.IsDigit(n[0]))
        {
            // 数字紧贴在拉丁文字后面多半是标题自身的一部分
            if (gap.Length == 0 && !IsCjk(t[^1]) && t[^1] is not (')' or ']' or '】' or '）')) return false;
            // A title ending in "第" means the number belongs to the title.
            if (t.TrimEnd().EndsWith("第")) return false;
            // Zero is rejected. At most 4 digits are matched, so parsing cannot overflow.
            if (!int.TryParse(n, NumberStyles.Integer, CultureInfo.InvariantCulture, out number) || number <= 0) return false;
        }
        else
        {
            // 罗马数字页码只认 i/v/x/l，要有间隔，且不带点引导时必须是小写
            if (gap.Length == 0 || n.Any(ch => "cdmCDM".IndexOf(ch) >= 0)) return false;
            // "Preface ... IV" is accepted as 4 because of the leader, while "Part IV" with only a
            // space before it is rejected because it is upper case.
            if (!gap.Any(ch => ".．…·•_⋯".IndexOf(ch) >= 0) && !n.All(char.IsLower)) return false;
            number = RomanValue(n);
            if (number <= 0) return false;
            roman = true;
        }
        // Built from t, so neither the gap nor the number is part of the title.
        title = TitleOf(t);
        return title.Length > 0;
    }

    private static string TitleOf(string text)
    {
        // "1.2 Scope .......... 7" becomes "1.2 Scope". After that, a trailing Arabic number after
        // a gap is dropped, while a trailing Roman one stays. Leftover separators are trimmed and
        // inner whitespace runs are collapsed.
        var s = LeaderRun.Replace(text.Trim(), string.Empty);
        var m = TrailingPage.Match(s);
        if (m.Success && m.Groups["gap"].Value.Length > 0 && char.IsDigit(m.Groups["n"].Value[0]))
            s = m.Groups["t"].Value;
        s = LeaderTail.Replace(s, string.Empty).Trim();
        return Regex.Replace(s, @"\s{2,}", " ");
    }

    /// <summary>
    /// Covers the CJK ideograph blocks from Extension A through the Unified Ideographs, plus the
    /// Compatibility Ideographs. Kana and Hangul are outside these ranges.
    /// </summary>
    private static bool IsCjk(char c) =>
        c is >= '\u3400' and <= '\u9FFF' or >= '\uF900' and <= '\uFAFF';

    /// <summary>
    /// Reads right to left and subtracts any value smaller than the largest seen so far. For "xiv":
    /// v gives 5, then i gives 4, then x gives 14. Any other character returns 0, and so does an
    /// empty string.
    /// </summary>
    private static int RomanValue(string s)
    {
        var total = 0;
        var max = 0;
        foreach (var ch in s.ToLowerInvariant().Reverse())
        {
            var v = ch switch
            {
                'i' => 1,
                'v' => 5,
                'x' => 10,
                'l' => 50,
                'c' => 100,
                'd' => 500,
                'm' => 1000,
                _ => 0,
            };
            if (v == 0) return 0;
            total += v < max ? -v : v;
            max = Math.Max(max, v);
        }
        return total;
    }

    /// <summary>
    /// Greedy: the largest symbols are taken first, and 0 or a negative value gives an empty
    /// string.
    /// </summary>
    private static string ToRoman(int n)
    {
        (int Value, string Symbol)[] table =
        [
            (1000, "m"), (900, "cm"), (500, "d"), (400, "cd"), (100, "c"), (90, "xc"),
            (50, "l"), (40, "xl"), (10, "x"), (9, "ix"), (5, "v"), (4, "iv"), (1, "i"),
        ];
        var sb = new StringBuilder();
        foreach (var (value, symbol) in table)
            for (; n >= value; n -= value) sb.Append(symbol);
        return sb.ToString();
    }

    // 逐页读出条目。没有页码的行先挂起：下一行与它左对齐、它写满了本栏、下一行又不是新编号时，
    // 两行接成一条；否则它自成一条不带页码的条目
    private static List<Entry> ParseEntries(List<(int Page, List<Row> Rows)> tocPages,
        Func<int, IReadOnlyList<PdfLink>>? links, Func<int, double>? pageHeight)
    {
        var entries = new List<Entry>();
        foreach (var (page, rows) in tocPages)
        {
            var cands = rows.Where(IsCandidateRow).ToList();
            if (cands.Count == 0) continue;

            // These local helpers run over the page's candidate rows that overlap the given row
            // horizontally, giving that column's left base and right edge.
            List<Row> Column(Row s) => cands.Where(t => t.X0 < s.X1 && t.X1 > s.X0).ToList();
            double BaseX(Row r) => Column(r).Min(t => t.X0);
            double Right(Row r) => Column(r).Max(t => t.X1);

            // Unlike Stats, any link with a valid target counts here, not just links to later
            // pages.
            var pageLinks = links?.Invoke(page).Where(l => l.TargetPage >= 0).ToList();

            Row? pending = null;
            foreach (var row in cands)
            {
                var hasPage = TryTrailingPage(row.Text, out var title, out var printed, out var roman);
                if (!hasPage) title = TitleOf(row.Text);

                if (pending is not null)
                {
                    // At 10pt with the column's right edge at 400, a pending line must end at 375
                    // or later, and the next line must start within 20pt of its left edge. The
                    // pending line must also have no leader and no link, and the next title must
                    // not start a new numbering (NumberingRank null).
                    var wraps = pending.X1 >= Right(pending) - Math.Max(12, pending.FontSize * 2.5)
                        && Math.Abs(row.X0 - pending.X0) <= Math.Max(8f, pending.FontSize * 2f)
                        && !LeaderRun.IsMatch(pending.Text)
                        && OutlineGenerator.NumberingRank(title) is null
                        && (pageLinks is null || LinkOnRow(pageLinks, pending) is null);
                    if (wraps)
                    {
                        title = Join(TitleOf(pending.Text), title);
                        var merged = new Row
                        {
                            Text = hasPage ? row.Text : title,
                            X0 = pending.X0,
                            X1 = row.X1,
                            TopPt = pending.TopPt,
                            Bottom = row.Bottom,
                            YFraction = pending.YFraction,
                            FontSize = pending.FontSize,
                            IsBold = pending.IsBold,
                        };
                        pending = null;
                        if (hasPage) entries.Add(Make(merged, title, printed, roman));
                        else pending = merged;
                        continue;
                    }
                    // A pending row that does not wrap becomes its own entry without a page
                    // number.
                    entries.Add(Make(pending, TitleOf(pending.Text), null, false));
                    pending = null;
                }

                if (hasPage) entries.Add(Make(row, title, printed, roman));
                else pending = row.Text.Length <= 100 ? row : null;
            }
            // pending is declared inside the page loop, so it is flushed here and never carries
            // across TOC pages.
            if (pending is not null) entries.Add(Make(pending, TitleOf(pending.Text), null, false));

            Entry Make(Row r, string title, int? printed, bool roman)
            {
                var link = pageLinks is not null ? LinkOnRow(pageLinks, r) : null;
                var linkY = 0.0;
                if (link?.TargetY is float y && pageHeight is not null)
                {
                    var height = pageHeight(link.TargetPage);
                    // A TargetY of 396 on a page 792 high gives 0.5.
                    if (height > 0) linkY = Math.Clamp(y / height, 0, 0.98);
                }
                return new Entry
                {
                    Title = title,
                    Printed = printed,
                    IsRoman = roman,
                    LinkPage = link?.TargetPage,
                    LinkY = linkY,
                    FontSize = (float)Math.Round(r.FontSize * 2f) / 2f,
                    IsBold = r.IsBold,
                    Indent = Math.Max(0, r.X0 - BaseX(r)),
                };
            }
        }
        // Drops entries with empty titles and entries that are only a TOC heading.
        entries.RemoveAll(e => e.Title.Length == 0 || IsHeaderText(e.Title));
        return entries;
    }

    /// <summary>
    /// "Introduction to" + "Methods" gives "Introduction to Methods", while "第一章" + "概述" gives
    /// "第一章概述" with no space.
    /// </summary>
    private static string Join(string a, string b)
    {
        if (a.Length == 0) return b;
        var space = char.IsAscii(a[^1]) && b.Length > 0 && char.IsAscii(b[0]);
        return a + (space ? " " : string.Empty) + b;
    }

    // 层级优先按缩进分档，其次按字号/粗体，最后按编号深度；最多三级
    private static void AssignLevels(List<Entry> entries)
    {
        var clusters = new List<(double X, int Count)>();
        foreach (var x in entries.Select(e => e.Indent).OrderBy(x => x))
        {
            // Sorted indents cluster while they stay within 6 points of the cluster's first value:
            // 0, 2, 5, 18, 20 give clusters at 0 (3 entries) and 18 (2 entries).
            if (clusters.Count == 0 || x - clusters[^1].X > 6) clusters.Add((x, 1));
            else clusters[^1] = (clusters[^1].X, clusters[^1].Count + 1);
        }
        // A cluster must hold at least max(2, entries/50) entries; with 300 entries that is 6.
        var indents = clusters.Where(c => c.Count >= Math.Max(2, entries.Count / 50)).Select(c => c.X).ToList();
        if (indents.Count >= 2)
        {
            foreach (var e in entries)
            {
                var level = 0;
                // An entry takes the last cluster whose start minus 3 is at or below its indent.
                // With clusters at 0, 18 and 36, an indent of 17 is level 1 and 12 is level 0.
                for (var i = 0; i < indents.Count; i++)
                    if (e.Indent >= indents[i] - 3) level = i;
                e.Level = Math.Min(level, 2);
            }
            return;
        }

        // Sorted by larger font size first, then bold first. This is used only when there are 2 to
        // 4 distinct styles, and the level is the style's position capped at 2.
        var styles = entries.Select(e => (e.FontSize, e.IsBold)).Distinct()
            .OrderByDescending(s => s.FontSize).ThenByDescending(s => s.IsBold).ToList();
        if (styles.Count >= 2 && styles.Count <= 4)
        {
            foreach (var e in entries) e.Level = Math.Min(styles.IndexOf((e.FontSize, e.IsBold)), 2);
            return;
        }

        // Levels follow the rank of each entry's numbering depth among the distinct depths found.
        // Unnumbered entries get level 0.
        var depths = entries.Select(e => NumberDepth(e.Title)).ToList();
        var distinct = depths.Where(d => d >= 0).Distinct().OrderBy(d => d).ToList();
        for (var i = 0; i < entries.Count; i++)
            entries[i].Level = depths[i] < 0 ? 0 : Math.Min(distinct.IndexOf(depths[i]), 2);
    }

    private static int NumberDepth(string title)
    {
        // Dotted numbers get 10 plus the number of dots: "2.1 Intro" gives 11 and "1.2.3" gives
        // 12. Other titles fall back to NumberingRank, or -1.
        var m = Regex.Match(title, @"^\d+((\.\d+)+)");
        if (m.Success) return 10 + m.Groups[1].Value.Count(c => c == '.');
        return OutlineGenerator.NumberingRank(title) ?? -1;
    }

    /// <summary>
    /// Keeps letters and digits in lower case, so "2.1 Scope" becomes "21scope" and layout or
    /// punctuation differences do not block a match.
    /// </summary>
    internal static string Normalize(string s)
    {
        var sb = new StringBuilder(s.Length);
        foreach (var c in s)
            if (char.IsLetterOrDigit(c)) sb.Append(char.ToLowerInvariant(c));
        return sb.ToString();
    }

    private static PageIndex IndexPage(List<Row> rows)
    {
        var index = new PageIndex();
        var sb = new StringBuilder();
        foreach (var row in rows)
        {
            index.Rows.Add((sb.Length, row.YFraction));
            sb.Append(Normalize(row.Text));
        }
        index.Text = sb.ToString();
        return index;
    }

    /// <summary>
    /// "Introduction to Machine Learning" becomes "introductiontoma".
    /// </summary>
    private static string SearchKey(string title)
    {
        var key = Normalize(title);
        return key.Length <= 16 ? key : key[..16];
    }

    private static void EstimateOffsets(BookToc toc)
    {
        // Without a vote, the fallback puts printed page 1 on the first page after the TOC. The
        // Roman fallback is clamped to at least 0.
        var firstBody = toc.TocPages[^1] + 1;
        var vote = Vote(toc, false);
        toc.Offset = vote ?? firstBody - 1;
        toc.OffsetVerified = vote.HasValue;
        toc.RomanOffset = Vote(toc, true) ?? Math.Max(0, firstBody - 1);
    }

    // 偏移投票：带链接的条目每条 3 票，在后文找到标题的页每页 1 票
    private static int? Vote(BookToc toc, bool roman)
    {
        var linked = toc.Entries.Where(e => e.IsRoman == roman && e.Printed.HasValue && e.LinkPage.HasValue).ToList();
        var votes = new Dictionary<int, int>();
        foreach (var e in linked)
        {
            // An entry printed 3 that links to page 14 gives 3 votes to offset 11.
            var off = e.LinkPage!.Value - e.Printed!.Value;
            votes[off] = votes.GetValueOrDefault(off) + 3;
        }

        var pool = toc.Entries.Where(e => e.IsRoman == roman && e.Printed.HasValue && SearchKey(e.Title).Length >= 3).ToList();
        // At most 40 entries are sampled, evenly spaced by index i*count/40.
        var sample = pool.Count <= 40 ? pool : Enumerable.Range(0, 40).Select(i => pool[i * pool.Count / 40]).ToList();
        foreach (var e in sample)
        {
            var key = SearchKey(e.Title);
            var seen = new HashSet<int>();
            // Only body pages after the TOC are searched. Each entry votes once per distinct
            // offset, and offsets below -5 are ignored.
            foreach (var (page, index) in toc.Pages)
            {
                if (index.Text.IndexOf(key, StringComparison.Ordinal) < 0) continue;
                var off = page - e.Printed!.Value;
                if (off >= -5 && seen.Add(off)) votes[off] = votes.GetValueOrDefault(off) + 1;
            }
        }

        if (votes.Count == 0) return null;
        // The most votes wins; on a tie, the offset nearest zero wins.
        var best = votes.OrderByDescending(kv => kv.Value).ThenBy(kv => Math.Abs(kv.Key)).First();
        // With 4 or more sampled entries, a single-vote winner is rejected. Any linked entry
        // already gives 3 votes.
        if (best.Value < 2 && sample.Count >= 4) return null;
        return best.Key;
    }

    /// <summary>
    /// Pages are tried in the given order, and those outside the body index (TOC pages and
    /// out-of-range pages) are skipped. The y is that of the last row starting at or before the
    /// match.
    /// </summary>
    private static (int Page, double YFraction)? Find(BookToc toc, string key, IEnumerable<int> pages)
    {
        foreach (var p in pages)
        {
            if (!toc.Pages.TryGetValue(p, out var index)) continue;
            var at = index.Text.IndexOf(key, StringComparison.Ordinal);
            if (at >= 0) return (p, index.Rows.LastOrDefault(r => r.Start <= at).YFraction);
        }
        return null;
    }

    /// <summary>
    /// 把条目落到 PDF 页上：有链接用链接；有页码按偏移预测，再在附近几页里找标题校正；
    /// 都没有的按下一条有位置的条目推算，或从上一条之后顺序查找。
    /// </summary>
    public static List<OutlineGenerator.Candidate> Resolve(BookToc toc, int offset, int romanOffset)
    {
        var result = new List<OutlineGenerator.Candidate>();
        var lastPage = Math.Max(0, toc.PageCount - 1);
        // The cursor starts at the first page after the TOC and only moves forward, so entries
        // without a number search from the latest placement onward.
        var cursor = toc.TocPages[^1] + 1;
        for (var i = 0; i < toc.Entries.Count; i++)
        {
            var entry = toc.Entries[i];
            var key = SearchKey(entry.Title);
            int page;
            var y = 0.0;
            // A link target is used as it is, with no search.
            if (entry.LinkPage is int linkPage)
            {
                page = linkPage;
                y = entry.LinkY;
            }
            else
            {
                var printed = entry.Printed;
                var roman = entry.IsRoman;
                if (printed is null)
                {
                    // An entry without a number borrows from the next entry that has a link or a
                    // number. A link gives the PDF page directly; a printed number is converted
                    // with its own offset. The Arabic offset is then subtracted so the step below
                    // adds it back. With the next entry printed 20 and offset 12, the prediction
                    // is 32.
                    var next = toc.Entries.Skip(i + 1).FirstOrDefault(x => x.Printed.HasValue || x.LinkPage.HasValue);
                    if (next?.LinkPage is int nextLink)
                    {
                        printed = nextLink;
                        roman = false;
                    }
                    else if (next is not null)
                    {
                        printed = next.Printed!.Value + (next.IsRoman ? romanOffset : offset);
                        roman = false;
                    }
                    if (printed is not null) printed -= offset;
                }

                if (printed is int n)
                {
                    // With printed 45 and offset 12 the prediction is 57, and the search tries 57,
                    // 58, 56, 59, 55, 60, 54. Keys shorter than 2 characters skip the search.
                    var predicted = Math.Clamp(n + (roman ? romanOffset : offset), 0, lastPage);
                    page = predicted;
                    if (key.Length >= 2
                        && Find(toc, key, new[] { 0, 1, -1, 2, -2, 3, -3 }.Select(d => predicted + d)) is { } hit)
                    {
                        page = hit.Page;
                        y = hit.YFraction;
                    }
                }
                else
                {
                    // With no number to borrow, the entry goes to the cursor page unless its title
                    // is found somewhere from the cursor to the end.
                    page = cursor;
                    if (key.Length >= 2
                        && Find(toc, key, Enumerable.Range(cursor, Math.Max(0, lastPage - cursor + 1))) is { } hit)
                    {
                        page = hit.Page;
                        y = hit.YFraction;
                    }
                }
            }

            // Link targets are clamped here as well.
            page = Math.Clamp(page, 0, lastPage);
            cursor = Math.Max(cursor, page);
            result.Add(new OutlineGenerator.Candidate
            {
                PageIndex = page,
                Text = entry.Title,
                FontSize = entry.FontSize,
                IsBold = entry.IsBold,
                YFraction = Math.Max(0, y - 0.01),
                Level = entry.Level,
                PrintedPage = entry.PrintedLabel,
            });
        }
        return result;
    }
}
