using PdfAnnotator.Engine.Pdfium;

namespace PdfAnnotator.Engine;

/// <summary>
/// 打印用的文档：按打印语义渲染（只画可打印的注释，可选灰度），预览出 BGRA，正式打印直接画到打印机 DC。
/// passwordOf 是存着打开密码的那份文件的路径（打原文件时就是它自己；临时文件不带密码）。
/// </summary>
public sealed class PdfPrintDocument : IDisposable
{
    private readonly PdfiumDocument _doc;

    public PdfPrintDocument(string path, string? passwordOf = null)
    {
        _doc = PdfiumDocument.Open(path, passwordOf != null ? PdfPasswords.Get(passwordOf) : null);
    }

    public int PageCount => _doc.PageCount;

    /// <summary>页面显示尺寸（pt，已按 /Rotate 转过）。</summary>
    public (double Width, double Height) GetPageSize(int page)
    {
        var b = _doc.GetPageBounds(page);
        return (b.Width, b.Height);
    }

    private static int Flags(bool grayscale) =>
        PdfiumLibrary.FPDF_ANNOT | PdfiumLibrary.FPDF_PRINTING | (grayscale ? PdfiumLibrary.FPDF_GRAYSCALE : 0);

    /// <summary>预览：页面转 rotate 个四分之一圈后画满 width × height，返回 BGRA。</summary>
    public byte[] RenderPreview(int page, int width, int height, int rotate, bool grayscale) =>
        _doc.Render(page, width, height, rotate, Flags(grayscale)).Bgra;

    /// <summary>画到打印机 DC 上 (x, y, width, height) 的设备像素范围里，以 EMF 打印模式。</summary>
    public void RenderToDC(IntPtr dc, int page, int x, int y, int width, int height, int rotate, bool grayscale) =>
        _doc.WithPage(page, (lib, _, p) =>
        {
            lib.FPDF_SetPrintMode(PdfiumLibrary.FPDF_PRINTMODE_EMF);
            lib.FPDF_RenderPage(dc, p, x, y, width, height, rotate, Flags(grayscale));
            return 0;
        });

    public void Dispose() => _doc.Dispose();
}
