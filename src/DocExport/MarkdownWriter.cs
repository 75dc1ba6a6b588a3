/*
 * Turns a list of document blocks into one Markdown file and saves figures as separate PNG files
 * along the way. Write walks the blocks in order and tracks the current page. Whenever the page
 * changes it can emit a page comment, and it always restarts figure numbering. Headings and
 * captions are flattened by OneLine, paragraphs keep hard line breaks, and tables go to
 * WriteTable, which escapes each cell through Cell. All text collects in one StringBuilder and is
 * written once at the end, so every image file already exists before the Markdown that links to
 * it.
 */
using System.IO;
using System.Text;

namespace PdfAnnotator.DocExport;

/// <summary>Writes the blocks as Markdown: headings, paragraphs, pipe tables, and figures saved as
/// PNG files in a "&lt;name&gt;_images" folder beside the file. With page marks each page starts with
/// an HTML comment "&lt;!-- page N --&gt;".</summary>
public static class MarkdownWriter
{
    public static void Write(string path, IReadOnlyList<DocBlock> blocks, bool pageMarks)
    {
        // The folder is resolved from the full path, so a bare file name still places the images
        // folder in the working directory.
        var dir = Path.GetDirectoryName(Path.GetFullPath(path))!;
        // For out/report.md the folder is report_images, and the links written below are relative
        // to the Markdown file.
        var imageFolder = Path.GetFileNameWithoutExtension(path) + "_images";
        var sb = new StringBuilder();
        // page starts at 0, so a first block on page 0 writes no page mark while a first block on
        // page 1 does; image counts figures within the current page.
        int page = 0, image = 0;
        foreach (var block in blocks)
        {
            if (pageMarks && block.Page != page)
                sb.Append("<!-- page ").Append(block.Page).Append(" -->\n\n");
            // Numbering resets on every page change whether or not pageMarks is set, so names
            // restart at p3_1.png on page 3.
            if (block.Page != page) image = 0;
            page = block.Page;
            switch (block)
            {
                case DocHeading h:
                    // Levels outside 1–6 are clamped: level 0 becomes "#" and level 9 becomes
                    // "######". Newlines are flattened because a heading must sit on one line.
                    sb.Append('#', Math.Clamp(h.Level, 1, 6)).Append(' ').Append(OneLine(h.Text)).Append("\n\n");
                    break;
                case DocParagraph p when p.Kind == DocParagraphKind.Formula:
                    sb.Append("$$\n").Append(p.Text.Trim()).Append("\n$$\n\n");
                    break;
                case DocParagraph p when p.Kind == DocParagraphKind.Caption:
                    // Captions are italicised, so they are flattened to one line for the two
                    // asterisks to pair up.
                    sb.Append('*').Append(OneLine(p.Text)).Append("*\n\n");
                    break;
                case DocParagraph p:
                    // Each newline becomes two spaces plus a newline, a Markdown hard break, so
                    // "a\nb" keeps its break instead of merging into "a b".
                    sb.Append(p.Text.Trim().Replace("\r", "").Replace("\n", "  \n")).Append("\n\n");
                    break;
                case DocTable t:
                    WriteTable(sb, t);
                    break;
                // Images with empty PNG data are skipped entirely and use up no number.
                case DocImage img when img.Png.Length > 0:
                    // The pre-increment makes the first figure on page 2 p2_1.png; img.Page equals
                    // the tracked page because page was just set from this block.
                    var name = $"p{img.Page}_{++image}.png";
                    // The folder is created only when an image is actually written, so documents
                    // without figures leave no empty folder.
                    Directory.CreateDirectory(Path.Combine(dir, imageFolder));
                    File.WriteAllBytes(Path.Combine(dir, imageFolder, name), img.Png);
                    // Spaces in the folder name are percent-encoded so the link target stays one
                    // token; the generated file name never contains spaces.
                    sb.Append("![](").Append(imageFolder.Replace(" ", "%20")).Append('/').Append(name).Append(")\n\n");
                    break;
            }
        }
        // Trailing blank lines from the last block are trimmed and one newline added;
        // UTF8Encoding(false) writes no byte-order mark.
        File.WriteAllText(path, sb.ToString().TrimEnd() + "\n", new UTF8Encoding(false));
    }

    /// <summary>A pipe table with the first row as its header; a spanned cell's text stands at its
    /// first position.</summary>
    private static void WriteTable(StringBuilder sb, DocTable t)
    {
        // The grid size is the larger of the declared size and the extent the cells actually
        // reach, so a cell at row 4 of a table declared with 3 rows still gets its row.
        int rows = Math.Max(t.Rows, t.Cells.Count == 0 ? 0 : t.Cells.Max(c => c.Row + 1));
        int cols = Math.Max(t.Cols, t.Cells.Count == 0 ? 0 : t.Cells.Max(c => c.Col + 1));
        // An empty table writes nothing at all, not even a blank line.
        if (rows == 0 || cols == 0) return;
        var grid = new string[rows, cols];
        foreach (var c in t.Cells)
            if (c.Row >= 0 && c.Col >= 0) grid[c.Row, c.Col] = Cell(c.Text);
        for (int r = 0; r < rows; r++)
        {
            sb.Append('|');
            // Null slots print as empty cells, so every row has exactly cols cells.
            for (int c = 0; c < cols; c++) sb.Append(' ').Append(grid[r, c] ?? "").Append(" |");
            sb.Append('\n');
            // The separator row follows row 0, which makes the first row the header whatever it
            // contains.
            if (r == 0)
            {
                sb.Append('|');
                for (int c = 0; c < cols; c++) sb.Append(" --- |");
                sb.Append('\n');
            }
        }
        sb.Append('\n');
    }

    /// <summary>
    /// Pipes are escaped and newlines become &lt;br&gt; because a pipe-table cell must stay on one
    /// line and must not split into extra columns.
    /// </summary>
    private static string Cell(string text) =>
        text.Trim().Replace("\r", "").Replace("|", "\\|").Replace("\n", "<br>");

    private static string OneLine(string text) => text.Trim().Replace("\r", "").Replace('\n', ' ');
}
