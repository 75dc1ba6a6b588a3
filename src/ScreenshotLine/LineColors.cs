/*
 * Supplies the screenshot line's colours: an accent read from the AccentColor resource with a
 * fixed blue fallback, converters to System.Drawing colours, and fixed button face and text
 * colours.
 */
using System.Windows;
using System.Windows.Media;

namespace PdfAnnotator.ScreenshotLine;

// 截图线用的颜色：主题色从应用资源里取，其余是固定值
internal static class LineColors
{
    /// <summary>主题色，取应用资源 AccentColor，取不到用默认蓝</summary>
    public static Color Accent => (Application.Current?.TryFindResource("AccentColor") as SolidColorBrush)?.Color ?? Color.FromRgb(0x00, 0x78, 0xD7);
    /// <summary>
    /// Rebuilt from RGB only, so the GDI accent is always opaque.
    /// </summary>
    public static System.Drawing.Color AccentGdi
    {
        get
        {
            var c = Accent;
            return System.Drawing.Color.FromArgb(c.R, c.G, c.B);
        }
    }

    /// <summary>
    /// Unlike AccentGdi, this keeps the alpha channel.
    /// </summary>
    public static System.Drawing.Color Gdi(Color c) => System.Drawing.Color.FromArgb(c.A, c.R, c.G, c.B);

    public static readonly Color PrimaryFace = Color.FromRgb(0xED, 0xED, 0xEA);
    public static readonly Color PrimaryFaceHover = Color.FromRgb(0xD9, 0xD9, 0xD5);
    public static readonly Color PrimaryText = Color.FromRgb(0x14, 0x14, 0x13);
}
