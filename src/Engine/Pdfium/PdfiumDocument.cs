/*
 * This class wraps one PDFium document that PDFium reads through a callback on an open file
 * handle. Every operation takes the shared library's Sync lock. Page handles are loaded lazily
 * into the _pages cache and stay there until ClearCache or Dispose. Page-space coordinates go
 * through Frame into display space. Text extraction runs Chars, then Tables when structure is
 * wanted, then PdfiumLayout.BuildLines and XyCut to form blocks. The form-fill environment is
 * created on first use, and the pages attached to it are detached before they are closed. Open
 * acquires the library, Dispose releases it, and the file handle and unmanaged callback struct are
 * owned by this object.
 */
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;
using PdfAnnotator.Engine.Win32;

namespace PdfAnnotator.Engine.Pdfium;

/// <summary>
/// PDFium 上的 <see cref="IPdfEngineDocument"/>。文件经自定义读取回调按需读，不整份进内存；
/// 所有调用都持有所分配那份 DLL 的 Sync。坐标一律换成显示方向（按 /Rotate 转过、原点左上、Y 向下）。
/// </summary>
internal sealed class PdfiumDocument : IPdfEngineDocument, IPdfImageRegionSource, IPdfRuledTableSource
{
    private readonly PdfiumLibrary _lib;
    private readonly SafeFileHandle _file;
    /// <summary>
    /// This GCHandle lets the native read callback reach the managed file handle through the Param
    /// pointer; it stays allocated until Dispose.
    /// </summary>
    private GCHandle _fileRef;
    /// <summary>
    /// This holds the unmanaged FpdfFileAccess struct that PDFium reads through for as long as the
    /// document is open.
    /// </summary>
    private nint _access;
    private nint _doc;
    /// <summary>表单环境，第一次渲染或读表单控件时才建。</summary>
    private nint _form, _formInfo;
    /// <summary>已挂进表单环境的页（控件要经它画，复选框、单选钮的状态要经它读）。</summary>
    private readonly HashSet<nint> _formPages = new();
    /// <summary>已载入的页；ClearCache 时关掉。</summary>
    private readonly Dictionary<int, nint> _pages = new();
    private bool _disposed;

    /// <summary>本程序写进 PDF 的标记（/DeftAnnots）由标记层画，渲染时不再画批注。</summary>
    private readonly bool _hideDeftAnnots;
    public int PageCount { get; }
    public bool HasOpenPassword { get; }
    public int SignatureCount { get; }
    /// <summary>整份改写（写入标记、旋转、表单）会让数字签名失效，带签名的文件不改写。</summary>
    public string? RewriteBlockReason => SignatureCount > 0 ? Localization.Loc.T("文件带数字签名，改写会让签名失效") : null;

    /// <summary>PDFium reads the file through this (also for <see cref="PdfObjectDocument"/>).</summary>
    internal static readonly FpdfGetBlock ReadBlock = (param, position, buffer, size) =>
    {
        // param is the pointer made from _fileRef in the constructor, so the target is always this
        // document's file handle.
        var file = (SafeFileHandle)GCHandle.FromIntPtr(param).Target!;
        // unsigned long 在 Windows 上只有 32 位，高位不可信。
        int want = (int)(uint)size;
        // A buffer is allocated for each call, and reading loops because RandomAccess.Read may
        // return fewer bytes than asked.
        var bytes = new byte[want];
        int done = 0;
        while (done < want)
        {
            int n = RandomAccess.Read(file, bytes.AsSpan(done), (long)(uint)position + done);
            // Hitting end of file (0) or a negative result returns 0, which tells PDFium the block
            // could not be read.
            if (n <= 0) return 0;
            done += n;
        }
        // The bytes are copied into PDFium's buffer only after the whole block has been read.
        Marshal.Copy(bytes, 0, buffer, want);
        return 1;
    };

    private PdfiumDocument(PdfiumLibrary lib, SafeFileHandle file, string path, string? password)
    {
        _lib = lib;
        _file = file;
        _fileRef = GCHandle.Alloc(file);
        _access = Marshal.AllocHGlobal(Marshal.SizeOf<FpdfFileAccess>());
        // The struct is copied into unmanaged memory once. ReadBlock is a static field, so the
        // function pointer taken from it stays valid for the process.
        Marshal.StructureToPtr(new FpdfFileAccess
        {
            FileLen = (nuint)RandomAccess.GetLength(file),
            GetBlock = Marshal.GetFunctionPointerForDelegate(ReadBlock),
            Param = GCHandle.ToIntPtr(_fileRef),
        }, _access, false);

        lock (_lib.Sync)
        {
            // 先不带密码打开；只有报"要密码"时才用给的密码再试。
            _doc = _lib.FPDF_LoadCustomDocument(_access, null);
            // The error is read immediately after the failed load, before any other PDFium call
            // can overwrite it.
            uint err = _doc == 0 ? _lib.FPDF_GetLastError() : 0;
            if (_doc == 0 && err == PdfiumLibrary.FPDF_ERR_PASSWORD && !string.IsNullOrEmpty(password))
            {
                _doc = _lib.FPDF_LoadCustomDocument(_access, password);
                err = _doc == 0 ? _lib.FPDF_GetLastError() : 0;
                // HasOpenPassword is true only when the file demanded a password and the supplied
                // one opened it.
                HasOpenPassword = _doc != 0;
            }
            if (_doc == 0)
            {
                // Dispose frees the access struct, GCHandle and file and releases the library
                // before the throw; Open checks file.IsClosed to avoid releasing them a second
                // time.
                Dispose();
                if (err == PdfiumLibrary.FPDF_ERR_PASSWORD) throw new PdfPasswordException(path);
                throw new InvalidDataException(string.Format(Localization.Loc.T("打不开 PDF（错误 {0}）"), err));
            }
            PageCount = _lib.FPDF_GetPageCount(_doc);
            // Only the length returned for the DeftAnnots metadata entry is compared, not its
            // text.
            _hideDeftAnnots = _lib.FPDF_GetMetaText(_doc, "DeftAnnots") > 2;
            // A negative signature count is clamped to 0, so RewriteBlockReason treats it as
            // unsigned.
            SignatureCount = Math.Max(0, _lib.FPDF_GetSignatureCount(_doc));
        }
    }

    /// <summary>
    /// The file opens read-only but lets other processes write or delete it. Ownership of the
    /// handle passes to the new document, which closes it on Dispose.
    /// </summary>
    public static PdfiumDocument Open(string path, string? password)
    {
        var file = File.OpenHandle(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        PdfiumLibrary lib;
        // If the library cannot be acquired, the just-opened file is closed before the exception
        // propagates.
        try { lib = PdfiumLibrary.Acquire(); }
        catch { file.Dispose(); throw; }
        try
        {
            return new PdfiumDocument(lib, file, path, password);
        }
        catch
        {
            // 构造里打不开文档时 Dispose 已还了库和文件；其它失败在这里还。
            if (!file.IsClosed)
            {
                file.Dispose();
                PdfiumLibrary.Release(lib);
            }
            throw;
        }
    }

    // ---------------- 页面与坐标 ----------------

    private nint Page(int pageIndex)
    {
        // Callers must already hold Sync; the returned handle stays cached and valid until
        // ClearCache or Dispose closes it.
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (pageIndex < 0 || pageIndex >= PageCount) throw new ArgumentOutOfRangeException(nameof(pageIndex));
        if (_pages.TryGetValue(pageIndex, out var page)) return page;
        page = _lib.FPDF_LoadPage(_doc, pageIndex);
        // The message shows the page number one-based.
        if (page == 0) throw new InvalidDataException(string.Format(Localization.Loc.T("第 {0} 页读不出来"), pageIndex + 1));
        _pages[pageIndex] = page;
        return page;
    }

    /// <summary>页面坐标（Y 向上）到显示坐标（按 /Rotate 转过，原点左上）。</summary>
    private readonly struct Frame
    {
        private readonly FsRectF _box;
        private readonly int _rotation;
        /// <summary>
        /// Without a bounding box, the frame falls back to a box at the origin with the page's
        /// width and height.
        /// </summary>
        public Frame(PdfiumLibrary lib, nint page)
        {
            if (!lib.FPDF_GetPageBoundingBox(page, out _box))
                _box = new FsRectF { Left = 0, Bottom = 0, Right = lib.FPDF_GetPageWidthF(page), Top = lib.FPDF_GetPageHeightF(page) };
            // The rotation is folded into 0–3 quarter turns clockwise; a negative value such as -1
            // becomes 3.
            _rotation = ((lib.FPDFPage_GetRotation(page) % 4) + 4) % 4;
        }

        /// <summary>
        /// Example with box Left 0, Bottom 0, Top 792: at rotation 0 the point (100, 50) maps to
        /// (100, 742); at rotation 1 it maps to (50, 100).
        /// </summary>
        public (float X, float Y) Map(double x, double y) => _rotation switch
        {
            1 => ((float)(y - _box.Bottom), (float)(x - _box.Left)),
            2 => ((float)(_box.Right - x), (float)(y - _box.Bottom)),
            3 => ((float)(_box.Top - y), (float)(_box.Right - x)),
            _ => ((float)(x - _box.Left), (float)(_box.Top - y)),
        };

        /// <summary>页面上按 angle（弧度，逆时针）走的字，在显示方向上是否自上而下（竖着）走。</summary>
        public bool RunsVertically(float angle) => Math.Abs(Math.Sin(angle + _rotation * Math.PI / 2)) > 0.7;

        /// <summary>
        /// Both corners are mapped and then sorted with min and max, because a rotation can swap
        /// which corner ends up top-left.
        /// </summary>
        public PdfBox Map(double left, double bottom, double right, double top)
        {
            var a = Map(left, bottom);
            var b = Map(right, top);
            return new PdfBox(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), Math.Max(a.X, b.X), Math.Max(a.Y, b.Y));
        }
    }

    /// <summary>持锁对一页做原始 pdfium 调用（库、文档、页句柄）。</summary>
    internal T WithPage<T>(int pageIndex, Func<PdfiumLibrary, nint, nint, T> body)
    {
        // The handles passed to body are valid only during the call; ClearCache or Dispose may
        // close the page afterwards.
        lock (_lib.Sync) return body(_lib, _doc, Page(pageIndex));
    }

    public PdfBox GetPageBounds(int pageIndex)
    {
        lock (_lib.Sync)
        {
            // 打开文档时逐页取尺寸：不载入页面（载入会解析整页内容并留在缓存里）。
            ObjectDisposedException.ThrowIf(_disposed, this);
            if (pageIndex < 0 || pageIndex >= PageCount) throw new ArgumentOutOfRangeException(nameof(pageIndex));
            // A page already loaded, or one whose size query fails, is measured from its handle
            // instead; the size query avoids loading the page.
            if (_pages.ContainsKey(pageIndex) || !_lib.FPDF_GetPageSizeByIndexF(_doc, pageIndex, out float w, out float h))
            {
                var page = Page(pageIndex);
                (w, h) = (_lib.FPDF_GetPageWidthF(page), _lib.FPDF_GetPageHeightF(page));
            }
            return new PdfBox(0, 0, w, h);
        }
    }

    // ---------------- 渲染 ----------------

    public PdfRawBitmap RenderPage(int pageIndex, double scale)
    {
        // Example: a 612×792 page at scale 2 renders as 1224×1584 pixels; each side is at least 1
        // pixel.
        var b = GetPageBounds(pageIndex);
        return RenderPage(pageIndex, Math.Max(1, (int)Math.Round(b.Width * scale)), Math.Max(1, (int)Math.Round(b.Height * scale)));
    }

    /// <summary>
    /// Annotations are drawn only when the file lacks the DeftAnnots marker; no extra rotation is
    /// applied.
    /// </summary>
    public PdfRawBitmap RenderPage(int pageIndex, int pixelWidth, int pixelHeight) =>
        Render(pageIndex, pixelWidth, pixelHeight, 0, _hideDeftAnnots ? 0 : PdfiumLibrary.FPDF_ANNOT);

    /// <summary>白底渲染成 BGRA；rotate 为顺时针四分之一圈数，flags 为 FPDF_* 渲染标志。</summary>
    internal PdfRawBitmap Render(int pageIndex, int pixelWidth, int pixelHeight, int rotate, int flags)
    {
        // The checked multiplication throws on overflow for huge sizes instead of allocating a
        // wrong length; each pixel takes 4 bytes.
        var pixels = new byte[checked(pixelWidth * pixelHeight * 4)];
        // The array is pinned so PDFium writes straight into it, and it is unpinned only after the
        // bitmap is destroyed.
        var pin = GCHandle.Alloc(pixels, GCHandleType.Pinned);
        try
        {
            lock (_lib.Sync)
            {
                var page = Page(pageIndex);
                // The stride is width times 4, so rows sit back to back with no padding.
                nint bitmap = _lib.FPDFBitmap_CreateEx(pixelWidth, pixelHeight, PdfiumLibrary.FPDFBitmap_BGRA,
                    pin.AddrOfPinnedObject(), pixelWidth * 4);
                // PDFium returns 0 when it cannot create the bitmap, and this is reported as out
                // of memory.
                if (bitmap == 0) throw new OutOfMemoryException();
                try
                {
                    // The bitmap is filled with opaque white first, because page rendering draws
                    // over the existing pixels.
                    _lib.FPDFBitmap_FillRect(bitmap, 0, 0, pixelWidth, pixelHeight, 0xFFFFFFFF);
                    _lib.FPDF_RenderPageBitmap(bitmap, page, 0, 0, pixelWidth, pixelHeight, rotate, flags);
                    // 页面渲染不画表单控件；控件和存下的值由表单环境画上去（没有表单的文件画不出东西）。
                    if (Form(page) != 0) _lib.FPDF_FFLDraw(_form, bitmap, page, 0, 0, pixelWidth, pixelHeight, rotate, flags);
                }
                finally { _lib.FPDFBitmap_Destroy(bitmap); }
            }
        }
        finally { pin.Free(); }
        return new PdfRawBitmap(pixels, pixelWidth, pixelHeight);
    }

    // ---------------- 文字 ----------------

    public PdfPageText? GetPageText(int pageIndex, bool includeStructuredText, bool includeChars)
    {
        lock (_lib.Sync)
        {
            var page = Page(pageIndex);
            var frame = new Frame(_lib, page);
            nint tp = _lib.FPDFText_LoadPage(page);
            // Null means PDFium could not build a text page, which is different from a page with
            // no text.
            if (tp == 0) return null;
            try
            {
                // 结构化时线框表格的每一格成一行（框即格子的框），版面把它单独排成一块；其余的字照常合行。
                var chars = Chars(tp, frame);
                // Without structured text, no tables are looked for and every character goes to
                // line building.
                var (grids, rest) = includeStructuredText ? Tables(page, frame, chars) : (new List<TableGrid>(), chars);
                // Only the characters outside tables are built into lines. Each table cell is then
                // appended as one ready-made line tagged with its table index t, and its text
                // joins the cell's lines with newlines.
                var lines0 = PdfiumLayout.BuildLines(rest);
                for (int t = 0; t < grids.Count; t++)
                    lines0.AddRange(grids[t].Cells.Select(c => new LLine
                    {
                        X0 = c.X0, Y0 = c.Y0, X1 = c.X1, Y1 = c.Y1, Table = t,
                        Text = string.Join("\n", c.Lines.Select(l => l.Text)),
                        Chars = c.Lines.SelectMany(l => l.Chars).ToList(),
                    }));
                var blocks = new List<PdfTextBlock>();
                // Each block's direction comes from its first line, and its box is the union of
                // its lines.
                foreach (var block in PdfiumLayout.XyCut(lines0))
                {
                    // Characters are converted with font details only when includeChars is set;
                    // otherwise the font lookups are skipped and an empty list is used.
                    var lines = block.Select(l => new PdfTextLine
                    {
                        Text = l.Text,
                        Bounds = new PdfBox(l.X0, l.Y0, l.X1, l.Y1),
                        Chars = includeChars ? l.Chars.Select(c => ToChar(tp, c)).ToList() : Array.Empty<PdfTextChar>(),
                    }).ToList();
                    blocks.Add(new PdfTextBlock
                    {
                        Kind = PdfTextBlockKind.Text,
                        Vertical = block[0].Vertical,
                        Bounds = new PdfBox(block.Min(l => l.X0), block.Min(l => l.Y0), block.Max(l => l.X1), block.Max(l => l.Y1)),
                        Lines = lines,
                    });
                }
                // Image boxes are appended after all text blocks and carry no lines.
                if (includeStructuredText)
                    foreach (var image in ImageBoxes(page, frame))
                        blocks.Add(new PdfTextBlock { Kind = PdfTextBlockKind.Image, Bounds = image });
                return new PdfPageText { Blocks = blocks };
            }
            finally { _lib.FPDFText_ClosePage(tp); }
        }
    }

    /// <summary>文字页的字符，显示坐标；取不到框的字形丢掉。</summary>
    private List<LChar> Chars(nint tp, Frame frame)
    {
        int n = _lib.FPDFText_CountChars(tp);
        var chars = new List<LChar>(Math.Max(0, n));
        // vertical carries over from the last glyph seen, and starts false for spaces that come
        // before any glyph.
        bool vertical = false;
        for (int i = 0; i < n; i++)
        {
            uint u = _lib.FPDFText_GetUnicode(tp, i);
            // PDFium 把行尾断词的连字符报成 0x02；调用方靠行尾的 '-' 把断开的词接回去。
            string text = u == 2 ? "-" : u <= 0xFFFF ? ((char)u).ToString() : char.ConvertFromUtf32((int)u);
            // A character is a glyph only if it is non-zero, not whitespace or a control
            // character, and not one PDFium generated itself. Generated spaces and line breaks
            // become Space kind.
            bool glyph = u != 0 && !char.IsWhiteSpace(text, 0) && !char.IsControl(text, 0)
                         && _lib.FPDFText_IsGenerated(tp, i) != 1;
            PdfBox box = default;
            // A space without a box is still added, with an all-zero box; a glyph without a box is
            // dropped.
            if (_lib.FPDFText_GetLooseCharBox(tp, i, out var rc))
                box = frame.Map(rc.Left, rc.Bottom, rc.Right, rc.Top);
            else if (glyph) continue;
            // 空白跟着前一个字形的走向，竖排里的空格才会落进同一列。
            if (glyph) vertical = frame.RunsVertically(_lib.FPDFText_GetCharAngle(tp, i));
            // The text-page index i is kept so ToChar can look up font details later.
            chars.Add(new LChar(text, box.X0, box.Y0, box.X1, box.Y1,
                glyph ? LCharKind.Glyph : LCharKind.Space, i, vertical));
        }
        return chars;
    }

    /// <summary>
    /// This is the ForceBold flag of the PDF font descriptor's Flags, bit 19 counting from 1.
    /// </summary>
    private const int FontFlagForceBold = 1 << 18;

    private PdfTextChar ToChar(nint tp, LChar c)
    {
        string? font = null;
        float size = 0;
        bool bold = false;
        // 版面补进来的空格（Index = -1）没有字体。
        if (c.Index >= 0)
        {
            font = _lib.FPDFText_GetFontInfo(tp, c.Index, out int flags);
            size = (float)_lib.FPDFText_GetFontSize(tp, c.Index);
            // PDFium 给的是 Tf 的字号；乘上文字矩阵（含 CTM）的纵向缩放才是页面上的点数。
            nint obj = _lib.FPDFText_GetTextObject(tp, c.Index);
            // The size is scaled by the length of the matrix's second column. Example: C 0 and D 2
            // turn a Tf size of 10 into 20 points. When the matrix cannot be read, the Tf size is
            // kept.
            if (obj != 0 && _lib.FPDFPageObj_GetMatrix(obj, out var m)) size *= (float)Math.Sqrt(m.C * m.C + m.D * m.D);
            // A character counts as bold if any of three tests hold: weight 600 or more, the
            // ForceBold flag, or "Bold" anywhere in the font name, ignoring case.
            bold = _lib.FPDFText_GetFontWeight(tp, c.Index) >= 600 || (flags & FontFlagForceBold) != 0
                   || (font?.Contains("Bold", StringComparison.OrdinalIgnoreCase) ?? false);
        }
        return new PdfTextChar
        {
            Text = c.Text, Size = size, HasFont = font != null, IsBold = bold, FontName = font,
            QuadX0 = c.X0, QuadY0 = c.Y0, QuadX1 = c.X1, QuadY1 = c.Y1,
        };
    }

    /// <summary>
    /// Only top-level objects are walked here, each starting from the identity transform; form
    /// XObjects recurse inside AddImages.
    /// </summary>
    private List<PdfBox> ImageBoxes(nint page, Frame frame)
    {
        var boxes = new List<PdfBox>();
        int count = _lib.FPDFPage_CountObjects(page);
        for (int i = 0; i < count; i++)
            AddImages(_lib.FPDFPage_GetObject(page, i), Affine.Identity, frame, boxes, 0);
        return boxes;
    }

    /// <summary>图片对象的框；表单 XObject 里画的图（扫描件常把整页图包在里面）按表单矩阵换到页面。</summary>
    private void AddImages(nint obj, Affine toPage, Frame frame, List<PdfBox> boxes, int depth)
    {
        int type = _lib.FPDFPageObj_GetType(obj);
        if (type == PdfiumLibrary.FPDF_PAGEOBJ_IMAGE && _lib.FPDFPageObj_GetBounds(obj, out float l, out float b, out float r, out float t))
        {
            // The image's bounds are first carried through the transforms of the enclosing forms,
            // then mapped into display coordinates.
            var p = toPage.MapBox(new PdfBox(l, b, r, t));
            boxes.Add(frame.Map(p.X0, p.Y0, p.X1, p.Y1));
        }
        else if (type == PdfiumLibrary.FPDF_PAGEOBJ_FORM && depth < 16 && _lib.FPDFPageObj_GetMatrix(obj, out var m))
        {
            // The form's own matrix is combined with the transform built up so far. Nesting stops
            // at depth 16, and a form whose matrix cannot be read is skipped.
            var inner = new Affine(m.A, m.B, m.C, m.D, m.E, m.F) * toPage;
            for (int k = 0, n = _lib.FPDFFormObj_CountObjects(obj); k < n; k++)
                AddImages(_lib.FPDFFormObj_GetObject(obj, k), inner, frame, boxes, depth + 1);
        }
    }

    public IReadOnlyList<PdfBox> GetImageRegions(int pageIndex)
    {
        lock (_lib.Sync)
        {
            // 调用方（夜间照片区、表格是否在图上）按显示页面的 0–1 份额读
            var page = Page(pageIndex);
            float w = _lib.FPDF_GetPageWidthF(page), h = _lib.FPDF_GetPageHeightF(page);
            // Boxes are divided by the page width and height to give fractions; example: X0 61.2
            // on a 612-point-wide page becomes 0.1.
            return ImageBoxes(page, new Frame(_lib, page)).Select(b => new PdfBox(b.X0 / w, b.Y0 / h, b.X1 / w, b.Y1 / h)).ToList();
        }
    }

    /// <summary>字形里用不可见模式（3）画的所占份额；扫描件上叠的 OCR 文字层就是这样。</summary>
    public double GetInvisibleTextShare(int pageIndex)
    {
        lock (_lib.Sync)
        {
            // The share is per character, and characters without a text object are not counted.
            // Example: 900 invisible out of 1000 gives 0.9; a page with no glyphs gives 0.
            nint tp = _lib.FPDFText_LoadPage(Page(pageIndex));
            if (tp == 0) return 0;
            try
            {
                int n = _lib.FPDFText_CountChars(tp), glyphs = 0, invisible = 0;
                for (int i = 0; i < n; i++)
                {
                    nint obj = _lib.FPDFText_GetTextObject(tp, i);
                    if (obj == 0) continue;
                    glyphs++;
                    if (_lib.FPDFTextObj_GetTextRenderMode(obj) == PdfiumLibrary.FPDF_TEXTRENDERMODE_INVISIBLE) invisible++;
                }
                return glyphs == 0 ? 0 : invisible / (double)glyphs;
            }
            finally { _lib.FPDFText_ClosePage(tp); }
        }
    }

    // ---------------- 线框表格 ----------------

    /// <summary>长度不到这个数（点）的横竖线段不算表格线。</summary>
    private const float MinRuleLength = 2f;
    /// <summary>两端坐标差在这个数（点）以内才算横平竖直。</summary>
    private const float AxisTol = 0.5f;

    /// <summary>
    /// 顶层路径对象里横平竖直的直线段（含矩形的边）作表格线；没出一条线的路径算作图形。
    /// 先找画满格线的表，再找只有横线的三线表。
    /// </summary>
    public IReadOnlyList<PdfTable> GetRuledTables(int pageIndex)
    {
        lock (_lib.Sync)
        {
            var page = Page(pageIndex);
            var frame = new Frame(_lib, page);
            nint tp = _lib.FPDFText_LoadPage(page);
            if (tp == 0) return Array.Empty<PdfTable>();
            List<TableGrid> grids;
            // The text page is closed as soon as the grids are built, because the conversion below
            // only needs cell texts already collected.
            try { grids = Tables(page, frame, Chars(tp, frame)).Grids; }
            finally { _lib.FPDFText_ClosePage(tp); }
            return grids.Select(g => new PdfTable
            {
                Bounds = new PdfBox(g.X0, g.Y0, g.X1, g.Y1),
                Rows = g.Rows,
                Cols = g.Cols,
                Cells = g.Cells.Select(c => new PdfTableCell
                {
                    Row = c.Row, Col = c.Col, RowSpan = c.RowSpan, ColSpan = c.ColSpan,
                    Bounds = new PdfBox(c.X0, c.Y0, c.X1, c.Y1),
                    Text = string.Join("\n", c.Lines.Select(l => l.Text)),
                }).ToList(),
            }).ToList();
        }
    }

    /// <summary>页上的线框表格（字已分进格子）与没落进表格的字。调用方持锁。</summary>
    private (List<TableGrid> Grids, List<LChar> Others) Tables(nint page, Frame frame, List<LChar> chars)
    {
        // h and v collect horizontal and vertical rule segments. graphics collects boxes of paths
        // that produced no rule, which the three-line table detector is given.
        var h = new List<Seg>();
        var v = new List<Seg>();
        var graphics = new List<PdfBox>();
        int count = _lib.FPDFPage_CountObjects(page);
        for (int i = 0; i < count; i++)
        {
            nint obj = _lib.FPDFPage_GetObject(page, i);
            if (_lib.FPDFPageObj_GetType(obj) != PdfiumLibrary.FPDF_PAGEOBJ_PATH) continue;
            int before = h.Count + v.Count;
            CollectRules(obj, frame, h, v);
            // A path counts as a graphic only when CollectRules added no segment from it.
            if (h.Count + v.Count == before && _lib.FPDFPageObj_GetBounds(obj, out float l, out float b, out float r, out float t))
                graphics.Add(frame.Map(l, b, r, t));
        }
        // With no horizontal line there can be no table of either kind, so every character is
        // returned as it is, even if vertical lines exist.
        if (h.Count == 0) return (new List<TableGrid>(), chars);

        // Fully ruled tables are found from the closed edges and take their text first. The
        // remaining characters, the raw h and v lines, the grids already found, and the image and
        // graphic boxes then go to PdfiumRuleTables.
        var (closedH, closedV) = PdfiumTables.CloseEdges(h, v);
        var (grids, rest) = PdfiumTables.AssignText(PdfiumTables.Detect(closedH, closedV), chars);
        var (ruleGrids, left) = PdfiumRuleTables.Detect(h, v, rest, grids, ImageBoxes(page, frame), graphics);
        return (grids.Concat(ruleGrids).ToList(), left);
    }

    /// <summary>路径的直线段（按对象矩阵换到页面、再换到显示坐标）分进横线和竖线；曲线段不要。</summary>
    private void CollectRules(nint path, Frame frame, List<Seg> h, List<Seg> v)
    {
        // When the matrix cannot be read, the identity matrix is used.
        if (!_lib.FPDFPageObj_GetMatrix(path, out var m)) m = new FsMatrix { A = 1, D = 1 };
        (float X, float Y) At(float x, float y) => frame.Map(m.A * x + m.C * y + m.E, m.B * x + m.D * y + m.F);
        // Example: points (10, 100) and (200, 100.3) differ by 0.3 in Y, within AxisTol, and are
        // 190 long, so they become a horizontal segment at Y 100.15 from 10 to 200.
        void Add((float X, float Y) a, (float X, float Y) b)
        {
            if (Math.Abs(a.Y - b.Y) <= AxisTol && Math.Abs(a.X - b.X) >= MinRuleLength)
                h.Add(new Seg((a.Y + b.Y) / 2, Math.Min(a.X, b.X), Math.Max(a.X, b.X)));
            else if (Math.Abs(a.X - b.X) <= AxisTol && Math.Abs(a.Y - b.Y) >= MinRuleLength)
                v.Add(new Seg((a.X + b.X) / 2, Math.Min(a.Y, b.Y), Math.Max(a.Y, b.Y)));
        }
        (float X, float Y) start = default, prev = default;
        // start holds the current subpath's first point, for closing; prev holds the last point,
        // so each line-to forms an edge from it.
        int n = _lib.FPDFPath_CountSegments(path);
        for (int i = 0; i < n; i++)
        {
            nint seg = _lib.FPDFPath_GetPathSegment(path, i);
            if (seg == 0 || !_lib.FPDFPathSegment_GetPoint(seg, out float x, out float y)) continue;
            var p = At(x, y);
            int type = _lib.FPDFPathSegment_GetType(seg);
            // Only line-to segments add edges; curve points just move prev, so curved sides never
            // become rules.
            if (type == PdfiumLibrary.FPDF_SEGMENT_MOVETO) start = p;
            else if (type == PdfiumLibrary.FPDF_SEGMENT_LINETO) Add(prev, p);
            prev = p;
            // A closing segment adds the edge back to the subpath start, which supplies the last
            // side of a rectangle drawn as separate segments.
            if (type != PdfiumLibrary.FPDF_SEGMENT_MOVETO && _lib.FPDFPathSegment_GetClose(seg))
            {
                Add(prev, start);
                prev = start;
            }
        }
    }

    // ---------------- 链接与书签 ----------------

    public IReadOnlyList<PdfLink> GetLinks(int pageIndex)
    {
        lock (_lib.Sync)
        {
            var page = Page(pageIndex);
            var frame = new Frame(_lib, page);
            var links = new List<PdfLink>();
            int pos = 0;
            // pos is PDFium's enumeration cursor and advances with each call until no link is
            // left.
            while (_lib.FPDFLink_Enumerate(page, ref pos, out nint link))
            {
                var bounds = new List<PdfBox>();
                int quads = _lib.FPDFLink_CountQuadPoints(link);
                for (int q = 0; q < quads; q++)
                    if (_lib.FPDFLink_GetQuadPoints(link, q, out var p))
                        bounds.Add(frame.Map(Math.Min(Math.Min(p.X1, p.X2), Math.Min(p.X3, p.X4)), Math.Min(Math.Min(p.Y1, p.Y2), Math.Min(p.Y3, p.Y4)),
                                             Math.Max(Math.Max(p.X1, p.X2), Math.Max(p.X3, p.X4)), Math.Max(Math.Max(p.Y1, p.Y2), Math.Max(p.Y3, p.Y4))));
                // Quad points give the precise regions; the annotation rectangle is used only when
                // no quad point could be read.
                if (bounds.Count == 0 && _lib.FPDFLink_GetAnnotRect(link, out var rc))
                    bounds.Add(frame.Map(rc.Left, rc.Bottom, rc.Right, rc.Top));

                var (target, y, uri) = Target(_lib.FPDFLink_GetDest(_doc, link), _lib.FPDFLink_GetAction(link));
                // Links with neither a valid target page nor a URI are dropped.
                if (target < 0 && uri == null) continue;
                links.Add(new PdfLink { Bounds = bounds, TargetPage = target, TargetY = y, Uri = uri });
            }
            return links;
        }
    }

    /// <summary>目标（直接给的 dest，或 GoTo / URI 动作）→ (页下标, 页内显示 Y, URI)。</summary>
    private (int Page, float? Y, string? Uri) Target(nint dest, nint action)
    {
        // The action is consulted only when there is no direct destination; a URI action returns
        // page -1 and the URI.
        if (dest == 0 && action != 0)
        {
            uint type = _lib.FPDFAction_GetType(action);
            if (type == PdfiumLibrary.PDFACTION_URI) return (-1, null, _lib.FPDFAction_GetURIPath(_doc, action));
            if (type == PdfiumLibrary.PDFACTION_GOTO) dest = _lib.FPDFAction_GetDest(_doc, action);
        }
        if (dest == 0) return (-1, null, null);
        int page = _lib.FPDFDest_GetDestPageIndex(_doc, dest);
        // A destination page outside the document is treated as no target.
        if (page < 0 || page >= PageCount) return (-1, null, null);
        float? y = null;
        if (_lib.FPDFDest_GetLocationInPage(dest, out var py) && py is float v)
        {
            // 只为换算载入的页用完就关，读整本书签时不把每个目标页都留在缓存里。
            bool cached = _pages.ContainsKey(page);
            var target = Page(page);
            var frame = new Frame(_lib, target);
            _lib.FPDF_GetPageBoundingBox(target, out var box);
            // The in-page Y is mapped together with the box's left edge, and only the display Y is
            // kept.
            y = frame.Map(box.Left, v).Y;
            // The page is closed again only if this call loaded it, so pages the caller already
            // had stay cached.
            if (!cached) { _pages.Remove(page); _lib.FPDF_ClosePage(target); }
        }
        return (page, y, null);
    }

    public IReadOnlyList<PdfOutlineEntry> GetOutline()
    {
        lock (_lib.Sync)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            var roots = new List<PdfOutlineEntry>();
            // Parent 0 stands for the outline root, so the top-level bookmarks become roots.
            AddOutline(0, roots, new HashSet<nint>(), 0);
            return roots;
        }
    }

    /// <summary>书签树可能成环；见过的节点不再走，深度也封顶。</summary>
    private void AddOutline(nint parent, List<PdfOutlineEntry> into, HashSet<nint> seen, int depth)
    {
        // Recursion stops below depth 64, so deeper bookmarks are silently omitted.
        if (depth > 64) return;
        // When seen.Add fails on a revisited node, the loop ends, which also drops any later
        // siblings.
        for (nint bm = _lib.FPDFBookmark_GetFirstChild(_doc, parent); bm != 0 && seen.Add(bm);
             bm = _lib.FPDFBookmark_GetNextSibling(_doc, bm))
        {
            var (page, y, uri) = Target(_lib.FPDFBookmark_GetDest(_doc, bm), _lib.FPDFBookmark_GetAction(bm));
            // A bookmark without an in-page location gets Y 0.
            var entry = new PdfOutlineEntry { Title = _lib.FPDFBookmark_GetTitle(bm), PageNumber = page, Y = y ?? 0, Uri = uri };
            into.Add(entry);
            AddOutline(bm, entry.Children, seen, depth + 1);
        }
    }

    // ---------------- 表单 ----------------

    /// <summary>表单环境（第一次用时才建），这一页挂进去；建不起来时为 0。调用方持锁。</summary>
    private nint Form(nint page)
    {
        // If the environment cannot be created, _form stays 0 and creation is tried again on the
        // next call.
        if (_form == 0) (_form, _formInfo) = _lib.InitFormFillEnvironment(_doc);
        // Each page is attached to the environment only once; _formPages remembers it so
        // ClosePages can detach it first.
        if (_form != 0 && _formPages.Add(page)) _lib.FORM_OnAfterLoadPage(page, _form);
        return _form;
    }

    public IReadOnlyList<PdfFormField> GetFormFields(int pageIndex)
    {
        lock (_lib.Sync)
        {
            var page = Page(pageIndex);
            var frame = new Frame(_lib, page);
            var fields = new List<PdfFormField>();
            // Without a form environment the list is empty, even if the page has widgets.
            if (Form(page) == 0) return fields;
            int count = _lib.FPDFPage_GetAnnotCount(page);
            for (int i = 0; i < count; i++)
            {
                nint annot = _lib.FPDFPage_GetAnnot(page, i);
                if (annot == 0) continue;
                try
                {
                    // Only widget annotations are reported; the annotation is still closed by the
                    // finally block.
                    if (_lib.FPDFAnnot_GetSubtype(annot) != PdfiumLibrary.FPDF_ANNOT_WIDGET) continue;
                    var kind = _lib.FPDFAnnot_GetFormFieldType(_form, annot) switch
                    {
                        PdfiumLibrary.FPDF_FORMFIELD_PUSHBUTTON => PdfFormFieldKind.PushButton,
                        PdfiumLibrary.FPDF_FORMFIELD_CHECKBOX => PdfFormFieldKind.CheckBox,
                        PdfiumLibrary.FPDF_FORMFIELD_RADIOBUTTON => PdfFormFieldKind.RadioButton,
                        PdfiumLibrary.FPDF_FORMFIELD_COMBOBOX => PdfFormFieldKind.ComboBox,
                        PdfiumLibrary.FPDF_FORMFIELD_LISTBOX => PdfFormFieldKind.ListBox,
                        PdfiumLibrary.FPDF_FORMFIELD_TEXTFIELD => PdfFormFieldKind.Text,
                        PdfiumLibrary.FPDF_FORMFIELD_SIGNATURE => PdfFormFieldKind.Signature,
                        _ => PdfFormFieldKind.Unknown,
                    };
                    var options = new List<string>();
                    var selected = new List<int>();
                    if (kind is PdfFormFieldKind.ComboBox or PdfFormFieldKind.ListBox)
                        for (int k = 0, n = _lib.FPDFAnnot_GetOptionCount(_form, annot); k < n; k++)
                        {
                            options.Add(_lib.FPDFAnnot_GetOptionLabel(_form, annot, k));
                            if (_lib.FPDFAnnot_IsOptionSelected(_form, annot, k)) selected.Add(k);
                        }
                    // The rectangle is read without checking the result, so a failed read leaves a
                    // default rectangle.
                    _lib.FPDFAnnot_GetRect(annot, out var rc);
                    string tooltip = _lib.FPDFAnnot_GetFormFieldAlternateName(_form, annot);
                    int flags = _lib.FPDFAnnot_GetFormFieldFlags(_form, annot);
                    // A missing /MaxLen gives 0, which also disables IsComb below.
                    int maxLength = (int)(_lib.FPDFAnnot_GetNumberValue(annot, "MaxLen") ?? 0);
                    fields.Add(new PdfFormField
                    {
                        AnnotIndex = i,
                        Kind = kind,
                        Name = _lib.FPDFAnnot_GetFormFieldName(_form, annot),
                        Tooltip = tooltip.Length > 0 ? tooltip : null,
                        Value = _lib.FPDFAnnot_GetFormFieldValue(_form, annot),
                        ExportValue = _lib.FPDFAnnot_GetFormFieldExportValue(_form, annot),
                        ControlIndex = Math.Max(0, _lib.FPDFAnnot_GetFormControlIndex(_form, annot)),
                        IsChecked = _lib.FPDFAnnot_IsChecked(_form, annot),
                        Flags = flags,
                        FontSize = _lib.FPDFAnnot_GetFontSize(_form, annot),
                        Alignment = (int)(_lib.FPDFAnnot_GetNumberValue(annot, "Q") ?? 0),
                        MaxLength = maxLength,
                        // /Ff 第 13 位多行、第 25 位定长分格（要有 /MaxLen）。
                        IsMultiline = kind == PdfFormFieldKind.Text && (flags & (1 << 12)) != 0,
                        IsComb = kind == PdfFormFieldKind.Text && (flags & (1 << 24)) != 0 && maxLength > 0,
                        Options = options,
                        Selected = selected,
                        Bounds = frame.Map(rc.Left, rc.Bottom, rc.Right, rc.Top),
                    });
                }
                finally { _lib.FPDFPage_CloseAnnot(annot); }
            }
            return fields;
        }
    }

    // ---------------- 另存 ----------------

    private static readonly FpdfWriteBlock WriteBlock = (self, data, size) =>
    {
        // 写回调拿到的是结构本身的指针；流的句柄紧跟在结构后面。
        var stream = (Stream)GCHandle.FromIntPtr(Marshal.ReadIntPtr(self, Marshal.SizeOf<FpdfFileWrite>())).Target!;
        // The size is truncated to 32 bits, the same way as in ReadBlock.
        var bytes = new byte[(int)(uint)size];
        Marshal.Copy(data, bytes, 0, bytes.Length);
        stream.Write(bytes);
        return 1;
    };

    /// <summary>整份另存到 dest（先写临时文件，成功后再换上）。</summary>
    public void SaveCopy(string dest, uint flags)
    {
        // The output first goes to dest plus ".tmp", so dest is replaced only after a complete
        // write.
        string tmp = dest + ".tmp";
        using (var stream = new FileStream(tmp, FileMode.Create, FileAccess.Write))
        {
            var handle = GCHandle.Alloc(stream);
            int size = Marshal.SizeOf<FpdfFileWrite>();
            // One extra pointer slot after the struct holds the stream's GCHandle, which
            // WriteBlock reads back from there.
            nint writer = Marshal.AllocHGlobal(size + IntPtr.Size);
            try
            {
                Marshal.StructureToPtr(new FpdfFileWrite { Version = 1, WriteBlock = Marshal.GetFunctionPointerForDelegate(WriteBlock) }, writer, false);
                Marshal.WriteIntPtr(writer, size, GCHandle.ToIntPtr(handle));
                bool ok;
                lock (_lib.Sync)
                {
                    ObjectDisposedException.ThrowIf(_disposed, this);
                    // The save runs under the lock and calls WriteBlock synchronously, so the
                    // stream and handle stay alive throughout.
                    ok = _lib.FPDF_SaveAsCopy(_doc, writer, flags);
                }
                if (!ok) throw new IOException(Localization.Loc.T("PDF 引擎没能写出文件"));
            }
            finally
            {
                Marshal.FreeHGlobal(writer);
                handle.Free();
            }
        }
        // The temporary file replaces dest only after the stream has been closed by the using
        // block.
        File.Move(tmp, dest, overwrite: true);
    }

    // ---------------- 缓存与释放 ----------------

    public void ClearCache()
    {
        // Afterwards every page handle is gone, and the next access loads the page again.
        lock (_lib.Sync) ClosePages();
    }

    private void ClosePages()
    {
        foreach (var page in _pages.Values)
        {
            // A page attached to the form environment is detached before being closed.
            if (_formPages.Contains(page)) _lib.FORM_OnBeforeClosePage(page, _form);
            _lib.FPDF_ClosePage(page);
        }
        _pages.Clear();
        _formPages.Clear();
    }

    public void Dispose()
    {
        // The order is: pages, then the form environment, then the document, all under the lock.
        // The access struct, GCHandle and file are freed only after the document is closed, and
        // the library is released last.
        lock (_lib.Sync)
        {
            // A second call returns at once, so nothing is freed or released twice.
            if (_disposed) return;
            _disposed = true;
            ClosePages();
            _lib.ExitFormFillEnvironment(_form, _formInfo);
            _form = _formInfo = 0;
            if (_doc != 0) _lib.FPDF_CloseDocument(_doc);
            _doc = 0;
        }
        if (_access != 0) Marshal.FreeHGlobal(_access);
        _access = 0;
        if (_fileRef.IsAllocated) _fileRef.Free();
        _file.Dispose();
        PdfiumLibrary.Release(_lib);
    }
}
