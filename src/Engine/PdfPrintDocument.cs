/*
 * Wraps a PDFium document for printing and opens it with the password stored for passwordOf, so a
 * temporary copy can reuse the original file's password. Page sizes come straight from the page
 * bounds. RenderToDC lets PDFium draw onto the printer DC directly, except for pages with form
 * controls, which are rendered into a bitmap through RenderPreview and copied with GDI. Both paths
 * use the same Flags, so annotations, print mode and grayscale behave the same either way.
 */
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

    /// <summary>
    /// 画到打印机 DC 的 (x, y, w, h) 设备像素处，rotate 为 0–3 个四分之一圈。
    /// 表单控件只有表单环境画得出、且只画进位图，所以有控件的页按预览的画法整页画成位图再送上 DC。
    /// </summary>
    public void RenderToDC(nint dc, int page, int x, int y, int w, int h, int rotate, bool grayscale)
    {
        // A single form control on the page sends the whole page down the bitmap route.
        if (_doc.GetFormFields(page).Count > 0)
        {
            // The negative height makes the DIB top-down to match RenderPreview's row order, and
            // 32 bits per pixel matches its four BGRA bytes.
            var header = new BitmapInfoHeader { Size = 40, Width = w, Height = -h, Planes = 1, BitCount = 32 };
            // The bitmap is rendered at exactly w×h, so source and destination sizes match and
            // nothing is stretched; usage 0 treats the bits as RGB colours.
            StretchDIBits(dc, x, y, w, h, 0, 0, w, h, RenderPreview(page, w, h, rotate, grayscale), ref header, 0, SRCCOPY);
            return;
        }
        _doc.WithPage(page, (lib, _, p) =>
        {
            // EMF print mode is set before PDFium draws onto the DC.
            lib.FPDF_SetPrintMode(PdfiumLibrary.FPDF_PRINTMODE_EMF);
            lib.FPDF_RenderPage(dc, p, x, y, w, h, rotate, Flags(grayscale));
            return 0;
        });
    }

    /// <summary>预览：w×h 的 BGRA 像素（白底）。</summary>
    public byte[] RenderPreview(int page, int w, int h, int rotate, bool grayscale) =>
        _doc.Render(page, w, h, rotate, Flags(grayscale)).Bgra;

    /// <summary>
    /// FPDF_ANNOT draws annotations and FPDF_PRINTING renders for print output; grayscale adds
    /// FPDF_GRAYSCALE.
    /// </summary>
    private static int Flags(bool grayscale) =>
        PdfiumLibrary.FPDF_ANNOT | PdfiumLibrary.FPDF_PRINTING | (grayscale ? PdfiumLibrary.FPDF_GRAYSCALE : 0);

    public void Dispose() => _doc.Dispose();

    /// <summary>
    /// GDI raster operation that copies source pixels to the destination unchanged.
    /// </summary>
    private const uint SRCCOPY = 0x00CC0020;

    /// <summary>BITMAPINFOHEADER；高为负是自上而下的行序。</summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct BitmapInfoHeader
    {
        public int Size, Width, Height;
        public short Planes, BitCount;
        public int Compression, SizeImage, XPelsPerMeter, YPelsPerMeter, ClrUsed, ClrImportant;
    }

    [DllImport("gdi32.dll")]
    private static extern int StretchDIBits(nint dc, int x, int y, int w, int h, int srcX, int srcY, int srcW, int srcH,
        byte[] bits, ref BitmapInfoHeader info, uint usage, uint rop);
}
