using System.Text;
using System.Text.Json.Serialization;
using System.Windows;

namespace PdfAnnotator;

/// <summary>One cell of a recognized table: grid position, spans and text.</summary>
public class OcrTableCell
{
    public int Row { get; set; }
    public int Col { get; set; }
    public int RowSpan { get; set; } = 1;
    public int ColSpan { get; set; } = 1;
    public string Text { get; set; } = string.Empty;
}

/// <summary>
/// A table found on a page (OCR cells, a native ruled table or the table model's cells), with its
/// box in page points (upper-left origin). Copied as TSV and HTML ("复制表格") and kept in the
/// OCR cache as JSON.
/// </summary>
public partial class OcrTable
{
    public double X { get; set; }
    public double Y { get; set; }
    public double W { get; set; }
    public double H { get; set; }
    public List<OcrTableCell> Cells { get; set; } = new();

    [JsonIgnore]
    public Rect Bounds => W > 0 && H > 0 ? new Rect(X, Y, W, H) : Rect.Empty;

    /// <summary>The grid as rows of cell texts; a spanned cell's text stands at its first position,
    /// the positions it covers are empty.</summary>
    [JsonIgnore]
    public List<List<string>> Rows
    {
        get
        {
            var rows = new List<List<string>>();
            if (Cells.Count == 0) return rows;
            int rowCount = Cells.Max(c => c.Row + Math.Max(1, c.RowSpan));
            int colCount = Cells.Max(c => c.Col + Math.Max(1, c.ColSpan));
            for (int r = 0; r < rowCount; r++)
                rows.Add(Enumerable.Repeat(string.Empty, colCount).ToList());
            foreach (var c in Cells)
            {
                if (c.Row < 0 || c.Col < 0) continue;
                rows[c.Row][c.Col] = ExportCellText(c.Text);
            }
            return rows;
        }
    }

    public static OcrTable FromCells(List<OcrTableCell> cells) => new() { Cells = cells ?? new List<OcrTableCell>() };

    /// <summary>
    /// A cell's text as exported: lines trimmed and blank lines dropped; a line that only wraps
    /// the one before (a word hyphenated across the break, CJK text on both sides, or a line
    /// going on in lower case) is folded into it; other line breaks stay.
    /// </summary>
    public static string ExportCellText(string text)
    {
        if (string.IsNullOrEmpty(text)) return string.Empty;
        var lines = text.Replace("\r", "").Split('\n').Select(s => s.Trim()).Where(s => s.Length > 0).ToList();
        var sb = new StringBuilder();
        foreach (var line in lines)
        {
            if (sb.Length > 0)
            {
                char last = sb[^1], first = line[0];
                if (last == '-' && sb.Length >= 2 && char.IsLetter(sb[^2]) && char.IsLower(first))
                    sb.Length--;
                else if (IsCjk(last) && IsCjk(first)) { }
                else if (char.IsLower(first) && !IsCjk(last)) sb.Append(' ');
                else sb.Append('\n');
            }
            sb.Append(line);
        }
        return sb.ToString();
    }

    /// <summary>Tab-separated rows; a cell holding a tab, a quote or a line break is quoted.</summary>
    public string ToTsv()
    {
        var sb = new StringBuilder();
        foreach (var row in Rows)
        {
            sb.Append(string.Join("\t", row.Select(t =>
                t.IndexOfAny(new[] { '\t', '\n', '"' }) >= 0 ? "\"" + t.Replace("\"", "\"\"") + "\"" : t)));
            sb.Append("\r\n");
        }
        return sb.ToString();
    }

    /// <summary>An HTML table with the cells' row and column spans, each cell bordered and its line
    /// breaks kept in the cell (ClipboardHelper.AppendHtmlCell).</summary>
    public string ToHtml()
    {
        var sb = new StringBuilder(ClipboardHelper.HtmlTableOpen);
        foreach (var row in Cells.GroupBy(c => c.Row).OrderBy(g => g.Key))
        {
            sb.Append("<tr>");
            foreach (var c in row.OrderBy(c => c.Col))
                ClipboardHelper.AppendHtmlCell(sb, "td", ExportCellText(c.Text), rowSpan: c.RowSpan, colSpan: c.ColSpan);
            sb.Append("</tr>");
        }
        sb.Append("</table>");
        return sb.ToString();
    }

    private static bool IsCjk(char c) =>
        (c >= '\u3000' && c <= '\u9FFF') || (c >= '\uF900' && c <= '\uFAFF') || (c >= '\uFF00' && c <= '\uFFEF');
}
