/*
 * Wraps a PDFium document opened from a read-only file handle and builds per-page editing previews
 * without ever writing to the file. Every page query goes through WithPage, which holds the
 * library-wide lock, loads the page fresh and closes it afterwards. Any object removed, moved or
 * added during Snapshot therefore lives only for that call. Snapshot reads each top-level object's
 * display-space box and text attributes, groups text into paragraphs, and appends replaced
 * paragraphs and inserted images. It can also render the page after applying the edits in memory.
 * Fonts loaded from font files are cached in _fonts for the document's lifetime and closed in
 * Dispose.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;
using PdfAnnotator.Engine.Pdfium;
using PdfAnnotator.Engine.Win32;

namespace PdfAnnotator.Engine;

/// <summary>
/// PDFium の FPDF_PAGEOBJECT を直接操作する高水準ドキュメント。
/// </summary>
public sealed partial class PdfObjectDocument : IDisposable
{
    /// <summary>
    /// Fraction of the page's display area that an object's box must reach to be flagged Large. On
    /// a 612 × 792 page that is 0.85 × 484704 ≈ 411998 square points.
    /// </summary>
    private const double LargeAreaRatio = 0.85;

    private readonly PdfiumLibrary _lib;
    private readonly SafeFileHandle _file;
    /// <summary>
    /// Normal GCHandle to _file. Its IntPtr is passed as the read callback's Param so the callback
    /// can get the handle back; it is freed in Dispose only after the document is closed.
    /// </summary>
    private GCHandle _fileRef;
    private IntPtr _doc;
    private IntPtr _form;
    private IntPtr _formInfo;

    /// <summary>
    /// Fonts loaded from files by FontFor, keyed by file path. They are owned here and closed in
    /// Dispose.
    /// </summary>
    private readonly Dictionary<string, IntPtr> _fonts;

    private readonly bool _hideDeftAnnots;
    public int PageCount { get; }

    /// <summary>
    /// Group numbers for replaced paragraphs start here, which keeps them apart from the groups
    /// GroupParagraphs numbers from 0 upward.
    /// </summary>
    private const int ReplacedGroupBase = 1_000_000;

    /// <summary>
    /// The only way to create an instance. It throws PdfPasswordException for password-protected
    /// files and InvalidDataException for other load failures.
    /// </summary>
    public static PdfObjectDocument Open(string path) => new(path);

    /// <summary>
    /// Unmanaged FpdfFileAccess block that PDFium reads the file through. It must outlive _doc.
    /// </summary>
    private nint _access;
    private bool _disposed;

    private PdfObjectDocument(string path)
    {
        _fonts = new Dictionary<string, IntPtr>();
        // Opened for reading while sharing write and delete, so other programs may rewrite or
        // delete the file while it is open here.
        _file = File.OpenHandle(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        // If the library can't be acquired, the handle is closed here, because the constructor
        // throws before any Dispose could be called.
        try { _lib = PdfiumLibrary.Acquire(); }
        catch { _file.Dispose(); throw; }
        _fileRef = GCHandle.Alloc(_file);
        _access = Marshal.AllocHGlobal(Marshal.SizeOf<FpdfFileAccess>());
        Marshal.StructureToPtr(new FpdfFileAccess
        {
            FileLen = (nuint)RandomAccess.GetLength(_file),
            GetBlock = Marshal.GetFunctionPointerForDelegate(PdfiumDocument.ReadBlock),
            Param = GCHandle.ToIntPtr(_fileRef),
        }, _access, false);
        // Loading and the first queries run under the shared lock that every PDFium call in this
        // class takes.
        lock (_lib.Sync)
        {
            _doc = _lib.FPDF_LoadCustomDocument(_access, null);
            if (_doc == IntPtr.Zero)
            {
                // The error code is read before Dispose makes further library calls. Dispose runs
                // inside this lock, which works because Monitor locks are re-entrant, so the
                // exception is thrown with nothing left open.
                uint err = _lib.FPDF_GetLastError();
                Dispose();
                if (err == PdfiumLibrary.FPDF_ERR_PASSWORD) throw new PdfPasswordException(path);
                throw new InvalidDataException(string.Format(Localization.Loc.T("打不开 PDF（错误 {0}）"), err));
            }
            PageCount = _lib.FPDF_GetPageCount(_doc);
            // When the document's DeftAnnots metadata query returns more than 2, Render draws the
            // page without annotations.
            _hideDeftAnnots = _lib.FPDF_GetMetaText(_doc, "DeftAnnots") > 2;
        }
    }

    /// <summary>
    /// Repeated calls are ignored through _disposed. Under the lock, PDFium objects are released in
    /// dependency order: fonts, then the form environment, then the document. After the lock come
    /// the access block, the GCHandle and the file the document read from, and the library
    /// reference last.
    /// </summary>
    public void Dispose()
    {
        lock (_lib.Sync)
        {
            if (_disposed) return;
            _disposed = true;
            foreach (var f in _fonts.Values) _lib.FPDFFont_Close(f);
            _fonts.Clear();
            _lib.ExitFormFillEnvironment(_form, _formInfo);
            _form = _formInfo = IntPtr.Zero;
            if (_doc != IntPtr.Zero) _lib.FPDF_CloseDocument(_doc);
            _doc = IntPtr.Zero;
        }
        // Freed only after the document is closed, since PDFium reads through this block and the
        // file handle until then.
        if (_access != IntPtr.Zero) Marshal.FreeHGlobal(_access);
        _access = IntPtr.Zero;
        if (_fileRef.IsAllocated) _fileRef.Free();
        _file.Dispose();
        PdfiumLibrary.Release(_lib);
    }

    /// <summary>持锁载入一页（每次新载入：对象的增删改只活在这次调用里，不碰文件）。</summary>
    private T WithPage<T>(int pageIndex, Func<IntPtr, T> body)
    {
        // The lock stays held while body runs, so body may call PDFium freely. The page is closed
        // in finally even when body throws, which discards every in-memory change made to it.
        lock (_lib.Sync)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            // Page numbers are 0-based against the PageCount captured at open; the error message
            // below reports them 1-based.
            if (pageIndex < 0 || pageIndex >= PageCount) throw new ArgumentOutOfRangeException(nameof(pageIndex));
            var page = _lib.FPDF_LoadPage(_doc, pageIndex);
            if (page == IntPtr.Zero) throw new InvalidDataException(string.Format(Localization.Loc.T("第 {0} 页读不出来"), pageIndex + 1));
            try { return body(page); }
            finally { _lib.FPDF_ClosePage(page); }
        }
    }

    /// <summary>页面坐标（Y 向上）→ 显示坐标（按 /Rotate 转过、原点左上、Y 向下），和显示尺寸。</summary>
    private (Affine toDisplay, double width, double height) Display(IntPtr page)
    {
        // Without a bounding box, the page is taken as width × height starting at the origin.
        if (!_lib.FPDF_GetPageBoundingBox(page, out var b))
            b = new FsRectF { Right = _lib.FPDF_GetPageWidthF(page), Top = _lib.FPDF_GetPageHeightF(page) };
        double w = b.Right - b.Left, h = b.Top - b.Bottom;
        // Rotation is normalised into 0–3, so -1 behaves like 3. Each case maps the box into a
        // display space with its origin top-left and y running down, and quarter turns swap width
        // and height. For rotation 0 and box (0,0)-(612,792), the matrix (1, 0, 0, -1, 0, 792)
        // sends page point (100, 700) to (100, 92).
        return (((_lib.FPDFPage_GetRotation(page) % 4) + 4) % 4) switch
        {
            1 => (new Affine(0, 1, 1, 0, -b.Bottom, -b.Left), h, w),
            2 => (new Affine(-1, 0, 0, 1, b.Right, -b.Bottom), w, h),
            3 => (new Affine(0, -1, -1, 0, b.Top, b.Right), h, w),
            _ => (new Affine(1, 0, 0, -1, -b.Left, b.Top), w, h),
        };
    }

    /// <summary>
    /// Top-level objects in content order. The array index is the object number used by edits,
    /// plans and the object list.
    /// </summary>
    private IntPtr[] ObjectsOf(IntPtr page)
    {
        var objs = new IntPtr[_lib.FPDFPage_CountObjects(page)];
        for (int i = 0; i < objs.Length; i++) objs[i] = _lib.FPDFPage_GetObject(page, i);
        return objs;
    }

    /// <summary>
    /// Falls back to identity when PDFium can't report the object's matrix.
    /// </summary>
    private Affine MatrixOf(IntPtr obj) =>
        _lib.FPDFPageObj_GetMatrix(obj, out var m) ? new Affine(m.A, m.B, m.C, m.D, m.E, m.F) : Affine.Identity;

    /// <summary>写回用的计划：PDFium 数出的顶层对象类型（和内容流对号用），
    /// 要移动的对象所在的坐标系（对象空间 → 页面），页面 → 显示的矩阵。</summary>
    public (List<int> inline, Dictionary<int, Affine> display, Affine toDisplay) PagePlan(int pageIndex, IEnumerable<int>? moved = null) =>
        WithPage(pageIndex, page =>
        {
            // kinds[i] is the PDFium type of object i, for matching objects against the content
            // stream. display holds entries only for requested indices that are in range; other
            // indices are ignored.
            var objs = ObjectsOf(page);
            var kinds = objs.Select(o => _lib.FPDFPageObj_GetType(o)).ToList();
            var display = new Dictionary<int, Affine>();
            foreach (int i in moved ?? Enumerable.Empty<int>())
                if (i >= 0 && i < objs.Length) display[i] = MatrixOf(objs[i]);
            return (kinds, display, Display(page).toDisplay);
        });

    /// <summary>这一页各候选字体的字体表：字码映射来自 PDF 字体字典，粗斜体按 PDFium 读出的字体。</summary>
    public Dictionary<string, PdfFontTable> ReadFonts(int pageIndex, IReadOnlyList<FontCandidates> fonts) =>
        WithPage(pageIndex, page =>
        {
            // Keyed by resource name, so a later candidate with the same Res replaces an earlier
            // one. Candidates pointing past the object count, or at an object with no font, are
            // skipped.
            var result = new Dictionary<string, PdfFontTable>();
            int n = _lib.FPDFPage_CountObjects(page);
            foreach (var c in fonts)
            {
                if (c.Object < 0 || c.Object >= n) continue;
                var obj = _lib.FPDFPage_GetObject(page, c.Object);
                var font = _lib.FPDFTextObj_GetFont(obj);
                if (font == IntPtr.Zero) continue;
                int flags = _lib.FPDFFont_GetFlags(font);
                string name = c.BaseName.ToLowerInvariant();
                var outlines = new Dictionary<int, System.Windows.Media.Geometry>();
                var widths = new Dictionary<int, double>();
                // Outlines and widths are read only for code points in the candidate's map.
                // Missing ones are left out, and TryGet later substitutes a null outline and half
                // an em of width.
                foreach (int cp in c.Map.Keys)
                {
                    if (GlyphOutline(font, cp) is { } g) outlines[cp] = g;
                    if (_lib.FPDFFont_GetGlyphWidth(font, cp, 1) is { } w) widths[cp] = w;
                }
                // Bold if the weight is 600 or more, ForceBold is set, or the lower-cased base
                // name contains "bold". Italic comes from the flag or from the name alone, so a
                // name ending in "-BoldOblique" gives both.
                result[c.Res] = new PdfFontTable(c.Map, c.CodeBytes, outlines, widths)
                {
                    ResName = c.Res,
                    BaseName = c.BaseName,
                    Object = c.Object,
                    // FontDescriptor /Flags: bit 7 Italic, bit 19 ForceBold
                    Bold = _lib.FPDFFont_GetWeight(font) >= 600 || (flags & 0x40000) != 0 || name.Contains("bold"),
                    Italic = (flags & 0x40) != 0 || name.Contains("italic") || name.Contains("oblique"),
                };
            }
            return result;
        });

    /// <summary>一个字的轮廓，1 个字号单位、y 向上；没有轮廓（空格等）为 null。</summary>
    private System.Windows.Media.Geometry? GlyphOutline(IntPtr font, int codePoint)
    {
        // The path is requested at size 1, so the outline comes out in font-size units.
        var path = _lib.FPDFFont_GetGlyphPath(font, codePoint, 1);
        // A null path and a path with no segments both yield no outline.
        int n = path == IntPtr.Zero ? 0 : _lib.FPDFGlyphPath_CountGlyphSegments(path);
        if (n <= 0) return null;
        var geometry = new System.Windows.Media.StreamGeometry();
        using (var ctx = geometry.Open())
        {
            var bezier = new List<System.Windows.Point>(3);
            // Segments are fed in order. A move starts a new closed, filled figure and a line adds
            // a straight edge. Curve points are buffered until three arrive, then form one cubic
            // segment: two control points and an end point.
            for (int i = 0; i < n; i++)
            {
                var seg = _lib.FPDFGlyphPath_GetGlyphPathSegment(path, i);
                if (!_lib.FPDFPathSegment_GetPoint(seg, out float x, out float y)) continue;
                var pt = new System.Windows.Point(x, y);
                switch (_lib.FPDFPathSegment_GetType(seg))
                {
                    case PdfiumLibrary.FPDF_SEGMENT_MOVETO: ctx.BeginFigure(pt, true, true); break;
                    case PdfiumLibrary.FPDF_SEGMENT_LINETO: ctx.LineTo(pt, false, false); break;
                    case PdfiumLibrary.FPDF_SEGMENT_BEZIERTO:
                        bezier.Add(pt);
                        if (bezier.Count == 3) { ctx.BezierTo(bezier[0], bezier[1], bezier[2], false, false); bezier.Clear(); }
                        break;
                }
            }
        }
        // Nonzero fill keeps overlapping contours solid. Freeze makes the geometry immutable,
        // which lets WPF use it from other threads.
        geometry.FillRule = System.Windows.Media.FillRule.Nonzero;
        geometry.Freeze();
        return geometry;
    }

    /// <summary>
    /// 这一页按 edits 改过的样子：对象表（显示坐标）和 pixelsPerPoint 下的渲染图（0 = 不渲染）。
    /// 编辑只施加在这次载入的页上，文件不动。
    /// </summary>
    public PageObjectSnapshot Snapshot(int pageIndex, PageObjectEdits? edits, double pixelsPerPoint) =>
        WithPage(pageIndex, page =>
        {
            var (toDisplay, width, height) = Display(page);
            var objs = ObjectsOf(page);
            var removed = new HashSet<int>(edits?.Removed ?? Enumerable.Empty<int>());
            // Each replaced paragraph is laid out once and reused both for the object list and for
            // drawing.
            var layouts = (edits?.Replaced ?? new List<TextReplacement>()).Select(rp => (rp, lay: ParagraphLayout.Layout(rp))).ToList();
            // Source objects and the objects a layout drops join the removed set, so they vanish
            // from both the list and the render.
            foreach (var (rp, lay) in layouts) { removed.UnionWith(rp.Sources); removed.UnionWith(lay.Dropped); }

            var texts = new List<PageObjectInfo>();
            var others = new List<PageObjectInfo>();
            // The text page is needed only to read object text. If it fails to load, every run's
            // Text is an empty string.
            IntPtr tp = _lib.FPDFText_LoadPage(page);
            try
            {
                for (int i = 0; i < objs.Length; i++)
                {
                    if (removed.Contains(i)) continue;
                    // Objects without bounds are left out of the list but still render.
                    if (!_lib.FPDFPageObj_GetBounds(objs[i], out float l, out float b, out float r, out float t)) continue;
                    // The move is applied before page → display, so the box shows where the moved
                    // object will land.
                    var move = edits != null && edits.Transforms.TryGetValue(i, out var m) ? m : Affine.Identity;
                    var box = (move * toDisplay).MapBox(new PdfBox(l, b, r, t));
                    var kind = KindOf(_lib.FPDFPageObj_GetType(objs[i]));
                    TextRunInfo? run = null;
                    ParaHint? hint = null;
                    TextReplacement? saved = null;
                    if (kind == PageObjectKind.Text)
                    {
                        var font = _lib.FPDFTextObj_GetFont(objs[i]);
                        int flags = font != IntPtr.Zero ? _lib.FPDFFont_GetFlags(font) : 0;
                        // Combined object → display matrix; its translation is the text origin in
                        // display space.
                        var tm = MatrixOf(objs[i]) * toDisplay;
                        // Font size is scaled by the length of the matrix's vertical column. C = 0
                        // and D = -2 give scale 2, so a 12 pt object reports 24 pt.
                        double scale = Math.Sqrt(tm.C * tm.C + tm.D * tm.D);   // vertical: Tz only narrows
                        run = new TextRunInfo
                        {
                            Text = tp != IntPtr.Zero ? _lib.FPDFTextObj_GetText(objs[i], tp) : "",
                            FontName = font != IntPtr.Zero ? _lib.FPDFFont_GetBaseFontName(font) : "",
                            FontSize = _lib.FPDFTextObj_GetFontSize(objs[i]) * scale,
                            Color = _lib.FPDFPageObj_GetFillColor(objs[i]) & 0xFFFFFF,
                            Monospace = (flags & 0x1) != 0,
                            Serif = (flags & 0x2) != 0,
                            Italic = (flags & 0x40) != 0,
                            Bold = font != IntPtr.Zero && (_lib.FPDFFont_GetWeight(font) >= 600 || (flags & 0x40000) != 0),
                            OriginX = tm.E,
                            OriginY = tm.F,
                            Upright = Math.Abs(tm.B) < 1e-6 && Math.Abs(tm.C) < 1e-6 && tm.A > 0 && tm.D < 0,   // display y runs down
                        };
                        (hint, saved) = HintOf(objs[i], toDisplay);
                    }
                    // Large compares the display box's area with LargeAreaRatio of the page's
                    // display area.
                    var info = new PageObjectInfo
                    {
                        Index = i, Kind = kind, Bounds = box, Run = run, Hint = hint, SavedText = saved,
                        Large = (box.X1 - box.X0) * (box.Y1 - box.Y0) >= LargeAreaRatio * width * height,
                    };
                    (kind == PageObjectKind.Text ? texts : others).Add(info);
                }
            }
            finally { if (tp != IntPtr.Zero) _lib.FPDFText_ClosePage(tp); }

            // Text is grouped in object order and groups sharing a hint are merged. Non-text
            // objects are then interleaved back by index, and replacements and insertions are
            // appended after that without an Index.
            var list = MergeHinted(GroupParagraphs(texts).ToList()).Concat(others).OrderBy(o => o.Index).ToList();
            int g = 0;
            // The first replacement gets group 1000000, the second 1000001, and so on.
            foreach (var (rp, lay) in layouts)
                list.Add(new PageObjectInfo { ReplaceId = rp.Id, Kind = PageObjectKind.Text, Bounds = lay.Bounds, Group = ReplacedGroupBase + g++ });
            // An inserted image's box is the unit square carried through its matrix and then into
            // display space.
            foreach (var img in edits?.Inserted ?? new List<InsertedImage>())
                list.Add(new PageObjectInfo { InsertId = img.Id, Kind = PageObjectKind.Image, Bounds = (img.Matrix * toDisplay).MapBox(new PdfBox(0, 0, 1, 1)) });

            // A pixelsPerPoint of 0 or less keeps this empty bitmap and skips every page mutation.
            var bitmap = new PdfRawBitmap(Array.Empty<byte>(), 0, 0);
            if (pixelsPerPoint > 0)
            {
                // 删掉的对象移出这一页，移动的对象就地变换，再画替换的段落和插入的图片。
                // 移出的对象画完才销毁：重画的段落可能还要用它们的字体。
                var taken = removed.Where(i => i >= 0 && i < objs.Length)
                    .Where(i => _lib.FPDFPage_RemoveObject(page, objs[i])).Select(i => objs[i]).ToList();
                // Only objects still on the page are transformed. The edit matrix is applied in
                // page space on top of the object's own matrix.
                foreach (var (i, m) in edits?.Transforms ?? new Dictionary<int, Affine>())
                    if (i >= 0 && i < objs.Length && !removed.Contains(i))
                        _lib.FPDFPageObj_Transform(objs[i], m.A, m.B, m.C, m.D, m.E, m.F);
                // kept is the object list after removal. DrawParagraph uses it to work out where
                // new text goes.
                var kept = ObjectsOf(page);
                try
                {
                    // Paragraphs are drawn before images, so images added to the page end up above
                    // the new text.
                    foreach (var (rp, lay) in layouts) DrawParagraph(page, kept, objs, rp, lay, toDisplay);
                    foreach (var img in edits?.Inserted ?? new List<InsertedImage>()) DrawImage(page, img);
                    // Pixel size is the display size times the scale, rounded, and at least 1 each
                    // way: 612 × 1.5 → 918.
                    bitmap = Render(page, Math.Max(1, (int)Math.Round(width * pixelsPerPoint)), Math.Max(1, (int)Math.Round(height * pixelsPerPoint)));
                }
                finally { foreach (var o in taken) _lib.FPDFPageObj_Destroy(o); }
            }
            return new PageObjectSnapshot
            {
                Width = width, Height = height, UserToDisplay = toDisplay, Objects = list, Bitmap = bitmap,
            };
        });

    /// <summary>本程序写进去的段落提示（/DeftText 标记的 /DeftPara 参数）：v2 是排版提示，旧的 v1 是整段文字。</summary>
    private (ParaHint?, TextReplacement?) HintOf(IntPtr obj, Affine toDisplay)
    {
        // The first mark with the tag and a string parameter decides both results. A tagged mark
        // without the parameter is passed over.
        int marks = _lib.FPDFPageObj_CountMarks(obj);
        for (int m = 0; m < marks; m++)
        {
            var mark = _lib.FPDFPageObj_GetMark(obj, m);
            if (mark == IntPtr.Zero || _lib.FPDFPageObjMark_GetName(mark) != SavedParagraph.Tag) continue;
            var data = _lib.FPDFPageObjMark_GetParamStringValue(mark, SavedParagraph.Key);
            if (data != null) return (SavedParagraph.DecodeHint(data, toDisplay), SavedParagraph.Decode(data, toDisplay));
        }
        return (null, null);
    }

    /// <summary>把重排好的段落画成 PDFium 文字对象：有 PDF 字体用原字体的字码，其它按字体文件载入。</summary>
    private void DrawParagraph(IntPtr page, IntPtr[] objs, IntPtr[] original, TextReplacement rp, ParagraphLayoutResult layout, Affine toDisplay)
    {
        // The anchor is an original object number; the new text goes where it stood among the
        // objects still on the page.
        var anchor = AnchorOf(original, rp, layout, toDisplay);
        // a is the anchor's original object number. at counts the originals before the anchor that
        // are still on the page. With originals [A,B,C,D], B removed and anchor D, a = 3 and at =
        // 2. Without an anchor, at is -1 and new objects are appended.
        int a = anchor == IntPtr.Zero ? -1 : Array.IndexOf(original, anchor);
        var onPage = new HashSet<IntPtr>(objs);
        int at = a < 0 ? -1 : original.Take(a).Count(onPage.Contains);
        var toUser = toDisplay.Invert();
        // Runs marked Kept are still on the page as original objects and are not drawn again.
        foreach (var run in layout.Runs.Where(r => !r.Kept))
        {
            // A run tied to a PDF font borrows the font from that original object, which may
            // already be off the page but is not yet destroyed. Otherwise a font file is loaded.
            // Runs without a usable font are skipped.
            var font = run.Face.Pdf is { Object: var k } && k >= 0 && k < original.Length
                ? _lib.FPDFTextObj_GetFont(original[k]) : FontFor(run);
            if (font == IntPtr.Zero) continue;
            var st = run.Style;
            foreach (var (txt, x) in Pieces(run))
            {
                var obj = _lib.FPDFPageObj_CreateTextObj(_doc, font, (float)st.FontSize);
                if (obj == IntPtr.Zero) continue;
                // PDF fonts get raw character codes through the table, and characters without a
                // code are dropped. Loaded fonts take Unicode text.
                if (run.Face.Pdf is { } table) _lib.FPDFText_SetCharcodes(obj, CodesOf(table, txt));
                else _lib.FPDFText_SetText(obj, txt);
                _lib.FPDFPageObj_SetFillColor(obj, st.Color);
                // Composed in the order applied: horizontal scale plus an optional shear for fake
                // italic, then a y flip and a move to the piece's x on the baseline in display
                // space, then display → page.
                var m = new Affine(st.Scale, 0, run.Face.FakeItalic ? 0.2126 : 0, 1, 0, 0)
                      * new Affine(1, 0, 0, -1, x, run.Baseline) * toUser;
                _lib.FPDFPageObj_Transform(obj, m.A, m.B, m.C, m.D, m.E, m.F);
                // Each successful insert advances at, so pieces keep their drawing order. If index
                // insertion fails, the object is appended at the end instead.
                if (at < 0 || !_lib.FPDFPage_InsertObjectAtIndex(page, obj, at++)) _lib.FPDFPage_InsertObject(page, obj);
            }
        }
        // Underline and strike-through as filled rectangles, as the save writes them.
        foreach (var d in layout.Decorations.Where(d => !d.Kept))
        {
            // The rectangle is built in display coordinates and centred on d.Y: thickness 1 at Y
            // 100 spans 99.5 to 100.5. It is then transformed into page space.
            var obj = _lib.FPDFPageObj_CreateNewRect((float)d.X0, (float)(d.Y - d.Thickness / 2), (float)(d.X1 - d.X0), (float)d.Thickness);
            if (obj == IntPtr.Zero) continue;
            _lib.FPDFPath_SetDrawMode(obj, PdfiumLibrary.FPDF_FILLMODE_WINDING, false);
            _lib.FPDFPageObj_SetFillColor(obj, d.Style.Color);
            _lib.FPDFPageObj_Transform(obj, toUser.A, toUser.B, toUser.C, toUser.D, toUser.E, toUser.F);
            if (at < 0 || !_lib.FPDFPage_InsertObjectAtIndex(page, obj, at++)) _lib.FPDFPage_InsertObject(page, obj);
        }
    }

    /// <summary>系统字体的 run 的字体：按文件载入，每个文件载入一次。</summary>
    private IntPtr FontFor(LayoutRun run)
    {
        var file = run.Face.File;
        // Cached per path. A missing file or a failed load returns zero and is not cached, so it
        // is tried again on the next call.
        if (_fonts.TryGetValue(file, out var f)) return f;
        f = File.Exists(file) ? _lib.FPDFText_LoadFont(_doc, File.ReadAllBytes(file), PdfiumLibrary.FPDF_FONT_TRUETYPE, true) : IntPtr.Zero;
        if (f != IntPtr.Zero) _fonts[file] = f;
        return f;
    }

    /// <summary>插入的图片画成 PDFium 图片对象（单位正方形经 img.Matrix 落到页面上）。</summary>
    private void DrawImage(IntPtr page, InsertedImage img)
    {
        // The decoded pixels are pinned because the PDFium bitmap wraps the array directly, with 4
        // bytes per pixel per row.
        var (bgra, w, h) = PdfObjectWriter.DecodeForPreview(img);
        var pin = GCHandle.Alloc(bgra, GCHandleType.Pinned);
        try
        {
            var bitmap = _lib.FPDFBitmap_CreateEx(w, h, PdfiumLibrary.FPDFBitmap_BGRA, pin.AddrOfPinnedObject(), w * 4);
            if (bitmap == IntPtr.Zero) return;
            try
            {
                var obj = _lib.FPDFPageObj_NewImageObj(_doc);
                if (obj == IntPtr.Zero) return;
                var m = img.Matrix;
                // If the bitmap or matrix can't be set, the object was never attached and is
                // destroyed here. Once inserted, it belongs to the page.
                if (!_lib.FPDFImageObj_SetBitmap(obj, bitmap) || !_lib.FPDFImageObj_SetMatrix(obj, m.A, m.B, m.C, m.D, m.E, m.F))
                {
                    _lib.FPDFPageObj_Destroy(obj);
                    return;
                }
                _lib.FPDFPage_InsertObject(page, obj);
            }
            finally { _lib.FPDFBitmap_Destroy(bitmap); }
        }
        finally { pin.Free(); }
    }

    private PdfRawBitmap Render(IntPtr page, int w, int h)
    {
        // checked makes an oversized render throw OverflowException instead of allocating a
        // wrapped size.
        var pixels = new byte[checked(w * h * 4)];
        var pin = GCHandle.Alloc(pixels, GCHandleType.Pinned);
        try
        {
            var bitmap = _lib.FPDFBitmap_CreateEx(w, h, PdfiumLibrary.FPDFBitmap_BGRA, pin.AddrOfPinnedObject(), w * 4);
            if (bitmap == IntPtr.Zero) throw new OutOfMemoryException();
            try
            {
                // Pre-filled with opaque white, since PDFium draws page content over what is
                // already in the bitmap.
                _lib.FPDFBitmap_FillRect(bitmap, 0, 0, w, h, 0xFFFFFFFF);
                // Annotations are drawn unless the document's metadata turned them off at open.
                _lib.FPDF_RenderPageBitmap(bitmap, page, 0, 0, w, h, 0, _hideDeftAnnots ? 0 : PdfiumLibrary.FPDF_ANNOT);
            }
            finally { _lib.FPDFBitmap_Destroy(bitmap); }
        }
        finally { pin.Free(); }
        return new PdfRawBitmap(pixels, w, h);
    }

    /// <summary>
    /// 描画済み範囲を文字サイズぶん広げた領域の手前に来るオブジェクトを返す。
    /// 見つからないときは IntPtr.Zero。
    /// </summary>
    private IntPtr AnchorOf(IntPtr[] objs, TextReplacement rp, ParagraphLayoutResult layout, Affine toDisplay)
    {
        // An anchor is sought only when the replacement knows its page, the layout dropped objects
        // and something was actually drawn.
        if (rp.Page == null || layout.Dropped.Count == 0 || layout.DrawnBounds is not PdfBox drawn)
            return IntPtr.Zero;
        // The drawn area is widened by one font size on every side before mapping it to page
        // space. Drawn (100,200)-(300,260) at 12 pt becomes (88,188)-(312,272).
        double pad = rp.FontSize;
        var area = toDisplay.Invert().MapBox(new PdfBox(
            (float)(drawn.X0 - pad), (float)(drawn.Y0 - pad),
            (float)(drawn.X1 + pad), (float)(drawn.Y1 + pad)));
        // InsertBefore returns an original object number; anything outside the array means no
        // anchor.
        int at = rp.Page.InsertBefore(layout.Dropped, area);
        if (at < 0 || at >= objs.Length) return IntPtr.Zero;
        return objs[at];
    }

    /// <summary>
    /// 行を出力する断片。自然な字送りならまとめて 1 つ、そうでなければ文字
    /// (サロゲートペアは 2 文字で 1 つ) ごとに位置を付けて返す。
    /// </summary>
    internal static IEnumerable<(string, double)> Pieces(LayoutRun run)
    {
        // Natural runs go out as a single piece at run.X.
        if (run.Natural)
        {
            yield return (run.Text, run.X);
            yield break;
        }
        // Xs is indexed by UTF-16 position. For "a", a surrogate pair, then "b", the pieces sit at
        // Xs[0], Xs[1] and Xs[3]. A high surrogate at the very end goes out on its own.
        for (int i = 0; i < run.Text.Length; i++)
        {
            int len = char.IsHighSurrogate(run.Text[i]) && i + 1 < run.Text.Length ? 2 : 1;
            yield return (run.Text.Substring(i, len), run.Xs[i]);
            i += len - 1;
        }
    }

    /// <summary>
    /// PDF へ出す文字コード列。グリフが見つからない文字はそのまま落とす。
    /// </summary>
    internal static uint[] CodesOf(PdfFontTable t, string text)
    {
        // Surrogate pairs are joined into one code point before lookup. With only 'A' mapped,
        // "AxA" yields two codes.
        var codes = new List<uint>(text.Length);
        for (int i = 0; i < text.Length; i++)
        {
            int cp = char.IsHighSurrogate(text[i]) && i + 1 < text.Length
                ? char.ConvertToUtf32(text[i], text[++i])
                : text[i];
            if (t.TryGet(cp, out var glyph)) codes.Add(glyph.Code);
        }
        return codes.ToArray();
    }

    private static IEnumerable<PageObjectInfo> MergeHinted(
        System.Collections.Generic.List<PageObjectInfo> grouped)
    {
        // remap sends every group belonging to one hint to the smallest of those group numbers.
        var remap = new System.Collections.Generic.Dictionary<int, int>();
        foreach (var hint in grouped.Where(o => o.Hint != null)
                                    .Select(o => o.Hint)
                                    .Distinct())
        {
            var b = hint!.Bounds;
            // A group qualifies if any member carries this hint, or if every member's box centre
            // lies inside the hint's bounds widened by 1 on each side.
            var groups = grouped.GroupBy(g => g.Group)
                                .Where(g => g.Any(o => ReferenceEquals(o.Hint, hint)) || g.All(o =>
                                    (o.Bounds.X0 + o.Bounds.X1) / 2f >= b.X0 - 1f &&
                                    (o.Bounds.X0 + o.Bounds.X1) / 2f <= b.X1 + 1f &&
                                    (o.Bounds.Y0 + o.Bounds.Y1) / 2f >= b.Y0 - 1f &&
                                    (o.Bounds.Y0 + o.Bounds.Y1) / 2f <= b.Y1 + 1f))
                                .Select(g => g.Key)
                                .ToList();
            // A hint that covers only one group changes nothing.
            if (groups.Count < 2) continue;
            int keep = groups.Min();
            foreach (int g in groups) remap[g] = keep;
        }
        // Without merges the grouping passes through as it is. Otherwise only remapped objects are
        // copied, with the merged group number.
        if (remap.Count == 0) return grouped;
        return grouped
            .Select(o => remap.TryGetValue(o.Group, out var g) && g != o.Group
                ? new PageObjectInfo
                {
                    Index = o.Index, Kind = o.Kind, Bounds = o.Bounds,
                    Run = o.Run, Hint = o.Hint, SavedText = o.SavedText, Group = g
                }
                : o);
    }

    /// <summary>
    /// Walks text objects in content order and numbers each one's paragraph group. A new group
    /// starts whenever an object neither continues the current line nor reads as the paragraph's
    /// next line. Display y runs down, so a following line has a larger Y0.
    /// </summary>
    private static IEnumerable<PageObjectInfo> GroupParagraphs(List<PageObjectInfo> texts)
    {
        int group = -1;
        int lines = 0;
        double step = 0;
        double lastSize = 0;
        PdfBox para = default, line = default;
        var lineText = new System.Text.StringBuilder();
        foreach (var t in texts)
        {
            var b = t.Bounds;
            double h = Math.Max(1, b.Y1 - b.Y0);
            bool inParagraph = false;
            if (group >= 0)
            {
                double lineHeight = Math.Max(1, line.Y1 - line.Y0);
                bool sameLine = Math.Min(line.Y1, b.Y1) - Math.Max(line.Y0, b.Y0)
                    >= 0.5 * Math.Min(lineHeight, h)
                    && b.X0 <= line.X1 + 2 * lineHeight && b.X1 >= line.X0 - 2 * lineHeight;
                double sep = b.Y0 - line.Y0;
                double fs = t.Run?.FontSize ?? 0;
                bool sized = fs > 0 && lastSize > 0;
                bool nextLine = !sameLine
                    && b.Y0 >= line.Y0 + 0.5 * lineHeight
                    && b.Y0 <= line.Y1 + 1.5 * lineHeight
                    && b.X0 < para.X1
                    && (b.X1 > para.X0 - (lines == 1 ? 3 * lineHeight : 0))
                    && Math.Abs(h - lineHeight) <= 0.5 * Math.Max(h, lineHeight)
                    && (!sized || Math.Abs(fs - lastSize) <= 0.2 * Math.Max(fs, lastSize));
                // Regular means nearly the same size: within 8% of font size when both sizes are
                // known, otherwise within 15% of box height.
                bool regular = sized
                    ? Math.Abs(fs - lastSize) <= 0.08 * Math.Max(fs, lastSize)
                    : Math.Abs(h - lineHeight) <= 0.15 * Math.Max(h, lineHeight);
                // A gap wider than 1.2 line heights is accepted only for regular sizing and, once
                // two lines exist, a top-to-top step within 0.2 line heights of the previous one.
                if (nextLine && b.Y0 > line.Y1 + 1.2 * lineHeight
                    && ((lines >= 2 && Math.Abs(sep - step) > 0.2 * lineHeight) || !regular))
                    nextLine = false;
                // After two lines, a short previous line followed by an indented one marks the
                // start of a new paragraph.
                if (nextLine && lines >= 2 && line.X1 < para.X1 - 2 * lineHeight
                    && b.X0 > para.X0 + 0.8 * lineHeight)
                    nextLine = false;
                // A previous line ending in dot leaders and a page number is treated as a
                // table-of-contents entry, so the object after it starts a new group.
                if (nextLine && TocLine.IsMatch(lineText.ToString()))
                    nextLine = false;
                inParagraph = sameLine || nextLine;
                if (inParagraph)
                {
                    // step records the top-to-top distance between the last two lines, which the
                    // gap check above compares against.
                    if (nextLine) { lines++; step = sep; lineText.Clear(); }
                    lineText.Append(t.Run?.Text);
                    line = sameLine ? Union(line, b) : b;
                    para = Union(para, b);
                }
            }
            if (!inParagraph)
            {
                // The object opens a new group as a one-line paragraph whose line and paragraph
                // boxes are its own box.
                group++;
                lines = 1;
                step = 0;
                line = para = b;
                lineText.Clear().Append(t.Run?.Text);
            }
            // lastSize carries over into the next group, so the first object of a new paragraph is
            // still compared with the previous text.
            if (t.Run != null) lastSize = t.Run.FontSize;
            yield return new PageObjectInfo
            {
                Index = t.Index, Kind = t.Kind, Bounds = t.Bounds,
                Run = t.Run, Hint = t.Hint, SavedText = t.SavedText, Group = group
            };
        }
    }

    /// <summary>
    /// Smallest box covering both a and b.
    /// </summary>
    private static PdfBox Union(PdfBox a, PdfBox b) =>
        new(Math.Min(a.X0, b.X0), Math.Min(a.Y0, b.Y0),
            Math.Max(a.X1, b.X1), Math.Max(a.Y1, b.Y1));

    /// <summary>
    /// 点線などの後にページ番号が続く目次行。
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex TocLine = new(
        @"(\.{4,}|…{2,}|·{4,})\s*[0-9IVXLivxl]+\s*$",
        System.Text.RegularExpressions.RegexOptions.Compiled);

    /// <summary>
    /// Types other than text, path, image and form report Other.
    /// </summary>
    private static PageObjectKind KindOf(int type) => type switch
    {
        (int)FpdfPageObjType.FPDF_PAGEOBJ_TEXT => PageObjectKind.Text,
        (int)FpdfPageObjType.FPDF_PAGEOBJ_PATH => PageObjectKind.Path,
        (int)FpdfPageObjType.FPDF_PAGEOBJ_IMAGE => PageObjectKind.Image,
        (int)FpdfPageObjType.FPDF_PAGEOBJ_FORM => PageObjectKind.Form,
        _ => PageObjectKind.Other
    };
}

/// <summary>一页上一种 PDF 字体的字表：Unicode → 字码（按 PDF 字体字典读出的映射），用来拿原字体写新文字。</summary>
public sealed class PdfFontTable
{
    /// <summary>字码、字的轮廓（1 个字号单位、y 向上，可能为 null）和字宽（字号的倍数）。</summary>
    public readonly record struct Glyph(uint Code, System.Windows.Media.Geometry? Geometry, double Width);

    private readonly IReadOnlyDictionary<int, uint> _codes;
    private readonly IReadOnlyDictionary<int, System.Windows.Media.Geometry> _outlines;
    private readonly IReadOnlyDictionary<int, double> _widths;
    private readonly int _codeBytes;

    public PdfFontTable(IReadOnlyDictionary<int, uint> codes, int codeBytes,
        IReadOnlyDictionary<int, System.Windows.Media.Geometry> outlines, IReadOnlyDictionary<int, double> widths)
    {
        _codes = codes;
        _outlines = outlines;
        _widths = widths;
        // Clamped so a zero or negative byte count still writes one byte per code.
        _codeBytes = Math.Max(1, codeBytes);
    }

    /// <summary>页面 /Font 资源里的名字（不带 /）。</summary>
    public string ResName { get; init; } = "";
    /// <summary>去掉子集前缀的 BaseFont。</summary>
    public string BaseName { get; init; } = "";
    public bool Bold { get; init; }
    public bool Italic { get; init; }
    /// <summary>页面上第一个用这个字体的对象（PDFium 对象号）：重画时从它取字体。</summary>
    internal int Object { get; init; } = -1;
    /// <summary>有字码的字数。</summary>
    public int Count => _codes.Count;

    /// <summary>
    /// glyph is always filled in. For an unmapped code point the result is false and the code is
    /// the default 0, so callers must check the return value.
    /// </summary>
    public bool TryGet(int codePoint, out Glyph glyph)
    {
        bool ok = _codes.TryGetValue(codePoint, out var code);
        // A glyph PDFium gives no width for is measured as half an em.
        glyph = new Glyph(code, _outlines.GetValueOrDefault(codePoint), _widths.TryGetValue(codePoint, out var w) ? w : 0.5);
        return ok;
    }

    /// <summary>字码串写成 TJ/Tj 用的十六进制串，每个字码按字体的字码字节数。</summary>
    public string Hex(IEnumerable<uint> codes)
    {
        var sb = new StringBuilder("<");
        // One-byte codes get two hex digits, others two digits per byte: [0x41, 0x42] becomes
        // <4142> with one byte and <00410042> with two.
        foreach (var c in codes) sb.Append(c.ToString(_codeBytes == 1 ? "X2" : "X" + _codeBytes * 2));
        return sb.Append('>').ToString();
    }
}

/// <summary>一页对象编辑视图的快照：显示尺寸（点）、页面 → 显示的矩阵、对象表（显示坐标）和渲染图。</summary>
public sealed class PageObjectSnapshot
{
    /// <summary>
    /// Display size in points after rotation, so a quarter-turned page swaps the page's width and
    /// height.
    /// </summary>
    public double Width { get; init; }
    public double Height { get; init; }
    public Affine UserToDisplay { get; init; }
    public IReadOnlyList<PageObjectInfo> Objects { get; init; } = Array.Empty<PageObjectInfo>();
    public PdfRawBitmap Bitmap { get; init; } = new(Array.Empty<byte>(), 0, 0);
}
