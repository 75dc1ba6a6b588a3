/*
 * Data types for object-level page edits: moves and deletions of existing objects keyed by index,
 * inserted images and in-place text replacements, plus the affine matrix used to place them.
 * PageObjectEdits holds the four collections, and Clone rebuilds each image and replacement so a
 * snapshot can be edited without touching the entries of the original. Affine uses PDF's
 * row-vector order, so m * n applies m first, e.g. translate (1,0,0,1,10,0) times scale
 * (2,0,0,2,0,0) gives (2,0,0,2,20,0), mapping (0,0) to (20,0).
 */
namespace PdfAnnotator.Engine;

/// <summary>文字替換的斷行點，Index 為段落內的字元位置。</summary>
public readonly record struct LineBreak(int Index, bool Hyphen);

/// <summary>原位文字替換（段落文字與排版參數）。</summary>
public sealed class TextReplacement
{
    /// <summary>
    /// Clone copies this Id unchanged, so a snapshot still refers to the same replacement.
    /// </summary>
    public Guid Id { get; init; } = Guid.NewGuid();
    public string Text { get; set; } = "";
    public string Family { get; set; } = "";      // 字型家族名
    public string OriginalText { get; set; } = "";  // 被取代掉的原始段落文字
    public bool Bold { get; set; }
    public bool Italic { get; set; }
    public double FontSize { get; set; }
    public uint Color { get; set; }
    public double X { get; set; }                    // 排版矩形左緣（PDF pt）
    public double Baseline { get; set; }             // 第一行基線
    public double Width { get; set; }                // 排版寬度
    public double LineHeight { get; set; }           // 行距
    public double FirstIndent { get; set; }          // 首行內縮（pt）
    public double Indent { get; set; }               // 續行內縮（pt）
    /// <summary>段落對齊：0 靠左（預設）、1 置中、2 靠右、3 左右對齊。</summary>
    public int Align { get; set; }
    /// <summary>
    /// Setting true selects mode 3. Setting false turns 3 back into left alignment and leaves
    /// center or right untouched.
    /// </summary>
    public bool Justify { get => Align == 3; set => Align = value ? 3 : Align == 3 ? 0 : Align; }
    /// <summary>斷行點。</summary>
    public List<LineBreak> Breaks { get; set; } = new();

    /// <summary>輕量副本（寫時複製／快照用）。</summary>
    public TextReplacement Clone()
    {
        // MemberwiseClone copies every scalar property, but Breaks is a list reference and must be
        // copied separately; LineBreak is a value type, so the copied elements are independent.
        var c = (TextReplacement)MemberwiseClone();
        c.Breaks = new List<LineBreak>(Breaks);
        return c;
    }
}

/// <summary>新插入的圖片。</summary>
public sealed class InsertedImage
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public byte[] Data { get; init; } = Array.Empty<byte>();
    public int PixelWidth { get; init; }
    public int PixelHeight { get; init; }
    /// <summary>
    /// The cached tuple is copied by CloneWith, but the pixel array inside it stays shared between
    /// copies.
    /// </summary>
    internal (byte[] bgra, int w, int h)? Decoded;       // 首次解碼後快取（每次重繪重解會卡）
    public Affine Matrix { get; set; }
    /// <summary>
    /// Only Matrix varies; Id, Data and the decoded cache carry over, so copies still identify the
    /// same image.
    /// </summary>
    public InsertedImage CloneWith(Affine matrix) => new()     // Data 共用 → 複本給變換用
    { Id = Id, Data = Data, PixelWidth = PixelWidth, PixelHeight = PixelHeight, Matrix = matrix, Decoded = Decoded };
}

/// <summary>頁面物件層編輯（移動／刪除原物件、插入圖片、文字替換）。</summary>
public sealed class PageObjectEdits
{
    /// <summary>
    /// True only when all four collections are empty.
    /// </summary>
    public bool IsEmpty => Transforms.Count == 0 && Removed.Count == 0 && Inserted.Count == 0 && Replaced.Count == 0;
    /// <summary>有移動或刪除原物件 → 儲存須改動原內容。</summary>
    public bool TouchesContent => Transforms.Count > 0 || Removed.Count > 0;
    /// <summary>深拷貝（寫時複製／快照用）。Transforms/Removed 為值型別 → 淺拷即可。</summary>
    public PageObjectEdits Clone()
    {
        var c = new PageObjectEdits();
        // Affine is a value type, so copying entries gives the clone its own matrices.
        foreach (var (k, v) in Transforms) c.Transforms[k] = v;
        c.Removed.UnionWith(Removed);
        // Each image becomes a new object with the same Id and matrix, so replacing its Matrix
        // later does not affect the source.
        c.Inserted.AddRange(Inserted.Select(i => i.CloneWith(i.Matrix)));
        c.Replaced.AddRange(Replaced.Select(r => r.Clone()));
        return c;
    }

    /// <summary>
    /// Transforms and Removed are both keyed by the integer object index; Inserted and Replaced are
    /// identified by their Guid Ids.
    /// </summary>
    public Dictionary<int, Affine> Transforms { get; } = new();
    public HashSet<int> Removed { get; } = new();
    public List<InsertedImage> Inserted { get; } = new();
    public List<TextReplacement> Replaced { get; } = new();
}

/// <summary>頁面物件資訊。</summary>
public sealed class PageObjectInfo
{
    public int Index { get; init; } = -1;
    public Guid? InsertId { get; init; }
    public Guid? ReplaceId { get; init; }
    /// <summary>
    /// ReplaceId takes priority over InsertId, which takes priority over Index. "N" formats the
    /// Guid as 32 hex digits with no hyphens, and an object with Index 5 and no Ids gets "o:5".
    /// </summary>
    public string Key => ReplaceId is { } r ? "r:" + r.ToString("N") : InsertId is { } i ? "i:" + i.ToString("N") : "o:" + Index;
    public PageObjectKind Kind { get; init; }
    public PdfBox Bounds { get; init; }
    public int Group { get; init; } = -1;    // 物件群組 id
    public bool Large { get; init; }
    /// <summary>文字物件的 run 資訊。</summary>
    public TextRunInfo? Run { get; init; }
}

/// <summary>文字區的外觀資訊。</summary>
public sealed class TextRunInfo
{
    public string Text { get; init; } = "";
    public string FontName { get; init; } = "";
    public double FontSize { get; init; }
    public uint Color { get; init; }
    public bool Serif { get; init; }
    public bool Italic { get; init; }
    public bool Bold { get; init; }
    public bool Monospace { get; init; }
    public double OriginX { get; init; }
    public double OriginY { get; init; }
    public bool Upright { get; init; }
}

/// <summary>2D 仿射變換（PDF 座標系）；點 p 映射為 (a·p.x + c·p.y + e, b·p.x + d·p.y + f)。</summary>
public readonly record struct Affine(double A, double B, double C, double D, double E, double F)
{
    public static readonly Affine Identity = new(1, 0, 0, 1, 0, 0);

    /// <summary>串接：先 m 再 n。</summary>
    public static Affine operator *(Affine m, Affine n) => new(
        m.A * n.A + m.B * n.C,
        m.A * n.B + m.B * n.D,
        m.C * n.A + m.D * n.C,
        m.C * n.B + m.D * n.D,
        m.E * n.A + m.F * n.C + n.E,
        m.E * n.B + m.F * n.D + n.F);

    public double Determinant => A * D - B * C;
    /// <summary>
    /// Uses the same 1e-12 threshold that makes Invert throw, so checking this first avoids the
    /// exception.
    /// </summary>
    public bool IsInvertible => Math.Abs(Determinant) > 1e-12;

    public Affine Invert()
    {
        double det = Determinant;
        if (Math.Abs(det) <= 1e-12) throw new InvalidOperationException("matrix is not invertible");
        // Closed-form inverse, e.g. (2,0,0,2,10,0) has det 4 and inverts to (0.5,0,0,0.5,-5,0),
        // which maps (20,0) back to (5,0).
        return new Affine(D / det, -B / det, -C / det, A / det,
            (C * F - D * E) / det,
            (B * E - A * F) / det);
    }

    public (double x, double y) Apply(double x, double y) => (x * A + y * C + E, x * B + y * D + F);
    /// <summary>
    /// Compares with a 1e-9 tolerance so rounding noise from repeated multiplication still counts
    /// as identity.
    /// </summary>
    public bool IsIdentity => Math.Abs(A - 1) < 1e-9 && Math.Abs(B) < 1e-9 && Math.Abs(C) < 1e-9
                              && Math.Abs(D - 1) < 1e-9 && Math.Abs(E) < 1e-9 && Math.Abs(F) < 1e-9;

    /// <summary>把 from 矩形映到 to 矩形（不等比例縮放、無旋轉；插圖尺寸調整用）。</summary>
    public static Affine RectToRect(PdfBox from, PdfBox to)
    {
        // The 1e-6 floor prevents division by zero for a collapsed source box. Example:
        // (0,0,100,50) to (10,20,210,70) gives sx 2, sy 1 and offsets 10 and 20.
        double sx = (to.X1 - to.X0) / Math.Max(1e-6, from.X1 - from.X0);
        double sy = (to.Y1 - to.Y0) / Math.Max(1e-6, from.Y1 - from.Y0);
        return new Affine(sx, 0, 0, sy, to.X0 - from.X0 * sx, to.Y0 - from.Y0 * sy);
    }

    /// <summary>任意變換下的 AABB（PDF 座標系）。</summary>
    public PdfBox MapBox(PdfBox box)
    {
        // Mapping all four corners and taking their extremes yields an axis-aligned box enclosing
        // a rotated or skewed result; coordinates are narrowed to float.
        var corners = new[] { Apply(box.X0, box.Y0), Apply(box.X1, box.Y0), Apply(box.X0, box.Y1), Apply(box.X1, box.Y1) };
        return new PdfBox(
            (float)corners.Min(p => p.Item1),
            (float)corners.Min(p => p.Item2),
            (float)corners.Max(p => p.Item1),
            (float)corners.Max(p => p.Item2));
    }
}
