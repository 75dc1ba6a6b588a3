/*
 * Wraps two PDFium exports used for printing: one draws a loaded page straight into a device
 * context, the other sets the print mode. Each call passes its delegate field by reference to
 * Bind, along with the export name, and then invokes the delegate it gets back.
 */
namespace PdfAnnotator.Engine.Pdfium;

/// <summary>打印用的导出。调用方须持有 Sync。</summary>
internal sealed partial class PdfiumLibrary
{
    private delegate void RenderPageFn(nint dc, nint page, int x, int y, int w, int h, int rotate, int flags);
    private delegate int SetPrintModeFn(int mode);
    private RenderPageFn? _renderPage;
    private SetPrintModeFn? _setPrintMode;

    /// <summary>画到 Windows 设备上下文（只有 Windows 版 PDFium 导出）。</summary>
    public void FPDF_RenderPage(nint dc, nint page, int x, int y, int w, int h, int rotate, int flags) =>
        Bind(ref _renderPage, "FPDF_RenderPage")(dc, page, x, y, w, h, rotate, flags);

    /// <summary>
    /// A non-zero native result is reported as true.
    /// </summary>
    public bool FPDF_SetPrintMode(int mode) => Bind(ref _setPrintMode, "FPDF_SetPrintMode")(mode) != 0;
}
