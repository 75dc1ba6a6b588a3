/*
 * Lays out text for form fields: it picks a font family, picks one font size for a single-line
 * field, and picks a size plus wrapped lines for a multiline field. Callers pass a measure
 * callback that returns the width of a string at a given size, so real font metrics stay outside
 * this class. Multiline calls Wrap, and Wrap splits each paragraph into pieces through Tokens. All
 * members are static and keep no state between calls.
 */
namespace PdfAnnotator.Forms;

// 表单文本的排版规则（抽离成纯逻辑以便单测）。
// ① 字体：文本含码位 > 591 的非空白字符（常见破折号/引号/省略号除外）→ 黑体(可渲染全)，否则沿用域的 DA 字体族；
// ② 单行无显式字号 → 取该行高能容纳的最大字号(MinSize..AutoMaxSize)并按该行实测宽度再缩小到能放下。
// ③ 多行 → 按方框宽折行(词优先，CJK 按字符)，每行 size*1.15，自适应字号≤AutoMaxSize。
// padding = 2 + borderWidth。
public static class FormTextLayout
{
    public const double AutoMaxSize = 12;
    public const double MinSize = 4;
    public const double LineFactor = 1.15;

    /// <summary>
    /// A negative border counts as zero, so padding is never below 2; a border of 1 gives 3.
    /// </summary>
    public static double Padding(double borderWidth = 1) => 2 + Math.Max(0, borderWidth);

    // 文本所列字体：含非 ASCII 拉丁(如全角‘Ｍ/Ｊ/Ａ/Ｓ’)与汉字/假名/全角时选黑体——Arial/Times 全角拉丁会空白。
    // 破折号(–—)、引号(‘’“”)、省略号(…)与空白字符不触发。
    public static string FontFamilyFor(string text, string? daFont = null)
    {
        foreach (char c in text)
        {
            // The first non-whitespace character above 591 that is not one of the listed dashes,
            // quotes or ellipsis returns the CJK-capable family at once.
            var cjkish = c > 591 && !char.IsWhiteSpace(c)
                && c is not ('–' or '—' or '‘' or '’' or '“' or '”' or '…');
            if (cjkish) return "Microsoft YaHei";
        }
        // A null DA font becomes empty and falls through to Arial; "sans-serif" also ends as Arial
        // because the serif test excludes "sans".
        var f = (daFont ?? "").ToLowerInvariant();
        if (f.Contains("tim") || f.Contains("tiro") || (f.Contains("serif") && !f.Contains("sans")))
            return "Times New Roman";
        if (f.Contains("cour") || f.Contains("mono"))
            return "Courier New";
        return "Arial";
    }

    // 实测宽度计量器：measure(文本, 字号) 返回该文本在该字号下的宽度。
    public static double SingleLineSize(string text, double fixedSize, double width, double height, double pad, Func<string, double, double> measure)
    {
        if (fixedSize > 0) return fixedSize;
        // Example: height 20 and pad 3 give (20-6)/1.15 ≈ 12.17, clamped to 12.
        var size = Math.Clamp((height - 2 * pad) / LineFactor, MinSize, AutoMaxSize);
        var avail = width - 2 * pad;
        if (text.Length > 0 && avail > 0)
        {
            var w = measure(text, size);
            // Width is taken to scale linearly with size: 120 measured against 90 available at
            // size 12 gives 9. The size never drops below MinSize, even if the text still
            // overflows.
            if (w > avail) size = Math.Max(MinSize, size * avail / w);
        }
        return size;
    }

    public static (double Size, List<string> Lines) Multiline(string text, double fixedSize, double width, double height, double pad, Func<string, double, double> measure)
    {
        // The available width is kept at 1 or more when the padding eats the whole box.
        var avail = Math.Max(1, width - 2 * pad);
        if (fixedSize > 0) return (fixedSize, Wrap(text, fixedSize, avail, measure));
        var size = AutoMaxSize;
        while (true)
        {
            var wrapped = Wrap(text, size, avail, measure);
            // The 0.01 allows for rounding error, and the MinSize test ends the loop. Example: 3
            // lines with 34 usable needs 34.5 at size 10, so it goes on to 9.5, where 32.775 fits.
            if (size <= MinSize || wrapped.Count * size * LineFactor <= height - 2 * pad + 0.01) return (size, wrapped);
            size -= 0.5;
        }
    }

    // ③ 按可用宽度折行：每个 \n 段先切成 [词][空格…]（词=ASCII 连续段按空格，CJK 单字）；逐 token 累加，放不下换行。
    public static List<string> Wrap(string text, double size, double avail, Func<string, double, double> measure)
    {
        List<string> lines = new();
        // CRLF and lone CR each act as one break, and empty paragraphs stay as blank lines.
        foreach (var para in text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n'))
        {
            if (para.Length == 0) { lines.Add(""); continue; }
            var cur = new System.Text.StringBuilder();
            foreach (var token in Tokens(para))
            {
                var cand = cur + token;
                // The first token on a line is always taken, and trailing spaces are not counted
                // in the fit test.
                if (cur.Length == 0 || measure(cand.TrimEnd(), size) <= avail)
                {
                    cur.Append(token);
                    // 独占一行仍放不下的长 token 逐字硬切（防超框）
                    if (cur.Length == token.Length && measure(token.TrimEnd(), size) > avail && token.Length > 1)
                    {
                        cur.Clear();
                        foreach (var ch in token)
                        {
                            // The last partial chunk stays in cur, so the next tokens can join it.
                            if (cur.Length > 0 && measure(cur.ToString() + ch, size) > avail)
                            {
                                lines.Add(cur.ToString());
                                cur.Clear();
                            }
                            cur.Append(ch);
                        }
                    }
                    continue;
                }
                // The line is flushed without trailing spaces, and the moved token loses its
                // leading spaces.
                lines.Add(cur.ToString().TrimEnd());
                cur.Clear(); cur.Append(token.TrimStart());
                // 换行后独占一行仍放不下的长 token 同样逐字硬切
                var moved = cur.ToString();
                if (moved.Length > 1 && measure(moved.TrimEnd(), size) > avail)
                {
                    cur.Clear();
                    foreach (var ch in moved)
                    {
                        if (cur.Length > 0 && measure(cur.ToString() + ch, size) > avail)
                        {
                            lines.Add(cur.ToString());
                            cur.Clear();
                        }
                        cur.Append(ch);
                    }
                }
            }
            lines.Add(cur.ToString().TrimEnd());
        }
        return lines;
    }

    // 词切分：CJK 单字一组；其余取 连续非空格+尾随空格 为一个词元（词连同后随空格一起）。
    private static IEnumerable<string> Tokens(string s)
    {
        for (var i = 0; i < s.Length; )
        {
            var c = s[i];
            if (IsCjk(c)) { yield return c.ToString(); i++; continue; }
            // A run of spaces at the start of a paragraph becomes a token of its own.
            int start = i;
            while (i < s.Length && !IsCjk(s[i]) && s[i] != ' ') i++;
            while (i < s.Length && s[i] == ' ') i++;
            if (i == start) i++;
            yield return s.Substring(start, i - start);
        }
    }

    /// <summary>
    /// The ranges are CJK radicals through unified ideographs, Hangul syllables, compatibility
    /// ideographs, and halfwidth/fullwidth forms.
    /// </summary>
    private static bool IsCjk(char c) =>
        (c >= 0x2E80 && c <= 0x9FFF) || (c >= 0xAC00 && c <= 0xD7AF) ||
        (c >= 0xF900 && c <= 0xFAFF) || (c >= 0xFF00 && c <= 0xFFEF);
}
