/*
 * Holds one page's edits as a value that sits over the original page objects. Original objects,
 * addressed by integer index, are either given a new transform (Transforms) or hidden (Removed).
 * Inserted images and text replacements are kept as their own entities with Guid keys.
 * PageObjectInfo describes one object on the page, and its Key separates those three kinds;
 * TextRunInfo carries the look of a text run. Clone lets a caller take a snapshot of the layer and
 * restore it later.
 */
using System.Linq;

namespace PdfAnnotator.Engine;

/// <summary>画像の差し込み（編集レイヤーが管理する存在体）。</summary>
public sealed class InsertedImage
{
    /// <summary>不変のキー。</summary>
    public Guid Id { get; init; } = Guid.NewGuid();
    /// <summary>画像形式のまま保持する正本。</summary>
    public byte[] Data { get; init; } = [];
    /// <summary>
    /// Nothing in this class ties the pixel size to Matrix, because placement comes from the matrix
    /// mapping the unit square.
    /// </summary>
    public int PixelWidth { get; init; }
    public int PixelHeight { get; init; }
    /// <summary>配置の変換行列 [a,b,c,d,e,f]：(1,0)↦(a,b), (0,1)↦(c,d), (0,0)↦(e,f)。
    /// 単位正方形 0..1 に写される。</summary>
    public Affine Matrix { get; set; }
    /// <summary>電子署名の画像か。</summary>
    public bool IsSignature { get; init; }

    /// <summary>像を保ったまま幾何だけ差し替えた新しい値。</summary>
    public InsertedImage CloneWith(Affine matrix) => new()
    {
        Id = Id, Data = Data, PixelWidth = PixelWidth, PixelHeight = PixelHeight
        , Matrix = matrix, Decoded = Decoded, IsSignature = IsSignature
    };

    /// <summary>解凍済み像（RGB バイト・行長・不透明度）。</summary>
    internal (byte[] rgb, int stride, int alpha)? Decoded;
}

/// <summary>編集レイヤー（値）。対象ページ座標。
/// 原本は書き直さず、動きは位置の差し替えに、差し込みは存在体に閉じ込める。</summary>
public sealed class PageObjectEdits
{
    /// <summary>索引 → 新しい変換行列。未登録は原本を恒等で描く。</summary>
    public Dictionary<int, Affine> Transforms { get; } = [];
    /// <summary>隠す（索引）。</summary>
    public HashSet<int> Removed { get; } = [];
    /// <summary>管理下の画像（索引を使わない）。</summary>
    public List<InsertedImage> Inserted { get; } = [];
    /// <summary>直下文字の置換指示（あれば文字像で描く）。</summary>
    public List<TextReplacement> Replaced { get; } = [];
    /// <summary>編集が一つもない。</summary>
    public bool IsEmpty => Transforms.Count == 0 && Removed.Count == 0
        && Inserted.Count == 0 && Replaced.Count == 0;

    /// <summary>原本の内容に触れる編集。</summary>
    public bool TouchesContent =>
        Transforms.Count > 0 || Removed.Count > 0
        || Replaced.Any(r => r.Sources.Any()); // 源オブジェクトを持つ置換も該当する

    /// <summary>深い複写（バックアップ・破棄の復元）。</summary>
    public PageObjectEdits Clone()
    {
        // Each collection is copied into the new instance's own container, so adding or removing
        // entries on the copy leaves the source layer unchanged.
        var c = new PageObjectEdits();
        foreach (var (k, v) in Transforms) c.Transforms[k] = v;
        c.Removed.UnionWith(Removed);
        // CloneWith with the current matrix keeps the Id, so keys stay the same across a restore;
        // the image bytes and the decoded cache are shared, not duplicated.
        c.Inserted.AddRange(Inserted.Select(i => i.CloneWith(i.Matrix)));
        // TextReplacement.Clone keeps the replacement's Id, so objects linked to it by ReplaceId
        // still match after a restore.
        c.Replaced.AddRange(Replaced.Select(r => r.Clone()));
        return c;
    }
}

/// <summary>文字替換的斷行點，Index 為段落內的字元位置。</summary>
public readonly record struct LineBreak(int Index, bool Hyphen);

/// <summary>頁面物件資訊。</summary>
public sealed class PageObjectInfo
{
    public int Index { get; init; } = -1;
    public Guid? InsertId { get; init; }
    public Guid? ReplaceId { get; init; }
    /// <summary>
    /// ReplaceId wins over InsertId, which wins over Index. "N" formats the Guid as 32 hex digits
    /// without hyphens. An original object at index 5 gets the key "o:5", and an info with nothing
    /// set falls back to "o:-1".
    /// </summary>
    public string Key => ReplaceId is { } r ? "r:" + r.ToString("N") : InsertId is { } i ? "i:" + i.ToString("N") : "o:" + Index;
    public PageObjectKind Kind { get; init; }
    public PdfBox Bounds { get; init; }
    public int Group { get; init; } = -1;    // 物件群組 id
    public bool Large { get; init; }
    /// <summary>文字物件的 run 資訊。</summary>
    public TextRunInfo? Run { get; init; }
    /// <summary>本程式寫入的段落排版提示（/DeftPara）。</summary>
    public ParaHint? Hint { get; init; }
    /// <summary>本程式存過的段落（/DeftText），可再次原樣編輯。</summary>
    public TextReplacement? SavedText { get; init; }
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
