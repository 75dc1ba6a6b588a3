/*
 * Finds page content that looks like boilerplate to clean and can rewrite a page to drop it. Group
 * works on occurrences that already carry a page, index, box and signature: it clusters equal
 * signatures at nearly the same spot, keeps clusters that recur on enough pages or are marked, and
 * merges neighbours that share their pages into one candidate. Scattered groups loose text into
 * blocks page by page and flags those holding a user keyword, contact details or promotional
 * words. EditContent maps chosen PDFium object indices onto the page's content stream and removes
 * them.
 */
using System.Text.RegularExpressions;
using PdfAnnotator.Localization;

namespace PdfAnnotator.Engine.Pdfium;

// 自带广告 / 底栏 / 重复标注清理
internal static partial class PdfiumCleaner
{
    static readonly Regex AdPattern = new(
        @"www\.|https?:|\.com|\.cn|\.net|\.org|公众号|微信|vx|v信|QQ|qq群|加群|扫码|关注|资料|下载|淘宝|店铺|网盘|考试网|学习网|课件|更多|免费|咨询|电话|联系",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);
    static readonly Regex Digits = new(@"\d+", RegexOptions.Compiled);
    /// <summary>
    /// Matches a WeChat id that starts with a letter and has at least six characters, a QQ number
    /// of five or more digits, or 公众号 followed by a colon or opening quote; e.g. "微信号:abc12345"
    /// matches, "微信" alone does not.
    /// </summary>
    static readonly Regex ContactPattern = new(@"(微信|vx|v信|VX|V信|Vx)号?[:：]?[A-Za-z][A-Za-z0-9_-]{5,}|(QQ|qq)[群号]?[:：]?\d{5,}|公众号[:：「“]", RegexOptions.Compiled);
    static readonly Regex PromoWords = new(@"公众号|微信|扫码|扫一扫|加群|QQ群|qq群|淘宝|店铺|网盘|网课|课程网|押题|客服|分享论坛|资源站|电子书|找资料|资料群", RegexOptions.Compiled);
    /// <summary>
    /// Emails are stripped before DomainPattern runs in Scattered, so the domain part of an address
    /// is not counted as a web address.
    /// </summary>
    static readonly Regex EmailPattern = new(@"[A-Za-z0-9._%+-]+@[A-Za-z0-9.-]+", RegexOptions.Compiled);
    /// <summary>
    /// The lookahead stops a listed suffix from matching inside a longer word: "a.company" fails
    /// because "pany" follows ".com".
    /// </summary>
    static readonly Regex DomainPattern = new(@"(?:https?://)?(?:www\.)?([A-Za-z0-9-]+(?:\.[A-Za-z0-9-]+)*\.(?:com|cn|net|org|top|vip|cc|xyz|info))(?![A-Za-z0-9])", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// Position rules elsewhere use 0.12 and 0.88 as header and footer bands, so 0.03 is a fraction
    /// of the page size.
    /// </summary>
    const double PosTolerance = 0.03;
    const uint MaxHashBytes = 2 * 1024 * 1024;
    const int MaxBlockLines = 6, MaxBlockChars = 90;

    /// <summary>
    /// Uppercase hex of the SHA-1 digest over the UTF-8 bytes, cut to 16 characters (64 bits).
    /// </summary>
    static string Hash(string s) => Convert.ToHexString(System.Security.Cryptography.SHA1.HashData(System.Text.Encoding.UTF8.GetBytes(s))).Substring(0, 16);

    // 两条目标近到能认作"同一个"：纵向中心要近；文字再看中心或左右边对得上，图形看中心和尺寸。
    static bool Near(SameTarget t, (double X0, double Y0, double X1, double Y1) b, bool text)
    {
        // Relative size check with a 0.01 floor: widths 0.20 and 0.22 differ by 0.02, under 0.15 ×
        // 0.22 = 0.033, so they count as close.
        bool Close(double a, double c) => Math.Abs(a - c) <= Math.Max(0.01, 0.15 * Math.Max(a, c));
        if (Math.Abs((t.Y0 + t.Y1) / 2 - (b.Y0 + b.Y1) / 2) > PosTolerance) return false;
        // Matching on either edge lets left- or right-aligned text of different lengths still
        // count as the same target.
        if (text) return Math.Abs((t.X0 + t.X1) / 2 - (b.X0 + b.X1) / 2) <= PosTolerance
                       || Math.Abs(t.X0 - b.X0) <= PosTolerance || Math.Abs(t.X1 - b.X1) <= PosTolerance;
        if (Math.Abs((t.X0 + t.X1) / 2 - (b.X0 + b.X1) / 2) > PosTolerance) return false;
        return Close(t.X1 - t.X0, b.X1 - b.X0) && Close(t.Y1 - t.Y0, b.Y1 - b.Y0);
    }

    /// <summary>
    /// One drawn object or annotation on one page; (Page, Index) identifies it, and Index also
    /// orders text within a page in Scattered.
    /// </summary>
    sealed class Occ
    {
        public int Page, Index;
        public bool IsAnnot, Marked;
        public double X0, Y0, X1, Y1, FontSize;
        public uint Color;
        public double Cx => (X0 + X1) / 2;
        public double Cy => (Y0 + Y1) / 2;
        public string Sig = "", Kind = "", Text = "";
    }

    sealed record SameTarget(int Type, string Sig, double X0, double Y0, double X1, double Y1);

    /// <summary>
    /// Its box stays at the first occurrence's box, so later occurrences are compared with that
    /// seed and the cluster cannot drift.
    /// </summary>
    sealed class Cluster
    {
        public double X0, Y0, X1, Y1;
        public bool Marked;
        public string Sig = "";
        public List<Occ> Occs = new();
        public HashSet<int> Pages = new();
    }

    sealed class Block
    {
        public double X0, Y0, X1, Y1;
        public double LineH;
        public string Text => string.Join(" ", Items.Select(o => o.Text));
        /// <summary>
        /// Estimated line count, e.g. height 0.05 over LineH 0.012 gives 4.17, rounded to 4.
        /// </summary>
        public int Lines => (int)Math.Round((Y1 - Y0) / Math.Max(0.0001, LineH));
        public List<Occ> Items = new();
    }

    /// <summary>
    /// Returns one candidate per merged set of clusters; every occurrence in the input appears in
    /// at most one cluster.
    /// </summary>
    static List<CleanCandidate> Group(List<Occ> occs, int pageCount)
    {
        var clusters = new List<Cluster>();
        foreach (var grp in occs.GroupBy(o => o.Sig))
        {
            var bucket = new List<Cluster>();
            foreach (var o in grp)
            {
                // Joins the first cluster whose centre is within 0.03 and whose width and height
                // are each within 0.06; otherwise a new cluster starts.
                var target = bucket.FirstOrDefault(c =>
                    Math.Abs((c.X0 + c.X1) / 2 - o.Cx) < PosTolerance &&
                    Math.Abs((c.Y0 + c.Y1) / 2 - o.Cy) < PosTolerance &&
                    Math.Abs((c.X1 - c.X0) - (o.X1 - o.X0)) < PosTolerance * 2 &&
                    Math.Abs((c.Y1 - c.Y0) - (o.Y1 - o.Y0)) < PosTolerance * 2);
                if (target == null) bucket.Add(target = new Cluster { Sig = grp.Key, X0 = o.X0, Y0 = o.Y0, X1 = o.X1, Y1 = o.Y1 });
                target.Occs.Add(o);
                target.Pages.Add(o.Page);
                target.Marked |= o.Marked;
            }
            clusters.AddRange(bucket);
        }

        // With 10 pages the threshold is ceil(3.0) = 3; with 3 pages ceil(0.9) = 1 is raised to 2.
        int threshold = Math.Max(2, (int)Math.Ceiling(pageCount * 0.3));
        // && binds tighter than ||, so marked clusters are kept even in a single-page document.
        var kept = clusters.Where(c => c.Marked || pageCount >= 2 && c.Pages.Count >= threshold).ToList();
        // Drops unmarked text clusters whose signature is "T:" plus at most one character.
        kept.RemoveAll(c => !c.Marked && c.Sig.StartsWith("T:") && c.Sig.Length <= 3);

        var parent = Enumerable.Range(0, kept.Count).ToArray();
        // Union-find with path compression; clusters sharing a root become one candidate.
        int Find(int i) => parent[i] != i ? parent[i] = Find(parent[i]) : i;
        for (int a = 0; a < kept.Count; a++)
            for (int b = a + 1; b < kept.Count; b++)
            {
                var (pa, pb) = (kept[a], kept[b]);
                // Annotation ("A:") and non-annotation clusters never merge, nor do marked and
                // unmarked ones.
                if (pa.Sig.StartsWith("A:") != pb.Sig.StartsWith("A:") || pa.Marked != pb.Marked) continue;
                int shared = pa.Pages.Intersect(pb.Pages).Count();
                // Jaccard overlap of page sets: pages 1–10 and 1–9 give 9 / (10 + 9 − 9) = 0.9,
                // which passes.
                if (shared / (double)(pa.Pages.Count + pb.Pages.Count - shared) < 0.8) continue; // 出现的页面大体一致才合并
                // Boxes touch or lie within 0.015 of each other on both axes.
                bool adjG = pa.X0 - 0.015 <= pb.X1 && pb.X0 - 0.015 <= pa.X1 &&
                            pa.Y0 - 0.015 <= pb.Y1 && pb.Y0 - 0.015 <= pa.Y1;
                // Marked clusters with the same signature merge wherever they sit on the page.
                bool sameM = pa.Marked && pa.Sig == pb.Sig;
                if (adjG || sameM) parent[Find(a)] = Find(b);
            }

        var result = new List<CleanCandidate>();
        foreach (var cl in kept.Select((c, i) => (c, i)).GroupBy(x => Find(x.i)).Select(g => g.Select(x => x.c).ToList()))
        {
            var occsAll = cl.SelectMany(c => c.Occs).ToList();
            var pages = cl.SelectMany(c => c.Pages).Distinct().ToList();
            bool marked = cl.Any(c => c.Marked);
            // Y0 is rounded to two decimals so clusters on one row sort left to right; each
            // cluster contributes its first occurrence's text.
            var words = cl.OrderBy(c => Math.Round(c.Y0, 2)).ThenBy(c => c.X0).Select(c => c.Occs[0].Text).Where(t => !string.IsNullOrWhiteSpace(t)).Distinct().ToList();
            // GroupBy keeps first-seen order and OrderByDescending is stable, so a tie goes to the
            // kind seen first.
            var dominantKind = cl.Select(c => c.Occs[0].Kind).GroupBy(k => k).OrderByDescending(k => k.Count()).First().Key;
            string title = words.Count > 0 ? string.Join(" ", words) : cl[0].Occs[0].Text;
            if (string.IsNullOrWhiteSpace(title)) title = dominantKind == "图片" ? Loc.T("图片（内容见缩略图）") : Loc.T("图形（内容见缩略图）");
            if (title.Length > 80) title = title[..80] + "…";

            var (cx0, cy0, cx1, cy1) = (cl.Min(c => c.X0), cl.Min(c => c.Y0), cl.Max(c => c.X1), cl.Max(c => c.Y1));
            // Header-and-footer needs the union to span both bands, e.g. cy0 0.05 and cy1 0.95,
            // and either text kind or every cluster lying inside one band.
            string position =
                cy0 <= 0.12 && cy1 >= 0.88 && (dominantKind == "文字" || cl.All(c => c.Y1 <= 0.12 || c.Y0 >= 0.88)) ? Loc.T("页眉和页脚") :
                cy1 <= 0.12 ? Loc.T("页眉") :
                cy0 >= 0.88 ? Loc.T("页脚") :
                (cx1 - cx0 > 0.5 && cy1 - cy0 > 0.3) ? Loc.T("页面中部大面积") :
                cx1 <= 0.15 ? Loc.T("左侧边") :
                cx0 >= 0.85 ? Loc.T("右侧边") :
                Loc.T("正文区");

            string? reason = null;
            // Reasons are checked in order; with 9 pages a link needs at least 9 / 2 = 4 pages.
            // Only a reason makes the candidate suggested.
            if (marked) reason = Loc.T("PDF 里标记为水印");
            else if (dominantKind == "链接" && pages.Count >= Math.Max(2, pageCount / 2)) reason = Loc.T("每页都有的外部链接");
            else if (words.Any(t => AdPattern.IsMatch(t))) reason = Loc.T("像网址或推广信息");

            // 选这一类中最上最左的
            var look = cl.OrderBy(c => Math.Round(c.Y0, 2)).ThenBy(c => c.X0).First();
            var pageList = look.Pages.OrderBy(p => p).ToList();
            // Median page of the top-left cluster: pages [2, 5, 8, 11] give index 2, page 8. The
            // sample page comes from look.Pages, so sampleOccs is never empty.
            int sample = pageList[pageList.Count / 2];
            var sampleOccs = look.Occs.Where(o => o.Page == sample).ToList();
            result.Add(new CleanCandidate
            {
                Key = "R:" + string.Join("|", cl.Select(c => c.Sig).OrderBy(x => x)) + $"@{cx0:F2},{cy0:F2}",
                Title = title, Kind = dominantKind,
                PageCount = pages.Count, Position = position,
                Suggested = reason != null, Reason = reason,
                SamplePage = sample,
                SampleBox = (sampleOccs.Min(o => o.X0), sampleOccs.Min(o => o.Y0), sampleOccs.Max(o => o.X1), sampleOccs.Max(o => o.Y1)),
                Occurrences = occsAll.Select(o => new CleanOccurrence {
                    Page = o.Page, IsAnnot = o.IsAnnot, Index = o.Index, Signature = o.Sig,
                    X0 = o.X0, Y0 = o.Y0, X1 = o.X1, Y1 = o.Y1 }).ToList()
            });
        }
        return result;
    }

    /// <summary>
    /// Occurrences whose (Page, Index) is in taken are left out.
    /// </summary>
    static List<CleanCandidate> Scattered(List<Occ> occs, int pageCount,
        IReadOnlyList<string> keywords, HashSet<(int, int)> taken)
    {
        // Buckets are keyed by signature; Patterns keeps each block's removal list apart so one
        // can serve as the sample.
        var buckets = new Dictionary<string, (List<Occ> Occs, List<List<Occ>> Patterns, bool Word, string Why)>();
        var keys = keywords.Select(k => k.Trim()).Where(k => k.Length > 0).ToList();
        var suggestedKeys = new HashSet<string>();
        foreach (var g in occs.Where(o => !o.IsAnnot && o.Kind == "文字" && o.Sig.StartsWith("T:") && !taken.Contains((o.Page, o.Index))).GroupBy(o => o.Page))
        {
            var lines = new List<Block>();
            Block? cur = null;
            // Walking in Index order means a block grows only from consecutive items; one far or
            // differently styled item closes it.
            foreach (var o in g.OrderBy(o => o.Index))
            {
                var lh = Math.Max(0.0001, o.Y1 - o.Y0);
                if (cur != null)
                {
                    var h = Math.Max(cur.LineH, lh);
                    // Near means within 1.3 line heights vertically and 3 horizontally of the
                    // block, using the larger of block and item height.
                    bool near = o.Y0 <= cur.Y1 + 1.3 * h && o.Y1 >= cur.Y0 - 1.3 * h &&
                                o.X0 <= cur.X1 + 3 * h && o.X1 >= cur.X0 - 3 * h;
                    var prev = cur.Items[^1];
                    // 颜色或字号接不上就另起一块
                    bool sameStyle = prev.Color == o.Color &&
                        (prev.FontSize <= 0 || o.FontSize <= 0 ||
                         Math.Abs(prev.FontSize - o.FontSize) <=
                            0.12 * Math.Max(prev.FontSize, o.FontSize));
                    if (!near || !sameStyle) { lines.Add(cur); cur = null; }
                }
                cur ??= new Block { X0 = o.X0, Y0 = o.Y0, X1 = o.X1, Y1 = o.Y1, LineH = lh };
                cur.Items.Add(o);
                cur.X0 = Math.Min(cur.X0, o.X0); cur.Y0 = Math.Min(cur.Y0, o.Y0);
                cur.X1 = Math.Max(cur.X1, o.X1); cur.Y1 = Math.Max(cur.Y1, o.Y1);
                // Line height can fall but not below 70% of its current value per step: 0.02
                // meeting 0.01 becomes max(0.014, 0.01) = 0.014; taller items never raise it.
                cur.LineH = Math.Max(cur.LineH * 0.7, Math.Min(cur.LineH, lh));
            }
            if (cur != null) lines.Add(cur);

            foreach (var b in lines)
            {
                var text = b.Text;
                var compact = Regex.Replace(text, @"\s+", "");
                // Keywords match ignoring whitespace and case; the first matching keyword wins.
                var kw = keys.FirstOrDefault(k => compact.Contains(Regex.Replace(k, @"\s+", ""), StringComparison.OrdinalIgnoreCase));
                bool word = PromoWords.IsMatch(compact);
                bool contact = ContactPattern.IsMatch(compact) || (word && DomainPattern.IsMatch(EmailPattern.Replace(compact, "")));
                // A keyword hit takes precedence, so promo is only set when no keyword matched.
                bool promo = kw == null && (contact || word);
                if (kw == null && !promo) continue;
                // 短块整块删；长块只删含关键词的词元，没有关键词的长块不动
                List<Occ> toRemove;
                // A block of 4 lines and 60 compact characters is removed whole; one of 8 lines
                // keeps all items except those containing the keyword.
                if (b.Lines <= MaxBlockLines && compact.Length <= MaxBlockChars)
                    toRemove = b.Items;
                else if (kw != null)
                    toRemove = b.Items.Where(o => Regex.Replace(o.Text, @"\s+", "").Contains(Regex.Replace(kw, @"\s+", ""), StringComparison.OrdinalIgnoreCase)).ToList();
                else
                    continue;
                toRemove = toRemove.Where(o => !taken.Contains((o.Page, o.Index))).ToList();
                if (toRemove.Count == 0) continue;
                // The signature is the removed text without whitespace, so identical text on
                // different pages pools into one candidate.
                var sig = (kw != null ? "K:" : "P:") + Regex.Replace(string.Concat(toRemove.Select(o => o.Text)), @"\s+", "");
                if (!buckets.TryGetValue(sig, out var b2))
                    buckets[sig] = b2 = (new List<Occ>(), new List<List<Occ>>(), kw != null,
                        kw != null ? Loc.F("含关键词「{0}」", kw) : contact ? Loc.T("网址 / 联系方式") : Loc.T("推广用语"));
                b2.Occs.AddRange(toRemove);
                b2.Patterns.Add(toRemove);
                // Buckets holding only promotional words, with no keyword or contact match, are
                // flagged for the two-page rule below.
                if (kw == null && !contact) suggestedKeys.Add(sig);
            }
        }

        var result = new List<CleanCandidate>();
        foreach (var (sig, (bucket, patterns, word, why)) in buckets)
        {
            var bucketPages = bucket.Select(o => o.Page).Distinct().OrderBy(p => p).ToList();
            // 只有推广用语的，要跨两页及以上才列出
            if (suggestedKeys.Contains(sig) && bucketPages.Count < 2) continue;
            // The middle recorded block serves as the sample.
            var shape = patterns[patterns.Count / 2];
            int sample = shape[0].Page;
            string sampleText = string.Join(" ", shape.Select(o => o.Text));
            if (sampleText.Length > 80) sampleText = sampleText[..80] + "…";
            result.Add(new CleanCandidate
            {
                Key = sig, Title = sampleText, Kind = "文字",
                PageCount = bucketPages.Count, Position = bucketPages.Count == 1 ? Loc.F("第 {0} 页", sample + 1) : Loc.T("零散分布"),
                Suggested = true, Reason = why,
                SamplePage = sample,
                SampleBox = (shape.Min(o => o.X0), shape.Min(o => o.Y0), shape.Max(o => o.X1), shape.Max(o => o.Y1)),
                Occurrences = bucket.Select(o => new CleanOccurrence {
                    Page = o.Page, IsAnnot = false, Index = o.Index, Signature = o.Sig,
                    X0 = o.X0, Y0 = o.Y0, X1 = o.X1, Y1 = o.Y1 }).ToList()
            });
        }
        return result;
    }

    // 改写内容流，删掉命中的对象；内容流和 PDFium 的对象对不上就不动。
    static int EditContent(PdfSharp.Pdf.PdfPage page, List<int> types, List<int> objects, Action<string>? log)
    {
        try
        {
            // Returns the number of removed objects, or -1 after logging when the stream is
            // missing, cannot be matched to the object list, or any step throws.
            var bytes = PdfSharpUtil.ReadPageContent(page);
            if (bytes == null) return -1;
            var lookup = PdfSharpUtil.XObjectTypeLookup(page);
            var editor = ContentStreamEditor.Parse(bytes);
            // types lists the PDFium object types of the page in order; a null map means the
            // parsed stream does not line up with them.
            var map = editor.MapObjects(types, lookup);
            if (map == null)
            {
                log?.Invoke($"[清除广告] 内容流和 PDFium 的对象对不上，这页不动：{types.Count} 个对象");
                return -1;
            }
            // Each PDFium index in objects is translated through map before removal.
            PdfSharpUtil.ReplacePageContent(page, editor.Remove(objects.Select(k => map[k])));
            return objects.Count;
        }
        catch (Exception ex)
        {
            log?.Invoke("[清除广告] 改写内容流失败，这页不动: " + ex.Message);
            return -1;
        }
    }
}
