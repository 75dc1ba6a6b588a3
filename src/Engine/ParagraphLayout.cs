/*
 * Turns positioned text runs from a PDF page into an editable paragraph, and lays such a paragraph
 * back out into drawable runs, decorations and caret positions. FromRuns groups runs into lines by
 * baseline, then infers indents, line height and justification, and uses JoinText and Clean to
 * rebuild the text with soft line breaks. NewAt seeds an empty box from the nearest such
 * paragraph. Layout asks PlanLines (with Wrap) for line splits, places each style span through a
 * cached FontSet, stretches lines through Justified and records caret x for every index. The
 * GlyphsOf cache is static and shared under a lock.
 */
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Media;
using PdfAnnotator.Annotations;

namespace PdfAnnotator.Engine;

/// <summary>
/// All members are static; the only shared mutable state is the Glyphs cache.
/// </summary>
public static class ParagraphLayout
{
    // ---- 从运行重建段落 ----

    public static TextReplacement? FromRuns(IReadOnlyList<PageObjectInfo> objects, PageTextInfo? info = null, IReadOnlyList<PageObjectInfo>? all = null)
    {
        // Only objects carrying a run take part; one rotated run makes the whole selection return
        // null.
        var runs = objects.Where(o => o.Run != null).ToList();
        if (runs.Count == 0 || runs.Any(o => !o.Run!.Upright)) return null;

        // The run with the longest trimmed text gives the paragraph's style, and its font size (10
        // when not positive) is the unit of every tolerance below.
        var main = runs.OrderByDescending(o => o.Run!.Text.Trim().Length).First().Run!;
        double size = main.FontSize > 0 ? main.FontSize : 10;

        var lines = new List<Line>();
        foreach (var o in runs)
        {
            // A run joins the first line whose baseline lies within 0.35 size of its own; with
            // size 10, baselines 100 and 103 merge but 100 and 104 do not. A line's Baseline stays
            // that of the run that opened it.
            var line = lines.FirstOrDefault(l => Math.Abs(l.Baseline - o.Run!.OriginY) <= 0.35 * size);
            if (line == null) lines.Add(line = new Line { Baseline = o.Run!.OriginY, X0 = o.Bounds.X0, X1 = o.Bounds.X1 });
            line.Items.Add(o);
            line.X0 = Math.Min(line.X0, o.Bounds.X0);
            line.X1 = Math.Max(line.X1, o.Bounds.X1);
        }
        // Ascending baseline order is the reading order that the indent checks and JoinText rely
        // on.
        lines.Sort((a, b) => a.Baseline.CompareTo(b.Baseline));

        // The paragraph box spans the leftmost and rightmost run edges, regardless of which line
        // they are on.
        double x0 = runs.Min(o => o.Bounds.X0);
        double x1 = runs.Max(o => o.Bounds.X1);

        // 行高 = 相邻基线差的中位数（取相近的部分，避开段间距）
        var gaps = lines.Zip(lines.Skip(1), (a, b) => b.Baseline - a.Baseline).Where(g => g > 0.5 * size).OrderBy(g => g).ToList();
        // One CJK character in any run makes MatchFont choose from the CJK families.
        bool cjk = runs.Any(o => o.Run!.Text.Any(IsCjk));
        var font = MatchFont(main, cjk);

        // 缩进：首行与次行的起始位置差
        double Indent(double dx) => dx < 0.3 * size || dx > 4 * size ? 0 : dx;
        // Indent treats offsets under 0.3 size or over 4 sizes as no indent; with size 10, a first
        // line starting 20 right of x0 gives 20, one starting 50 right gives 0.
        double firstIndent = Indent(lines[0].X0 - x0);
        // A later line counts as an indented paragraph start only when it sits over 0.8 size right
        // of x0 while the line before starts at the edge; the middle value of these becomes
        // Indent, else firstIndent is reused. lines is never empty here.
        var indents = Enumerable.Range(1, Math.Max(0, lines.Count - 1))
                        .Where(i => lines[i].X0 > x0 + 0.8 * size && lines[i - 1].X0 <= x0 + 0.3 * size)
                        .Select(i => Indent(lines[i].X0 - x0))
                        .Where(d => d > 0).OrderBy(d => d).ToList();
        double indent = indents.Count > 0 ? indents[indents.Count / 2] : firstIndent;

        var (text, breaks) = JoinText(lines, x0, size);
        // Justified when at least 60% of all lines but the last reach within 0.6 size of the right
        // edge; with 5 lines, 3 of the first 4 must.
        bool justify = lines.Count >= 2 && lines.Take(lines.Count - 1).Count(l => l.X1 >= x1 - 0.6 * size) >= (lines.Count - 1) * 0.6;

        // LineHeight is the upper middle of the sorted baseline gaps, gaps under half a size being
        // ignored, with 1.25 × size when none remain. Bold and italic survive only if the matched
        // font has those faces, and Width is at least one size.
        return new TextReplacement
        {
            Text = text, OriginalText = text, FixedBreaks = breaks, Drop = runs.Select(o => o.Index).ToList(),
            Base = new CharStyle { Family = font.Family, Bold = main.Bold && font.HasBold, Italic = main.Italic && font.HasItalic,
            FontSize = size, Color = main.Color },
            X = x0, Baseline = lines[0].Baseline, Width = Math.Max(size, x1 - x0),
            LineHeight = gaps.Count > 0 ? gaps[gaps.Count / 2] : size * 1.25,
            FirstIndent = firstIndent, Indent = indent, Justify = justify, Page = info
        };
    }

    // 新文本框：沿用点击处最近段落的字体、字号、行高和右边缘；
    // 没有可用的文字层时用默认字体
    public static TextReplacement NewAt(double x, double y, double pageWidth, IReadOnlyList<PageObjectInfo> objects, PageTextInfo? info = null)
    {
        // Candidates are upright text objects with a non-negative Group. Each group is scored by
        // Distance, and the closest group is rebuilt with FromRuns, which can still return null.
        TextReplacement? hit = null;
        var best = objects
            .Where(o => o.Kind == PageObjectKind.Text && o.Run is { Upright: true } && o.Group >= 0)
            .GroupBy(o => o.Group)
            .Select(g => (Objs: g.ToList(), Dist: Distance(g, x, y)))
            .OrderBy(t => t.Dist)
            .FirstOrDefault();
        // With no candidate, FirstOrDefault yields the default tuple, whose Objs is null.
        if (best.Objs != null) hit = FromRuns(best.Objs, info, objects);

        // Without a usable paragraph, the seed is 10.5 size, colour 0 and line height 1.5 × size,
        // in SimSun if it is available, else the default family.
        var times = TextBoxFont.Find("SimSun");
        var seed = hit ?? new TextReplacement
        {
            Base = new CharStyle { Family = times != null && TextBoxFont.Available.Contains(times) ? times.Family : TextBoxFont.Default.Family,
            FontSize = 10.5, Color = 0 }, LineHeight = 10.5 * 1.5
        };
        // 段落右边缘在点击处右侧足够远：用段落的右边缘；否则用页面右边距
        double width = hit is { X: var px } && hit.X + hit.Width > x + 3 * seed.FontSize
            ? hit.X + hit.Width : pageWidth - 36;
        // Metrics gives the ascent as a fraction of the size, so the baseline goes one ascent
        // below the click and the text top sits at y. For width: with x 100, size 10 and a
        // paragraph ending at 500, 500 > 130, so the box runs to 500; otherwise it ends 36 short
        // of the page width.
        double top = Metrics(seed).Item1;
        // The box is at least four sizes wide. Align is set to 3 when the seed paragraph was
        // justified, else 0.
        return new TextReplacement
        {
            Text = "", OriginalText = "", FixedBreaks = [],
            Base = seed.MainStyle,
            LineHeight = seed.LineHeight > 0 ? seed.LineHeight : seed.FontSize * 1.4,
            X = x, Baseline = y + top * seed.FontSize,
            Width = Math.Max(4 * seed.FontSize, width - x),
            Align = seed.Justify ? 3 : 0, Page = info
        };
    }

    /// <summary>
    /// Returns the smallest squared distance from the point to any object's box, 0 when the point
    /// is inside one; squaring keeps the ordering and avoids a root.
    /// </summary>
    private static double Distance(IEnumerable<PageObjectInfo> objs, double x, double y)
    {
        double best = double.MaxValue;
        foreach (var o in objs)
        {
            double dx = x < o.Bounds.X0 ? o.Bounds.X0 - x : x > o.Bounds.X1 ? x - o.Bounds.X1 : 0;
            double dy = y < o.Bounds.Y0 ? o.Bounds.Y0 - y : y > o.Bounds.Y1 ? y - o.Bounds.Y1 : 0;
            best = Math.Min(best, dx * dx + dy * dy);
        }
        return best;
    }

    /// <summary>
    /// Items are stored in arrival order; JoinText sorts them by left edge.
    /// </summary>
    private sealed class Line
    {
        public double Baseline;
        public double X0, X1;
        public List<PageObjectInfo> Items = [];
    }

    /// <summary>
    /// Joins the lines into one string. A visual wrap inside a paragraph becomes a LineBreak at the
    /// index where the next line's text starts, while a paragraph change becomes '\n' and adds no
    /// break.
    /// </summary>
    private static (string Text, List<LineBreak> Breaks) JoinText(List<Line> lines, double paraX0, double size)
    {
        var sb = new StringBuilder();
        var breaks = new List<LineBreak>();
        // The widest line's right edge serves as the right margin for the paragraph test.
        double paraX1 = lines.Max(l => l.X1);
        Line? prev = null;
        foreach (var line in lines)
        {
            var row = new StringBuilder();
            PageObjectInfo? last = null;
            // A space is inserted only for a gap over 0.2 size between two runs where neither
            // touching character is whitespace or CJK.
            foreach (var o in line.Items.OrderBy(o => o.Bounds.X0))
            {
                string t = o.Run!.Text;
                if (last != null && row.Length > 0 && t.Length > 0)
                {
                    // 拉丁文字之间有间距才补空格（CJK 通常没有逐字间距）
                    if (o.Bounds.X0 - last.Bounds.X1 > 0.2 * size
                        && !char.IsWhiteSpace(row[row.Length - 1]) && !char.IsWhiteSpace(t[0])
                        && !IsCjk(row[row.Length - 1]) && !IsCjk(t[0]))
                        row.Append(' ');
                }
                row.Append(t);
                last = o;
            }
            // Lines that clean to nothing are skipped and never become prev, so the next line is
            // compared with the last non-empty one.
            string s = Clean(row.ToString());
            if (s.Length == 0) continue;

            if (sb.Length > 0)
            {
                // 一段的标志：上一行没顶到右边距（平齐时右边缘会有亚像素抖动，留 1.5 个字），
                // 或者这一行缩进了而上一行没有（首行缩进）
                bool newPara = prev != null && (prev.X1 < paraX1 - 1.5 * size
                                                || (line.X0 > paraX0 + 0.8 * size && prev.X0 <= paraX0 + 0.3 * size));
                // A new paragraph starts when the previous line stops over 1.5 sizes short of the
                // margin (size 10, margin 500: ending at 480 starts one) or when this line is
                // indented and the previous one is not.
                char sep = sb[sb.Length - 1];
                bool hyphen = false;
                if (newPara)
                    sb.Append('\n');
                else if (sep == '-' && sb.Length >= 2 && char.IsLetter(sb[sb.Length - 2]) && char.IsLower(s[0]))
                {
                    // "exam-" followed by "ple" joins to "example" and flags the break as
                    // hyphenated. "2020-" keeps its hyphen with no space, and otherwise a space is
                    // added unless either side is CJK.
                    sb.Length--; hyphen = true; // 断词：去掉连字符，标记下一行首字母小写的那种
                }
                else if (sep == '-' && sb.Length >= 2 && char.IsDigit(sb[sb.Length - 2])) { /* 数字间的连字符，真实存在 */ }
                else if (!IsCjk(sep) && !IsCjk(s[0]))
                    sb.Append(' ');
                else { /* 中文段落：紧连 */ }
                // The break index is the output length after any separator, i.e. where the next
                // line's first character will go.
                if (!newPara) breaks.Add(new LineBreak(sb.Length, hyphen));
            }
            sb.Append(s);
            prev = line;
        }
        return (sb.ToString(), breaks);
    }

    private static string Clean(string line)
    {
        line = line.TrimEnd(' ', '\t');
        if (line.Length > 0 && (line[line.Length - 1] is '\u00AD' or '‐' or '‑' || line[line.Length - 1] < ' ')) line = line[..^1] + "-";
        var sb = new StringBuilder(line.Length);
        foreach (char c in line)
        {
            // Tabs become spaces; control characters, soft hyphens, zero-width spaces and
            // U+FFFD/FFFE/FFFF are dropped; runs of spaces are collapsed and the result trimmed.
            if (c == '\t') sb.Append(' ');
            else if (c < 32 || c == 0xAD || c == 0x200B || c == 0xFFFD || c == 0xFFFE || c == 0xFFFF) { /* 控制字符/脏字符 */ }
            else sb.Append(c);
        }
        return Regex.Replace(sb.ToString(), " {2,}", " ").Trim();
    }

    // ---- 字体 ----

    public static TextBoxFont MatchFont(TextRunInfo run, bool cjk)
    {
        // The part up to '+' is cut off as a subset prefix and the rest lowercased, so
        // "ABCDEF+TimesNewRoman" becomes "timesnewroman".
        string n = (run.FontName.Contains('+') ? run.FontName[(run.FontName.IndexOf('+') + 1)..] : run.FontName).ToLowerInvariant();
        bool Any(params string[] keys) => keys.Any(k => n.Contains(k));
        string? key;
        // The order of tests matters: "yahei" also contains "hei" and "fangsong" contains "song",
        // so the more specific keys are tried first.
        if (cjk)
        {
            key = Any("kai", "楷", "fzkt", "stkaiti") ? "KaiTi"
                : Any("fang", "仿", "fzfs", "stfangsong") ? "FangSong"
                : Any("yahei", "雅黑") ? "Microsoft YaHei"
                : Any("deng", "等线") ? "DengXian"
                : Any("hei", "黑", "fzht", "fzdh", "stheiti") ? "SimHei"
                : Any("song", "ming", "宋", "明", "simsun", "fzss", "fzbs", "fzxbs", "serif") ? "SimSun"
                : Any("sans", "gothic", "pingfang", "noto") ? "Microsoft YaHei"
                : run.Serif ? "SimSun" : "Microsoft YaHei";
        }
        else
        {
            // Monospace wins first, then sans keys before serif keys, so a name containing both
            // "sans" and "serif" maps to Arial.
            key = run.Monospace || Any("courier", "mono", "consol", "cmtt") ? "Courier New"
                : Any("arial", "helvet", "sans", "nimbussan", "calibri", "verdana", "tahoma", "segoe") ? "Arial"
                : Any("times", "roman", "serif", "cmr", "cmti", "cmbx", "nimbusrom", "georgia", "minion", "garamond", "palatino", "cambria", "lmroman") ? "Times New Roman"
                : run.Serif ? "Times New Roman" : "Arial";
        }
        // When the chosen family is missing, CJK text gets the default font, and Latin text gets
        // the first available Latin font, or the default if there is none.
        TextBoxFont? f = TextBoxFont.Find(key);
        if (f == null || !TextBoxFont.Available.Contains(f))
        {
            if (cjk) return TextBoxFont.Default;
            f = TextBoxFont.Available.FirstOrDefault(x => x.Latin);
            if (f == null) return TextBoxFont.Default;
        }
        return f;
    }

    /// <summary>
    /// Covers CJK radicals through unified ideographs, compatibility ideographs, and halfwidth and
    /// fullwidth forms.
    /// </summary>
    public static bool IsCjk(char c) => c >= 0x2E80 && c <= 0x9FFF || c >= 0xF900 && c <= 0xFAFF || c >= 0xFF00 && c <= 0xFFEF || c >= 0x3000 && c <= 0x303F;

    // ---- 排版 ----

    public static TextBoxFont FontOf(TextReplacement r) => FontOf(r.MainStyle.Family);
    /// <summary>
    /// Never returns null; an unknown family falls back to the default font.
    /// </summary>
    public static TextBoxFont FontOf(string family) => TextBoxFont.Find(family) ?? TextBoxFont.Default;

    /// <summary>
    /// 段落所在的一栏（显示坐标的左右边）：在表格单元格里就是这一格（留 1/4 字的边），否则是同高度上
    /// 左右两边最近的对象之间（隔一个字），没有就到页边。
    /// </summary>
    public static (double Left, double Right) ColumnOf(PdfBox box, IReadOnlyList<PageObjectInfo> objects, double pageWidth,
        IReadOnlyList<PdfBox>? cells, double fontSize)
    {
        // Picks the smallest-area cell that contains the box, with a tolerance of 1 unit on each
        // side, and insets it by a quarter of the font size.
        var cell = cells?.Where(c => c.X0 <= box.X0 + 1 && c.X1 >= box.X1 - 1 && c.Y0 <= box.Y0 + 1 && c.Y1 >= box.Y1 - 1)
            .OrderBy(c => (c.X1 - c.X0) * (c.Y1 - c.Y0)).Cast<PdfBox?>().FirstOrDefault();
        if (cell is { } inCell) return (inCell.X0 + fontSize / 4, inCell.X1 - fontSize / 4);
        // Starts from the page edges and narrows to the nearest objects on either side; with box
        // X0 100, size 10 and an object ending at 80, left becomes 90.
        double left = 0, right = pageWidth;
        foreach (var o in objects)
        {
            var b = o.Bounds;
            // Objects that only touch the box's top or bottom are skipped, as are Large ones. An
            // object overlapping the box horizontally is neither left nor right of it and has no
            // effect.
            if (o.Large || b.Y1 <= box.Y0 || b.Y0 >= box.Y1) continue;
            if (b.X1 <= box.X0) left = Math.Max(left, b.X1 + fontSize);
            else if (b.X0 >= box.X1) right = Math.Min(right, b.X0 - fontSize);
        }
        return (left, right);
    }

    /// <summary>西文主字体缺的字符、中文主字体里的西文字母，改用这个字体排</summary>
    public static TextBoxFont? FallbackOf(TextReplacement r)
    {
        // Latin serif or mono fonts pair with SimSun and other Latin fonts with Microsoft YaHei.
        // SimSun, KaiTi and FangSong pair with Times New Roman and other CJK fonts with Arial.
        // Returns null when the partner is not available.
        var main = FontOf(r);
        string? key = main.Latin
            ? (main.Family == "Times New Roman" || main.Family == "Courier New"
                ? "SimSun" : "Microsoft YaHei")
            : (main.Family == "SimSun" || main.Family == "KaiTi" || main.Family == "FangSong"
                ? "Times New Roman" : "Arial");
        var f = TextBoxFont.Find(key);
        return f != null && TextBoxFont.Available.Contains(f) ? f : null;
    }

    public static string FileOf(TextReplacement r, bool fallback = false)
    {
        // The fallback file uses bold only if the fallback has a bold face, and is never italic;
        // the main file follows the style unchanged.
        var f = fallback ? FallbackOf(r) ?? FontOf(r) : FontOf(r);
        return fallback ? f.FileFor(r.MainStyle.Bold && f.HasBold, false) : f.FileFor(r.MainStyle.Bold, r.MainStyle.Italic);
    }

    public static Typeface TypefaceOf(TextReplacement r, bool fallback = false)
    {
        // Mirrors FileOf: the fallback typeface is always upright and bold only when supported.
        var f = fallback ? FallbackOf(r) ?? FontOf(r) : FontOf(r);
        return new Typeface(new FontFamily(f.Family),
            fallback || !r.MainStyle.Italic ? FontStyles.Normal : FontStyles.Italic,
            r.MainStyle.Bold && (!fallback || f.HasBold) ? FontWeights.Bold : FontWeights.Normal, FontStretches.Normal);
    }

    /// <summary>
    /// Ascent and descent come back as fractions of the font size.
    /// </summary>
    public static (double, double) Metrics(TextReplacement r) => new FontSet(r).Metrics;
    /// <summary>一种字体样式的上伸、下伸（字号的倍数）。</summary>
    public static (double Asc, double Desc) Metrics(CharStyle style, PageTextInfo? info) =>
        new FontSet(new TextReplacement { Base = style, Page = info }).Metrics;

    /// <summary>
    /// Bundles the fonts for one CharStyle: a system main font, an optional fallback, and
    /// optionally the page's own font table. It measures text and splits it into runs according to
    /// which face draws each code point.
    /// </summary>
    private sealed class FontSet
    {
        private readonly GlyphTypeface? _main, _fallback;
        private readonly double _size;
        private readonly bool _latinMain;
        private readonly CharStyle _style;
        private readonly RunFace _face, _fallbackFace;
        /// <summary>样式选了页面里原有的字体时它的字表：有字码的字用它排，其余的字用系统主字体。</summary>
        private readonly PdfFontTable? _pdf;

        public FontSet(TextReplacement r)
        {
            _size = r.FontSize;
            _style = r.MainStyle;
            // _pdf is set only when the style names a PDF font that the page can supply.
            _pdf = r.Page?.Font(_style.PdfFont);
            var other = FallbackOf(r) ?? FontOf(r);
            var system = new RunFace(null, FontOf(r).Family, FileOf(r), _style.Bold, _style.Italic, false, false);
            // With a page font, that font is the primary face and the system font becomes the
            // fallback face. The last two flags are true when the style asks for bold or italic
            // that the page font lacks.
            _face = _pdf != null
                ? new RunFace(_pdf, _pdf.BaseName, "", _pdf.Bold, _pdf.Italic, _style.Bold && !_pdf.Bold, _style.Italic && !_pdf.Italic)
                : system;
            _fallbackFace = _pdf != null ? system
                : new RunFace(null, other.Family, FileOf(r, true), _style.Bold && other.HasBold, false, false, false);
            _latinMain = FontOf(r).Latin;
            // _main is null when WPF cannot resolve a glyph typeface, and then the fixed metrics
            // below apply.
            _main = TypefaceOf(r).TryGetGlyphTypeface(out var g) ? g : null;
            _fallback = FallbackOf(r) != null && TypefaceOf(r, true).TryGetGlyphTypeface(out var fb) ? fb : null;
        }

        /// <summary>
        /// GlyphTypeface values are fractions of the em: ascent is Baseline and descent is Height
        /// minus Baseline, floored at 0.
        /// </summary>
        public (double Ascent, double Descent) Metrics => _main != null
            ? (_main.Baseline, Math.Max(0, _main.Height - _main.Baseline))
            : (0.88, 0.12);

        /// <summary>下划线在基线下多远、删除线在基线上多高和两者的线粗（字号的倍数）。</summary>
        public (double Under, double UnderThickness, double Strike, double StrikeThickness) Lines => _main != null
            ? (-_main.UnderlinePosition, _main.UnderlineThickness, _main.StrikethroughPosition, _main.StrikethroughThickness)
            : (0.1, 0.05, 0.3, 0.05);

        /// <summary>
        /// With a page font, the fallback takes every code point missing from its table. Otherwise
        /// a Latin main font hands over what it lacks, while a CJK main font hands over printable
        /// ASCII (33–126) and U+00C0–U+024F, so "A" in a SimSun paragraph is drawn in Times New
        /// Roman.
        /// </summary>
        public bool UsesFallback(int cp) => _pdf != null ? !_pdf.TryGet(cp, out _) : _fallback != null && _main != null && _fallback.CharacterToGlyphMap.ContainsKey(cp)
            && (_latinMain ? !_main.CharacterToGlyphMap.ContainsKey(cp) : cp >= 0xC0 ? cp < 0x250 : cp > 32 && cp < 127);

        /// <summary>
        /// Returns the advance in em units: a page-font width first, then the chosen system glyph
        /// typeface, and 0.5 em when neither has the glyph.
        /// </summary>
        private double Advance(int cp)
        {
            if (_pdf != null && _pdf.TryGet(cp, out var glyph)) return glyph.Width;
            var g = _pdf == null && UsesFallback(cp) ? _fallback : _main;
            return g != null && g.CharacterToGlyphMap.TryGetValue(cp, out ushort gi) ? g.AdvanceWidths[gi] : 0.5;
        }

        /// <summary>
        /// Unpaired surrogates contribute no width, because CodePoints skips them.
        /// </summary>
        public double Measure(string s) => CodePoints(s).Sum(Advance) * _size;

        /// <summary>一段同字体的字：每个 UTF-16 位置的笔位和字宽（代理对的字宽记在高位上）。</summary>
        private LayoutRun Run(string text, double x, double baseline, bool fallback)
        {
            // A low surrogate gets the pen position after its pair and keeps a width of 0, so the
            // whole advance sits on the high half.
            var xs = new double[text.Length];
            var adv = new double[text.Length];
            double cx = x;
            for (int i = 0; i < text.Length; i++)
            {
                bool pair = char.IsHighSurrogate(text[i]) && i + 1 < text.Length;
                xs[i] = cx;
                adv[i] = Advance(pair ? char.ConvertToUtf32(text[i], text[i + 1]) : text[i]) * _size;
                cx += adv[i];
                if (pair) xs[++i] = cx;
            }
            return new LayoutRun(text, xs, adv, baseline, fallback ? _fallbackFace : _face, _style, false);
        }

        /// <summary>
        /// Whitespace never goes into a run and only moves the pen. Runs are also cut wherever the
        /// face switches between main and fallback.
        /// </summary>
        public IEnumerable<LayoutRun> Split(string text, double x, double baseline)
        {
            var sb = new StringBuilder();
            double cx = x;
            bool fb = false;
            foreach (int cp in CodePoints(text))
            {
                if (cp < 0x10000 && char.IsWhiteSpace((char)cp))
                {
                    // The pen is moved past the emitted run's measured width before the space's
                    // own advance is added.
                    if (sb.Length > 0) { yield return Run(sb.ToString(), cx, baseline, fb); cx += Measure(sb.ToString()); sb.Clear(); }
                    cx += Advance(cp) * _size;
                    continue;
                }
                bool f = UsesFallback(cp);
                if (sb.Length > 0 && f != fb) { yield return Run(sb.ToString(), cx, baseline, fb); cx += Measure(sb.ToString()); sb.Clear(); }
                fb = f;
                sb.Append(char.ConvertFromUtf32(cp));
            }
            if (sb.Length > 0) yield return Run(sb.ToString(), cx, baseline, fb);
        }

        private static IEnumerable<int> CodePoints(string s)
        {
            for (int i = 0; i < s.Length; i++)
            {
                // An unpaired surrogate is skipped rather than combined.
                if (char.IsHighSurrogate(s[i]) && i + 1 < s.Length && char.IsLowSurrogate(s[i + 1])) yield return char.ConvertToUtf32(s[i], s[++i]);
                else if (!char.IsSurrogate(s[i])) yield return s[i];
            }
        }
    }

    public static ParagraphLayoutResult Layout(TextReplacement r)
    {
        // Lays out the whole replacement. It keeps one FontSet per distinct style, takes line
        // splits from PlanLines, places each line's style spans, stretches lines when justified,
        // and adds underline and strike-through spans. It also records caret x for every index and
        // grows the bounds.
        var fonts = new FontSet(r);
        var (ascent, descent) = fonts.Metrics;
        // 每个字按自己的样式排：样式不同的字各用一套字体，和正文同样式的字用正文那套
        var styles = r.PerChar();
        var sets = new Dictionary<CharStyle, FontSet> { [r.MainStyle] = fonts };
        // FontSets are cached per CharStyle value, so equal styles share measuring and glyph
        // lookups.
        FontSet FontsOf(CharStyle st) => sets.TryGetValue(st, out var f) ? f : sets[st] = new FontSet(new TextReplacement { Base = st, Page = r.Page });
        CharStyle StyleOf(int i) => styles.Count == 0 ? r.MainStyle : styles[Math.Clamp(i, 0, styles.Count - 1)];
        // A piece of text cut where the style changes; at(k) is the style of its k-th character.
        IEnumerable<(string Text, CharStyle Style)> Spans(string t, Func<int, CharStyle> at)
        {
            // A cut is never placed on a low surrogate, so pairs stay whole; styles A, A, B over
            // "xyz" yield ("xy", A) and ("z", B).
            int from = 0;
            for (int k = 1; k <= t.Length; k++)
                if (k == t.Length || !char.IsLowSurrogate(t[k]) && !Equals(at(k), at(from)))
                {
                    yield return (t[from..k], at(from));
                    from = k;
                }
        }
        double Measure(string t, int at) => Spans(t, k => StyleOf(at + k)).Sum(p => FontsOf(p.Style).Measure(p.Text));
        var runs = new List<LayoutRun>();
        var decorations = new List<LayoutDecoration>();
        var laidLines = new List<LayoutLine>();
        var breaks = new List<LineBreak>();
        // y grows from one line to the next, since the baseline advances by LineHeight per line.
        double baseline = r.Baseline, maxX = r.X;
        // 两端对齐时，断行按可压缩 1/4 的空格宽度来量
        Func<string, int, double> measure = r.Justify
            ? (t, at) => Measure(t, at) - Spans(t, k => StyleOf(at + k)).Sum(p => p.Text.Count(c => c == ' ') * FontsOf(p.Style).Measure(" ") * 0.25)
            : Measure;

        // Under Justify, measure subtracts a quarter of each space's width, so a line can still
        // fit when its spaces would shrink by up to 25%. With width 300, text 305 wide and 20
        // spaces of 2.5 measures 292.5 and fits.
        var paras = PlanLines(r, measure);
        for (int pi = 0; pi < paras.Count; pi++)
        {
            var lines = paras[pi];
            // 第一段首行用首行缩进，其余段落首行用段落缩进；续行不缩进
            double indent = pi == 0 ? r.FirstIndent : r.Indent;
            for (int li = 0; li < lines.Count; li++)
            {
                var (line, start, limit, hyphen) = lines[li];
                // end excludes an added hyphen, so the hyphen has no text index; At clamps it to
                // the last real character's style.
                int end = start + line.Length - (hyphen ? 1 : 0);
                // The k-th character of the line is text index start + k; an added hyphen takes the style of the
                // character before it.
                CharStyle At(int k) => StyleOf(Math.Min(start + k, Math.Max(start, end - 1)));
                double Width(string t, int k0) => Spans(t, k => At(k0 + k)).Sum(p => FontsOf(p.Style).Measure(p.Text));
                // Each style's runs are laid with its own fonts, raised by its rise.
                IEnumerable<LayoutRun> Place(string t, int k0, double px)
                {
                    foreach (var p in Spans(t, k => At(k0 + k)).ToList())
                    {
                        var f = FontsOf(p.Style);
                        foreach (var run in f.Split(p.Text, px, baseline - p.Style.Rise)) yield return run;
                        px += f.Measure(p.Text);
                    }
                }
                // Only a paragraph's first line is shifted and narrowed by the indent.
                double x = r.X + (li == 0 ? indent : 0);
                double lineWidth = r.Width - (li == 0 ? indent : 0);
                double lead = Width(line, 0);
                bool last = li == lines.Count - 1;
                double free = lineWidth - lead;
                int first = runs.Count;

                // 两端对齐：差得不多的行才拉开
                double ox = 0, perSpace = 0, perChar = 0;
                // Stretches only non-last lines whose free space lies between −10% and +40% of the
                // width; at width 300, free 100 is spread while free 130 is left ragged. Negative
                // free squeezes the line.
                if (r.Justify && !last && free > -lineWidth * 0.1 && free < lineWidth * 0.4 && Math.Abs(free) > 0.01 && line.Length > 1)
                {
                    Justified(line, x, free, Place, Width, runs);
                    // The caret follows the spread Justified gives: per space between words, else per character.
                    int words = line.Split(' ').Length, chars = line.Count(c => !char.IsLowSurrogate(c));
                    // Caret spacing follows Justified: free 12 over 4 words adds 4 per space, and
                    // a single-word line spreads non-negative free over its character gaps.
                    if (words > 1) perSpace = free / (words - 1);
                    else if (chars > 1 && free >= 0) perChar = free / (chars - 1);
                }
                else if (line.Length > 0)
                {
                    // Align 1 centres and 2 right-aligns; negative free is clamped so an
                    // overflowing line still starts at x.
                    ox = r.Align switch { 1 => Math.Max(0, free / 2), 2 => Math.Max(0, free), _ => 0 };
                    runs.AddRange(Place(line, 0, x + ox));
                }
                // Underline and strike-through run under each stretch of neighbouring runs of one style, spaces
                // between them included.
                for (int k = first; k < runs.Count; k++)
                {
                    // Only runs of this line are scanned; neighbouring runs of an equal style
                    // share one decoration, and k jumps past them.
                    var st = runs[k].Style;
                    if (!st.Underline && !st.Strike) continue;
                    int j = k;
                    while (j + 1 < runs.Count && Equals(runs[j + 1].Style, st)) j++;
                    var (under, underThick, strike, strikeThick) = FontsOf(st).Lines;
                    // Lines negates the underline position, so adding it moves below the baseline,
                    // while the strike offset is subtracted to move above it.
                    if (st.Underline) decorations.Add(new LayoutDecoration(runs[k].X, runs[j].Right, runs[k].Baseline + under * st.FontSize, underThick * st.FontSize, st, false));
                    if (st.Strike) decorations.Add(new LayoutDecoration(runs[k].X, runs[j].Right, runs[k].Baseline - strike * st.FontSize, strikeThick * st.FontSize, st, false));
                    k = j;
                }
                // The editor's line: caret x of every index from Start to End, and where the next line starts.
                var carets = new double[end - start + 1];
                // There is one caret per index from start to end inclusive, the added hyphen
                // having none.
                for (int k = 0; k < carets.Length; k++)
                {
                    string before = line[..k];
                    carets[k] = x + ox + Width(before, 0) + perSpace * before.Count(c => c == ' ')
                        + perChar * before.Count(c => !char.IsLowSurrogate(c));
                }
                laidLines.Add(new LayoutLine
                {
                    Start = start, End = end, Limit = limit, LastOfParagraph = last, Baseline = baseline, CaretX = carets,
                    Kept = false, Ascent = ascent * r.FontSize, Descent = descent * r.FontSize,
                });
                // A break is recorded for every line but the first in a paragraph, carrying
                // whether the previous line was hyphenated; paragraph changes add none.
                if (li > 0) breaks.Add(new LineBreak(start, lines[li - 1].Hyphen));

                // Centred and right-aligned lines count their full width; other lines count their
                // text width, capped at the line width.
                maxX = Math.Max(maxX, r.Align is 1 or 2 ? x + lineWidth : x + Math.Min(lead, lineWidth));
                baseline += r.LineHeight;
            }
        }
        // PlanLines always returns at least one line, so this is the last laid baseline. Both
        // boxes run from the first line's ascent to the last line's descent and are at least 1
        // unit wide.
        double lastBaseline = baseline - r.LineHeight;
        return new ParagraphLayoutResult
        {
            Runs = runs,
            Decorations = decorations,
            Lines = laidLines,
            Breaks = breaks,
            Dropped = r.Sources.ToHashSet(),
            Ascent = ascent * r.FontSize,
            Descent = descent * r.FontSize,
            DrawnBounds = new PdfBox((float)r.X, (float)(r.Baseline - ascent * r.FontSize), (float)Math.Max(maxX, r.X + 1), (float)(lastBaseline + descent * r.FontSize)),
            Bounds = new PdfBox((float)r.X, (float)(r.Baseline - ascent * r.FontSize), (float)Math.Max(maxX, r.X + 1), (float)(lastBaseline + descent * r.FontSize))
        };
    }

    /// <summary>假粗体的描边线宽。</summary>
    public static double FakeBoldWidth(double fontSize) => fontSize / 30;

    /// <summary>编辑框里的文字换成排版用的：换行一律为 \n。</summary>
    public static string Normalize(string text) => text.Replace("\r\n", "\n").Replace('\r', '\n');

    /// <summary>编辑框里的位置（\r\n 算两个）换成排版文字里的位置（\r\n 算一个）。</summary>
    public static int ToLayoutIndex(string raw, int rawIndex) =>
        Normalize(raw[..Math.Clamp(rawIndex, 0, raw.Length)]).Length;

    /// <summary><see cref="ToLayoutIndex"/> 反过来。</summary>
    public static int ToRawIndex(string raw, int index)
    {
        // Steps through raw text, counting each \r\n as one layout character; for raw "a\r\nb",
        // index 2 gives 3, the position of 'b'. An index past the end gives raw.Length.
        int i = 0;
        for (int n = 0; n < index && i < raw.Length; n++)
            i += raw[i] == '\r' && i + 1 < raw.Length && raw[i + 1] == '\n' ? 2 : 1;
        return i;
    }

    /// <summary>
    /// Keyed by font file path and shared by all callers, so every access goes through the lock.
    /// </summary>
    private static readonly Dictionary<string, GlyphTypeface?> Glyphs = new();

    /// <summary>run 所用字体文件的字形表；读不出来是 null。</summary>
    public static GlyphTypeface? GlyphsOf(RunFace face)
    {
        lock (Glyphs)
        {
            if (Glyphs.TryGetValue(face.File, out var g)) return g;
            // A missing or unreadable file is cached as null and never retried.
            try { g = System.IO.File.Exists(face.File) ? new GlyphTypeface(new Uri(face.File)) : null; }
            catch (Exception) { g = null; }
            return Glyphs[face.File] = g;
        }
    }

    private static List<List<(string Line, int Start, int Limit, bool Hyphen)>> PlanLines(TextReplacement r, Func<string, int, double> measure)
    {
        // common is the length of the prefix that still matches the original text; untouched means
        // no edit at all.
        string text = r.Text.Replace("\r\n", "\n");
        string orig = r.OriginalText;
        int common = 0;
        while (common < text.Length && common < orig.Length && text[common] == orig[common]) common++;
        bool untouched = common == text.Length && common == orig.Length;

        var result = new List<List<(string Line, int Start, int Limit, bool Hyphen)>>();
        int paraStart = 0;
        // Paragraphs are split on '\n', and paraStart steps over each separator.
        foreach (string para in text.Split('\n'))
        {
            int paraEnd = paraStart + para.Length;
            var lines = new List<(string Line, int Start, int Limit, bool Hyphen)>();
            int cur = paraStart;
            while (true)
            {
                // Takes the first fixed break after cur within this paragraph, which assumes
                // FixedBreaks ascend as JoinText builds them. A default break (Index 0) ends the
                // loop, and so does a break beyond common, so text from the first edit on is
                // rewrapped.
                var b = (r.FixedBreaks ?? []).FirstOrDefault(lb => lb.Index > cur && lb.Index <= paraEnd);
                if (b.Index <= cur || b.Index > common) break;
                // Each kept line is trimmed, and a hyphenated break gets its '-' back.
                string seg = text[cur..b.Index].TrimEnd();
                lines.Add((b.Hyphen ? seg + "-" : seg, cur, b.Index, b.Hyphen));
                cur = b.Index;
            }
            string rest = text[cur..paraEnd];
            // 没动过的段落：照原样拆行
            if (untouched || paraEnd <= common && !(r.FixedBreaks ?? []).Any(lb => lb.Index > cur && lb.Index < paraEnd))
            {
                // A paragraph lying wholly before the first edit and with no fixed break left
                // keeps the rest as one line; otherwise the rest goes through Wrap.
                if (rest.Length > 0 || lines.Count == 0) lines.Add((rest.TrimEnd(), cur, paraEnd, false));
            }
            else
            {
                // The first paragraph takes FirstIndent and later ones take Indent, matching
                // Layout; the narrower width applies only when no fixed line came first.
                double indent = result.Count == 0 ? r.FirstIndent : r.Indent;
                // Wrap works on offsets within rest, so cur is added to turn them back into text
                // indices.
                lines.AddRange(Wrap(rest, (t, k) => measure(t, cur + k), lines.Count == 0 ? r.Width - indent : r.Width, r.Width)
                    .Select(w => (w.Line, cur + w.Start, cur + w.Limit, false)));
            }
            result.Add(lines);
            paraStart = paraEnd + 1;
        }
        return result;
    }

    /// <summary>place(t, k, x) lays the piece t that starts at the line's k-th character from x; measure(t, k) is its width.</summary>
    private static void Justified(string line, double x, double extra, Func<string, int, double, IEnumerable<LayoutRun>> place,
        Func<string, int, double> measure, List<LayoutRun> runs)
    {
        // Empty words from doubled spaces still take a gap. Each gap is a space's width plus extra
        // / (words − 1), so 3 words with extra 10 make each of the 2 gaps 5 wider.
        string[] words = line.Split(' ');
        if (words.Length > 1)
        {
            double cx = x;
            int at = 0;
            foreach (string w in words)
            {
                if (w.Length > 0) runs.AddRange(place(w, at, cx));
                cx += measure(w, at) + (extra / (words.Length - 1) + measure(" ", at + w.Length));
                at += w.Length + 1;
            }
        }
        else
        {
            // 中文一行拉开：字间平分
            var chars = Enumerable.Range(0, line.Length).Where(i => !char.IsLowSurrogate(line[i]))
                .Select(i => (At: i, Text: char.IsHighSurrogate(line[i]) && i + 1 < line.Length ? line.Substring(i, 2) : line[i].ToString())).ToList();
            // With fewer than two characters or negative extra the line is laid as is; otherwise
            // the extra is spread evenly, e.g. 11 characters and extra 20 give 2 per gap.
            if (chars.Count < 2 || extra < 0) { runs.AddRange(place(line, 0, x)); return; }
            double gap = extra / (chars.Count - 1);
            double cx = x;
            foreach (var (at, ch) in chars)
            {
                runs.AddRange(place(ch, at, cx));
                cx += measure(ch, at) + gap;
            }
        }
    }

    /// <summary>
    /// Breaks a paragraph greedily into lines no wider than the limit; the first line uses
    /// firstWidth.
    /// </summary>
    private static List<(string Line, int Start, int Limit)> Wrap(string para, Func<string, int, double> measure, double firstWidth, double width)
    {
        var lines = new List<(string Line, int Start, int Limit)>();
        // An empty paragraph still yields one empty line.
        if (para.Length == 0) { lines.Add(("", 0, 0)); return lines; }
        int i = 0;
        while (i < para.Length)
        {
            // The 0.01 slack keeps rounding from pushing an exact fit onto the next line.
            double w = (lines.Count == 0 ? firstWidth : width) + 0.01;
            int j = i + 1;
            while (j < para.Length && measure(para[i..(j + 1)], i) <= w) j++;
            if (j < para.Length)
            {
                // A cut inside a Latin word backs off to just after its last space: "hello world"
                // fitting only "hello wo" becomes "hello". Closing punctuation is then pulled onto
                // the line even if it overflows.
                int sp = para.LastIndexOf(' ', j - 1, j - i);
                if (sp > i && IsLatin(para[j - 1]) && IsLatin(para[j])) j = sp + 1;
                while (j < para.Length && "，。、；：！？）》」』】,.;:!?)]}%".IndexOf(para[j]) >= 0) j++;
            }
            int from = i;
            i = j;
            while (i < para.Length && para[i] == ' ') i++;
            lines.Add((para[from..j].TrimEnd(), from, i));
        }
        return lines;
    }

    /// <summary>
    /// Counts anything below U+2E80 that is not whitespace, digits and punctuation included, as
    /// part of a word.
    /// </summary>
    private static bool IsLatin(char c) => c < 0x2E80 && !char.IsWhiteSpace(c);
}
