/*
 * Converts between an indented Markdown outline and a tree of mind-map nodes, and asks a language
 * model to write, merge or bold-mark those outlines. ParseInto turns a chapter's Markdown into
 * MindNode children, recording each node's source line so the later edits can work on the text
 * directly. GetRawText, ReplaceText, ToggleImportant, DeleteLines and InsertChild rewrite single
 * lines and return new Markdown, which is then parsed again. MindmapService builds prompts, calls
 * the LlmClient and passes every reply through CleanMarkdown so that the result always begins with
 * a "# " heading that ParseInto treats as the chapter title.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Media;

namespace PdfAnnotator.Learning;

/// <summary>
/// One styled stretch of text in a node label; ParseInline merges neighbouring stretches that share
/// all five style values.
/// </summary>
public sealed class MindRun
{
    public string Text = string.Empty;
    public bool Bold, Italic, Code;
    /// <summary>
    /// Null means no span, font or mark colour applied to this stretch.
    /// </summary>
    public Color? Fore, Back;
}

/// <summary>
/// A mind-map node; parsing fills the tree fields and leaves the layout fields for drawing.
/// </summary>
public sealed class MindNode
{
    /// <summary>
    /// Path-like identifier built by AssignKeys from the ancestors' plain texts.
    /// </summary>
    public string Key = string.Empty;
    public List<MindRun> Runs = new();
    /// <summary>
    /// Concatenated run texts without Markdown markers, so adding or removing ** does not change it
    /// or the Key.
    /// </summary>
    public string PlainText = string.Empty;
    public MindNodeKind Kind;
    public readonly List<MindNode> Children = new();
    public MindNode? Parent;
    public int Depth;
    /// <summary>
    /// Zero-based line indexes in the chapter Markdown; EndLine is the last line of the whole
    /// subtree, and -1 means not parsed from a line.
    /// </summary>
    public int Line = -1, EndLine = -1;
    /// <summary>
    /// Zero-based page taken from a page tag, or -1 when the line has none.
    /// </summary>
    public int Page = -1;
    public ChapterRow? Chapter;
    public string? ImageData;
    /// <summary>
    /// A topic counts as important when at least one of its runs is bold.
    /// </summary>
    public bool Important => Kind == MindNodeKind.Topic && Runs.Any(r => r.Bold);
    public int DescendantCount => Children.Sum(c => 1 + c.DescendantCount);
    public bool Collapsed, Dim;
    /// <summary>
    /// Copied from the chapter node onto each parsed descendant.
    /// </summary>
    public int Branch;
    /// <summary>
    /// These layout fields, through SubtreeHeight and the two rects below, are not assigned by the
    /// parsing and editing code in this file.
    /// </summary>
    public System.Windows.Rect Bounds;
    public FormattedText? Text;
    public System.Windows.Point TextOrigin;
    public double SubtreeHeight;

    /// <summary>
    /// Preorder walk: the node first, then each child's subtree in order.
    /// </summary>
    public IEnumerable<MindNode> SelfAndDescendants() { yield return this; foreach (MindNode c in Children) foreach (MindNode d in c.SelfAndDescendants()) yield return d; }
    /// <summary>生效页：自身无页号则沿祖先取最近的。</summary>
    public int EffectivePage { get { for (MindNode? n = this; n != null; n = n.Parent) { if (n.Kind == MindNodeKind.Chapter) return n.Chapter?.StartPage ?? -1; if (n.Page >= 0) return n.Page; } return -1; } }
    public bool HasChildren => Children.Count > 0;
    public System.Windows.Rect FoldRect = System.Windows.Rect.Empty;
    public System.Windows.Rect ActionRect = System.Windows.Rect.Empty;
}

/// <summary>思维导图 Markdown ↔ 节点树。无状态、纯函数。</summary>
public static class MindmapMarkdown
{
    // 标题 / 无序·有序列表 / 块级图片
    private static readonly Regex HeadingRe = new(@"^(#{1,6})\s+(.*)$", RegexOptions.Compiled);
    /// <summary>
    /// Group 1 is the leading indent, group 2 the marker (-, *, + or "1." / "1)"), group 3 the
    /// content.
    /// </summary>
    private static readonly Regex BulletRe = new(@"^(\s*)([-*+]|\d+[.)])\s+(.*)$", RegexOptions.Compiled);
    private static readonly Regex ImageRe = new(@"^!\[[^\]]*\]\(([^)]*)\)\s*$", RegexOptions.Compiled);
    private static readonly Regex InlineImageRe = new(@"!\[[^\]]*\]\([^)]*\)", RegexOptions.Compiled);
    /// <summary>
    /// Accepts three tag styles, an HTML comment, full-width brackets or parentheses, each with an
    /// optional range; only the first page number is captured, in whichever of groups 1 to 3
    /// matched.
    /// </summary>
    private static readonly Regex PageMarkRe = new(@"\s*(?:<!--\s*[Pp]\.?\s*(\d+)(?:\s*[-–~～]\s*\d+)?\s*-->|【\s*[Pp]\s*(\d+)(?:\s*[-–~～]\s*\d+)?\s*】|[(（]\s*[Pp]\s*(\d+)(?:\s*[-–~～]\s*\d+)?\s*[)）])", RegexOptions.Compiled);
    // 内联格式
    private static readonly Regex TagRe = new(@"^<(/?)([a-zA-Z]+)([^>]*)>", RegexOptions.Compiled);
    /// <summary>
    /// Only the link text is kept; the target in group 2 is discarded by ParseInline.
    /// </summary>
    private static readonly Regex LinkRe = new(@"^\[([^\]]*)\]\(([^)]*)\)", RegexOptions.Compiled);
    // color 前不能紧跟 - 或字母数字，避免把 border-color 之类当成文字色
    private static readonly Regex StyleColorRe = new(@"(?<![-\w])color\s*:\s*([^;""']+)", RegexOptions.Compiled | RegexOptions.IgnoreCase);
    /// <summary>
    /// Matches both "background" and "background-color" declarations.
    /// </summary>
    private static readonly Regex StyleBackRe = new(@"background(?:-color)?\s*:\s*([^;""']+)", RegexOptions.Compiled | RegexOptions.IgnoreCase);

    /// <summary>
    /// Empty or null input yields a single empty line, not an empty array.
    /// </summary>
    public static string[] SplitLines(string? md) => (md ?? string.Empty).Replace("\r", "").Split('\n');

    /// <summary>把章节自己的 markdown 解析成章节节点的子树。</summary>
    public static void ParseInto(MindNode chapter, string md)
    {
        // Rebuilds from scratch, so reparsing after every edit replaces all old children.
        chapter.Children.Clear();
        string[] lines = SplitLines(md);
        // Open ancestors with their levels; the top entry is the nearest possible parent.
        var stack = new List<(int Level, MindNode Node)>();
        // Level of the latest heading, so bullets that follow nest one level below it.
        int chapterLevel = 0;
        bool sawH1 = false;
        for (int i = 0; i < lines.Length; i++)
        {
            string line = lines[i];
            if (string.IsNullOrWhiteSpace(line)) continue;

            int level; string rawContent;
            Match h = HeadingRe.Match(line);
            if (h.Success)
            {
                int hl = h.Groups[1].Value.Length;
                // 第一个 # 标题视为章节标题本身（我们自己输出的格式）
                if (hl == 1 && !sawH1) { sawH1 = true; chapterLevel = 0; stack.Clear(); continue; }
                // "##" maps to level 1, "###" to level 2; a second "#" heading is clamped to level
                // 1 as well.
                level = Math.Max(1, hl - 1);
                chapterLevel = level; rawContent = h.Groups[2].Value;
            }
            else
            {
                Match b = BulletRe.Match(line);
                int indent;
                // Tabs count as two spaces, and every two spaces of indent add one level.
                if (b.Success) { indent = b.Groups[1].Value.Replace("\t", "  ").Length; rawContent = b.Groups[3].Value; }
                else { indent = line.Length - line.TrimStart().Length; rawContent = line.Trim(); }
                // Example: after "## A" (level 1), "- b" gets level 2 and "  - c" level 3, so c
                // nests under b, which nests under A.
                level = chapterLevel + 1 + indent / 2;
            }

            while (stack.Count > 0 && stack[^1].Level >= level) stack.RemoveAt(stack.Count - 1);
            // Popping every entry at or above the new level leaves the nearest shallower node as
            // parent, or the chapter itself.
            MindNode parent = stack.Count > 0 ? stack[^1].Node : chapter;
            var node = new MindNode { Kind = MindNodeKind.Topic, Parent = parent, Depth = parent.Depth + 1, Line = i, EndLine = i, Chapter = chapter.Chapter, Branch = chapter.Branch };

            // The page tag is removed before image detection and inline parsing so it never shows
            // in the label.
            string content = StripPageMark(rawContent, out int nodePage);
            node.Page = nodePage;

            // Only a line made entirely of one image becomes an image node; inline images inside
            // text are simply removed.
            Match img = ImageRe.Match(content.Trim());
            if (img.Success)
            {
                node.Kind = MindNodeKind.Image;
                node.ImageData = img.Groups[1].Value;
                node.PlainText = "[图]";
            }
            else
            {
                node.Runs = ParseInline(InlineImageRe.Replace(content, ""));
                node.PlainText = string.Concat(node.Runs.Select(r => r.Text)).Trim();
                // A line with no visible text is dropped and not pushed, so deeper lines after it
                // attach to an earlier ancestor.
                if (node.PlainText.Length == 0) continue;
            }

            parent.Children.Add(node);
            stack.Add((level, node));
        }
        // End lines must be set before keys and before DeleteLines uses a node's [Line, EndLine]
        // range.
        FixEndLines(chapter);
        AssignKeys(chapter);
    }

    /// <summary>
    /// Post-order: a node's EndLine is the largest Line in its subtree, or its own Line when it has
    /// no children.
    /// </summary>
    private static int FixEndLines(MindNode n)
    {
        int end = n.Line;
        foreach (MindNode c in n.Children) end = Math.Max(end, FixEndLines(c));
        n.EndLine = end;
        return end;
    }

    /// <summary>为节点分配跨「修饰型」重编的稳定标识：路径 + 同名兄弟序号。</summary>
    public static void AssignKeys(MindNode parent)
    {
        // Counts are per parent, so equal texts under different parents do not affect each other.
        var seen = new Dictionary<string, int>();
        foreach (MindNode c in parent.Children)
        {
            string name = c.Kind == MindNodeKind.Image ? "img" : c.PlainText;
            seen.TryGetValue(name, out int n);
            seen[name] = n + 1;
            // Siblings "A", "B", "A" under a root with an empty key get "/A", "/B" and "/A#1";
            // image nodes all use the name "img".
            c.Key = parent.Key + "/" + name + (n > 0 ? "#" + n : "");
            AssignKeys(c);
        }
    }

    /// <summary>从一段内容里摘出 `<!--p.N-->`（或 （p.N））页码标签；返回去标签后的正文，page=-1 表未标注。</summary>
    public static string StripPageMark(string content, out int page)
    {
        page = -1;
        Match m = PageMarkRe.Match(content);
        if (!m.Success) return content;
        // Exactly one of the three alternatives can have matched, so whichever group succeeded
        // holds the number.
        string val = m.Groups[1].Success ? m.Groups[1].Value : (m.Groups[2].Success ? m.Groups[2].Value : m.Groups[3].Value);
        // Tags are one-based: "p.12" gives page 11, while 0 or an unparsable value leaves -1.
        if (int.TryParse(val, out int pg) && pg > 0) page = pg - 1;
        // Every tag in the content is removed, although only the first one sets the page.
        return PageMarkRe.Replace(content, "").TrimEnd();
    }

    /// <summary>从整份 Markdown 剥掉所有页码标签（传给 AI 前用）。</summary>
    public static string StripPageMarks(string md) => PageMarkRe.Replace(md ?? string.Empty, "");

    /// <summary>解析一行内的可见内联格式。</summary>
    public static List<MindRun> ParseInline(string s)
    {
        // Scans left to right, buffering characters in sb and flushing a run whenever the style is
        // about to change.
        var runs = new List<MindRun>();
        var sb = new StringBuilder();
        bool bold = false, italic = false, code = false;
        var fore = new Stack<Color?>(); var back = new Stack<Color?>();
        var pops = new Stack<int>();   // 每个真正入栈的 span 记录弹出数：隐形 span 不弹、标题内闭标记不多弹
        // HTML bold and italic are nesting counters kept apart from the Markdown toggles; either
        // one makes a run bold or italic.
        int htmlBold = 0, htmlItalic = 0;

        // Appends to the previous run when all its styles match, so "a<b></b>b" still yields a
        // single run.
        void Flush()
        {
            if (sb.Length == 0) return;
            Color? f = fore.Count > 0 ? fore.Peek() : null;
            Color? b = back.Count > 0 ? back.Peek() : null;
            MindRun? last = runs.Count > 0 ? runs[^1] : null;
            bool bd = bold || htmlBold > 0, it = italic || htmlItalic > 0;
            if (last != null && last.Bold == bd && last.Italic == it && last.Code == code && last.Fore == f && last.Back == b)
                last.Text += sb.ToString();
            else runs.Add(new MindRun { Text = sb.ToString(), Bold = bd, Italic = it, Code = code, Fore = f, Back = b });
            sb.Clear();
        }

        int idx = 0;
        while (idx < s.Length)
        {
            char c = s[idx];
            // Inside backticks every character is literal until the next backtick, including **
            // and tags.
            if (code)
            {
                if (c == '`') { Flush(); code = false; idx++; }
                else { sb.Append(c); idx++; }
                continue;
            }
            // A backslash keeps the next character literally; a trailing backslash falls through
            // and is kept itself.
            if (c == '\\' && idx + 1 < s.Length) { sb.Append(s[idx + 1]); idx += 2; continue; }
            if (c == '`') { Flush(); code = true; idx++; continue; }

            // "**" and "__" both toggle bold; an unclosed marker keeps bold on to the end of the
            // line.
            if ((c == '*' || c == '_') && idx + 1 < s.Length && s[idx + 1] == c) { Flush(); bold = !bold; idx += 2; continue; }
            // Strikethrough and highlight markers are dropped without adding any style.
            if (c == '~' && idx + 1 < s.Length && s[idx + 1] == '~') { idx += 2; continue; }
            if (c == '=' && idx + 1 < s.Length && s[idx + 1] == '=') { idx += 2; continue; }
            // A single * toggles italic; a single underscore is plain text.
            if (c == '*') { Flush(); italic = !italic; idx++; continue; }

            if (c == '[')
            {
                // A "[" that does not start a complete link is kept as a plain character.
                Match lm = LinkRe.Match(s.Substring(idx));
                if (lm.Success) { sb.Append(lm.Groups[1].Value); idx += lm.Length; continue; }
            }
            if (c == '<')
            {
                Match tm = TagRe.Match(s.Substring(idx));
                // Any recognised tag shape is consumed; tags not listed below vanish without
                // changing the style.
                if (tm.Success)
                {
                    Flush();
                    bool closing = tm.Groups[1].Value == "/";
                    string name = tm.Groups[2].Value.ToLowerInvariant();
                    string attrs = tm.Groups[3].Value;
                    switch (name)
                    {
                        // Clamping at zero means a stray closing tag cannot cancel a later opening
                        // one.
                        case "strong" or "b": htmlBold = Math.Max(0, htmlBold + (closing ? -1 : 1)); break;
                        case "em" or "i": htmlItalic = Math.Max(0, htmlItalic + (closing ? -1 : 1)); break;
                        case "br": sb.Append(' '); break;
                        case "span" or "font" or "mark":
                            if (!closing)
                            {
                                var pushed = 0;
                                Match fc = StyleColorRe.Match(attrs);
                                // Covers the color="..." attribute form; a colour from a style
                                // attribute takes priority.
                                Match fc2 = Regex.Match(attrs, @"\bcolor\s*=\s*[""']?([^""'\s>]+)", RegexOptions.IgnoreCase);
                                Match bg = StyleBackRe.Match(attrs);
                                Color? fg = TryColor(fc.Success ? fc.Groups[1].Value : (fc2.Success ? fc2.Groups[1].Value : null));
                                Color? bgc = TryColor(bg.Success ? bg.Groups[1].Value : null);
                                // A mark with no background of its own gets a fixed default
                                // highlight.
                                if (name == "mark" && bgc == null) bgc = Color.FromArgb(0x66, 0xF2, 0xE3, 0x5A);
                                if (fg != null) { fore.Push(fg); pushed |= 1; }
                                if (bgc != null) { back.Push(bgc); pushed |= 2; }
                                // A zero mask is still recorded so that the matching closing tag
                                // pops nothing and stays paired.
                                pops.Push(pushed);
                            }
                            else if (pops.Count > 0)
                            {
                                // The mask says which stacks this span pushed: bit 1 the text
                                // colour, bit 2 the background.
                                int p = pops.Pop();
                                if ((p & 1) != 0 && fore.Count > 0) fore.Pop();
                                if ((p & 2) != 0 && back.Count > 0) back.Pop();
                            }
                            break;
                    }
                    idx += tm.Length; continue;
                }
            }
            sb.Append(c); idx++;
        }
        Flush();
        if (runs.Count > 0)
        {
            // Only the outer ends are trimmed, so spaces between runs survive; runs left empty are
            // then removed.
            runs[0].Text = runs[0].Text.TrimStart();
            runs[^1].Text = runs[^1].Text.TrimEnd();
        }
        runs.RemoveAll(r => r.Text.Length == 0);
        return runs;
    }

    /// <summary>
    /// Returns null for blank, "transparent", "inherit" or anything the WPF ColorConverter rejects,
    /// instead of throwing.
    /// </summary>
    private static Color? TryColor(string? s)
    {
        if (string.IsNullOrWhiteSpace(s)) return null;
        s = s.Trim();
        if (s.Equals("transparent", StringComparison.OrdinalIgnoreCase) || s.Equals("inherit", StringComparison.OrdinalIgnoreCase)) return null;
        try { return (Color?)ColorConverter.ConvertFromString(s); } catch { return null; }
    }

    // ── 面向编辑操作的文本提取/替换（去掉行首列表符号和页码标签）──

    /// <summary>该行正文，不带行首符号和末尾的页码标签。</summary>
    public static string GetRawText(string md, int line)
    {
        string[] lines = SplitLines(md);
        if (line < 0 || line >= lines.Length) return string.Empty;
        // Drops the heading hashes or bullet marker before the page tag is removed.
        SplitPrefix(lines[line], out _, out string content);
        return StripPageMark(content, out _);
    }

    /// <summary>替换该行内容，保留行首符号和原有的页码标签。</summary>
    public static string ReplaceText(string md, int line, string newText)
    {
        string[] lines = SplitLines(md);
        if (line < 0 || line >= lines.Length) return md;
        SplitPrefix(lines[line], out string prefix, out string content);
        Match pm = PageMarkRe.Match(content);
        // Only the first page tag is kept, with one space before it.
        string tag = pm.Success ? " " + pm.Value.Trim() : string.Empty;
        // Line breaks become spaces so the line count, and every node's Line, stays the same.
        lines[line] = prefix + newText.Replace("\r", " ").Replace("\n", " ").Trim() + tag;
        return string.Join("\n", lines);
    }

    /// <summary>切换该行「重要」：无 ** 就用 ** 包住，已有 ** 就全部去掉。</summary>
    public static string ToggleImportant(string md, int line)
    {
        string t = GetRawText(md, line);
        if (t.Trim().Length == 0) return md;
        // Any ** in the text removes all of them; otherwise the whole trimmed text is wrapped,
        // e.g. "Cell" becomes "**Cell**".
        string newText = t.Contains("**") ? t.Replace("**", "") : "**" + t.Trim() + "**";
        return ReplaceText(md, line, newText);
    }

    /// <summary>两段内容去掉 ** 加粗标记、行尾空白和空行后是否一致。</summary>
    public static bool SameExceptBold(string a, string b)
        => NonEmptyLinesWithoutBold(a).SequenceEqual(NonEmptyLinesWithoutBold(b));

    /// <summary>删除 [line, endLine] 行和它的后代。</summary>
    public static string DeleteLines(string md, int line, int endLine)
    {
        List<string> lines = SplitLines(md).ToList();
        if (line < 0 || line >= lines.Count) return md;
        // An endLine before line is raised to line, so at least the node's own line is removed;
        // one past the end is cut to the last line.
        endLine = Math.Clamp(endLine, line, lines.Count - 1);
        lines.RemoveRange(line, endLine - line + 1);
        return string.Join("\n", lines);
    }

    /// <summary>在 line 所在节点之下插入一个新子节点（空图则建出章节标题框）。返回新行号。</summary>
    public static string InsertChild(string md, int line, string text, string chapterTitle, out int newLine)
    {
        List<string> lines = SplitLines(md).ToList();
        // SplitLines("") gives one empty line; clearing it lets an empty map get a title heading.
        if (lines.Count == 1 && lines[0].Length == 0) lines.Clear();
        if (line < 0 || line >= lines.Count)
        {
            // When line is out of range, a "# " title is added only if none exists and the new
            // node becomes a "##" heading at the end.
            if (!lines.Any(l => l.StartsWith("# "))) lines.Insert(0, "# " + chapterTitle);
            while (lines.Count > 0 && string.IsNullOrWhiteSpace(lines[^1])) lines.RemoveAt(lines.Count - 1);
            lines.Add("## " + text);
            newLine = lines.Count - 1;
            return string.Join("\n", lines);
        }

        string prefix = lines[line];
        string childPrefix;
        // A "- " bullet with no indent under a heading parses one level below that heading.
        if (HeadingRe.IsMatch(prefix)) childPrefix = "- ";
        else
        {
            Match bm = BulletRe.Match(prefix);
            int indent = bm.Success ? bm.Groups[1].Value.Replace("\t", "  ").Length : prefix.Length - prefix.TrimStart().Length;
            // Two extra spaces place the child exactly one level deeper, e.g. "  - x" gives "    -
            // text".
            childPrefix = new string(' ', indent + 2) + "- ";
        }
        // Inserted directly after the parent line, so the new node becomes its first child.
        lines.Insert(line + 1, childPrefix + text);
        newLine = line + 1;
        return string.Join("\n", lines);
    }

    private static void SplitPrefix(string line, out string prefix, out string content)
    {
        Match h = HeadingRe.Match(line);
        // Multiple spaces after the hashes are normalised to one when the line is rewritten.
        if (h.Success) { prefix = h.Groups[1].Value + " "; content = h.Groups[2].Value; return; }
        Match b = BulletRe.Match(line);
        if (b.Success) { prefix = b.Groups[1].Value + b.Groups[2].Value + " "; content = b.Groups[3].Value; return; }
        // A plain line keeps its leading whitespace as prefix so its indent level is preserved.
        int ind = line.Length - line.TrimStart().Length;
        prefix = line.Substring(0, ind); content = line.Substring(ind);
    }

    // ── 导出 ──

    /// <summary>纯文本大纲（去掉图片和页码标签）。</summary>
    public static string ToPlainOutline(string md)
    {
        var sb = new StringBuilder();
        foreach (string raw in SplitLines(md))
        {
            Match b = BulletRe.Match(raw);
            string logical;
            // Bullets whose content is a block image are dropped entirely.
            if (b.Success && b.Groups[3].Value.TrimStart().StartsWith("![")) continue;
            logical = StripPageMarks(InlineImageRe.Replace(raw, "")).TrimEnd();
            // The added space lets a bare "-" left by TrimEnd match BulletRe, so bullets emptied
            // by stripping are skipped.
            Match m = BulletRe.Match(logical + " ");
            if (BulletRe.IsMatch(raw) && m.Groups[3].Value.Trim().Length == 0) continue;
            sb.Append(logical).Append('\n');
        }
        return sb.ToString().TrimEnd('\n');
    }

    /// <summary>降级为 H2 级打包章节，供整本书 AI 阅读。</summary>
    public static string DemoteForBook(string md, string chapterTitle)
    {
        var sb = new StringBuilder();
        // The chapter title becomes the single "##" heading that the rest of the chapter nests
        // under.
        sb.Append("## ").Append(chapterTitle).Append('\n');
        bool seenH1 = false;
        foreach (string raw in SplitLines(ToPlainOutline(md)))
        {
            Match h = HeadingRe.Match(raw);
            if (h.Success)
            {
                int lvl = h.Groups[1].Value.Length;
                if (lvl == 1 && !seenH1) { seenH1 = true; continue; }
                // Every other heading drops one level, e.g. "##" becomes "###", and "######" stays
                // at six.
                sb.Append(new string('#', Math.Min(6, lvl + 1))).Append(' ').Append(h.Groups[2].Value).Append('\n');
            }
            else if (raw.Trim().Length > 0) sb.Append(raw).Append('\n');
        }
        return sb.ToString();
    }

    /// <summary>
    /// Removes every ** pair, trailing whitespace and blank lines before lines are compared.
    /// </summary>
    internal static string[] NonEmptyLinesWithoutBold(string s) => SplitLines((s ?? "").Replace("**", "")).Select(l => l.TrimEnd()).Where(l => l.Length > 0).ToArray();
}

public static class MindmapService
{
    /// <summary>
    /// Sends a localised prompt holding the title, or a placeholder when it is blank, plus the
    /// chapter text; a null client throws before any request.
    /// </summary>
    public static async Task<string> GenerateMarkdownAsync(LlmClient client, string chapterTitle, string chapterText, System.Threading.CancellationToken token)
    {
        if (client == null) throw new ArgumentNullException(nameof(client));
        string body = chapterText ?? string.Empty;

        var sb = new StringBuilder();
        sb.Append(PdfAnnotator.Localization.Loc.T("章节标题：")).Append(string.IsNullOrWhiteSpace(chapterTitle) ? PdfAnnotator.Localization.Loc.T("（未命名）") : chapterTitle).Append("\n\n");
        sb.Append(PdfAnnotator.Localization.Loc.T("章节内容：\n")).Append(body);
        sb.Append(PdfAnnotator.Localization.Loc.T("\n\n请输出该章节的思维导图 Markdown 大纲。"));

        // The mindmap system prompt goes through WithMindmapNote with false here, while the merge
        // path passes true.
        string sys = LearningPrompts.WithMindmapNote(LearningPrompts.Get("mindmap"), false);
        string raw = await client.ChatAsync(sys, sb.ToString(), token).ConfigureAwait(false);
        return CleanMarkdown(raw, chapterTitle);
    }

    /// <summary>
    /// The prompt carries the change description, the current map and the full adjusted text so the
    /// model can update the map in place.
    /// </summary>
    public static async Task<string> MergeMarkdownAsync(LlmClient client, string chapterTitle, string existingMarkdown, string chapterText, string changeDescription, System.Threading.CancellationToken token)
    {
        if (client == null) throw new ArgumentNullException(nameof(client));
        var sb = new StringBuilder();
        sb.Append(PdfAnnotator.Localization.Loc.T("章节标题：")).Append(string.IsNullOrWhiteSpace(chapterTitle) ? PdfAnnotator.Localization.Loc.T("（未命名）") : chapterTitle).Append("\n\n");
        sb.Append(PdfAnnotator.Localization.Loc.T("【变动情况】\n")).Append(changeDescription).Append("\n\n");
        sb.Append(PdfAnnotator.Localization.Loc.T("【现有的思维导图】\n")).Append(existingMarkdown).Append("\n\n");
        sb.Append(PdfAnnotator.Localization.Loc.T("【调整后的全部内容】\n")).Append(chapterText ?? string.Empty);
        sb.Append(PdfAnnotator.Localization.Loc.T("\n\n请输出增量更新后的完整思维导图 Markdown。"));

        string sys = LearningPrompts.WithMindmapNote(LearningPrompts.Get("mindmapmerge"), true);
        string raw = await client.ChatAsync(sys, sb.ToString(), token).ConfigureAwait(false);
        return CleanMarkdown(raw, chapterTitle);
    }

    /// <summary>用专用提示词把主要概念加粗。文本不是「原文加粗」就返回 null。</summary>
    public static async Task<string?> MarkKeyPointsAsync(LlmClient client, string chapterTitle, string markdown, System.Threading.CancellationToken token)
    {
        if (client == null) throw new ArgumentNullException(nameof(client));

        // The Markdown is sent alone, with no labels, under the dedicated marking prompt.
        string raw = await client.ChatAsync(LearningPrompts.MindmapMarkPrompt, markdown, token).ConfigureAwait(false);
        string marked = CleanMarkdown(raw, chapterTitle);
        // Any change besides ** markers, blank lines or trailing spaces rejects the whole reply.
        return MindmapMarkdown.SameExceptBold(markdown, marked) ? marked : null;
    }

    /// <summary>
    /// Normalises a model reply into Markdown that ParseInto can take, with a "# " title as its
    /// first line.
    /// </summary>
    public static string CleanMarkdown(string? md, string fallbackTitle)
    {
        string result = (md ?? string.Empty).Trim();
        // Drops the opening fence line, including any language name, and a closing fence if one is
        // present.
        if (result.StartsWith("```"))
        {
            int first = result.IndexOf('\n');
            if (first >= 0) result = result.Substring(first + 1);
            if (result.EndsWith("```")) result = result.Substring(0, result.Length - 3);
            result = result.Trim();
        }
        if (result.Length == 0) result = "# " + (string.IsNullOrWhiteSpace(fallbackTitle) ? PdfAnnotator.Localization.Loc.T("（空）") : fallbackTitle);
        // A reply starting "## A" gets "# Title" and a blank line in front, so "## A" stays a
        // level-1 topic and is not taken as the title.
        if (!result.StartsWith("# "))
            result = "# " + (string.IsNullOrWhiteSpace(fallbackTitle) ? PdfAnnotator.Localization.Loc.T("本章") : fallbackTitle) + "\n\n" + result;
        return result;
    }
}
