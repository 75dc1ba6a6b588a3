/*
 * Holds plain layout data for paragraphs: a style hint for added paragraphs, style runs, the
 * per-line map of an original paragraph to its drawn objects, and the geometry record that
 * TextReplacement builds from its own fields.
 */
namespace PdfAnnotator.Engine;

/// <summary>追加段落の組版ヒント（検出済みの本文スタイルへ寄せるため）。</summary>
public sealed record ParaHint(double X, double Width, double LineHeight, double ParaSpacing,
    double FirstIndent, double Indent, int Align, PdfBox Bounds, bool KeepLines = false);

/// <summary>文字列の装飾 run（Length 文字ぶんを Style で描く）。</summary>
public readonly record struct StyleSpan(int Length, CharStyle Style);

/// <summary>元段落の 1 行分の位置情報。</summary>
public sealed class OriginalLine
{
    /// <summary>OriginalText 上の行区間。</summary>
    public int Start { get; init; }
    /// <summary>
    /// End pairs with Start to give the line's span in OriginalText; nothing here checks that the
    /// two are in order.
    /// </summary>
    public int End { get; init; }
    public bool Hyphen { get; init; }
    /// <summary>行のベースライン座標（ページ座標系）。</summary>
    public double Baseline { get; init; }
    /// <summary>その行先頭 glyph の位置。</summary>
    public double[] Caret { get; init; }
    /// <summary>行内の描画要素（<see cref="SourceObject.Index"/>）。空は要素の対応なし。</summary>
    public int[] Objects { get; init; } = [];
}

/// <summary>段落組版の幾何（段落まるごと合成で共通に使う）。</summary>
public readonly record struct ParaGeometry(
    double X, double Baseline, double Width, double LineHeight,
    double FirstIndent, double Indent, int Align, double ParaSpacing);
