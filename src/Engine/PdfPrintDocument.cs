using System.IO;
using System.Runtime.InteropServices;
using PdfAnnotator.Engine.Pdfium;

namespace PdfAnnotator.Engine;

/// <summary>
/// 打印用的文档：按页给出显示方向的尺寸（pt），画到打印机 DC，或渲染预览位图。
/// passwordOf 是登记打开密码的那个文件（打印用的临时副本沿用原文件的密码）。
/// </summary>
public sealed class PdfPrintDocument : IDisposable
{
    private readonly PdfiumMemoryDocument _doc;

    public int PageCount => _doc.PageCount;

    public PdfPrintDocument(string path) : this(path, path) { }

    public PdfPrintDocument(string path, string passwordOf)
    {
        _doc = new PdfiumMemoryDocument(path, PdfPasswords.Get(passwordOf));
    }

    public (double Width, double Height) GetPageSize(int page)
    {
        lock (_doc.Lib.Sync)
        {
            nint p = Load(page);
            try { return (_doc.Lib.FPDF_GetPageWidthF(p), _doc.Lib.FPDF_GetPageHeightF(p)); }
            finally { _doc.Lib.FPDF_ClosePage(p); }
        }
    }

    /// <summary>画到打印机 DC 的 (x, y, w, h) 设备像素处，rotate 为 0–3 个四分之一圈。</summary>
    public void RenderToDC(nint dc, int page, int x, int y, int w, int h, int rotate, bool grayscale)
    {
        lock (_doc.Lib.Sync)
        {
            nint p = Load(page);
            try
            {
                _doc.Lib.FPDF_SetPrintMode(PdfiumLibrary.FPDF_PRINTMODE_EMF);
                _doc.Lib.FPDF_RenderPage(dc, p, x, y, w, h, rotate, Flags(grayscale));
            }
            finally { _doc.Lib.FPDF_ClosePage(p); }
        }
    }

    /// <summary>预览：w×h 的 BGRA 像素（白底）。</summary>
    public byte[] RenderPreview(int page, int w, int h, int rotate, bool grayscale)
    {
        var pixels = new byte[checked(w * h * 4)];
        var pin = GCHandle.Alloc(pixels, GCHandleType.Pinned);
        try
        {
            lock (_doc.Lib.Sync)
            {
                nint p = Load(page);
                try
                {
                    nint bmp = _doc.Lib.FPDFBitmap_CreateEx(w, h, PdfiumLibrary.FPDFBitmap_BGRA, pin.AddrOfPinnedObject(), w * 4);
                    if (bmp == 0) throw new OutOfMemoryException();
                    try
                    {
                        _doc.Lib.FPDFBitmap_FillRect(bmp, 0, 0, w, h, 0xFFFFFFFF);
                        _doc.Lib.FPDF_RenderPageBitmap(bmp, p, 0, 0, w, h, rotate, Flags(grayscale));
                    }
                    finally { _doc.Lib.FPDFBitmap_Destroy(bmp); }
                }
                finally { _doc.Lib.FPDF_ClosePage(p); }
            }
        }
        finally { pin.Free(); }
        return pixels;
    }

    private static int Flags(bool grayscale) =>
        PdfiumLibrary.FPDF_ANNOT | PdfiumLibrary.FPDF_PRINTING | (grayscale ? PdfiumLibrary.FPDF_GRAYSCALE : 0);

    private nint Load(int page)
    {
        if (page < 0 || page >= _doc.PageCount) throw new ArgumentOutOfRangeException(nameof(page));
        nint p = _doc.LoadPage(page);
        if (p == 0) throw new InvalidDataException(string.Format(Localization.Loc.T("第 {0} 页读不出来"), page + 1));
        return p;
    }

    public void Dispose() => _doc.Dispose();
}
