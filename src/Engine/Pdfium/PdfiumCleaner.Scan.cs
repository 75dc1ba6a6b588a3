/*
 * These methods find, remove and verify ad-like page content. Scan reads every page's top-level
 * objects and its removable annotations as occurrences, in fractions of the unrotated page box. It
 * then groups them into candidates and records each page's rotation. Apply opens the source with
 * PDFium and PDFsharp together. It re-reads each target page with ReadPage to find the live object
 * or annotation, edits the content through PDFsharp and saves once at the end. FindDamagedPages
 * renders each edited page before and after the edit and compares the pixels outside the target
 * boxes, using the rotations array that Scan produced.
 */
using System.IO;
using PdfAnnotator.Engine.Win32;
using PdfAnnotator.Localization;

namespace PdfAnnotator.Engine.Pdfium;

// 清理广告的取样、删除与校验：对象与注释都按页面比例坐标（未旋转、原点左上）记。
internal static partial class PdfiumCleaner
{
    /// <summary>一页的对象与可清注释；Types 是顶层对象的 pdfium 类型（给内容流对号用）。</summary>
    sealed record PageObjects(List<Occ> Occs, List<int> Types, int Rotation);

    /// <summary>
    /// The body runs inside the document lock through WithPage. Example: with box Left 0, Bottom 0,
    /// Right 612, Top 792, an object with l 61.2 and t 792 gets X0 0.1 and Y0 0.
    /// </summary>
    static PageObjects ReadPage(PdfiumDocument doc, int pageIndex) => doc.WithPage(pageIndex, (lib, document, page) =>
    {
        if (!lib.FPDF_GetPageBoundingBox(page, out var box))
            box = new FsRectF { Right = lib.FPDF_GetPageWidthF(page), Top = lib.FPDF_GetPageHeightF(page) };
        // Math.Max(1, …) keeps a degenerate bounding box from dividing by zero.
        double w = Math.Max(1, box.Right - box.Left), h = Math.Max(1, box.Top - box.Bottom);
        var occs = new List<Occ>();
        var types = new List<int>();
        // The Y fractions are taken from the top edge, so Y0 comes from the object's top t and
        // values grow downward.
        Occ At(float l, float b, float r, float t) => new()
        {
            Page = pageIndex,
            X0 = (l - box.Left) / w, X1 = (r - box.Left) / w,
            Y0 = (box.Top - t) / h, Y1 = (box.Top - b) / h,
        };

        // The text page is used only to read text-object strings; if it fails to load (0), texts
        // are empty and the signature is just "T:".
        nint tp = lib.FPDFText_LoadPage(page);
        try
        {
            int n = lib.FPDFPage_CountObjects(page);
            for (int i = 0; i < n; i++)
            {
                nint obj = lib.FPDFPage_GetObject(page, i);
                int type = lib.FPDFPageObj_GetType(obj);
                // Every object's type is added before any skip, so position i in Types always
                // matches page object index i.
                types.Add(type);
                // Objects without bounds keep their slot in Types but never become occurrences.
                if (!lib.FPDFPageObj_GetBounds(obj, out float l, out float b, out float r, out float t)) continue;
                var o = At(l, b, r, t);
                o.Index = i;
                // Marked is set for every object kind from its /Artifact marks, independent of the
                // signature.
                o.Marked = IsWatermark(lib, obj);
                switch (type)
                {
                    case PdfiumLibrary.FPDF_PAGEOBJ_TEXT:
                        o.Kind = "文字";
                        o.Text = tp != 0 ? lib.FPDFTextObj_GetText(obj, tp).Trim() : "";
                        o.FontSize = lib.FPDFTextObj_GetFontSize(obj);
                        o.Color = lib.FPDFPageObj_GetFillColor(obj);
                        // 数字一律记作 #：页码、日期这类逐页变化的数字不拆散同一条页脚。
                        o.Sig = "T:" + Digits.Replace(string.Concat(o.Text.Where(c => !char.IsWhiteSpace(c))), "#");
                        break;
                    case PdfiumLibrary.FPDF_PAGEOBJ_IMAGE:
                        o.Kind = "图片";
                        // Image data is read up to MaxHashBytes; when no data comes back, the
                        // reported length alone forms the signature.
                        var (len, data) = lib.FPDFImageObj_GetImageDataRaw(obj, MaxHashBytes);
                        o.Sig = "I:" + (data != null ? Hash(Convert.ToBase64String(data)) : len.ToString());
                        break;
                    case PdfiumLibrary.FPDF_PAGEOBJ_PATH:
                        o.Kind = "图形";
                        // A path's signature is its segment count plus its size rounded to whole
                        // points, so the same shape at another position shares a signature;
                        // position is matched separately through the coordinates.
                        o.Sig = $"G:{lib.FPDFPath_CountSegments(obj)}:{Math.Round(r - l)}x{Math.Round(t - b)}";
                        break;
                    case PdfiumLibrary.FPDF_PAGEOBJ_FORM:
                        o.Kind = "图形";
                        o.Sig = $"F:{lib.FPDFFormObj_CountObjects(obj)}:{Math.Round(r - l)}x{Math.Round(t - b)}";
                        break;
                    // Any other object type keeps its Types slot but is not offered for cleaning.
                    default:
                        continue;
                }
                occs.Add(o);
            }
        }
        finally { if (tp != 0) lib.FPDFText_ClosePage(tp); }

        // 注释只看外部链接、图章和水印；用户自己的批注、表单控件不碰。
        int annots = lib.FPDFPage_GetAnnotCount(page);
        // Annotation indexes come from PDFium's enumeration order; Apply later uses the same index
        // as the position in the page's /Annots array.
        for (int i = 0; i < annots; i++)
        {
            nint annot = lib.FPDFPage_GetAnnot(page, i);
            if (annot == 0) continue;
            try
            {
                int subtype = lib.FPDFAnnot_GetSubtype(annot);
                // Annotations without a readable rectangle are skipped.
                if (!lib.FPDFAnnot_GetRect(annot, out var rc)) continue;
                var o = At(rc.Left, rc.Bottom, rc.Right, rc.Top);
                o.Index = i;
                o.IsAnnot = true;
                if (subtype == PdfiumLibrary.FPDF_ANNOT_LINK)
                {
                    // Only links whose action is a URI are kept; links with no action, or with
                    // another action type, fall through to continue.
                    nint action = lib.FPDFLink_GetAction(lib.FPDFAnnot_GetLink(annot));
                    var uri = action != 0 && lib.FPDFAction_GetType(action) == PdfiumLibrary.PDFACTION_URI
                        ? lib.FPDFAction_GetURIPath(document, action) : null;
                    if (uri == null) continue;
                    o.Kind = "链接"; o.Text = uri; o.Sig = "A:L:" + uri;
                }
                else if (subtype is PdfiumLibrary.FPDF_ANNOT_STAMP or PdfiumLibrary.FPDF_ANNOT_WATERMARK)
                {
                    o.Kind = "图形";
                    o.Marked = subtype == PdfiumLibrary.FPDF_ANNOT_WATERMARK;
                    // The stamp or watermark signature is the subtype number and the rounded size;
                    // only the watermark subtype counts as marked.
                    o.Sig = $"A:{subtype}:{Math.Round(rc.Right - rc.Left)}x{Math.Round(rc.Top - rc.Bottom)}";
                }
                else continue;
                occs.Add(o);
            }
            finally { lib.FPDFPage_CloseAnnot(annot); }
        }
        // PDFium gives rotation in quarter turns; the double modulo folds any value into 0–3
        // before multiplying, so 3 gives 270 and -1 also gives 270.
        return new PageObjects(occs, types, ((lib.FPDFPage_GetRotation(page) % 4 + 4) % 4) * 90);
    });

    /// <summary>内容里标成 /Artifact /Subtype /Watermark 的对象。</summary>
    static bool IsWatermark(PdfiumLibrary lib, nint obj)
    {
        // An object counts as a watermark as soon as any one of its marks has the Artifact name
        // with Subtype Watermark.
        int marks = lib.FPDFPageObj_CountMarks(obj);
        for (int m = 0; m < marks; m++)
        {
            nint mark = lib.FPDFPageObj_GetMark(obj, m);
            if (mark != 0 && lib.FPDFPageObjMark_GetName(mark) == "Artifact"
                && lib.FPDFPageObjMark_GetParamStringValue(mark, "Subtype") == "Watermark")
                return true;
        }
        return false;
    }

    public static CleanScanResult Scan(string path, Action<int, int>? progress, CancellationToken token, IReadOnlyList<string>? keywords)
    {
        // The password comes from PdfPasswords for this path, and the document is disposed when
        // Scan returns or throws.
        using var doc = PdfiumDocument.Open(path, PdfPasswords.Get(path));
        int pages = doc.PageCount;
        var occs = new List<Occ>();
        // rotations[p] holds page p's display rotation in degrees; callers pass this array to
        // FindDamagedPages.
        var rotations = new int[pages];
        for (int p = 0; p < pages; p++)
        {
            token.ThrowIfCancellationRequested();
            var page = ReadPage(doc, p);
            occs.AddRange(page.Occs);
            rotations[p] = page.Rotation;
            // Progress is reported one-based, as (pages done, total).
            progress?.Invoke(p + 1, pages);
            // 每 20 页放掉已载入的页，长文档不攒内存。
            if ((p + 1) % 20 == 0) doc.ClearCache();
        }
        // Candidates are built from all occurrences of all pages at once, so grouping can see
        // repeats across pages.
        var candidates = Group(occs, pages);
        // This set holds (page, index) of every non-annotation occurrence already inside a
        // candidate; annotations are left out of it. It is handed to Scattered together with the
        // keywords, which are an empty array when null.
        var taken = candidates.SelectMany(c => c.Occurrences).Where(o => !o.IsAnnot).Select(o => (o.Page, o.Index)).ToHashSet();
        candidates.AddRange(Scattered(occs, pages, keywords ?? Array.Empty<string>(), taken));
        return new CleanScanResult { Candidates = candidates, PageCount = pages, Rotations = rotations };
    }

    /// <summary>
    /// 从 src 删掉 targets 写到 dst。每个目标先按下标对，对不上就在同页找签名相同、位置相近的对象；
    /// skipPages 和内容流对不上的页原样保留。返回 (删掉的个数, 原样保留的页)。
    /// </summary>
    public static (int Removed, List<int> Skipped) Apply(string src, string dst, IReadOnlyList<CleanOccurrence> targets,
        IReadOnlyCollection<int> skipPages, Action<string>? log)
    {
        int removed = 0;
        var skipped = new List<int>();
        // PDFium re-reads the source to identify objects, while PDFsharp edits a second copy of
        // the same file and writes dst.
        using (var doc = PdfiumDocument.Open(src, PdfPasswords.Get(src)))
        using (var sharp = PdfSharpUtil.OpenForModify(src, log))
        {
            // Targets on skipped pages, or past the page count of either library, are dropped; the
            // rest are handled page by page in ascending order.
            foreach (var group in targets.Where(t => !skipPages.Contains(t.Page) && t.Page < doc.PageCount && t.Page < sharp.PageCount)
                                         .GroupBy(t => t.Page).OrderBy(g => g.Key))
            {
                // The page is re-read from src so indexes and signatures reflect the file as it is
                // now, not as it was at scan time.
                var page = ReadPage(doc, group.Key);
                // Match first looks for the exact index with the same signature. Failing that, it
                // takes the first occurrence with that signature whose box Near accepts, passing
                // whether it is text. Unmatched targets yield -1 and are dropped, and Distinct
                // stops two targets from removing one object twice.
                List<int> Match(bool annot) => group.Where(t => t.IsAnnot == annot).Select(t =>
                {
                    var same = new SameTarget(annot ? 1 : 0, t.Signature, t.X0, t.Y0, t.X1, t.Y1);
                    var own = page.Occs.FirstOrDefault(o => o.IsAnnot == annot && o.Index == t.Index && o.Sig == t.Signature);
                    own ??= page.Occs.FirstOrDefault(o => o.IsAnnot == annot && o.Sig == t.Signature
                                                          && Near(same, (o.X0, o.Y0, o.X1, o.Y1), o.Kind == "文字"));
                    return own?.Index ?? -1;
                }).Where(i => i >= 0).Distinct().ToList();

                var objects = Match(false);
                if (objects.Count > 0)
                {
                    // EditContent receives the page's Types list and the object indexes. A
                    // negative result puts the page on the skipped list, and continue also leaves
                    // that page's annotations untouched.
                    int n = EditContent(sharp.Pages[group.Key], page.Types, objects, log);
                    if (n < 0) { skipped.Add(group.Key); continue; }
                    removed += n;
                }
                // A page without /Annots gives null, and then no annotation is removed.
                var annots = sharp.Pages[group.Key].Elements.GetArray("/Annots");
                // Annotations are removed from the highest index down, so removing one entry never
                // shifts an index still waiting to be removed.
                foreach (int i in Match(true).OrderByDescending(i => i))
                    if (annots != null && i < annots.Elements.Count) { annots.Elements.RemoveAt(i); removed++; }
            }
            // The output is written once, after every page has been processed.
            sharp.Save(dst);
        }
        return (removed, skipped);
    }

    /// <summary>校验渲染的长边像素。</summary>
    const int CheckLongSide = 800;
    /// <summary>目标框外扩（页面比例），抗锯齿的边不算改坏。</summary>
    const double CheckMargin = 0.01;
    /// <summary>目标框外有这么大比例的像素变了，就算这页改坏了。</summary>
    const double DamagedShare = 0.0002;

    /// <summary>删过对象的页前后各渲一遍：目标框以外变了的页算改坏了。</summary>
    public static List<int> FindDamagedPages(string src, string dst, IReadOnlyList<CleanOccurrence> targets, int[] rotations,
        Action<int, int>? progress, CancellationToken token)
    {
        var damaged = new List<int>();
        // Only pages with non-annotation targets are checked; annotation removals are not verified
        // by rendering.
        var pages = targets.Where(t => !t.IsAnnot).GroupBy(t => t.Page).OrderBy(g => g.Key).ToList();
        using var before = PdfiumDocument.Open(src, PdfPasswords.Get(src));
        // The output is opened without a password.
        using var after = PdfiumDocument.Open(dst, null);
        for (int k = 0; k < pages.Count; k++)
        {
            token.ThrowIfCancellationRequested();
            int p = pages[k].Key;
            var bounds = before.GetPageBounds(p);
            // The render is scaled so its long side is about CheckLongSide pixels. Example: a
            // 612×792 page gives scale 800/792 ≈ 1.0101 and a 618×800 bitmap.
            double scale = CheckLongSide / Math.Max(1f, Math.Max(bounds.Width, bounds.Height));
            var a = before.RenderPage(p, scale);
            var b = after.RenderPage(p, scale);
            // A page beyond the rotations array is treated as unrotated.
            int rotation = p < rotations.Length ? rotations[p] : 0;
            // Each target box is widened by CheckMargin on every side in unrotated fractions, then
            // turned into display fractions to match the render. Example: at 90°, (0.1, 0.2, 0.3,
            // 0.4) becomes L 0.6, T 0.1, R 0.8, B 0.3.
            var boxes = pages[k].Select(t => ToDisplay(t.X0 - CheckMargin, t.Y0 - CheckMargin, t.X1 + CheckMargin, t.Y1 + CheckMargin, rotation)).ToList();
            int changed = 0, compared = 0;
            // The size check sits in the loop condition, so when the two renders differ in size no
            // pixel is compared and the page is marked damaged below.
            for (int y = 0; y < a.Height && a.Width == b.Width && a.Height == b.Height; y++)
                for (int x = 0; x < a.Width; x++)
                {
                    // Each pixel is tested by its centre as a fraction of the bitmap, so it lines
                    // up with the fractional boxes.
                    double fx = (x + 0.5) / a.Width, fy = (y + 0.5) / a.Height;
                    if (boxes.Any(r => fx >= r.L && fx <= r.R && fy >= r.T && fy <= r.B)) continue;
                    compared++;
                    // Pixels are 4 bytes in BGRA order; only blue, green and red are compared. A
                    // pixel counts as changed when its summed channel difference exceeds 96.
                    int i = (y * a.Width + x) * 4;
                    if (Math.Abs(a.Bgra[i] - b.Bgra[i]) + Math.Abs(a.Bgra[i + 1] - b.Bgra[i + 1]) + Math.Abs(a.Bgra[i + 2] - b.Bgra[i + 2]) > 96)
                        changed++;
                }
            // Example: with 480000 pixels compared outside the boxes, 97 or more changed pixels
            // mark the page. When nothing is compared, changed is 0 and the page passes.
            if (a.Width != b.Width || a.Height != b.Height || changed > DamagedShare * Math.Max(1, compared)) damaged.Add(p);
            progress?.Invoke(k + 1, pages.Count);
        }
        return damaged;
    }

    /// <summary>未旋转页面上的比例框，换到按 rotation（度，顺时针）转过后的显示比例框。</summary>
    public static (double L, double T, double R, double B) ToDisplay(double x0, double y0, double x1, double y1, int rotation) =>
        ((rotation % 360 + 360) % 360) switch
        {
            90 => (1 - y1, x0, 1 - y0, x1),
            180 => (1 - x1, 1 - y1, 1 - x0, 1 - y0),
            270 => (y0, 1 - x1, y1, 1 - x0),
            _ => (x0, y0, x1, y1),
        };
}
