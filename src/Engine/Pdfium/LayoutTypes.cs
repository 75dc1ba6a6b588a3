/*
 * Plain data for the layout code: LChar is one input character with its display box, kind and
 * text-page index, and LLine is a mutable assembled line or column holding its characters, text
 * and box.
 */
namespace PdfAnnotator.Engine.Pdfium;

/// <summary>版面用的字符种类：字形，或空白/换行等非字形（只算作一个空格）。</summary>
internal enum LCharKind { Glyph, Space }

/// <summary>版面引擎的输入字符：显示坐标（Y 向下）的框；Index 是 pdfium 文字页里的下标，补进来的空格为 -1。</summary>
internal readonly record struct LChar(string Text, float X0, float Y0, float X1, float Y1, LCharKind Kind, int Index, bool Vertical)
{
    public float Width => X1 - X0;
    public float Height => Y1 - Y0;
}

/// <summary>合成的一行（竖排时为一列）。Table 是所属表格的下标，不属于表格为 -1。</summary>
internal sealed class LLine
{
    public float X0, Y0, X1, Y1;
    public bool Vertical;
    public int Table = -1;
    public string Text = "";
    public List<LChar> Chars = new();
    public float Width => X1 - X0;
    public float Height => Y1 - Y0;
}
