/*
 * Copies rendered Markdown to the clipboard as both plain text and HTML, either from a whole
 * Markdown string built by MarkdownRenderer.Build or from the current selection of a RichTextBox.
 * Both paths end in Copy, which walks every block of the document with a Writer bounded by two
 * TextPointers. Writer skips elements that don't overlap that range and clips runs at its edges,
 * filling an HTML builder and a plain-text builder in step. Copy returns false when the plain text
 * is empty once edge newlines are trimmed; otherwise it returns the clipboard helper's result.
 */
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace PdfAnnotator;

public static class MarkdownCopy
{
    public static bool CopyMarkdown(string markdown)
    {
        // Null, empty or whitespace-only input returns false before any document is built.
        if (string.IsNullOrWhiteSpace(markdown))
            return false;
        var doc = MarkdownRenderer.Build(markdown, 14);
        // The range is the whole document, so only elements on its outer content boundaries can
        // fail the overlap test.
        return Copy(doc.Blocks, doc.ContentStart, doc.ContentEnd);
    }

    public static bool CopySelection(RichTextBox box)
    {
        var sel = box.Selection;
        // A collapsed selection copies nothing and reports false.
        if (sel.IsEmpty) return false;
        // The whole document is walked, not just the selected blocks; Writer's overlap test does
        // the filtering.
        return Copy(box.Document.Blocks, sel.Start, sel.End);
    }

    private static bool Copy(BlockCollection blocks, TextPointer start, TextPointer end)
    {
        var w = new Writer(start, end);
        w.Blocks(blocks);
        // Only leading and trailing CR/LF are trimmed, so block separators inside stay; a range
        // holding only an hr produces no plain text and so returns false.
        var text = w.Plain.ToString().Trim('\r', '\n');
        if (text.Length == 0) return false;
        return ClipboardHelper.TrySetTable(text, w.Html.ToString());
    }

    /// <summary>带重叠过滤的渲染文档遍历。</summary>
    private sealed class Writer
    {
        /// <summary>
        /// Both builders are only ever appended to, apart from the rollback of an empty paragraph;
        /// the HTML is a fragment with no html or body wrapper.
        /// </summary>
        private readonly StringBuilder _html = new();
        private readonly StringBuilder _plain = new();
        private readonly TextPointer _start;
        private readonly TextPointer _end;

        public Writer(TextPointer start, TextPointer end)
        {
            _start = start;
            _end = end;
        }
        public StringBuilder Html => _html;
        public StringBuilder Plain => _plain;

        /// <summary>
        /// Strict comparisons exclude an element that ends exactly at the range start or begins
        /// exactly at its end, so a selection starting at a paragraph's very end skips that
        /// paragraph.
        /// </summary>
        private bool Touches(TextElement e)
            => e.ContentEnd.CompareTo(_start) > 0 && e.ContentStart.CompareTo(_end) < 0;

        /// <summary>
        /// Starts the next block on a fresh line without doubling newlines; nothing is added at the
        /// very start of the output.
        /// </summary>
        private void PlainLine()
        {
            if (_plain.Length > 0 && !EndsWithNewLine())
                _plain.Append("\r\n");
        }

        private bool EndsWithNewLine() => _plain.Length > 0 && _plain[^1] == '\n';

        public void Blocks(IEnumerable<Block> blocks)
        {
            foreach (var b in blocks)
                if (Touches(b)) Block(b);
        }

        private void Block(Block b)
        {
            switch (b)
            {
                // Code paragraphs keep their pre element and trailing CRLF even when the range
                // holds none of their text.
                case Paragraph p when p.Tag is string t && t == "code":
                    PlainLine();
                    _html.Append("<pre style=\"font-family:Consolas,monospace\">");
                    Inlines(p.Inlines, inPre: true);
                    _html.Append("</pre>");
                    _plain.Append("\r\n");
                    break;
                case Paragraph p:
                    // A string tag starting with 'h' (such as "h2") becomes the element name as
                    // is; any other tag, or none, gives "p".
                    var tag = p.Tag as string is { } h && h.StartsWith('h') ? h : "p";
                    PlainLine();
                    // These marks let a paragraph whose text lies wholly outside the range be
                    // rolled back, opening tag included.
                    int hMark = _html.Length, pMark = _plain.Length;
                    _html.Append('<').Append(tag).Append('>');
                    Inlines(p.Inlines, inPre: false);
                    if (_plain.Length == pMark) // 选区内无文字——整段丢弃，不留残缺标签
                        _html.Length = hMark;
                    else
                    {
                        _html.Append("</").Append(tag).Append('>');
                        _plain.Append("\r\n");
                    }
                    break;
                case List list:
                    ListBlock(list, 0);
                    break;
                case Section s:
                    // Only sections tagged "quote" get a blockquote wrapper; other sections just
                    // contribute their blocks, and the plain text carries no quote marker either
                    // way.
                    bool quote = s.Tag as string == "quote";
                    if (quote) _html.Append("<blockquote>");
                    Blocks(s.Blocks);
                    if (quote) _html.Append("</blockquote>");
                    break;
                // A table is copied whole rather than clipped to the range; its TSV is trimmed of
                // trailing newlines and given exactly one CRLF.
                case BlockUIContainer { Child: MarkdownTableHost host }:
                    var one = new List<MarkdownRenderer.MdTable> { host.Table };
                    PlainLine();
                    _html.Append(MarkdownRenderer.TablesToHtml(one));
                    _plain.Append(MarkdownRenderer.TablesToTsv(one).TrimEnd('\r', '\n')).Append("\r\n");
                    break;
                // A rule adds HTML only; the plain text gets nothing for it.
                case BlockUIContainer { Tag: "hr" }:
                    _html.Append("<hr>");
                    break;
            }
        }

        private void ListBlock(List list, int depth)
        {
            // Only Decimal markers count as ordered; every other marker style becomes a ul with a
            // "•" prefix.
            bool ordered = list.MarkerStyle == TextMarkerStyle.Decimal;
            _html.Append(ordered ? $"<ol start=\"{list.StartIndex}\">" : "<ul>");
            int num = list.StartIndex;
            foreach (ListItem item in list.ListItems)
            {
                // Skipped items still advance the number, so plain text keeps the rendered
                // numbering: with StartIndex 3 and a selection starting in the third item, that
                // item is written as "5. ".
                if (!Touches(item)) { num++; continue; }
                _html.Append("<li>");
                bool first = true;
                foreach (var b in item.Blocks)
                {
                    if (!Touches(b)) continue;
                    // Only a first touching paragraph gets the indent and marker, and its inlines
                    // go straight into the li without a p; later paragraphs in the item go through
                    // Block as ordinary paragraphs.
                    if (b is Paragraph p && first)
                    {
                        PlainLine();
                        // Four spaces of indent per nesting level, so a second-level item starts
                        // with eight spaces.
                        _plain.Append(new string(' ', depth * 4))
                              .Append(ordered ? $"{num}. " : "• ");
                        Inlines(p.Inlines, inPre: false);
                        _plain.Append("\r\n");
                    }
                    else if (b is List nested) ListBlock(nested, depth + 1);
                    else Block(b);
                    first = false;
                }
                _html.Append("</li>");
                num++;
            }
            _html.Append(ordered ? "</ol>" : "</ul>");
        }

        private void Inlines(InlineCollection inlines, bool inPre)
        {
            foreach (var il in inlines)
            {
                if (!Touches(il)) continue;
                switch (il)
                {
                    case Run r:
                        var txt = Clip(r);
                        if (txt.Length == 0) break;
                        _plain.Append(txt);
                        var safe = System.Net.WebUtility.HtmlEncode(txt);
                        // Inline code runs get a code element, but not inside pre, which already
                        // marks the block as code.
                        _html.Append(r.Tag as string == "code" && !inPre
                            ? "<code>" + safe + "</code>" : safe);
                        break;
                    case LineBreak:
                        _plain.Append("\r\n");
                        // Inside pre a literal newline keeps the break, since br would be
                        // redundant in preformatted text.
                        _html.Append(inPre ? "\n" : "<br>");
                        break;
                    case Hyperlink hl:
                        // The link target is read from the ToolTip string; without one the link
                        // text is copied with no anchor.
                        var href = hl.ToolTip as string;
                        _html.Append(href != null
                            ? "<a href=\"" + System.Net.WebUtility.HtmlEncode(href) + "\">" : "");
                        Inlines(hl.Inlines, inPre);
                        _html.Append(href != null ? "</a>" : "");
                        break;
                    // Page citations are written whole as CopyText, not clipped like runs.
                    case InlineUIContainer { Tag: MarkdownRenderer.PageCite c }:
                        _plain.Append(c.CopyText);
                        _html.Append(System.Net.WebUtility.HtmlEncode(c.CopyText));
                        break;
                    // Bold, Italic and Hyperlink all derive from Span; Hyperlink is matched
                    // earlier, so this case sees only the other spans.
                    case Span sp:
                        var (open, close) = SpanTags(sp);
                        _html.Append(open);
                        Inlines(sp.Inlines, inPre);
                        _html.Append(close);
                        break;
                }
            }
        }

        /// <summary>把 Span 的粗体 / 斜体 / 删除线映射为 HTML 标签。</summary>
        private static (string Open, string Close) SpanTags(Span span)
        {
            var open = new StringBuilder();
            var close = new StringBuilder();
            // Opening tags are appended and closing tags prepended, so nesting mirrors: bold plus
            // italic gives "<strong><em>" and "</em></strong>".
            void Wrap(string t) { open.Append('<').Append(t).Append('>'); close.Insert(0, "</" + t + ">"); }
            if (span is Bold || (span is Span bs && bs.FontWeight == FontWeights.Bold)) Wrap("strong");
            if (span is Italic || (span is Span is2 && is2.FontStyle == FontStyles.Italic)) Wrap("em");
            if (span.TextDecorations == TextDecorations.Strikethrough) Wrap("s");
            return (open.ToString(), close.ToString());
        }

        /// <summary>按区间裁剪 Run：部分被区间覆盖的 Run 只取交集。</summary>
        private string Clip(Run r)
        {
            var text = r.Text;
            // Offsets are counted from the run's start; a run beginning two characters before the
            // range start gives from = 2, so "Hello" clipped on that side becomes "llo".
            int from = r.ContentStart.CompareTo(_start) < 0
                ? r.ContentStart.GetOffsetToPosition(_start) : 0;
            int to = r.ContentEnd.CompareTo(_end) > 0
                ? r.ContentStart.GetOffsetToPosition(_end) : text.Length;
            // Clamping keeps both ends within the text and to never below from, so the slice can't
            // throw.
            from = Math.Clamp(from, 0, text.Length);
            to = Math.Clamp(to, from, text.Length);
            return text[from..to];
        }
    }
}
