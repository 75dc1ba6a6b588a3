/*
 * Holds one sheet's geometry in printer device units, as read from a device context, and converts
 * the physical size to millimetres using the DPI.
 */
using System;

namespace PdfAnnotator.Printing
{
    /// <summary>
    /// 一张纸的几何——全部是打印机自己报出来的，不做换算。
    /// PhysicalWidth/Height：纸面整张；OffsetX/Y：第一个可打印像素到左上角的距离；
    /// Printable*：可打印区域大小。坐标都是打印机单位（= DPI_X/DPI_Y 的长度单位）。
    /// </summary>
    public readonly record struct PaperMetrics(
        int PhysicalWidth, int PhysicalHeight,
        int PrintableWidth, int PrintableHeight,
        int OffsetX, int OffsetY,
        int DpiX, int DpiY)
    {
        /// <summary>毫米宽。</summary>
        public double WidthMm => PhysicalWidth * 25.4 / Math.Max(1, DpiX);

        /// <summary>
        /// Math.Max(1, DpiY) avoids a division by zero when DPI is 0; for example, the fallback's
        /// 7016 at 600 DPI gives 7016 × 25.4 / 600 ≈ 297.0 mm.
        /// </summary>
        public double HeightMm => PhysicalHeight * 25.4 / Math.Max(1, DpiY);

        public bool IsLandscape => PhysicalWidth > PhysicalHeight;

        /// <summary>A4（210×297 mm，600 DPI，四边各 50 像素边距）——取不到机器值时的退路。</summary>
        public static PaperMetrics A4Fallback => new(4961, 7016, 4861, 6916, 50, 50, 600, 600);
    }
}
