namespace PdfAnnotator;

public enum LCharKind
{
    Glyph,
    Space,
}

/// <summary>One character of a page's text layer for line building: its box in page points, what
/// it is, its index in the page's character list (-1 for a synthesized space), and whether it
/// belongs to vertical text.</summary>
public readonly record struct LChar(string Text, float X0, float Y0, float X1, float Y1, LCharKind Kind, int Index, bool Vertical)
{
    public float Width => X1 - X0;
    public float Height => Y1 - Y0;
}

/// <summary>A text line built from characters (PdfiumLayout.BuildLines); Table is the index of the
/// table holding it, -1 for none.</summary>
public class LLine
{
    public float X0 { get; set; }
    public float Y0 { get; set; }
    public float X1 { get; set; }
    public float Y1 { get; set; }
    public bool Vertical { get; set; }
    public List<LChar> Chars { get; } = new();
    public string Text { get; set; } = string.Empty;
    public int Table { get; set; } = -1;
    public float Width => X1 - X0;
    public float Height => Y1 - Y0;
}
