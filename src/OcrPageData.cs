using System.Text;

namespace PdfAnnotator;

/// <summary>
/// The OCR result of one page: its words, the page text built from them, and whether it is a
/// provisional (fast-pass) result that an accurate one will replace.
/// </summary>
public class OcrPageData
{
    public List<OcrWord> Words { get; private set; } = new();
    public string Text { get; private set; } = string.Empty;
    public bool Provisional { get; private set; }

    /// <summary>The words as characters with their boxes (text selection and search on scanned
    /// pages): each character of a word at its CharX/CharY span, or an even share of the word box
    /// when none is recorded; a space between two Latin words of one line covers the gap.</summary>
    public List<TextCharacter> Characters => _characters ??= BuildCharacters(Words);
    private List<TextCharacter>? _characters;

    public static OcrPageData FromWords(List<OcrWord> words, bool provisional)
    {
        words ??= new List<OcrWord>();
        var sb = new StringBuilder();
        string prev = string.Empty;
        foreach (var w in words)
        {
            if (string.IsNullOrEmpty(w.Text)) continue;
            if (sb.Length > 0)
            {
                if (w.LineStart || w.BlockStart) sb.Append('\n');
                else if (!IsWide(prev[^1]) && !IsWide(w.Text[0])) sb.Append(' ');
            }
            sb.Append(w.Text);
            prev = w.Text;
        }
        return new OcrPageData { Words = words, Text = sb.ToString(), Provisional = provisional };
    }

    private static List<TextCharacter> BuildCharacters(List<OcrWord> words)
    {
        var chars = new List<TextCharacter>();
        OcrWord? prev = null;
        foreach (var w in words)
        {
            if (string.IsNullOrEmpty(w.Text)) continue;
            if (prev != null && !w.LineStart && !w.BlockStart && !IsWide(prev.Text[^1]) && !IsWide(w.Text[0]))
            {
                double gapX = prev.X + prev.W;
                chars.Add(new TextCharacter
                {
                    Character = ' ',
                    Bounds = new System.Windows.Rect(gapX, w.Y, Math.Max(0, w.X - gapX), w.H),
                });
            }
            int n = w.Text.Length;
            for (int i = 0; i < n; i++)
            {
                double x, cw, y = w.Y, ch = w.H;
                if (w.CharX != null && w.CharX.Length >= 2 * n)
                {
                    x = w.CharX[2 * i];
                    cw = w.CharX[2 * i + 1];
                }
                else
                {
                    cw = w.W / n;
                    x = w.X + i * cw;
                }
                if (w.CharY != null && w.CharY.Length >= 2 * n)
                {
                    y = w.CharY[2 * i];
                    ch = w.CharY[2 * i + 1];
                }
                chars.Add(new TextCharacter { Character = w.Text[i], Bounds = new System.Windows.Rect(x, y, cw, ch) });
            }
            prev = w;
        }
        return chars;
    }

    /// <summary>The tables of the page: each run of table-cell words is one table (a run starts at a
    /// block start), with its box the union of its cell boxes.</summary>
    public List<OcrTable> GetTables()
    {
        var runs = new List<List<OcrWord>>();
        List<OcrWord>? run = null;
        foreach (var w in Words)
        {
            if (!w.IsTableCell)
            {
                run = null;
                continue;
            }
            if (run == null || w.BlockStart)
            {
                run = new List<OcrWord>();
                runs.Add(run);
            }
            run.Add(w);
        }
        var tables = new List<OcrTable>(runs.Count);
        foreach (var words in runs)
        {
            var t = OcrTable.FromCells(words.Select(w => new OcrTableCell
            {
                Row = w.TableRow,
                Col = w.TableCol,
                RowSpan = Math.Max(1, w.TableRowSpan),
                ColSpan = Math.Max(1, w.TableColSpan),
                Text = w.Text,
            }).ToList());
            double left = words.Min(w => w.X), top = words.Min(w => w.Y);
            t.X = left;
            t.Y = top;
            t.W = words.Max(w => w.X + w.W) - left;
            t.H = words.Max(w => w.Y + w.H) - top;
            tables.Add(t);
        }
        return tables;
    }

    /// <summary>A character's nominal advance in em: 1 for full-width (CJK, kana, hangul, full-width
    /// forms), 0.5 for everything else.</summary>
    public static double NominalWidth(char c) => IsWide(c) ? 1.0 : 0.5;

    private static bool IsWide(char c) =>
        (c >= '\u1100' && c <= '\u115F') ||
        (c >= '\u2E80' && c <= '\uA4CF') ||
        (c >= '\uAC00' && c <= '\uD7A3') ||
        (c >= '\uF900' && c <= '\uFAFF') ||
        (c >= '\uFE30' && c <= '\uFE4F') ||
        (c >= '\uFF00' && c <= '\uFF60') ||
        (c >= '\uFFE0' && c <= '\uFFE6');
}
