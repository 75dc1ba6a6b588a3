using System.Runtime.InteropServices;
using PdfAnnotator.Engine.Pdfium;

namespace PdfAnnotator.Engine;

/// <summary>
/// 打印用的文档：按页给出显示方向的尺寸（pt），画到打印机 DC，或渲染预览位图。
/// passwordOf 是登记打开密码的那个文件（打印用的临时副本沿用原文件的密码）。
/// </summary>
public sealed class PdfPrintDocument : IDisposable
{
    private readonly PdfiumDocument _doc;

    public int PageCount => _doc.PageCount;

    public PdfPrintDocument(string path) : this(path, path) { }

    public PdfPrintDocument(string path, string passwordOf)
    {
        _doc = PdfiumDocument.Open(path, PdfPasswords.Get(passwordOf));
    }

    public (double Width, double Height) GetPageSize(int page)
    {
        var b = _doc.GetPageBounds(page);
        return (b.Width, b.Height);
    }

    /// <summary>画到打印机 DC 的 (x, y, w, h) 设备像素处，rotate 为 0–3 个四分之一圈。</summary>
    public void RenderToDC(nint dc, int page, int x, int y, int w, int h, int rotate, bool grayscale)
    {
        _doc.WithPage(page, (lib, _, p) =>
        {
            lib.FPDF_SetPrintMode(PdfiumLibrary.FPDF_PRINTMODE_EMF);
            lib.FPDF_RenderPage(dc, p, x, y, w, h, rotate, Flags(grayscale));
            return 0;
        });
    }

    /// <summary>预览：w×h 的 BGRA 像素（白底）。</summary>
    public byte[] RenderPreview(int page, int w, int h, int rotate, bool grayscale)
    {
        var pixels = new byte[checked(w * h * 4)];
        var pin = GCHandle.Alloc(pixels, GCHandleType.Pinned);
        try
        {
            _doc.WithPage(page, (lib, _, p) =>
            {
                nint bmp = lib.FPDFBitmap_CreateEx(w, h, PdfiumLibrary.FPDFBitmap_BGRA, pin.AddrOfPinnedObject(), w * 4);
                if (bmp == 0) throw new OutOfMemoryException();
                try
                {
                    lib.FPDFBitmap_FillRect(bmp, 0, 0, w, h, 0xFFFFFFFF);
                    lib.FPDF_RenderPageBitmap(bmp, p, 0, 0, w, h, rotate, Flags(grayscale));
                }
                finally { lib.FPDFBitmap_Destroy(bmp); }
                return 0;
            });
        }
        finally { pin.Free(); }
        return pixels;
    }

    private static int Flags(bool grayscale) =>
        PdfiumLibrary.FPDF_ANNOT | PdfiumLibrary.FPDF_PRINTING | (grayscale ? PdfiumLibrary.FPDF_GRAYSCALE : 0);

    public void Dispose() => _doc.Dispose();
}
