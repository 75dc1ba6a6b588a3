/*
 * Rescales imported PDF pages so their width matches an A4 side, and writes each changed page to
 * its own temporary PDF. `ScaleFor` picks the factor from the page's rotated on-screen size. `Fit`
 * walks the slots in order and sends each page down one of two paths. A page with a large enough
 * image is re-rendered and re-encoded as a fresh image page. Otherwise, a page whose factor is off
 * by more than the tolerance has its boxes, contents and annotations scaled as vectors.
 * `ScaleStrokeData` rescales saved ink data by the same factor.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Media.Imaging;
using AppPdfDocument = PdfAnnotator.AppPdfDocument;

namespace PdfAnnotator.PageEdit;

/// <summary>
/// 取り込み時にページを規格版面に合わせるパス（方針 §5.2 / §5.4）。
///
/// 2段階:
/// 1. <see cref="ScaleFor"/> — 縦長のページは幅を A4 短辺に、横長のページは幅を A4 長辺に
///    合わせる倍率を求める。
/// 2. <see cref="Fit"/> — 倍率が 1 でないページを「ベクトルは座標変換」「画像は
///    高解像度で再サンプリング」で直し、一時 PDF に書き出す。
///
/// 再サンプリングは、ページ内の最大の画像が目標の画素数を十分に上回るときだけ行う。
/// </summary>
public static class PageFitter
{
    /// <summary>A4 の短辺（pt）。</summary>
    public const double A4ShortPt = 595;
    /// <summary>
    /// Target width in points for landscape pages; the short side is used for portrait or square
    /// pages.
    /// </summary>
    public const double A4LongPt = 842;

    /// <summary>再サンプリング後の密度。印刷に十分な 300 dpi（方針 §5.2）。</summary>
    private const double Dpi = 300;

    /// <summary>倍率がこれより 1 に近ければ同サイズと見なし再描画しない。</summary>
    private const double SameSizeTolerance = 0.02;

    /// <summary>画像の画素数が目標をこの比率より上回るときだけ再サンプリングする。</summary>
    private const double ResampleMargin = 1.15;

    /// <summary>
    /// JPEG quality for resampled pages that are not one-bit.
    /// </summary>
    private const int JpegQuality = 85;

    /// <summary>
    /// ページ1枚の倍率。回転込みの見た目サイズで向きを判定し、
    /// 幅を対応する A4 の辺に合わせる。
    /// </summary>
    public static double ScaleFor(PageSlot slot)
    {
        // Only quarter turns swap the sides, so 90 and 270 swap width and height, while 0 and 180
        // keep them.
        bool rotated = slot.TotalRotation % 180 != 0;
        // Base sizes are in 96-per-inch units and are converted to points here, e.g. 816 × 1056
        // becomes 612 × 792 pt.
        double w = (rotated ? slot.BaseHeight : slot.BaseWidth) * 72 / 96;
        double h = (rotated ? slot.BaseWidth : slot.BaseHeight) * 72 / 96;
        // A degenerate size yields 1, so the page is rewritten only if the resample test in Fit
        // still triggers.
        if (w <= 0 || h <= 0) return 1;
        // Portrait 612 pt wide gives 595/612 ≈ 0.972; turned 90° it is 792 wide and landscape,
        // giving 842/792 ≈ 1.063.
        return (w > h ? A4LongPt : A4ShortPt) / w;
    }

    /// <summary>
    /// 書き換えたページの一覧。
    /// Path は書き出し済みの一時PDFで、Slot.SourcePath は差し替え前を指したままになる。
    /// </summary>
    /// <remarks>
    /// 書き出し先は ImagePageBuilder.TempDir。
    /// </remarks>
    public static List<FitResult> Fit(IReadOnlyList<PageSlot> slots,
                                      Action<int, int>? progress = null)
    {
        // Pages left unchanged add no entry, so the result may be shorter than the slot list or
        // empty.
        var results = new List<FitResult>();
        // 同じ入力を都度開くと巨大ファイルで目に見えて遅くなるので、
        // 入力ごとに開いて使い回す。描画用と構造操作用は別に開く。
        var inputs = new Dictionary<string, PdfSharp.Pdf.PdfDocument>(
            StringComparer.OrdinalIgnoreCase);
        var renderers = new Dictionary<string, AppPdfDocument.ThreadLocalDocument>(
            StringComparer.OrdinalIgnoreCase);
        // The finally block closes every cached document even if a page fails to open, render or
        // save.
        try
        {
            for (int i = 0; i < slots.Count; i++)
            {
                // Progress is reported before each page as (done, total) and once more at the end
                // as (total, total).
                progress?.Invoke(i, slots.Count);
                PageSlot slot = slots[i];
                double k = ScaleFor(slot);

                // Keys ignore case, so paths differing only in letter case share one opened
                // document.
                if (!inputs.TryGetValue(slot.SourcePath, out PdfSharp.Pdf.PdfDocument? src))
                    inputs[slot.SourcePath] = src = PdfSharpUtil.OpenForImport(slot.SourcePath);
                if (!renderers.TryGetValue(slot.SourcePath, out AppPdfDocument.ThreadLocalDocument? doc))
                    renderers[slot.SourcePath] = doc = new AppPdfDocument.ThreadLocalDocument(slot.SourcePath);

                // 拡大後の基準寸法。
                double w = slot.BaseWidth * k;
                double h = slot.BaseHeight * k;

                // For the 816 × 1056 page at k ≈ 0.972, the longer side is 1026.7, i.e. 10.69 in,
                // 3208 px at 300 dpi and ≈3690 px with the margin. The largest image's longer side
                // must exceed that. This branch runs even when k is close to 1.
                if (doc.IsImagePage(slot.SourceIndex)
                    && LargestImage(src.Pages[slot.SourceIndex]) is ({ } px, bool oneBit)
                    && px > Math.Max(w, h) / 96 * Dpi * ResampleMargin)
                {
                    string path = Resample(doc, slot, k, oneBit);
                    results.Add(new FitResult(slot, path, w, h, k, FitKind.Resampled));
                }
                else if (Math.Abs(k - 1) > SameSizeTolerance)
                {
                    string path = ScalePage(src, slot.SourceIndex, k);
                    results.Add(new FitResult(slot, path, w, h, k, FitKind.Scaled));
                }
            }
            progress?.Invoke(slots.Count, slots.Count);
            return results;
        }
        finally
        {
            // Renderers are closed before the structural copies, and each Dispose failure is
            // swallowed so the rest still get closed.
            foreach (var d in renderers.Values) try { d.Dispose(); } catch { }
            foreach (var d in inputs.Values) try { d.Dispose(); } catch { }
        }
    }

    #region ベクトルは座標変換

    private static string ScalePage(PdfSharp.Pdf.PdfDocument src, int index, double k)
    {
        using var doc = PdfSharpUtil.NewDocument();
        // The page is imported into a new one-page document, so the source file itself is never
        // modified.
        PdfSharp.Pdf.PdfPage p = doc.AddPage(src.Pages[index]);

        // ページ箱（MediaBox/CropBox）を拡大し、BleedBox/TrimBox/ArtBox は消す。
        // 内容は先頭に入れた拡大行列で同じ比率に伸ばす。
        PdfSharp.Pdf.PdfRectangle media = p.MediaBox;
        // Without a CropBox the visible area is the MediaBox, so both end up with the same scaled
        // rectangle.
        PdfSharp.Pdf.PdfRectangle crop = p.HasCropBox ? p.CropBox : media;
        p.MediaBox = Scale(media, k);
        p.CropBox = Scale(crop, k);
        // These boxes would otherwise keep unscaled coordinates that no longer match the enlarged
        // page.
        foreach (string boxName in new[] { "/BleedBox", "/TrimBox", "/ArtBox" })
            ((PdfSharp.Pdf.PdfDictionary)p).Elements.Remove(boxName);

        // Invariant culture keeps the decimal point as "." in any locale, and at most six decimals
        // are written.
        string f = k.ToString("0.######", System.Globalization.CultureInfo.InvariantCulture);
        // The matrix is placed before all existing operators, so every drawing command is scaled
        // about the origin, in step with the boxes.
        PdfSharpUtil.PrependContent(p, $"{f} 0 0 {f} 0 0 cm\n");
        ScaleAnnotations(p, k);
        return Save(doc);
    }

    /// <summary>
    /// Both corners are multiplied about the origin, e.g. 0 0 612 792 at k ≈ 0.972 becomes 0 0 595
    /// 770.
    /// </summary>
    private static PdfSharp.Pdf.PdfRectangle Scale(PdfSharp.Pdf.PdfRectangle r, double k)
        => new(new PdfSharp.Drawing.XPoint(r.X1 * k, r.Y1 * k),
               new PdfSharp.Drawing.XPoint(r.X2 * k, r.Y2 * k));

    /// <summary>
    /// 頁のアノテーションの座標も拡大する。アノテーションは内容とは別に置かれているため、
    /// 座標を動かさないと伸ばした頁の上で小さく見える。
    /// Rect・QuadPoints は座標の列で持つので同じ比率で掛ける。
    /// </summary>
    private static void ScaleAnnotations(PdfSharp.Pdf.PdfPage page, double k)
    {
        if (page.Elements.GetObject("/Annots") is not PdfSharp.Pdf.PdfArray annots) return;
        foreach (PdfSharp.Pdf.PdfItem item in annots.Elements)
        {
            // Array entries may be indirect references or inline dictionaries; anything else is
            // skipped.
            var dict = (item as PdfSharp.Pdf.Advanced.PdfReference)?.Value as PdfSharp.Pdf.PdfDictionary
                       ?? item as PdfSharp.Pdf.PdfDictionary;
            if (dict is null) continue;

            foreach (string key in new[] { "/Rect", "/QuadPoints" })
            {
                if (dict.Elements.GetObject(key) is not PdfSharp.Pdf.PdfArray arr) continue;
                // A new array owned by the annotation's document replaces the old one, rather than
                // editing entries in place.
                var scaled = new PdfSharp.Pdf.PdfArray(((PdfSharp.Pdf.PdfObject)dict).Owner);
                foreach (PdfSharp.Pdf.PdfItem p in arr.Elements)
                    scaled.Elements.Add(new PdfSharp.Pdf.PdfReal(ToDouble(p) * k));
                dict.Elements[key] = scaled;
            }
        }
    }

    private static double ToDouble(PdfSharp.Pdf.PdfItem v) => v switch
    {
        PdfSharp.Pdf.PdfReal r => r.Value,
        PdfSharp.Pdf.PdfInteger i => i.Value,
        PdfSharp.Pdf.Advanced.PdfReference { Value: PdfSharp.Pdf.PdfRealObject r } => r.Value,
        PdfSharp.Pdf.Advanced.PdfReference { Value: PdfSharp.Pdf.PdfIntegerObject i } => i.Value,
        _ => 0,
    };

    #endregion

    #region 画像は高解像度で再サンプリング

    /// <summary>
    /// Passed by ref through the recursion, so every level updates the same best match.
    /// </summary>
    [StructLayout(LayoutKind.Auto)]
    private struct ImageSearch { public (double Px, bool OneBit)? best; }

    private static string Resample(AppPdfDocument.ThreadLocalDocument doc,
                                   PageSlot slot, double k, bool oneBit)
    {
        // 拡大後の版面を 300 dpi で描き直す。
        double scale = k * Dpi / 72;
        var bmp = doc.RenderToBitmapSource(slot.SourceIndex, scale, 0);

        byte[] data;
        if (oneBit)
        {
            var px = PdfAnnotator.Scan.ScanBitmap.FromSource(bmp);
            var p = px.Pixels;
            // Pixels are four bytes each. The weights total 256, so the shift yields a 0–255 gray
            // level, and values under 160 become black. For example, 128 gray turns black and 200
            // turns white. The fourth byte is left untouched.
            for (int i = 0; i < p.Length; i += 4)
            {
                byte v = (byte)((p[i] * 29 + p[i + 1] * 150 + p[i + 2] * 77) >> 8) < 160 ? (byte)0 : (byte)255;
                p[i] = p[i + 1] = p[i + 2] = v;
            }
            data = PdfAnnotator.Scan.DocScanFilter.Encode(px, PdfAnnotator.Scan.ScanMode.BlackWhite);
        }
        else
        {
            var enc = new JpegBitmapEncoder { QualityLevel = JpegQuality };
            // Converting to Bgr24 drops the alpha channel before JPEG encoding.
            enc.Frames.Add(BitmapFrame.Create(new FormatConvertedBitmap(
                bmp, System.Windows.Media.PixelFormats.Bgr24, null, 0)));
            using var ms = new MemoryStream();
            enc.Save(ms);
            data = ms.ToArray();
        }

        // Same width in points as ScaleFor targets, e.g. 816 × 0.972 × 0.75 ≈ 595 pt.
        double wPt = slot.BaseWidth * k * 72 / 96;
        var r = ImagePageBuilder.BuildFromEncoded(data, bmp.PixelWidth, bmp.PixelHeight, wPt);
        return r.Path;
    }

    /// <summary>ページの resources から最も大きい画像を探す（方針 §5.2）。</summary>
    private static (double Px, bool OneBit)? LargestImage(PdfSharp.Pdf.PdfPage page)
    {
        var a = new ImageSearch();
        // Starts at depth 0. Walk enters form XObjects only below depth 2, so at most three levels
        // of resource dictionaries are searched.
        Walk(page.Elements.GetObject("/Resources") as PdfSharp.Pdf.PdfDictionary, 0, ref a);
        return a.best;
    }

    private static void Walk(PdfSharp.Pdf.PdfDictionary? resources, int depth,
                             ref ImageSearch a)
    {
        if (resources?.Elements.GetObject("/XObject") is not PdfSharp.Pdf.PdfDictionary xs) return;
        foreach (string key in xs.Elements.Keys)
        {
            if (xs.Elements.GetObject(key) is not PdfSharp.Pdf.PdfDictionary x) continue;
            string sub = x.Elements.GetName("/Subtype");
            if (sub == "/Image")
            {
                // The longer side stands for the size, e.g. a 2480 × 3508 image counts as 3508.
                double px = Math.Max(x.Elements.GetInteger("/Width"),
                                     x.Elements.GetInteger("/Height"));
                // An image mask counts as one-bit even if BitsPerComponent is absent.
                bool oneBit = x.Elements.GetInteger("/BitsPerComponent") == 1
                           || x.Elements.GetBoolean("/ImageMask");
                // The first image found or a strictly larger one wins, so ties keep the earlier
                // image.
                if (a.best is not ({ } b, _) || px > b) a.best = (px, oneBit);
            }
            else if (sub == "/Form" && depth < 2)
            {
                Walk(x.Elements.GetObject("/Resources") as PdfSharp.Pdf.PdfDictionary, depth + 1, ref a);
            }
        }
    }

    #endregion

    private static string Save(PdfSharp.Pdf.PdfDocument doc)
    {
        // The folder is created on demand, and a fresh GUID name keeps files from overwriting each
        // other.
        Directory.CreateDirectory(ImagePageBuilder.TempDir);
        string path = System.IO.Path.Combine(ImagePageBuilder.TempDir,
                                             $"a4_{Guid.NewGuid():N}.pdf");
        doc.Save(path);
        return path;
    }

    #region 取り込みデータ（手書き・押印・付箋）

    /// <summary>
    /// 保存済みの ink の座標と線の太さを、ページの拡大に合わせて掛け直して返す。
    /// 空のデータはそのまま返す。
    /// </summary>
    public static byte[] ScaleStrokeData(byte[] data, double k)
    {
        // Null or empty input is returned as is, without parsing.
        if (data is null or { Length: 0 }) return data!;
        System.Windows.Ink.StrokeCollection strokes;
        using (var ms = new MemoryStream(data)) strokes = new(ms);

        var m = new System.Windows.Media.Matrix(k, 0, 0, k, 0, 0);
        foreach (var s in strokes)
        {
            // Passing false leaves the stylus tip shape unchanged, so the pen size is scaled
            // separately below.
            s.Transform(m, false);
            s.DrawingAttributes.Width *= k;
            s.DrawingAttributes.Height *= k;
            // 押印・付箋は Width/Height のほかに独自の寸法を持つので、それも掛け直す。
            PdfAnnotator.Annotations.TextBoxAnnotation.ScaleWithPage(s, k);
        }

        using var outMs = new MemoryStream();
        // The strokes are serialized back to ink format so callers can store the bytes in place of
        // the old data.
        strokes.Save(outMs);
        return outMs.ToArray();
    }

    #endregion

    /// <summary>
    /// BaseWidth and BaseHeight are the base sizes after scaling by Scale (k), and Path points to
    /// the temporary PDF.
    /// </summary>
    public sealed record FitResult(PageSlot Slot, string Path, double BaseWidth,
                                   double BaseHeight, double Scale, FitKind Kind);

    /// <summary>
    /// Tells whether the page was re-rendered as an image or transformed as vectors.
    /// </summary>
    public enum FitKind
    {
        Scaled = 0,
        Resampled = 1,
    }
}
