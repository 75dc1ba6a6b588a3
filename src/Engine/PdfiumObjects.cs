using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using PdfAnnotator.Engine.Win32;

namespace PdfAnnotator.Engine.Pdfium;

/// <summary>页面对象与批注层面的导出（清除广告、对象编辑用）。调用方须持有 Sync。</summary>
internal sealed partial class PdfiumLibrary
{

    private delegate nint LoadMemDocumentFn(nint data, int size, [MarshalAs(UnmanagedType.LPUTF8Str)] string? password);
    private delegate uint TextObjGetTextFn(nint textObj, nint textPage, byte[]? buffer, uint length);
    private delegate int GetFloatFn(nint obj, out float value);
    private delegate int GetColorFn(nint obj, out uint r, out uint g, out uint b, out uint a);
    private delegate nint ObjAtFn(nint obj, int index);
    private delegate int MarkGetNameFn(nint mark, byte[]? buffer, uint length, out uint outLength);
    private delegate uint ImageGetDataFn(nint image, byte[]? buffer, uint length);
    private delegate int AnnotGetRectFn(nint annot, out FsRectF rect);
    private delegate uint AnnotGetStringFn(nint annot, [MarshalAs(UnmanagedType.LPStr)] string key, byte[]? buffer, uint length);

    private LoadMemDocumentFn? _loadMemDocument;
    private TextObjGetTextFn? _textObjGetText;
    private GetFloatFn? _textObjGetFontSize;
    private GetColorFn? _pageObjGetFillColor;
    private IntOfFn? _pageObjCountMarks, _formObjCountObjects, _pageGetAnnotCount, _annotGetSubtype;
    private ObjAtFn? _pageObjGetMark, _formObjGetObject, _pageGetAnnot;
    private MarkGetNameFn? _markGetName;
    private ImageGetDataFn? _imageGetDataRaw;
    private AnnotGetRectFn? _annotGetRect;
    private AnnotGetStringFn? _annotGetStringValue;
    private CloseFn? _pageCloseAnnot;
    private delegate void RenderPageFn(nint dc, nint page, int x, int y, int w, int h, int rotate, int flags);
    private delegate int SetPrintModeFn(int mode);
    private RenderPageFn? _renderPage;
    private SetPrintModeFn? _setPrintMode;

    /// <summary>画到 Windows 设备上下文（只有 Windows 版 PDFium 导出）。</summary>
    public void FPDF_RenderPage(nint dc, nint page, int x, int y, int w, int h, int rotate, int flags) =>
        Bind(ref _renderPage, "FPDF_RenderPage")(dc, page, x, y, w, h, rotate, flags);

    public bool FPDF_SetPrintMode(int mode) => Bind(ref _setPrintMode, "FPDF_SetPrintMode")(mode) != 0;
    private ItemOfFn? _annotGetLink;

    /// <summary>从内存打开；data 须在文档关闭前一直钉住。</summary>
    public nint FPDF_LoadMemDocument(nint data, int size, string? password) =>
        Bind(ref _loadMemDocument, "FPDF_LoadMemDocument")(data, size, password);

    public string FPDFTextObj_GetText(nint textObj, nint textPage)
    {
        var fn = Bind(ref _textObjGetText, "FPDFTextObj_GetText");
        uint n = fn(textObj, textPage, null, 0);
        if (n <= 2) return "";
        var buf = new byte[n];
        fn(textObj, textPage, buf, n);
        return Encoding.Unicode.GetString(buf, 0, (int)n - 2);
    }

    public float FPDFTextObj_GetFontSize(nint textObj) =>
        Bind(ref _textObjGetFontSize, "FPDFTextObj_GetFontSize")(textObj, out var size) != 0 ? size : 0;

    /// <summary>填色（0xRRGGBB）；取不到为 0。</summary>
    public uint FPDFPageObj_GetFillColor(nint obj) =>
        Bind(ref _pageObjGetFillColor, "FPDFPageObj_GetFillColor")(obj, out var r, out var g, out var b, out _) != 0
            ? (r & 0xFF) << 16 | (g & 0xFF) << 8 | (b & 0xFF) : 0;

    public int FPDFPageObj_CountMarks(nint obj) => Bind(ref _pageObjCountMarks, "FPDFPageObj_CountMarks")(obj);
    public nint FPDFPageObj_GetMark(nint obj, int index) => Bind(ref _pageObjGetMark, "FPDFPageObj_GetMark")(obj, index);

    public string FPDFPageObjMark_GetName(nint mark)
    {
        var fn = Bind(ref _markGetName, "FPDFPageObjMark_GetName");
        if (fn(mark, null, 0, out var n) == 0 || n <= 2) return "";
        var buf = new byte[n];
        fn(mark, buf, n, out n);
        return Encoding.Unicode.GetString(buf, 0, (int)n - 2);
    }

    public int FPDFFormObj_CountObjects(nint form) => Bind(ref _formObjCountObjects, "FPDFFormObj_CountObjects")(form);
    public nint FPDFFormObj_GetObject(nint form, int index) => Bind(ref _formObjGetObject, "FPDFFormObj_GetObject")(form, index);

    /// <summary>图片对象的原始（仍压缩的）数据，最多 max 字节。</summary>
    public byte[] FPDFImageObj_GetImageDataRaw(nint image, uint max)
    {
        var fn = Bind(ref _imageGetDataRaw, "FPDFImageObj_GetImageDataRaw");
        uint n = fn(image, null, 0);
        if (n == 0) return Array.Empty<byte>();
        var buf = new byte[n];
        fn(image, buf, n);
        return n > max ? buf.AsSpan(0, (int)max).ToArray() : buf;
    }

    public int FPDFPage_GetAnnotCount(nint page) => Bind(ref _pageGetAnnotCount, "FPDFPage_GetAnnotCount")(page);
    public nint FPDFPage_GetAnnot(nint page, int index) => Bind(ref _pageGetAnnot, "FPDFPage_GetAnnot")(page, index);
    public void FPDFPage_CloseAnnot(nint annot) => Bind(ref _pageCloseAnnot, "FPDFPage_CloseAnnot")(annot);
    public int FPDFAnnot_GetSubtype(nint annot) => Bind(ref _annotGetSubtype, "FPDFAnnot_GetSubtype")(annot);
    public bool FPDFAnnot_GetRect(nint annot, out FsRectF rect) => Bind(ref _annotGetRect, "FPDFAnnot_GetRect")(annot, out rect) != 0;
    public nint FPDFAnnot_GetLink(nint annot) => Bind(ref _annotGetLink, "FPDFAnnot_GetLink")(annot);

    public string FPDFAnnot_GetStringValue(nint annot, string key)
    {
        var fn = Bind(ref _annotGetStringValue, "FPDFAnnot_GetStringValue");
        uint n = fn(annot, key, null, 0);
        if (n <= 2) return "";
        var buf = new byte[n];
        fn(annot, key, buf, n);
        return Encoding.Unicode.GetString(buf, 0, (int)n - 2);
    }
}

/// <summary>
/// 整份读进内存后用 PDFium 打开的文档，给只读地逐页看对象的场合（清除广告的分析）。
/// 所有调用都在所分配那份 DLL 的 Sync 里做。
/// </summary>
internal sealed class PdfiumMemoryDocument : IDisposable
{
    public PdfiumLibrary Lib { get; }
    private GCHandle _pin;
    private nint _doc;
    public nint Handle => _doc;
    public int PageCount { get; }

    public PdfiumMemoryDocument(string path) : this(path, PdfPasswords.Get(path)) { }

    public PdfiumMemoryDocument(string path, string? password)
    {
        var bytes = File.ReadAllBytes(path);
        Lib = PdfiumLibrary.Acquire();
        _pin = GCHandle.Alloc(bytes, GCHandleType.Pinned);
        lock (Lib.Sync)
        {
            _doc = Lib.FPDF_LoadMemDocument(_pin.AddrOfPinnedObject(), bytes.Length, password);
            if (_doc == 0)
            {
                uint err = Lib.FPDF_GetLastError();
                Dispose();
                if (err == PdfiumLibrary.FPDF_ERR_PASSWORD) throw new PdfPasswordException(path);
                throw new InvalidDataException(string.Format(Localization.Loc.T("打不开 PDF（错误 {0}）"), err));
            }
            PageCount = Lib.FPDF_GetPageCount(_doc);
        }
    }

    /// <summary>载入一页；用完要 FPDF_ClosePage。调用方持有 Lib.Sync。</summary>
    public nint LoadPage(int index) => Lib.FPDF_LoadPage(_doc, index);

    public void Dispose()
    {
        if (_doc != 0) { lock (Lib.Sync) Lib.FPDF_CloseDocument(_doc); _doc = 0; }
        if (_pin.IsAllocated)
        {
            _pin.Free();
            PdfiumLibrary.Release(Lib);
        }
    }
}
