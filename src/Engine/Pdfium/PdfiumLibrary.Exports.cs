/*
 * Wraps the PDFium C exports this program calls as instance methods, binding each one to a managed
 * delegate the first time it is used. Every public wrapper goes through Bind, which caches the
 * delegate in a private nullable field, so later calls cost only a null check. Those cached fields
 * are the shared state, and the caller's lock guards them. Exports that return text follow a
 * two-call pattern: ask for the byte length with a null buffer, allocate, fetch again, then drop
 * the terminator. Library setup (the config and the unsupported-content callback) is kept apart
 * from the document, page, text, object, link and form calls.
 */
using System.Runtime.InteropServices;
using PdfAnnotator.Engine.Win32;

namespace PdfAnnotator.Engine.Pdfium;

/// <summary>
/// FPDF_* 导出：首次调用时从本份 DLL 取函数指针。调用方须持有 Sync。
/// 导出按 FPDF_CALLCONV（x86 上为 stdcall）取，委托不标调用约定即为平台默认。
/// </summary>
internal sealed partial class PdfiumLibrary
{
    /// <summary>
    /// PDFium's error code for a document that needs a password or got a wrong one, as read back
    /// through FPDF_GetLastError after a failed load.
    /// </summary>
    public const uint FPDF_ERR_PASSWORD = 4;
    /// <summary>
    /// Flag for FPDF_SaveAsCopy (1 &lt;&lt; 2 = 4) that asks PDFium to write the copy without the
    /// document's encryption.
    /// </summary>
    public const uint FPDF_REMOVE_SECURITY = 1 << 2;
    /// <summary>
    /// Value to compare with FPDFTextObj_GetTextRenderMode; in mode 3 the text is neither filled
    /// nor stroked, so it is invisible.
    /// </summary>
    public const int FPDF_TEXTRENDERMODE_INVISIBLE = 3;

    /// <summary>
    /// On the first call the slot is null, so the pointer Get returns for name is wrapped as a T
    /// and stored; every later call returns the stored delegate. Each slot is independent, so one
    /// delegate type such as IntOfFn can serve many exports that share a signature. The ??= is a
    /// plain read followed by a write, not an atomic step.
    /// </summary>
    private T Bind<T>(ref T? slot, string name) where T : Delegate =>
        slot ??= Marshal.GetDelegateForFunctionPointer<T>(Get(name));

    // ---------- 库 ----------
    private delegate void InitLibraryWithConfigFn(ref FpdfLibraryConfig config);
    /// <summary>
    /// Takes the address of the unsupported-object info block; SetCallbacks ignores the int result.
    /// </summary>
    private delegate int SetUnSpObjProcessHandlerFn(nint info);

    /// <summary>
    /// Held in a static field so the delegate stays reachable for the life of the process; the
    /// function pointer made from it in SetCallbacks is valid only while the delegate is alive. The
    /// handler ignores its first argument and only logs the type number.
    /// </summary>
    private static readonly FsdkUnsupportHandler UnsupportHandler =
        (_, type) => Logger.Log($"[PDF 引擎] 文档含不支持的内容（类型 {type}）");
    /// <summary>
    /// Address of the unmanaged UnsupportInfo block; it stays zero until SetCallbacks runs.
    /// </summary>
    private nint _unsupportInfo;

    /// <summary>
    /// Binds the export directly instead of through a cache slot, so every call resolves it again.
    /// </summary>
    private void InitLibraryWithConfig()
    {
        // Version 2 tells PDFium which layout of the config structure it receives; fields not set
        // here keep their zero defaults.
        var config = new FpdfLibraryConfig { Version = 2 };
        // config is passed by ref, so PDFium reads the struct in place for the length of the call.
        Marshal.GetDelegateForFunctionPointer<InitLibraryWithConfigFn>(Get("FPDF_InitLibraryWithConfig"))(ref config);
    }

    /// <summary>挂上"不支持的对象"回调。pdfium 只存指针，结构放在非托管内存里与本份 DLL 同寿。</summary>
    private void SetCallbacks()
    {
        // AllocHGlobal memory never moves, so the stored address stays valid after this method
        // returns; the block is sized from the marshalled layout of UnsupportInfo.
        _unsupportInfo = Marshal.AllocHGlobal(Marshal.SizeOf<UnsupportInfo>());
        // fDeleteOld is false because the block is freshly allocated and holds nothing to release;
        // Handler receives the native pointer of the static delegate.
        Marshal.StructureToPtr(new UnsupportInfo
        {
            Version = 1,
            Handler = Marshal.GetFunctionPointerForDelegate(UnsupportHandler),
        }, _unsupportInfo, false);
        // This export is optional: GetOptional yields 0 when it is absent, and then no callback is
        // installed.
        nint p = GetOptional("FSDK_SetUnSpObjProcessHandler");
        if (p != 0) Marshal.GetDelegateForFunctionPointer<SetUnSpObjProcessHandlerFn>(p)(_unsupportInfo);
    }

    // ---------- 文档 ----------
    [UnmanagedFunctionPointer(CallingConvention.Winapi, SetLastError = true)]
    private delegate nint LoadCustomDocumentFn(nint fileAccess, [MarshalAs(UnmanagedType.LPUTF8Str)] string? password);
    /// <summary>
    /// Used only off Windows; on Windows the error comes from the runtime's saved last error
    /// instead.
    /// </summary>
    private delegate uint GetLastErrorFn();
    /// <summary>
    /// One void(handle) shape serves documents, pages, text pages, bitmaps, page objects, fonts and
    /// annotations, each with its own slot.
    /// </summary>
    private delegate void CloseFn(nint handle);
    /// <summary>
    /// Shared int(handle) shape for counts, types, rotation, flags and weights across many exports.
    /// </summary>
    private delegate int IntOfFn(nint handle);
    /// <summary>
    /// Also serves FPDFPage_GetAnnot, which has the same (handle, index) to handle signature.
    /// </summary>
    private delegate nint LoadPageFn(nint doc, int index);
    /// <summary>
    /// PDFium returns nonzero on success; the wrapper turns that into a bool.
    /// </summary>
    private delegate int SaveAsCopyFn(nint doc, nint fileWrite, uint flags);
    /// <summary>
    /// With a null buffer and length 0 the call only reports the size in bytes; tag is marshalled
    /// as NUL-terminated UTF-8.
    /// </summary>
    private delegate uint GetMetaTextFn(nint doc, [MarshalAs(UnmanagedType.LPUTF8Str)] string tag, byte[]? buffer, nuint length);
    /// <summary>
    /// Per-export cache slots; each stays null until its wrapper is first called.
    /// </summary>
    private LoadCustomDocumentFn? _loadCustomDocument;
    private GetLastErrorFn? _getLastError;
    private CloseFn? _closeDocument, _closePage, _textClosePage, _bitmapDestroy;
    private IntOfFn? _getPageCount, _getSignatureCount, _getSecurityHandlerRevision, _getRotation, _textCountChars, _pageCountObjects, _pageObjGetType, _textObjGetRenderMode;
    private LoadPageFn? _loadPage;
    private SaveAsCopyFn? _saveAsCopy;
    private GetMetaTextFn? _getMetaText;

    /// <summary>
    /// password goes out as NUL-terminated UTF-8, or as a null pointer when there is none; a zero
    /// handle means the load failed.
    /// </summary>
    public nint FPDF_LoadCustomDocument(nint fileAccess, string? password) =>
        Bind(ref _loadCustomDocument, "FPDF_LoadCustomDocument")(fileAccess, password);
    /// <summary>
    /// 上一次载入失败的原因。Windows 版 pdfium 把它放在线程的 Win32 last error 里，运行时随后会盖掉，
    /// 只能紧接着载入从标了 SetLastError 的载入委托读；别的系统上 pdfium 自己记着。
    /// </summary>
    public uint FPDF_GetLastError() =>
        OperatingSystem.IsWindows() ? (uint)Marshal.GetLastPInvokeError() : Bind(ref _getLastError, "FPDF_GetLastError")();
    public void FPDF_CloseDocument(nint doc) => Bind(ref _closeDocument, "FPDF_CloseDocument")(doc);
    /// <summary>文档信息里 tag 一项的 UTF-16 字节数，含结尾的 2 字节零（没有这一项时为 2）。</summary>
    public uint FPDF_GetMetaText(nint doc, string tag) => Bind(ref _getMetaText, "FPDF_GetMetaText")(doc, tag, null, 0);
    public int FPDF_GetPageCount(nint doc) => Bind(ref _getPageCount, "FPDF_GetPageCount")(doc);
    public int FPDF_GetSignatureCount(nint doc) => Bind(ref _getSignatureCount, "FPDF_GetSignatureCount")(doc);
    /// <summary>
    /// Revision of the document's standard security handler, or -1 when the file has no security
    /// handler.
    /// </summary>
    public int FPDF_GetSecurityHandlerRevision(nint doc) => Bind(ref _getSecurityHandlerRevision, "FPDF_GetSecurityHandlerRevision")(doc);
    /// <summary>
    /// index is zero-based; a zero result means the page could not be loaded, and every loaded page
    /// is released with FPDF_ClosePage.
    /// </summary>
    public nint FPDF_LoadPage(nint doc, int index) => Bind(ref _loadPage, "FPDF_LoadPage")(doc, index);
    public void FPDF_ClosePage(nint page) => Bind(ref _closePage, "FPDF_ClosePage")(page);
    /// <summary>
    /// flags may combine values such as FPDF_REMOVE_SECURITY; the nonzero FPDF_BOOL becomes true.
    /// </summary>
    public bool FPDF_SaveAsCopy(nint doc, nint fileWrite, uint flags) => Bind(ref _saveAsCopy, "FPDF_SaveAsCopy")(doc, fileWrite, flags) != 0;

    // ---------- 页面 ----------
    private delegate float FloatOfFn(nint handle);
    /// <summary>
    /// FPDF_BOOL-returning call that fills an FsRectF through its out parameter.
    /// </summary>
    private delegate int GetBoxFn(nint page, out FsRectF rect);
    private FloatOfFn? _getPageWidthF, _getPageHeightF;
    private GetBoxFn? _getPageBoundingBox;

    public float FPDF_GetPageWidthF(nint page) => Bind(ref _getPageWidthF, "FPDF_GetPageWidthF")(page);
    public float FPDF_GetPageHeightF(nint page) => Bind(ref _getPageHeightF, "FPDF_GetPageHeightF")(page);
    /// <summary>
    /// Returns false when PDFium cannot work out the box; rect is meaningful only after a true
    /// result.
    /// </summary>
    public bool FPDF_GetPageBoundingBox(nint page, out FsRectF rect) => Bind(ref _getPageBoundingBox, "FPDF_GetPageBoundingBox")(page, out rect) != 0;
    /// <summary>
    /// PDFium reports rotation as 0 to 3, meaning 0, 90, 180 or 270 degrees clockwise.
    /// </summary>
    public int FPDFPage_GetRotation(nint page) => Bind(ref _getRotation, "FPDFPage_GetRotation")(page);

    /// <summary>
    /// [Out] makes the marshaller copy the two floats back into the managed array after the call.
    /// </summary>
    private delegate int GetPageSizeByIndexFFn(nint doc, int index, [Out] float[] size);
    private GetPageSizeByIndexFFn? _getPageSizeByIndexF;

    /// <summary>按 /Rotate 转过的页宽、页高（点），不载入、不解析页面内容。</summary>
    public bool FPDF_GetPageSizeByIndexF(nint doc, int index, out float width, out float height)
    {
        // Two floats receive the native size pair: width at index 0 and height at index 1.
        var size = new float[2];
        bool ok = Bind(ref _getPageSizeByIndexF, "FPDF_GetPageSizeByIndexF")(doc, index, size) != 0;
        (width, height) = (size[0], size[1]);
        // width and height are copied out whatever ok is, so callers check ok before they trust
        // them.
        return ok;
    }

    // ---------- 渲染 ----------
    private delegate nint BitmapCreateExFn(int width, int height, int format, nint firstScan, int stride);
    /// <summary>
    /// color is a 32-bit value in PDFium's 0xAARRGGBB order.
    /// </summary>
    private delegate int BitmapFillRectFn(nint bitmap, int left, int top, int width, int height, uint color);
    /// <summary>
    /// startX, startY, sizeX and sizeY place the page inside the bitmap in pixels; rotate counts
    /// quarter turns 0 to 3; flags are PDFium render flags.
    /// </summary>
    private delegate void RenderPageBitmapFn(nint bitmap, nint page, int startX, int startY, int sizeX, int sizeY, int rotate, int flags);
    private BitmapCreateExFn? _bitmapCreateEx;
    private BitmapFillRectFn? _bitmapFillRect;
    private RenderPageBitmapFn? _renderPageBitmap;

    /// <summary>
    /// With firstScan 0 PDFium allocates the pixel buffer itself; a zero result means the bitmap
    /// could not be created.
    /// </summary>
    public nint FPDFBitmap_CreateEx(int width, int height, int format, nint firstScan, int stride) =>
        Bind(ref _bitmapCreateEx, "FPDFBitmap_CreateEx")(width, height, format, firstScan, stride);
    public void FPDFBitmap_FillRect(nint bitmap, int left, int top, int width, int height, uint color) =>
        Bind(ref _bitmapFillRect, "FPDFBitmap_FillRect")(bitmap, left, top, width, height, color);
    public void FPDF_RenderPageBitmap(nint bitmap, nint page, int startX, int startY, int sizeX, int sizeY, int rotate, int flags) =>
        Bind(ref _renderPageBitmap, "FPDF_RenderPageBitmap")(bitmap, page, startX, startY, sizeX, sizeY, rotate, flags);
    /// <summary>
    /// Releases the bitmap handle; a pixel buffer the caller passed as firstScan is not freed by
    /// this call.
    /// </summary>
    public void FPDFBitmap_Destroy(nint bitmap) => Bind(ref _bitmapDestroy, "FPDFBitmap_Destroy")(bitmap);

    // ---------- 文字 ----------
    private delegate nint TextLoadPageFn(nint page);
    private delegate uint TextGetUnicodeFn(nint textPage, int index);
    private delegate double TextGetFontSizeFn(nint textPage, int index);
    private delegate int TextGetLooseCharBoxFn(nint textPage, int index, out FsRectF rect);
    private delegate int TextIntOfCharFn(nint textPage, int index);
    /// <summary>
    /// flags comes back through the out parameter on both the sizing call and the filling call.
    /// </summary>
    private delegate uint TextGetFontInfoFn(nint textPage, int index, byte[]? buffer, nuint length, out int flags);
    private delegate nint TextGetTextObjectFn(nint textPage, int index);
    private delegate float TextGetCharAngleFn(nint textPage, int index);
    private TextGetCharAngleFn? _textGetCharAngle;
    private TextLoadPageFn? _textLoadPageFn;
    private TextGetUnicodeFn? _textGetUnicode;
    private TextGetFontSizeFn? _textGetFontSize;
    private TextGetLooseCharBoxFn? _textGetLooseCharBox;
    /// <summary>
    /// One int(textPage, index) shape serves both IsGenerated and GetFontWeight.
    /// </summary>
    private TextIntOfCharFn? _textIsGenerated, _textGetFontWeight;
    private TextGetFontInfoFn? _textGetFontInfo;
    private TextGetTextObjectFn? _textGetTextObject;

    /// <summary>
    /// The text page is a separate handle, released with FPDFText_ClosePage before the page it came
    /// from is closed.
    /// </summary>
    public nint FPDFText_LoadPage(nint page) => Bind(ref _textLoadPageFn, "FPDFText_LoadPage")(page);
    public void FPDFText_ClosePage(nint textPage) => Bind(ref _textClosePage, "FPDFText_ClosePage")(textPage);
    /// <summary>
    /// Character indices for the other FPDFText_ calls run from 0 to this count minus 1; -1 signals
    /// an error.
    /// </summary>
    public int FPDFText_CountChars(nint textPage) => Bind(ref _textCountChars, "FPDFText_CountChars")(textPage);
    public uint FPDFText_GetUnicode(nint textPage, int index) => Bind(ref _textGetUnicode, "FPDFText_GetUnicode")(textPage, index);
    public double FPDFText_GetFontSize(nint textPage, int index) => Bind(ref _textGetFontSize, "FPDFText_GetFontSize")(textPage, index);
    /// <summary>字的框：横向是字宽，纵向是字体的升部到降部（同一行的字共用这条带）。</summary>
    public bool FPDFText_GetLooseCharBox(nint textPage, int index, out FsRectF rect) =>
        Bind(ref _textGetLooseCharBox, "FPDFText_GetLooseCharBox")(textPage, index, out rect) != 0;
    /// <summary>
    /// 1 for characters PDFium inserted itself, such as inferred spaces or line breaks, 0 for
    /// characters in the content, and -1 on error.
    /// </summary>
    public int FPDFText_IsGenerated(nint textPage, int index) => Bind(ref _textIsGenerated, "FPDFText_IsGenerated")(textPage, index);
    public int FPDFText_GetFontWeight(nint textPage, int index) => Bind(ref _textGetFontWeight, "FPDFText_GetFontWeight")(textPage, index);
    /// <summary>
    /// The angle is in radians.
    /// </summary>
    public float FPDFText_GetCharAngle(nint textPage, int index) => Bind(ref _textGetCharAngle, "FPDFText_GetCharAngle")(textPage, index);
    public nint FPDFText_GetTextObject(nint textPage, int index) => Bind(ref _textGetTextObject, "FPDFText_GetTextObject")(textPage, index);

    /// <summary>字体名（UTF-8）与字体描述符标志；取不到时返回 null。</summary>
    public string? FPDFText_GetFontInfo(nint textPage, int index, out int flags)
    {
        // Bound once and called twice; the first call, with a null buffer, only measures.
        var fn = Bind(ref _textGetFontInfo, "FPDFText_GetFontInfo");
        // n counts bytes including the trailing NUL, and 0 means there is no font information for
        // that character.
        uint n = fn(textPage, index, null, 0, out flags);
        if (n == 0) return null;
        var buf = new byte[(int)n];
        // Fills buf and writes flags a second time.
        fn(textPage, index, buf, n, out flags);
        // Decodes every byte except the final NUL: a five-letter ASCII name gives n = 6, and 5
        // bytes are decoded.
        return System.Text.Encoding.UTF8.GetString(buf, 0, Math.Max(0, (int)n - 1));
    }

    // ---------- 页面对象 ----------
    private delegate nint PageGetObjectFn(nint page, int index);
    /// <summary>
    /// The bounds come back as four floats in page coordinates, bottom before top because the Y
    /// axis points up.
    /// </summary>
    private delegate int PageObjGetBoundsFn(nint obj, out float left, out float bottom, out float right, out float top);
    private PageGetObjectFn? _pageGetObject;
    private PageObjGetBoundsFn? _pageObjGetBounds;

    /// <summary>
    /// Counts top-level objects only; objects nested in form XObjects are reached through
    /// FPDFFormObj_CountObjects and FPDFFormObj_GetObject.
    /// </summary>
    public int FPDFPage_CountObjects(nint page) => Bind(ref _pageCountObjects, "FPDFPage_CountObjects")(page);
    public nint FPDFPage_GetObject(nint page, int index) => Bind(ref _pageGetObject, "FPDFPage_GetObject")(page, index);
    /// <summary>
    /// The result is compared with PDFium's page object type numbers (text, path, image, shading,
    /// form).
    /// </summary>
    public int FPDFPageObj_GetType(nint obj) => Bind(ref _pageObjGetType, "FPDFPageObj_GetType")(obj);
    public bool FPDFPageObj_GetBounds(nint obj, out float left, out float bottom, out float right, out float top) =>
        Bind(ref _pageObjGetBounds, "FPDFPageObj_GetBounds")(obj, out left, out bottom, out right, out top) != 0;
    /// <summary>
    /// FsMatrix receives the six values a to f of the object's transform.
    /// </summary>
    private delegate int PageObjGetMatrixFn(nint obj, out FsMatrix matrix);
    private delegate int PathSegmentGetPointFn(nint segment, out float x, out float y);
    private PageObjGetMatrixFn? _pageObjGetMatrix;
    /// <summary>
    /// FPDFPath_GetPathSegment has the same (handle, int) to handle shape as FPDFPage_GetObject, so
    /// it reuses that delegate type.
    /// </summary>
    private PageGetObjectFn? _pathGetSegment;
    private IntOfFn? _pathCountSegments, _pathSegmentGetType, _pathSegmentGetClose;
    private PathSegmentGetPointFn? _pathSegmentGetPoint;

    public bool FPDFPageObj_GetMatrix(nint obj, out FsMatrix matrix) => Bind(ref _pageObjGetMatrix, "FPDFPageObj_GetMatrix")(obj, out matrix) != 0;
    public int FPDFPath_CountSegments(nint path) => Bind(ref _pathCountSegments, "FPDFPath_CountSegments")(path);
    /// <summary>
    /// Segment handles belong to the path object and are not closed separately.
    /// </summary>
    public nint FPDFPath_GetPathSegment(nint path, int index) => Bind(ref _pathGetSegment, "FPDFPath_GetPathSegment")(path, index);
    public bool FPDFPathSegment_GetPoint(nint segment, out float x, out float y) => Bind(ref _pathSegmentGetPoint, "FPDFPathSegment_GetPoint")(segment, out x, out y) != 0;
    public int FPDFPathSegment_GetType(nint segment) => Bind(ref _pathSegmentGetType, "FPDFPathSegment_GetType")(segment);
    /// <summary>
    /// True when the segment closes the current subpath.
    /// </summary>
    public bool FPDFPathSegment_GetClose(nint segment) => Bind(ref _pathSegmentGetClose, "FPDFPathSegment_GetClose")(segment) != 0;
    /// <summary>
    /// Compare with FPDF_TEXTRENDERMODE_INVISIBLE to find hidden text.
    /// </summary>
    public int FPDFTextObj_GetTextRenderMode(nint textObj) => Bind(ref _textObjGetRenderMode, "FPDFTextObj_GetTextRenderMode")(textObj);

    // ---------- 对象编辑：删、变换、新建文字对象 ----------
    private delegate int PageRemoveObjectFn(nint page, nint obj);
    /// <summary>
    /// Multiplies the object's current matrix by (a b c d e f) instead of replacing it.
    /// </summary>
    private delegate void PageObjTransformFn(nint obj, double a, double b, double c, double d, double e, double f);
    /// <summary>
    /// PDFium appends the object after the page's existing objects, and the page then owns it.
    /// </summary>
    private delegate void PageInsertObjectFn(nint page, nint obj);
    private delegate int PageInsertObjectAtFn(nint page, nint obj, nuint index);
    /// <summary>
    /// data is passed as a pointer to the whole managed array, and its length goes separately as
    /// size.
    /// </summary>
    private delegate nint FontLoadFn(nint doc, byte[] data, uint size, int fontType, int cid);
    private delegate nint TextObjCreateFn(nint doc, nint font, float size);
    /// <summary>
    /// codes is passed as an array pointer, and the wrapper supplies its length as count.
    /// </summary>
    private delegate int TextSetCharcodesFn(nint textObj, uint[] codes, nuint count);
    /// <summary>
    /// LPWStr sends the string as NUL-terminated UTF-16, the form FPDF_WIDESTRING expects.
    /// </summary>
    private delegate int TextSetTextFn(nint textObj, [MarshalAs(UnmanagedType.LPWStr)] string text);
    /// <summary>
    /// Each colour component runs from 0 to 255.
    /// </summary>
    private delegate int PageObjSetColorFn(nint obj, uint r, uint g, uint b, uint a);
    private PageRemoveObjectFn? _pageRemoveObject;
    /// <summary>
    /// FPDFPageObj_Destroy is for objects no page owns, such as one detached with
    /// FPDFPage_RemoveObject; FPDFFont_Close releases fonts from FPDFText_LoadFont.
    /// </summary>
    private CloseFn? _pageObjDestroy, _fontClose;
    private PageObjTransformFn? _pageObjTransform;
    private PageInsertObjectFn? _pageInsertObject;
    private PageInsertObjectAtFn? _pageInsertObjectAt;
    /// <summary>
    /// Reuses the handle-to-handle ItemOfFn shape declared with the bookmark exports.
    /// </summary>
    private ItemOfFn? _textObjGetFont;
    private IntOfFn? _fontGetFlags, _fontGetWeight;
    private FontLoadFn? _fontLoad;
    private TextObjCreateFn? _textObjCreate;
    private TextSetCharcodesFn? _textSetCharcodes;
    private TextSetTextFn? _textSetText;
    private PageObjSetColorFn? _pageObjSetFillColor;
    /// <summary>
    /// Page coordinates: x and y give the lower-left corner, followed by width and height.
    /// </summary>
    private delegate nint CreateRectFn(float x, float y, float w, float h);
    /// <summary>
    /// fillMode 0 leaves the path unfilled and FPDF_FILLMODE_WINDING fills it by the nonzero rule;
    /// a nonzero stroke draws the outline.
    /// </summary>
    private delegate int PathSetDrawModeFn(nint path, int fillMode, int stroke);
    private CreateRectFn? _createRect;
    private PathSetDrawModeFn? _pathSetDrawMode;

    /// <summary>
    /// fontType for FPDFText_LoadFont when data holds a TrueType font file.
    /// </summary>
    public const int FPDF_FONT_TRUETYPE = 2;
    /// <summary>
    /// size is the font size; the returned glyph path belongs to the font and is not closed
    /// separately.
    /// </summary>
    private delegate nint FontGetGlyphPathFn(nint font, uint glyph, float size);
    private delegate nint GlyphPathGetSegmentFn(nint path, int index);
    private FontGetGlyphPathFn? _fontGetGlyphPath;
    private IntOfFn? _glyphPathCount;
    private GlyphPathGetSegmentFn? _glyphPathGetSegment;
    /// <summary>字体里某个 Unicode 字符的轮廓（PDFium 按字体的 Unicode → 字码映射取字形）。</summary>
    public nint FPDFFont_GetGlyphPath(nint font, int codePoint, float size) => Bind(ref _fontGetGlyphPath, "FPDFFont_GetGlyphPath")(font, (uint)codePoint, size);
    /// <summary>
    /// On success the width comes back through the out parameter, scaled to size.
    /// </summary>
    private delegate int FontGetGlyphWidthFn(nint font, uint glyph, float size, out float width);
    private FontGetGlyphWidthFn? _fontGetGlyphWidth;
    /// <summary>某个 Unicode 字符在这个字体里的字宽；取不到为 null。</summary>
    public float? FPDFFont_GetGlyphWidth(nint font, int codePoint, float size) =>
        Bind(ref _fontGetGlyphWidth, "FPDFFont_GetGlyphWidth")(font, (uint)codePoint, size, out float w) != 0 ? w : null;
    /// <summary>
    /// Number of segments in a glyph path, or -1 on error.
    /// </summary>
    public int FPDFGlyphPath_CountGlyphSegments(nint path) => Bind(ref _glyphPathCount, "FPDFGlyphPath_CountGlyphSegments")(path);
    public nint FPDFGlyphPath_GetGlyphPathSegment(nint path, int index) => Bind(ref _glyphPathGetSegment, "FPDFGlyphPath_GetGlyphPathSegment")(path, index);
    /// <summary>
    /// The first two parameters are a page list and its count; the wrapper always passes 0 for
    /// both.
    /// </summary>
    private delegate int ImageObjSetBitmapFn(nint pages, int count, nint image, nint bitmap);
    private delegate int ImageObjSetMatrixFn(nint image, double a, double b, double c, double d, double e, double f);
    private ItemOfFn? _newImageObj;
    private ImageObjSetBitmapFn? _imageObjSetBitmap;
    private ImageObjSetMatrixFn? _imageObjSetMatrix;
    public nint FPDFPageObj_NewImageObj(nint doc) => Bind(ref _newImageObj, "FPDFPageObj_NewImageObj")(doc);
    /// <summary>
    /// Passes no page list (0, 0) and maps the nonzero result to true.
    /// </summary>
    public bool FPDFImageObj_SetBitmap(nint image, nint bitmap) => Bind(ref _imageObjSetBitmap, "FPDFImageObj_SetBitmap")(0, 0, image, bitmap) != 0;
    /// <summary>
    /// An image is drawn into the unit square, so a and d scale it to its size in points and e and
    /// f place it on the page.
    /// </summary>
    public bool FPDFImageObj_SetMatrix(nint image, double a, double b, double c, double d, double e, double f) =>
        Bind(ref _imageObjSetMatrix, "FPDFImageObj_SetMatrix")(image, a, b, c, d, e, f) != 0;

    /// <summary>
    /// Only detaches the object from the page; after that the caller must destroy it or insert it
    /// again.
    /// </summary>
    public bool FPDFPage_RemoveObject(nint page, nint obj) => Bind(ref _pageRemoveObject, "FPDFPage_RemoveObject")(page, obj) != 0;
    public void FPDFPageObj_Destroy(nint obj) => Bind(ref _pageObjDestroy, "FPDFPageObj_Destroy")(obj);
    public void FPDFPageObj_Transform(nint obj, double a, double b, double c, double d, double e, double f) =>
        Bind(ref _pageObjTransform, "FPDFPageObj_Transform")(obj, a, b, c, d, e, f);
    public void FPDFPage_InsertObject(nint page, nint obj) => Bind(ref _pageInsertObject, "FPDFPage_InsertObject")(page, obj);
    /// <summary>
    /// index is converted to an unsigned native size, and the nonzero result becomes true.
    /// </summary>
    public bool FPDFPage_InsertObjectAtIndex(nint page, nint obj, int index) =>
        Bind(ref _pageInsertObjectAt, "FPDFPage_InsertObjectAtIndex")(page, obj, (nuint)index) != 0;
    /// <summary>
    /// The returned font belongs to the text object and is not released with FPDFFont_Close.
    /// </summary>
    public nint FPDFTextObj_GetFont(nint textObj) => Bind(ref _textObjGetFont, "FPDFTextObj_GetFont")(textObj);
    public int FPDFFont_GetFlags(nint font) => Bind(ref _fontGetFlags, "FPDFFont_GetFlags")(font);
    /// <summary>
    /// The font's weight, or -1 when it cannot be read.
    /// </summary>
    public int FPDFFont_GetWeight(nint font) => Bind(ref _fontGetWeight, "FPDFFont_GetWeight")(font);
    /// <summary>
    /// Base font names use the same (handle, buffer, length) to byte-count shape as bookmark
    /// titles.
    /// </summary>
    private GetTitleFn? _fontGetBaseName;
    /// <summary>字体的 BaseFont 名（带子集前缀，含结尾 NUL）。</summary>
    public string FPDFFont_GetBaseFontName(nint font)
    {
        var fn = Bind(ref _fontGetBaseName, "FPDFFont_GetBaseFontName");
        // First call measures: n is the UTF-8 byte count including the NUL.
        uint n = fn(font, null, 0);
        // n of 0 (failure) or 1 (only the NUL) gives an empty string.
        if (n <= 1) return "";
        var buf = new byte[(int)n];
        fn(font, buf, n);
        // Drops the trailing NUL: a base name "ABCDEF+Arial" gives n = 13, and 12 bytes are
        // decoded.
        return System.Text.Encoding.UTF8.GetString(buf, 0, (int)n - 1);
    }
    /// <summary>
    /// size is taken from data.Length; cid is sent as 1 or 0 and chooses whether PDFium loads the
    /// font as a CID font.
    /// </summary>
    public nint FPDFText_LoadFont(nint doc, byte[] data, int fontType, bool cid) =>
        Bind(ref _fontLoad, "FPDFText_LoadFont")(doc, data, (uint)data.Length, fontType, cid ? 1 : 0);
    public void FPDFFont_Close(nint font) => Bind(ref _fontClose, "FPDFFont_Close")(font);
    /// <summary>
    /// size is the font size; the new object belongs to no page until it is inserted.
    /// </summary>
    public nint FPDFPageObj_CreateTextObj(nint doc, nint font, float size) => Bind(ref _textObjCreate, "FPDFPageObj_CreateTextObj")(doc, font, size);
    /// <summary>
    /// Sets glyph codes directly, without going through the font's Unicode mapping.
    /// </summary>
    public bool FPDFText_SetCharcodes(nint textObj, uint[] codes) =>
        Bind(ref _textSetCharcodes, "FPDFText_SetCharcodes")(textObj, codes, (nuint)codes.Length) != 0;
    /// <summary>
    /// Sets the text as Unicode and lets PDFium map it through the object's font.
    /// </summary>
    public bool FPDFText_SetText(nint textObj, string text) => Bind(ref _textSetText, "FPDFText_SetText")(textObj, text) != 0;
    /// <summary>填充色 0xRRGGBB，不透明。</summary>
    public bool FPDFPageObj_SetFillColor(nint obj, uint rgb) =>
        Bind(ref _pageObjSetFillColor, "FPDFPageObj_SetFillColor")(obj, rgb >> 16 & 0xFF, rgb >> 8 & 0xFF, rgb & 0xFF, 255) != 0;
    /// <summary>
    /// PDFium's fill mode for the nonzero winding rule, passed to FPDFPath_SetDrawMode.
    /// </summary>
    public const int FPDF_FILLMODE_WINDING = 2;
    /// <summary>一个矩形路径对象（页面坐标）。</summary>
    public nint FPDFPageObj_CreateNewRect(float x, float y, float w, float h) => Bind(ref _createRect, "FPDFPageObj_CreateNewRect")(x, y, w, h);
    /// <summary>
    /// stroke is sent as 1 or 0, and a true result means PDFium accepted the mode.
    /// </summary>
    public bool FPDFPath_SetDrawMode(nint path, int fillMode, bool stroke) => Bind(ref _pathSetDrawMode, "FPDFPath_SetDrawMode")(path, fillMode, stroke ? 1 : 0) != 0;

    // ---------- 书签、链接、动作 ----------
    private delegate nint DocChildFn(nint doc, nint item);
    /// <summary>
    /// Handle-to-handle shape used for actions, links, fonts, image objects and annotation links.
    /// </summary>
    private delegate nint ItemOfFn(nint item);
    private delegate uint ActionGetTypeFn(nint action);
    /// <summary>
    /// Shared by bookmark titles and font base names; the result is the byte count the value needs.
    /// </summary>
    private delegate uint GetTitleFn(nint bookmark, byte[]? buffer, nuint length);
    private delegate uint GetUriPathFn(nint doc, nint action, byte[]? buffer, nuint length);
    /// <summary>
    /// Each has* flag says whether the destination specifies that value; x, y and zoom mean
    /// something only when their flag is nonzero.
    /// </summary>
    private delegate int DestGetLocationFn(nint dest, out int hasX, out int hasY, out int hasZoom, out float x, out float y, out float zoom);
    /// <summary>
    /// startPos is a cursor that PDFium advances; callers start at 0 and call until the result is
    /// false.
    /// </summary>
    private delegate int LinkEnumerateFn(nint page, ref int startPos, out nint link);
    private delegate int LinkGetAnnotRectFn(nint link, out FsRectF rect);
    /// <summary>
    /// index runs from 0 to FPDFLink_CountQuadPoints minus 1.
    /// </summary>
    private delegate int LinkGetQuadPointsFn(nint link, int index, out FsQuadPointsF quad);
    private DocChildFn? _bookmarkFirstChild, _bookmarkNextSibling, _bookmarkGetDest, _actionGetDest, _linkGetDest;
    private ItemOfFn? _bookmarkGetAction, _linkGetAction;
    private ActionGetTypeFn? _actionGetType;
    private GetTitleFn? _bookmarkGetTitle;
    private GetUriPathFn? _actionGetUriPath;
    private DestGetLocationFn? _destGetLocation;
    private LinkEnumerateFn? _linkEnumerate;
    private LinkGetAnnotRectFn? _linkGetAnnotRect;
    private IntOfFn? _linkCountQuadPoints;
    private LinkGetQuadPointsFn? _linkGetQuadPoints;
    private delegate int DestGetPageIndexFn(nint doc, nint dest);
    private DestGetPageIndexFn? _destGetPageIndex;

    /// <summary>
    /// A bookmark of 0 asks for the first top-level entry; a zero result means there is no child.
    /// </summary>
    public nint FPDFBookmark_GetFirstChild(nint doc, nint bookmark) => Bind(ref _bookmarkFirstChild, "FPDFBookmark_GetFirstChild")(doc, bookmark);
    /// <summary>
    /// A zero result means there are no more siblings.
    /// </summary>
    public nint FPDFBookmark_GetNextSibling(nint doc, nint bookmark) => Bind(ref _bookmarkNextSibling, "FPDFBookmark_GetNextSibling")(doc, bookmark);
    /// <summary>
    /// A bookmark can lead somewhere through a destination or through an action; 0 here means it
    /// has no direct destination.
    /// </summary>
    public nint FPDFBookmark_GetDest(nint doc, nint bookmark) => Bind(ref _bookmarkGetDest, "FPDFBookmark_GetDest")(doc, bookmark);
    public nint FPDFBookmark_GetAction(nint bookmark) => Bind(ref _bookmarkGetAction, "FPDFBookmark_GetAction")(bookmark);
    /// <summary>
    /// The result is compared with PDFium's action type codes; URI actions are read with
    /// FPDFAction_GetURIPath.
    /// </summary>
    public uint FPDFAction_GetType(nint action) => Bind(ref _actionGetType, "FPDFAction_GetType")(action);
    public nint FPDFAction_GetDest(nint doc, nint action) => Bind(ref _actionGetDest, "FPDFAction_GetDest")(doc, action);
    /// <summary>
    /// Zero-based page index, or -1 when it cannot be resolved.
    /// </summary>
    public int FPDFDest_GetDestPageIndex(nint doc, nint dest) => Bind(ref _destGetPageIndex, "FPDFDest_GetDestPageIndex")(doc, dest);
    public nint FPDFLink_GetDest(nint doc, nint link) => Bind(ref _linkGetDest, "FPDFLink_GetDest")(doc, link);
    public nint FPDFLink_GetAction(nint link) => Bind(ref _linkGetAction, "FPDFLink_GetAction")(link);
    public bool FPDFLink_Enumerate(nint page, ref int startPos, out nint link) => Bind(ref _linkEnumerate, "FPDFLink_Enumerate")(page, ref startPos, out link) != 0;
    public bool FPDFLink_GetAnnotRect(nint link, out FsRectF rect) => Bind(ref _linkGetAnnotRect, "FPDFLink_GetAnnotRect")(link, out rect) != 0;
    public int FPDFLink_CountQuadPoints(nint link) => Bind(ref _linkCountQuadPoints, "FPDFLink_CountQuadPoints")(link);
    public bool FPDFLink_GetQuadPoints(nint link, int index, out FsQuadPointsF quad) => Bind(ref _linkGetQuadPoints, "FPDFLink_GetQuadPoints")(link, index, out quad) != 0;

    /// <summary>目标页内位置（页面坐标，Y 向上）；没有 Y 时 y 为 null。</summary>
    public bool FPDFDest_GetLocationInPage(nint dest, out float? y)
    {
        // y is cleared first so every return path leaves it set.
        y = null;
        // Only hasY and y are kept; x, zoom and their flags are discarded.
        if (Bind(ref _destGetLocation, "FPDFDest_GetLocationInPage")(dest, out _, out int hasY, out _, out _, out float fy, out _) == 0)
            return false;
        // A destination without Y still returns true with y null, so the caller can go to the page
        // without a vertical position.
        if (hasY != 0) y = fy;
        return true;
    }

    /// <summary>书签标题（pdfium 给 UTF-16LE，含结尾 NUL）。</summary>
    public string FPDFBookmark_GetTitle(nint bookmark)
    {
        var fn = Bind(ref _bookmarkGetTitle, "FPDFBookmark_GetTitle");
        // n counts bytes including the two-byte NUL; n <= 2 means an empty title or a failed call.
        uint n = fn(bookmark, null, 0);
        if (n <= 2) return "";
        var buf = new byte[(int)n];
        fn(bookmark, buf, n);
        // For the title "Ch1", n is 8 and 6 bytes are decoded.
        return System.Text.Encoding.Unicode.GetString(buf, 0, (int)n - 2);
    }

    /// <summary>URI 动作的目标（7 位 ASCII，含结尾 NUL）。</summary>
    public string? FPDFAction_GetURIPath(nint doc, nint action)
    {
        var fn = Bind(ref _actionGetUriPath, "FPDFAction_GetURIPath");
        uint n = fn(doc, action, null, 0);
        // Unlike the titles, a missing URI (n of 0 or just the NUL) gives null, not an empty
        // string.
        if (n <= 1) return null;
        var buf = new byte[(int)n];
        fn(doc, action, buf, n);
        // For a 20-character URI, n is 21 and 20 bytes are decoded.
        return System.Text.Encoding.ASCII.GetString(buf, 0, (int)n - 1);
    }

    // ---------- 对象细节、标记、注释（清理广告用） ----------
    private delegate uint TextObjGetTextFn(nint textObj, nint textPage, byte[]? buffer, nuint length);
    /// <summary>
    /// textPage must be the text page of the page that holds textObj; the result is the byte count,
    /// as with the other UTF-16 getters.
    /// </summary>
    private delegate int TextObjGetFontSizeFn(nint textObj, out float size);
    private delegate int PageObjGetColorFn(nint obj, out uint r, out uint g, out uint b, out uint a);
    /// <summary>
    /// Raw data is the stream as stored in the file, still filter-encoded.
    /// </summary>
    private delegate uint ImageObjGetDataRawFn(nint image, byte[]? buffer, nuint length);
    /// <summary>
    /// Also serves FPDFFormObj_GetObject, which has the same (handle, nuint) to handle shape.
    /// </summary>
    private delegate nint PageObjGetMarkFn(nint obj, nuint index);
    /// <summary>
    /// Unlike the other getters, success is the int result, and the byte count comes back through
    /// outLength.
    /// </summary>
    private delegate int MarkGetNameFn(nint mark, byte[]? buffer, nuint length, ref nuint outLength);
    /// <summary>
    /// key is sent as NUL-terminated UTF-8; the value comes back as UTF-16LE.
    /// </summary>
    private delegate int MarkGetParamStringFn(nint mark, [MarshalAs(UnmanagedType.LPUTF8Str)] string key, byte[]? buffer, nuint length, ref nuint outLength);
    private delegate int AnnotGetRectFn(nint annot, out FsRectF rect);
    private TextObjGetTextFn? _textObjGetText;
    private TextObjGetFontSizeFn? _textObjGetFontSize;
    private PageObjGetColorFn? _pageObjGetFillColor;
    private ImageObjGetDataRawFn? _imageObjGetDataRaw;
    private PageObjGetMarkFn? _pageObjGetMark;
    private MarkGetNameFn? _markGetName;
    private MarkGetParamStringFn? _markGetParamString;
    private IntOfFn? _pageObjCountMarks, _pageGetAnnotCount, _annotGetSubtype, _formObjCountObjects;
    private LoadPageFn? _pageGetAnnot;
    /// <summary>
    /// Every handle from FPDFPage_GetAnnot is released through this slot's export.
    /// </summary>
    private CloseFn? _pageCloseAnnot;
    private AnnotGetRectFn? _annotGetRect;
    private ItemOfFn? _annotGetLink;

    /// <summary>文字对象的文字（pdfium 给 UTF-16LE，含结尾 NUL）。</summary>
    public string FPDFTextObj_GetText(nint textObj, nint textPage)
    {
        var fn = Bind(ref _textObjGetText, "FPDFTextObj_GetText");
        // First call measures in bytes, including the two-byte NUL.
        uint n = fn(textObj, textPage, null, 0);
        if (n <= 2) return "";
        var buf = new byte[(int)n];
        fn(textObj, textPage, buf, n);
        // A text object showing "Hi" gives n = 6, and 4 bytes are decoded.
        return System.Text.Encoding.Unicode.GetString(buf, 0, (int)n - 2);
    }
    /// <summary>
    /// Returns 0 when the size cannot be read, which matches a real size of 0.
    /// </summary>
    public float FPDFTextObj_GetFontSize(nint textObj) =>
        Bind(ref _textObjGetFontSize, "FPDFTextObj_GetFontSize")(textObj, out float size) != 0 ? size : 0;
    /// <summary>填充色 0xAARRGGBB；取不到为 0。</summary>
    public uint FPDFPageObj_GetFillColor(nint obj) =>
        Bind(ref _pageObjGetFillColor, "FPDFPageObj_GetFillColor")(obj, out uint r, out uint g, out uint b, out uint a) != 0
            ? (a & 0xFF) << 24 | (r & 0xFF) << 16 | (g & 0xFF) << 8 | (b & 0xFF) : 0;
    /// <summary>图片的原始（未解码）数据；比 maxBytes 长时只给长度。</summary>
    public (uint Length, byte[]? Data) FPDFImageObj_GetImageDataRaw(nint image, uint maxBytes)
    {
        var fn = Bind(ref _imageObjGetDataRaw, "FPDFImageObj_GetImageDataRaw");
        // A null buffer only measures the raw length.
        uint n = fn(image, null, 0);
        // A length of 0, or over the cap, returns without a copy: with maxBytes 1000 and a
        // 5000-byte image the result is (5000, null).
        if (n == 0 || n > maxBytes) return (n, null);
        var buf = new byte[(int)n];
        fn(image, buf, n);
        return (n, buf);
    }
    /// <summary>
    /// Count of marked-content marks on the object; indices for FPDFPageObj_GetMark run from 0 to
    /// this count minus 1.
    /// </summary>
    public int FPDFPageObj_CountMarks(nint obj) => Bind(ref _pageObjCountMarks, "FPDFPageObj_CountMarks")(obj);
    public nint FPDFPageObj_GetMark(nint obj, int index) => Bind(ref _pageObjGetMark, "FPDFPageObj_GetMark")(obj, (nuint)index);
    public string FPDFPageObjMark_GetName(nint mark)
    {
        var fn = Bind(ref _markGetName, "FPDFPageObjMark_GetName");
        nuint n = 0;
        // Needs a nonzero result and more than the two-byte terminator, so both failure and an
        // empty name give "".
        if (fn(mark, null, 0, ref n) == 0 || (uint)n <= 2) return "";
        // The buffer is sized from outLength, with the two-byte NUL included.
        var buf = new byte[(int)(uint)n];
        fn(mark, buf, (nuint)buf.Length, ref n);
        // Drops the NUL by decoding buf.Length minus 2 bytes.
        return System.Text.Encoding.Unicode.GetString(buf, 0, buf.Length - 2);
    }
    public string? FPDFPageObjMark_GetParamStringValue(nint mark, string key)
    {
        var fn = Bind(ref _markGetParamString, "FPDFPageObjMark_GetParamStringValue");
        nuint n = 0;
        // Fewer than 2 bytes means failure and gives null; exactly 2 is an empty value and gives
        // "", so a missing key and an empty one stay distinct.
        if (fn(mark, key, null, 0, ref n) == 0 || (uint)n < 2) return null;
        var buf = new byte[(int)(uint)n];
        fn(mark, key, buf, (nuint)buf.Length, ref n);
        return System.Text.Encoding.Unicode.GetString(buf, 0, buf.Length - 2);
    }
    /// <summary>
    /// Count of objects directly inside a form XObject, or -1 on error.
    /// </summary>
    public int FPDFFormObj_CountObjects(nint form) => Bind(ref _formObjCountObjects, "FPDFFormObj_CountObjects")(form);
    private PageObjGetMarkFn? _formObjGetObject;
    /// <summary>
    /// index is converted to nuint, matching the shared delegate shape.
    /// </summary>
    public nint FPDFFormObj_GetObject(nint form, int index) => Bind(ref _formObjGetObject, "FPDFFormObj_GetObject")(form, (nuint)index);
    public int FPDFPage_GetAnnotCount(nint page) => Bind(ref _pageGetAnnotCount, "FPDFPage_GetAnnotCount")(page);
    /// <summary>
    /// index is zero-based; the returned handle must be released with FPDFPage_CloseAnnot.
    /// </summary>
    public nint FPDFPage_GetAnnot(nint page, int index) => Bind(ref _pageGetAnnot, "FPDFPage_GetAnnot")(page, index);
    public void FPDFPage_CloseAnnot(nint annot) => Bind(ref _pageCloseAnnot, "FPDFPage_CloseAnnot")(annot);
    /// <summary>
    /// Subtype compared with PDFium's FPDF_ANNOT_* numbers.
    /// </summary>
    public int FPDFAnnot_GetSubtype(nint annot) => Bind(ref _annotGetSubtype, "FPDFAnnot_GetSubtype")(annot);
    public bool FPDFAnnot_GetRect(nint annot, out FsRectF rect) => Bind(ref _annotGetRect, "FPDFAnnot_GetRect")(annot, out rect) != 0;
    /// <summary>
    /// For a Link annotation, returns a link handle usable with FPDFLink_GetDest and
    /// FPDFLink_GetAction.
    /// </summary>
    public nint FPDFAnnot_GetLink(nint annot) => Bind(ref _annotGetLink, "FPDFAnnot_GetLink")(annot);

    // ---------- 表单 ----------
    public const int FPDF_FORMFIELD_PUSHBUTTON = 1, FPDF_FORMFIELD_CHECKBOX = 2, FPDF_FORMFIELD_RADIOBUTTON = 3,
                     FPDF_FORMFIELD_COMBOBOX = 4, FPDF_FORMFIELD_LISTBOX = 5, FPDF_FORMFIELD_TEXTFIELD = 6,
                     FPDF_FORMFIELD_SIGNATURE = 7;

    /// <summary>
    /// formInfo is the address of the zeroed FPDF_FORMFILLINFO block.
    /// </summary>
    private delegate nint InitFormFn(nint doc, nint formInfo);
    private delegate int FormAnnotIntFn(nint form, nint annot);
    private delegate uint FormAnnotTextFn(nint form, nint annot, byte[]? buffer, nuint length);
    private delegate uint FormOptionLabelFn(nint form, nint annot, int index, byte[]? buffer, nuint length);
    private delegate int FormOptionSelectedFn(nint form, nint annot, int index);
    private delegate int FormFontSizeFn(nint form, nint annot, out float size);
    /// <summary>
    /// key names an entry in the annotation dictionary, sent as UTF-8; the number comes back
    /// through the out parameter.
    /// </summary>
    private delegate int AnnotNumberFn(nint annot, [MarshalAs(UnmanagedType.LPUTF8Str)] string key, out float value);
    private InitFormFn? _initForm;
    private CloseFn? _exitForm;
    private FormAnnotIntFn? _formFieldType, _formFieldFlags, _formIsChecked, _formControlIndex, _formOptionCount;
    private FormAnnotTextFn? _formFieldName, _formFieldAltName, _formFieldValue, _formExportValue;
    private FormOptionLabelFn? _formOptionLabel;
    private FormOptionSelectedFn? _formOptionSelected;
    private FormFontSizeFn? _formFontSize;
    private AnnotNumberFn? _annotNumber;

    /// <summary>
    /// 建表单环境：FPDF_FORMFILLINFO 放在 FormFillInfoSize 字节的清零内存里，只填 version 1（回调都不给）。
    /// 返回 (表单句柄, 结构内存)；两者都要在关文档前用 ExitFormFillEnvironment 还掉。
    /// </summary>
    public (nint Form, nint Info) InitFormFillEnvironment(nint doc)
    {
        // AllocHGlobal does not clear memory, so the next line zeroes every byte and each callback
        // pointer reads as null.
        nint info = Marshal.AllocHGlobal(FormFillInfoSize);
        Marshal.Copy(new byte[FormFillInfoSize], 0, info, FormFillInfoSize);
        // The version field is the first 32-bit int of the structure, at offset 0.
        Marshal.WriteInt32(info, 1);
        // The info pointer is returned along with the handle because the block has to outlive the
        // form environment.
        return (Bind(ref _initForm, "FPDFDOC_InitFormFillEnvironment")(doc, info), info);
    }

    public void ExitFormFillEnvironment(nint form, nint info)
    {
        // The environment exits before its info memory is freed, since PDFium may use the block
        // until then; zero values are skipped, so a failed init still frees its block.
        if (form != 0) Bind(ref _exitForm, "FPDFDOC_ExitFormFillEnvironment")(form);
        if (info != 0) Marshal.FreeHGlobal(info);
    }

    /// <summary>
    /// Two-call UTF-16 reader for the form getters: get(null, 0) measures in bytes including the
    /// two-byte NUL, then get(buf, n) fills buf. A value "Yes" gives n = 8 and 6 decoded bytes; n
    /// &lt;= 2 gives "".
    /// </summary>
    private static string Utf16(Func<byte[]?, nuint, uint> get)
    {
        uint n = get(null, 0);
        if (n <= 2) return "";
        var buf = new byte[(int)n];
        get(buf, n);
        return System.Text.Encoding.Unicode.GetString(buf, 0, (int)n - 2);
    }

    /// <summary>
    /// The field type is compared with the FPDF_FORMFIELD_* constants above; -1 means it could not
    /// be read.
    /// </summary>
    public int FPDFAnnot_GetFormFieldType(nint form, nint annot) => Bind(ref _formFieldType, "FPDFAnnot_GetFormFieldType")(form, annot);
    public int FPDFAnnot_GetFormFieldFlags(nint form, nint annot) => Bind(ref _formFieldFlags, "FPDFAnnot_GetFormFieldFlags")(form, annot);
    /// <summary>
    /// Meaningful for checkbox and radio button widgets; the nonzero result becomes true.
    /// </summary>
    public bool FPDFAnnot_IsChecked(nint form, nint annot) => Bind(ref _formIsChecked, "FPDFAnnot_IsChecked")(form, annot) != 0;
    /// <summary>
    /// Position of this widget among its field's controls, or -1 on error.
    /// </summary>
    public int FPDFAnnot_GetFormControlIndex(nint form, nint annot) => Bind(ref _formControlIndex, "FPDFAnnot_GetFormControlIndex")(form, annot);
    /// <summary>
    /// Number of options in a combo box or list box, or -1 for other fields or on error.
    /// </summary>
    public int FPDFAnnot_GetOptionCount(nint form, nint annot) => Bind(ref _formOptionCount, "FPDFAnnot_GetOptionCount")(form, annot);
    public bool FPDFAnnot_IsOptionSelected(nint form, nint annot, int index) => Bind(ref _formOptionSelected, "FPDFAnnot_IsOptionSelected")(form, annot, index) != 0;
    /// <summary>
    /// Returns 0 when the size cannot be read.
    /// </summary>
    public float FPDFAnnot_GetFontSize(nint form, nint annot) => Bind(ref _formFontSize, "FPDFAnnot_GetFontSize")(form, annot, out float size) != 0 ? size : 0;
    /// <summary>
    /// Returns null when the key is absent or is not a number.
    /// </summary>
    public float? FPDFAnnot_GetNumberValue(nint annot, string key) => Bind(ref _annotNumber, "FPDFAnnot_GetNumberValue")(annot, key, out float v) != 0 ? v : null;
    /// <summary>
    /// Each text getter binds its export first, then lets Utf16 make both calls through a lambda
    /// that captures form and annot.
    /// </summary>
    public string FPDFAnnot_GetFormFieldName(nint form, nint annot) { var fn = Bind(ref _formFieldName, "FPDFAnnot_GetFormFieldName"); return Utf16((b, n) => fn(form, annot, b, n)); }
    public string FPDFAnnot_GetFormFieldAlternateName(nint form, nint annot) { var fn = Bind(ref _formFieldAltName, "FPDFAnnot_GetFormFieldAlternateName"); return Utf16((b, n) => fn(form, annot, b, n)); }
    public string FPDFAnnot_GetFormFieldValue(nint form, nint annot) { var fn = Bind(ref _formFieldValue, "FPDFAnnot_GetFormFieldValue"); return Utf16((b, n) => fn(form, annot, b, n)); }
    public string FPDFAnnot_GetFormFieldExportValue(nint form, nint annot) { var fn = Bind(ref _formExportValue, "FPDFAnnot_GetFormFieldExportValue"); return Utf16((b, n) => fn(form, annot, b, n)); }
    /// <summary>
    /// index picks a zero-based option of a combo box or list box.
    /// </summary>
    public string FPDFAnnot_GetOptionLabel(nint form, nint annot, int index) { var fn = Bind(ref _formOptionLabel, "FPDFAnnot_GetOptionLabel"); return Utf16((b, n) => fn(form, annot, index, b, n)); }

    private delegate void PageFormFn(nint page, nint form);
    private PageFormFn? _formAfterLoadPage, _formBeforeClosePage;
    /// <summary>
    /// Called after FPDF_LoadPage so the form environment knows the page, and paired with
    /// FORM_OnBeforeClosePage before FPDF_ClosePage.
    /// </summary>
    public void FORM_OnAfterLoadPage(nint page, nint form) => Bind(ref _formAfterLoadPage, "FORM_OnAfterLoadPage")(page, form);
    public void FORM_OnBeforeClosePage(nint page, nint form) => Bind(ref _formBeforeClosePage, "FORM_OnBeforeClosePage")(page, form);

    private delegate void FflDrawFn(nint form, nint bitmap, nint page, int startX, int startY, int sizeX, int sizeY, int rotate, int flags);
    /// <summary>
    /// Drawn after FPDF_RenderPageBitmap, on the same bitmap with the same placement, so the
    /// controls land on top of the page content.
    /// </summary>
    private FflDrawFn? _fflDraw;
    /// <summary>把页上的表单控件（按存下的值）画进位图，参数同 FPDF_RenderPageBitmap。</summary>
    public void FPDF_FFLDraw(nint form, nint bitmap, nint page, int startX, int startY, int sizeX, int sizeY, int rotate, int flags) =>
        Bind(ref _fflDraw, "FPDF_FFLDraw")(form, bitmap, page, startX, startY, sizeX, sizeY, rotate, flags);
}
