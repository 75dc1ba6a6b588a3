using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Ink;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace PdfAnnotator.Annotations;

/// <summary>
/// Burns text-marker strokes (highlight/underline) into a bitmap: the image-painting
/// mirror of HighlightLayer. Strokes are in display coordinates, so callers pass a matrix
/// mapping those into the bitmap's pixel space.
/// Highlights multiply each colour channel by the ink colour, so text stays dark and paper
/// takes the colour; underlines write opaque ink.
/// </summary>
public static class HighlightPainter
{
    /// <summary>
    /// Caller guarantees 32-bit BGRA with stride at least width*4; rects are clamped to the bitmap,
    /// so marks off the edge are cut, not faulted.
    /// </summary>
    public static void Paint(byte[] bgra, int width, int height, int stride,
                             IEnumerable<Stroke> strokes, Matrix toPixels)
    {
        foreach (var stroke in strokes)
        {
            var h = TextHighlight.FromStroke(stroke);
            if (h == null) continue;
            bool light = h.Kind == TextMarkKind.Highlight;
            var ink = h.ColorValue;
            // Every stroke is passed to FromStroke, so non-marker strokes drop out here and
            // callers can pass mixed ink.
            foreach (var r in h.PaintRects(1.4666666666666668))
            {
                var pr = Rect.Transform(r, toPixels);
                // Floor and ceiling widen to whole pixels so partly covered edge pixels get
                // painted too.
                int x0 = Clamp(Math.Floor(pr.Left), width), x1 = Clamp(Math.Ceiling(pr.Right), width);
                int y0 = Clamp(Math.Floor(pr.Top), height), y1 = Clamp(Math.Ceiling(pr.Bottom), height);
                for (int y = y0; y < y1; y++)
                {
                    int p = y * stride + x0 * 4;
                    for (int x = x0; x < x1; x++, p += 4)
                    {
                        if (light)
                        {
                            // Multiply keeps dark text dark: white 255 with ink 200 gives 200,
                            // black stays 0. Alpha is left as it was.
                            bgra[p + 0] = (byte)(bgra[p + 0] * ink.B / 255);
                            bgra[p + 1] = (byte)(bgra[p + 1] * ink.G / 255);
                            bgra[p + 2] = (byte)(bgra[p + 2] * ink.R / 255);
                        }
                        else
                        {
                            bgra[p + 0] = ink.B;
                            bgra[p + 1] = ink.G;
                            bgra[p + 2] = ink.R;
                            // Underlines are forced opaque even over transparent pixels.
                            bgra[p + 3] = 255;
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Returns a frozen copy of the source with highlight/underline marks burned in (the
    /// source is left untouched). Sources that are not Bgra32 or Pbgra32 are converted to
    /// Bgra32 first.
    /// </summary>
    public static BitmapSource Paint(BitmapSource source, IEnumerable<Stroke> strokes, Matrix toPixels)
    {
        var marks = strokes.Where(TextHighlight.IsHighlight).ToList();
        // With no marks, the source itself is returned, not frozen and not copied.
        if (marks.Count == 0) return source;
        var fmt = source.Format;
        BitmapSource src = fmt == PixelFormats.Bgra32 || fmt == PixelFormats.Pbgra32
            ? source : new FormatConvertedBitmap(source, PixelFormats.Bgra32, null, 0);
        // Reads from the converted bitmap so the stride is always 4 bytes per pixel.
        int w = src.PixelWidth, h = src.PixelHeight, stride = w * 4;
        var bgra = new byte[h * stride];
        src.CopyPixels(bgra, stride, 0);
        Paint(bgra, w, h, stride, marks, toPixels);
        var result = BitmapSource.Create(w, h, source.DpiX, source.DpiY, src.Format, null, bgra, stride);
        result.Freeze();
        return result;
    }

    /// <summary>
    /// Result is limited to 0..max, the exclusive end that the pixel loops stop before.
    /// </summary>
    private static int Clamp(double v, int max) => (int)Math.Max(0, Math.Min(max, v));
}
