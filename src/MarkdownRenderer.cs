/*
 * Turns Markdown into a WPF FlowDocument by parsing it once with a Markdig pipeline that adds pipe
 * tables and extra emphasis. Each block is mapped through ToBlock and each inline run through
 * AddInlines, and AddText turns page citations into clickable badges. Colours and emphasis come
 * from a Look built for each document from theme resources and the resolved reply style. Render
 * records every target box with its source text so RefreshAll can rebuild live boxes later. Table
 * extraction and the HTML/TSV clipboard helpers use the same parse but create no WPF objects.
 */
using System.Diagnostics;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using Markdig;
using Markdig.Extensions.Tables;
using Markdig.Syntax;
using Markdig.Syntax.Inlines;
using MdBlock = Markdig.Syntax.Block;
using MdTableBlock = Markdig.Extensions.Tables.Table;
using WpfList = System.Windows.Documents.List;
using MdRow = Markdig.Extensions.Tables.TableRow;
using MdCell = Markdig.Extensions.Tables.TableCell;

namespace PdfAnnotator;

/// <summary>
/// AI 回答（以及帮助文章）的 Markdown → FlowDocument：标题、段落、列表、引用、代码块（<see cref="CodeHighlighter"/> 着色）、
/// 表格（<see cref="MarkdownTableHost"/>）、分隔线，行内的粗体 / 斜体 / 删除线 / 行内代码 / 链接，
/// 以及【P12】这样的页码引用（可点，跳到那一页）。重点的呈现方式与颜色取自「AI 回复样式」。
/// 解析用 Markdig；表格的提取与 HTML / TSV 转换不碰 WPF。
/// </summary>
public static class MarkdownRenderer
{
    /// <summary>回答里的一张表：第一行是表头，每行的格数相同。</summary>
    public sealed class MdTable
    {
        /// <summary>
        /// Filled row by row in source order, so Rows[0] is the header row that TablesToHtml writes
        /// with th cells. Both builders pad shorter rows with empty strings to the widest row.
        /// </summary>
        public List<List<string>> Rows { get; } = new();
    }

    /// <summary>页码引用【P12】/【P12-14】：复制时按原样写出。</summary>
    public sealed class PageCite
    {
        /// <summary>0 起的页码（起始页）。</summary>
        public int PageIndex { get; init; }
        /// <summary>
        /// The full matched citation text, such as 【P12-14】, kept so that copying the document
        /// writes the citation back unchanged.
        /// </summary>
        public string CopyText { get; init; } = "";
    }

    /// <summary>点了页码引用（0 起的页码）。</summary>
    public static Action<int>? PageCiteClicked { get; set; }

    /// <summary>点了程序内部链接（orchidnote:…）。</summary>
    public static Action<string>? AppLinkClicked { get; set; }

    /// <summary>
    /// One pipeline shared by every parse, so extracted tables and rendered documents see the same
    /// syntax: pipe tables, plus emphasis extras that make ~~text~~ an EmphasisInline with '~' as
    /// its delimiter.
    /// </summary>
    private static readonly MarkdownPipeline Pipeline = new MarkdownPipelineBuilder()
        .UsePipeTables()
        .UseEmphasisExtras()
        .Build();

    /// <summary>
    /// Matches 【P12】 or a range such as 【P12-14】, where the range sign is a hyphen, en dash or
    /// tilde with optional spaces around it. Group 1 is the first page and group 2 the optional
    /// last page, each one to five digits.
    /// </summary>
    private static readonly Regex CiteRx = new(@"【P(\d{1,5})(?:\s*[-–~]\s*(\d{1,5}))?】", RegexOptions.Compiled);

    // ===== 不碰 WPF 的部分 =====

    /// <summary>取出回答里的所有表格（单元格为纯文字）。</summary>
    public static List<MdTable> ExtractTables(string? markdown)
    {
        // Null, empty or whitespace input returns an empty list, never null.
        var result = new List<MdTable>();
        if (string.IsNullOrWhiteSpace(markdown)) return result;
        // Descendants also finds tables nested inside quotes or list items, not only top-level
        // ones.
        foreach (var table in Markdown.Parse(markdown, Pipeline).Descendants<MdTableBlock>())
        {
            var t = new MdTable();
            // Width is the widest row; DefaultIfEmpty keeps Max from throwing on a table with no
            // rows. For example, rows with 3, 2 and 3 cells give 3 columns, and the 2-cell row
            // gets one empty string appended.
            int columns = table.OfType<MdRow>().Select(r => r.Count).DefaultIfEmpty(0).Max();
            foreach (var row in table.OfType<MdRow>())
            {
                var cells = row.OfType<MdCell>().Select(c => PlainText(c).Trim()).ToList();
                while (cells.Count < columns) cells.Add("");
                t.Rows.Add(cells);
            }
            // A table that yields no rows is left out of the result.
            if (t.Rows.Count > 0) result.Add(t);
        }
        return result;
    }

    /// <summary>表格 → HTML（粘到 Word / Excel 保留成表）。</summary>
    public static string TablesToHtml(List<MdTable> tables)
    {
        var sb = new StringBuilder();
        foreach (var t in tables)
        {
            // Each table gets its own table element, so several tables paste as separate tables.
            sb.Append(ClipboardHelper.HtmlTableOpen);
            for (int r = 0; r < t.Rows.Count; r++)
            {
                sb.Append("<tr>");
                // Only the first row is written with header cells.
                string tag = r == 0 ? "th" : "td";
                foreach (var cell in t.Rows[r])
                    ClipboardHelper.AppendHtmlCell(sb, tag, cell);
                sb.Append("</tr>");
            }
            sb.Append("</table>");
        }
        return sb.ToString();
    }

    /// <summary>表格 → 制表符分隔的文字；多张表之间空一行。</summary>
    public static string TablesToTsv(List<MdTable> tables)
    {
        var sb = new StringBuilder();
        for (int i = 0; i < tables.Count; i++)
        {
            // An extra CRLF before every table after the first leaves one blank line between
            // tables; for example, tables [a|b] and [c] give "a\tb\r\n\r\nc\r\n".
            if (i > 0) sb.Append("\r\n");
            // Tabs become spaces, CRs are removed and LFs become spaces, so one cell can never
            // spill into extra columns or rows.
            foreach (var row in tables[i].Rows)
                sb.Append(string.Join("\t", row.Select(c => c.Replace('\t', ' ').Replace("\r", "").Replace('\n', ' ')))).Append("\r\n");
        }
        return sb.ToString();
    }

    /// <summary>把表格以 TSV + HTML 两种格式放进剪贴板；没有表返回 false。</summary>
    public static bool CopyTablesToClipboard(List<MdTable> tables)
    {
        // Null or empty input returns false without touching the clipboard; otherwise the result
        // is whatever TrySetTable reports.
        if (tables == null || tables.Count == 0) return false;
        return ClipboardHelper.TrySetTable(TablesToTsv(tables), TablesToHtml(tables));
    }

    /// <summary>
    /// Joins the inline text of every leaf block under the block, with no separator between leaves.
    /// </summary>
    private static string PlainText(ContainerBlock block)
    {
        var sb = new StringBuilder();
        foreach (var leaf in block.Descendants<LeafBlock>())
            if (leaf.Inline != null) AppendPlain(sb, leaf.Inline);
        return sb.ToString();
    }

    /// <summary>
    /// Keeps inlines that carry text and recurses into containers such as emphasis and link text,
    /// so **bold** adds just "bold". Line breaks become a single space, and any inline kind not
    /// listed, such as raw HTML, adds nothing.
    /// </summary>
    private static void AppendPlain(StringBuilder sb, ContainerInline container)
    {
        foreach (var inline in container)
        {
            switch (inline)
            {
                case LiteralInline lit: sb.Append(lit.Content.ToString()); break;
                case CodeInline code: sb.Append(code.Content); break;
                case LineBreakInline: sb.Append(' '); break;
                case HtmlEntityInline ent: sb.Append(ent.Transcoded.ToString()); break;
                case AutolinkInline auto: sb.Append(auto.Url); break;
                case ContainerInline c: AppendPlain(sb, c); break;
            }
        }
    }

    // ===== WPF 渲染 =====

    /// <summary>渲染时取用的一套画刷与强调方式。</summary>
    private sealed class Look
    {
        /// <summary>
        /// The base size that heading, code and margin factors multiply; for example, 14 gives a
        /// level-2 heading of 17.5.
        /// </summary>
        public double FontSize;
        /// <summary>
        /// Text may stay null, and then the document keeps its default foreground; BuildWith gives
        /// the other brushes a fallback.
        /// </summary>
        public Brush? Text, Secondary, Border, CodeBackground, Accent;
        public AiEmphasisMode Emphasis;
        /// <summary>
        /// Colour values for each part, turned into brushes by AiReplyStyle.ToBrush. When a part's
        /// brush comes back null, that part keeps the inherited colour, except the quote bar, which
        /// falls back to Border.
        /// </summary>
        public AiReplyColors Colors = new();
    }

    // Untyped weak references keep WPF types out of the static initializer (the table helpers above run without WPF).
    private static readonly List<WeakReference> Live = new();

    /// <summary>把 Markdown 渲染进回复框；样式或主题变了时 <see cref="RefreshAll"/> 会按原文重渲。</summary>
    public static void Render(RichTextBox box, string? markdown, bool scroll = true)
    {
        // Null renders as an empty document, and the empty string is also what is stored for
        // refresh.
        markdown ??= "";
        // A box whose FontSize is not positive is rendered at 14.
        box.Document = Build(markdown, box.FontSize > 0 ? box.FontSize : 14);
        // Sources is keyed weakly by the box, so the stored text lives only as long as the box
        // does.
        Sources.AddOrUpdate(box, markdown);
        lock (Live)
        {
            // Removes dead entries and any earlier entry for this same box before adding, so each
            // live box appears once however often it is rendered.
            Live.RemoveAll(w => w.Target == null || ReferenceEquals(w.Target, box));
            Live.Add(new WeakReference(box));
        }
        if (scroll) box.ScrollToEnd();
    }

    /// <summary>各回复框当前显示的原文（重渲时用）。</summary>
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<object, string> Sources = new();

    /// <summary>按当前主题与回复样式重渲所有还在的回复框。</summary>
    public static void RefreshAll()
    {
        // The live boxes are copied under the lock and rebuilt outside it, so building documents
        // never holds the lock.
        List<RichTextBox> boxes;
        lock (Live)
        {
            Live.RemoveAll(w => w.Target == null);
            boxes = Live.Select(w => w.Target).OfType<RichTextBox>().ToList();
        }
        // A box with no stored source is skipped, and rebuilding does not scroll.
        foreach (var box in boxes)
            if (Sources.TryGetValue(box, out var markdown))
                box.Document = Build(markdown, box.FontSize > 0 ? box.FontSize : 14);
    }

    /// <summary>按程序当前的主题和回复样式建文档。</summary>
    public static FlowDocument Build(string markdown, double fontSize)
    {
        // Dark mode is on when any merged dictionary was loaded from a source path containing
        // Themes/DarkTheme.xaml; with no running Application it is off.
        bool dark = Application.Current?.Resources.MergedDictionaries
            .Any(d => d.Source?.OriginalString.Contains("Themes/DarkTheme.xaml") == true) == true;
        object? Res(string key) => Application.Current?.TryFindResource(key);
        // Resources come from the running application; with none, every lookup is null and
        // BuildWith's fallbacks apply.
        return BuildWith(markdown, fontSize, Res, SettingsManager.Instance.AiReplyLook, dark);
    }

    /// <summary>设置窗口里的样式预览：用给定的主题字典和（未保存的）样式。</summary>
    public static FlowDocument BuildPreview(string markdown, double fontSize, ResourceDictionary theme,
        AiReplyStyleSettings style, bool dark)
        => BuildWith(markdown, fontSize, key => theme.Contains(key) ? theme[key] : Application.Current?.TryFindResource(key), style, dark);

    /// <summary>
    /// Shared by Build and BuildPreview: res supplies theme resources by key, and style sets the
    /// emphasis mode and colours for the given dark flag. A null style resolves as the default
    /// settings.
    /// </summary>
    private static FlowDocument BuildWith(string markdown, double fontSize, Func<string, object?> res,
        AiReplyStyleSettings? style, bool dark)
    {
        var (emphasis, colors) = AiReplyStyle.Resolve(style ?? new AiReplyStyleSettings(), dark);
        var look = new Look
        {
            FontSize = fontSize,
            Text = res("TextColor") as Brush,
            Secondary = res("SecondaryTextColor") as Brush ?? Brushes.Gray,
            Border = res("BorderColor") as Brush ?? Brushes.LightGray,
            CodeBackground = res("HoverBackgroundColor") as Brush
                ?? new SolidColorBrush(dark ? Color.FromRgb(0x2B, 0x2B, 0x2B) : Color.FromRgb(0xF3, 0xF3, 0xF3)),
            Accent = res("AccentColor") as Brush ?? Brushes.SteelBlue,
            Emphasis = emphasis,
            Colors = colors,
        };
        // Zero page padding and left alignment keep the text aligned with the edges of the host
        // box.
        var doc = new FlowDocument
        {
            FontSize = fontSize,
            PagePadding = new Thickness(0),
            TextAlignment = TextAlignment.Left,
        };
        if (look.Text != null) doc.Foreground = look.Text;
        if (res("AppFontFamily") is FontFamily family) doc.FontFamily = family;
        // Only top-level blocks are walked here; ToBlock handles nesting by recursing into quotes,
        // lists and other containers. Blocks it cannot map are skipped.
        var parsed = Markdown.Parse(markdown ?? "", Pipeline);
        foreach (var block in parsed)
            if (ToBlock(block, look) is { } b) doc.Blocks.Add(b);
        return doc;
    }

    /// <summary>
    /// Maps one Markdig block to a WPF block, or returns null for kinds it does not handle. Case
    /// order matters: tables, quotes and lists are containers too, so the generic ContainerBlock
    /// case must stay last.
    /// </summary>
    private static System.Windows.Documents.Block? ToBlock(MdBlock block, Look look)
    {
        switch (block)
        {
            case HeadingBlock h:
            {
                // Levels 1 to 3 scale the base size by 1.4, 1.25 and 1.12, and deeper levels keep
                // the base size; at base 14 a level-1 heading is 19.6.
                var p = new Paragraph
                {
                    Tag = "h" + h.Level,
                    FontWeight = FontWeights.SemiBold,
                    FontSize = look.FontSize * (h.Level switch { 1 => 1.4, 2 => 1.25, 3 => 1.12, _ => 1.0 }),
                    Margin = new Thickness(0, look.FontSize * 0.6, 0, look.FontSize * 0.3),
                };
                // The heading colour is set only when the style resolves one; otherwise the
                // heading inherits the document foreground.
                if (AiReplyStyle.ToBrush(look.Colors.Heading) is { } hb) p.Foreground = hb;
                if (h.Inline != null) AddInlines(p.Inlines, h.Inline, look);
                return p;
            }
            case ParagraphBlock para:
            {
                var p = new Paragraph { Margin = new Thickness(0, 0, 0, look.FontSize * 0.5) };
                if (para.Inline != null) AddInlines(p.Inlines, para.Inline, look);
                return p;
            }
            case MdTableBlock table:
                return TableBlock(table, look);
            // Fenced blocks pass their info string as the language, and indented code blocks pass
            // an empty string.
            case FencedCodeBlock or CodeBlock:
            {
                var code = (LeafBlock)block;
                string text = code.Lines.ToString();
                string lang = (code as FencedCodeBlock)?.Info ?? "";
                var p = new Paragraph
                {
                    Tag = "code",
                    FontFamily = new FontFamily("Consolas, Cascadia Mono, Microsoft YaHei UI, monospace"),
                    FontSize = look.FontSize * 0.92,
                    Background = look.CodeBackground,
                    Padding = new Thickness(8, 6, 8, 6),
                    Margin = new Thickness(0, 0, 0, look.FontSize * 0.5),
                };
                // Lines are split after CRLF is normalised, and each line is tokenized on its own.
                // A LineBreak goes between lines but not after the last one, so no trailing blank
                // line appears.
                var lines = text.Replace("\r\n", "\n").Split('\n');
                for (int i = 0; i < lines.Length; i++)
                {
                    if (i > 0) p.Inlines.Add(new LineBreak());
                    foreach (var token in CodeHighlighter.Tokenize(lines[i], lang))
                    {
                        var run = new Run(token.Text);
                        // Token kinds with no brush keep the paragraph's foreground.
                        if (TokenBrush(token.Kind) is { } b) run.Foreground = b;
                        p.Inlines.Add(run);
                    }
                }
                return p;
            }
            case QuoteBlock quote:
            {
                // Quote children are rendered recursively, so lists or code inside a quote keep
                // their own formatting beside the left bar. They inherit the secondary foreground
                // unless they set their own.
                var section = new Section
                {
                    Tag = "quote",
                    BorderBrush = AiReplyStyle.ToBrush(look.Colors.QuoteBar) ?? look.Border,
                    BorderThickness = new Thickness(3, 0, 0, 0),
                    Padding = new Thickness(10, 0, 0, 0),
                    Margin = new Thickness(0, 0, 0, look.FontSize * 0.5),
                    Foreground = look.Secondary,
                };
                foreach (var child in quote)
                    if (ToBlock(child, look) is { } b) section.Blocks.Add(b);
                return section;
            }
            case ListBlock list:
            {
                var l = new WpfList
                {
                    MarkerStyle = list.IsOrdered ? TextMarkerStyle.Decimal : TextMarkerStyle.Disc,
                    Margin = new Thickness(0, 0, 0, look.FontSize * 0.5),
                    Padding = new Thickness(look.FontSize * 1.5, 0, 0, 0),
                };
                // A list that starts at 5 numbers from 5; a start value that does not parse as an
                // int leaves StartIndex at its default.
                if (list.IsOrdered && int.TryParse(list.OrderedStart, out var start)) l.StartIndex = start;
                foreach (var item in list.OfType<ListItemBlock>())
                {
                    var li = new ListItem();
                    foreach (var child in item)
                        if (ToBlock(child, look) is { } b)
                        {
                            // Paragraphs directly inside an item get a bottom margin of 0.2 of the
                            // font size instead of 0.5, so items sit close together.
                            if (b is Paragraph ip) ip.Margin = new Thickness(0, 0, 0, look.FontSize * 0.2);
                            li.Blocks.Add(b);
                        }
                    l.ListItems.Add(li);
                }
                return l;
            }
            case ThematicBreakBlock:
                // A thematic break becomes a one-pixel line with 0.4 of the font size above and
                // below it.
                return new BlockUIContainer(new Border
                {
                    Height = 1,
                    Background = look.Border,
                    Margin = new Thickness(0, look.FontSize * 0.4, 0, look.FontSize * 0.4),
                }) { Tag = "hr" };
            case HtmlBlock html:
                // 不支持 HTML：原样当文字显示。
                return new Paragraph(new Run(html.Lines.ToString()));
            // Any other container is flattened into a plain Section holding its mapped children.
            case ContainerBlock container:
            {
                var section = new Section();
                foreach (var child in container)
                    if (ToBlock(child, look) is { } b) section.Blocks.Add(b);
                return section;
            }
        }
        return null;
    }

    /// <summary>
    /// Frozen brushes for the highlighted token kinds; every other kind returns null.
    /// </summary>
    private static Brush? TokenBrush(CodeHighlighter.TokenKind kind) => kind switch
    {
        CodeHighlighter.TokenKind.Keyword => Frozen(Color.FromRgb(0x33, 0x66, 0xCC)),
        CodeHighlighter.TokenKind.String => Frozen(Color.FromRgb(0xA3, 0x4A, 0x28)),
        CodeHighlighter.TokenKind.Comment => Frozen(Color.FromRgb(0x6A, 0x8A, 0x5A)),
        CodeHighlighter.TokenKind.Number => Frozen(Color.FromRgb(0x9A, 0x5C, 0xC6)),
        _ => null,
    };

    /// <summary>
    /// Freezing makes the brush read-only, so WPF can skip change tracking and use it from any
    /// thread.
    /// </summary>
    private static Brush Frozen(Color c)
    {
        var b = new SolidColorBrush(c);
        b.Freeze();
        return b;
    }

    /// <summary>
    /// Builds two parallel grids in one pass over the rows: plain text for each cell, used for
    /// copying, and rich TextBlocks for display. Both are padded to the widest row so every row has
    /// the same count, then both are handed to MarkdownTableHost.
    /// </summary>
    private static System.Windows.Documents.Block TableBlock(MdTableBlock table, Look look)
    {
        var md = new MdTable();
        var cells = new List<List<TextBlock>>();
        int columns = table.OfType<MdRow>().Select(r => r.Count).DefaultIfEmpty(0).Max();
        foreach (var row in table.OfType<MdRow>())
        {
            var texts = new List<string>();
            var blocks = new List<TextBlock>();
            foreach (var cell in row.OfType<MdCell>())
            {
                texts.Add(PlainText(cell).Trim());
                var tb = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = look.FontSize };
                // Cells in Markdig's header row are semi-bold.
                if (row.IsHeader) tb.FontWeight = FontWeights.SemiBold;
                foreach (var leaf in cell.Descendants<LeafBlock>())
                    if (leaf.Inline != null) AddInlines(tb.Inlines, leaf.Inline, look);
                blocks.Add(tb);
            }
            // Padding cells are bare TextBlocks, without the wrap and size settings of real cells.
            while (blocks.Count < columns)
            {
                texts.Add("");
                blocks.Add(new TextBlock());
            }
            md.Rows.Add(texts);
            cells.Add(blocks);
        }
        var host = new MarkdownTableHost(md, cells, look.Border!, look.CodeBackground!);
        return new BlockUIContainer(host) { Margin = new Thickness(0, 0, 0, look.FontSize * 0.5) };
    }

    /// <summary>
    /// Appends WPF inlines for a Markdig inline container, recursing into emphasis and link
    /// children so nested formatting, such as a bold link, keeps both.
    /// </summary>
    private static void AddInlines(InlineCollection target, ContainerInline container, Look look)
    {
        foreach (var inline in container)
        {
            switch (inline)
            {
                case LiteralInline lit:
                    AddText(target, lit.Content.ToString(), look);
                    break;
                case CodeInline code:
                {
                    var run = new Run(code.Content)
                    {
                        Tag = "code",
                        FontFamily = new FontFamily("Consolas, Cascadia Mono, Microsoft YaHei UI, monospace"),
                        Background = look.CodeBackground,
                    };
                    if (AiReplyStyle.ToBrush(look.Colors.InlineCode) is { } cb) run.Foreground = cb;
                    target.Add(run);
                    break;
                }
                // A '~' delimiter gives strikethrough; otherwise two or more delimiters, as in
                // **x**, give the styled Strong span, and one delimiter gives italic. The '~'
                // check comes first because ~~x~~ also has two delimiters.
                case EmphasisInline em:
                {
                    Span span;
                    if (em.DelimiterChar == '~') span = new Span { TextDecorations = TextDecorations.Strikethrough };
                    else if (em.DelimiterCount >= 2) span = Strong(look);
                    else span = new Italic();
                    AddInlines(span.Inlines, em, look);
                    target.Add(span);
                    break;
                }
                case LineBreakInline br:
                    // Hard breaks become real line breaks, while soft breaks inside a paragraph
                    // become a space.
                    if (br.IsHard) target.Add(new LineBreak());
                    else target.Add(new Run(" "));
                    break;
                case LinkInline link when !link.IsImage:
                {
                    var h = Link(link.Url ?? "");
                    AddInlines(h.Inlines, link, look);
                    target.Add(h);
                    break;
                }
                // Images are never loaded; only their alt-text inlines are added in place.
                case LinkInline image:
                    AddInlines(target, image, look);
                    break;
                // An autolink shows the URL itself as its link text.
                case AutolinkInline auto:
                {
                    var h = Link(auto.Url);
                    h.Inlines.Add(new Run(auto.Url));
                    target.Add(h);
                    break;
                }
                case HtmlEntityInline ent:
                    target.Add(new Run(ent.Transcoded.ToString()));
                    break;
                // Inline HTML is shown as its raw tag text and is not interpreted.
                case HtmlInline html:
                    target.Add(new Run(html.Tag));
                    break;
                case ContainerInline c:
                    AddInlines(target, c, look);
                    break;
            }
        }
    }

    /// <summary>重点：按回复样式着色 / 铺底色 / 下划线 / 只加粗。</summary>
    private static Span Strong(Look look)
    {
        // The span is always bold, and the mode decides what goes on top. Color and Highlight
        // without a resolved brush stay bold only, while Underline still draws, using the text
        // colour when no brush is given.
        var span = new Bold();
        var brush = AiReplyStyle.ToBrush(look.Colors.Emphasis);
        switch (look.Emphasis)
        {
            case AiEmphasisMode.Color when brush != null:
                span.Foreground = brush;
                break;
            case AiEmphasisMode.Highlight when brush != null:
                span.Background = brush;
                break;
            case AiEmphasisMode.Underline:
                var deco = new TextDecoration { Location = TextDecorationLocation.Underline, PenOffset = 2 };
                if (brush != null) deco.Pen = new Pen(brush, 1.5);
                span.TextDecorations = new TextDecorationCollection { deco };
                break;
        }
        return span;
    }

    /// <summary>文字里的【P12】换成可点的页码徽标。</summary>
    private static void AddText(InlineCollection target, string text, Look look)
    {
        // at is the index just past the last citation handled; text between citations is added as
        // plain runs.
        int at = 0;
        foreach (Match m in CiteRx.Matches(text))
        {
            if (m.Index > at) target.Add(new Run(text[at..m.Index]));
            // Citation numbers are 1-based and stored 0-based: 【P12-14】 gives page 11 and label
            // P12-14, and a click jumps to index 11, the start page.
            int page = int.Parse(m.Groups[1].Value) - 1;
            var label = new TextBlock
            {
                Text = m.Groups[2].Success ? $"P{m.Groups[1].Value}-{m.Groups[2].Value}" : $"P{m.Groups[1].Value}",
                FontSize = look.FontSize * 0.8,
                Foreground = look.Accent,
            };
            var badge = new Border
            {
                Child = label,
                BorderBrush = look.Accent,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(3),
                Padding = new Thickness(3, 0, 3, 0),
                Margin = new Thickness(1, 0, 1, 0),
                Cursor = Cursors.Hand,
                ToolTip = Localization.Loc.F("跳到第 {0} 页", page + 1),
            };
            // Handled stops the click from also reaching the surrounding text box.
            badge.MouseLeftButtonUp += (_, e) => { PageCiteClicked?.Invoke(page); e.Handled = true; };
            // The PageCite tag keeps the 0-based page and the exact source text, so the badge can
            // be written back as 【P12】 when copied.
            target.Add(new InlineUIContainer(badge)
            {
                Tag = new PageCite { PageIndex = page, CopyText = m.Value },
                BaselineAlignment = BaselineAlignment.Center,
            });
            at = m.Index + m.Length;
        }
        if (at < text.Length) target.Add(new Run(text[at..]));
    }

    private static Hyperlink Link(string url)
    {
        // The tooltip shows the full target URL.
        var h = new Hyperlink { ToolTip = url, Cursor = Cursors.Hand };
        h.Click += (_, _) =>
        {
            // Links with the app's internal prefix go to AppLinkClicked and are never passed to
            // the shell.
            if (url.StartsWith("orchidnote:", StringComparison.OrdinalIgnoreCase))
            {
                AppLinkClicked?.Invoke(url);
                return;
            }
            // Only http and https URLs are handed to the shell; relative links and other schemes
            // do nothing when clicked.
            if (!url.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                && !url.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) return;
            // A launch failure is logged and swallowed, so a bad URL never throws out of the click
            // handler.
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
            catch (Exception ex) { Logger.Log("[回答] 打开链接失败: " + ex.Message); }
        };
        return h;
    }
}
