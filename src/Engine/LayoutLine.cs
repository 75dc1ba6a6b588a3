namespace PdfAnnotator.Engine;

/// <summary>A broken line, in run coordinates, for caret navigation and selection geometry.</summary>
public sealed class LayoutLine
{
    /// <summary>First run index of the line, inclusive.</summary>
    public required int Start { get; init; }
    /// <summary>Past-the-end run index.</summary>
    public required int End { get; init; }
    /// <summary>Past-the-end index of what the line holds; see <see cref="Holds"/>.</summary>
    public required int Limit { get; init; }
    /// <summary>
    /// Lets Holds claim an index equal to Limit, which only the paragraph's last line may do.
    /// </summary>
    public bool LastOfParagraph { get; init; }
    public required double Baseline { get; init; }
    /// <summary>Caret x at each boundary from <see cref="Start"/> through <see cref="End"/>.</summary>
    public double[] CaretX { get; init; } = [];
    public required bool Kept { get; init; }
    /// <summary>Above and below the baseline.</summary>
    public required double Ascent { get; init; }
    public required double Descent { get; init; }

    /// <summary>The caret x at an absolute run index, clamped to the line.</summary>
    public double CaretXAt(int index) => CaretX.Length == 0 ? 0 : CaretX[Math.Clamp(index - Start, 0, CaretX.Length - 1)];
    /// <summary>Whether the count is this line's: inside it, or at the end of the paragraph's last line (a
    /// caret can legitimately sit there, and there is no next line's start to claim it instead).</summary>
    public bool Holds(int index) => index >= Start && (index < Limit || (LastOfParagraph && index == Limit));
}

/// <summary>
/// Everything a paragraph layout produced. Redraws decides whether the page needs drawing or
/// erasing.
/// </summary>
public sealed class ParagraphLayoutResult
{
    /// <summary>
    /// LayoutLine.Start and End index into this list.
    /// </summary>
    public List<LayoutRun> Runs { get; init; } = [];
    public List<LayoutDecoration> Decorations { get; init; } = [];
    /// <summary>
    /// A caret at the paragraph's very end belongs to the last line through Holds.
    /// </summary>
    public List<LayoutLine> Lines { get; init; } = [];
    public List<LineBreak> Breaks { get; init; } = [];
    /// <summary>Indices that are drawn nowhere.</summary>
    public HashSet<int> Dropped { get; init; } = [];
    public PdfBox Bounds { get; init; }
    /// <summary>The bounds of what was drawn, if known.</summary>
    public PdfBox? DrawnBounds { get; init; }
    public double Ascent { get; init; }
    public double Descent { get; init; }

    /// <summary>True when any run or decoration is not kept, or anything was dropped: then some glyph has
    /// to be drawn or erased.</summary>
    public bool Redraws => Runs.Any(r => !r.Kept) || Decorations.Any(d => !d.Kept) || Dropped.Count > 0;
}
