/*
 * Thickens dark strokes in a BGRA pixel buffer by taking, per colour channel, the minimum over
 * each pixel's 3×3 neighbourhood, returning a new buffer and leaving the input unchanged.
 */
using System;

namespace PdfAnnotator;

public static class StrokeThicken
    {
        /// <summary>3×3 方盒「变得更深」：rgb 各通道取邻域最小值（通道独立，不混色）；Alpha 不动。</summary>
        public static byte[] Dilate(byte[] bgra, int width, int height)
        {
            // Rows are taken as tightly packed at four bytes per pixel, with no padding.
            int stride = width * 4;
            var mid = new byte[bgra.Length];
            var tmp = new byte[bgra.Length];
            // The 3×3 minimum runs as two passes, horizontal into mid and then vertical into tmp,
            // because a box minimum is separable. For example, a lone dark column 255,0,255
            // becomes 0,0,0 after the first pass. Pixels on the image edge skip the neighbours
            // that fall outside it.
            for (int y = 0; y < height; y++)
            {
                int row = y * stride;
                for (int x = 0; x < width; x++)
                {
                    int i = row + x * 4;
                    for (int c = 0; c < 3; c++)
                    {
                        byte v = bgra[i + c];
                        if (x > 0) v = Math.Min(v, bgra[i + c - 4]);
                        if (x < width - 1) v = Math.Min(v, bgra[i + c + 4]);
                        mid[i + c] = v;
                    }
                    mid[i + 3] = bgra[i + 3];
                }
            }
            for (int y = 0; y < height; y++)
            {
                int row = y * stride;
                for (int x = 0; x < width; x++)
                {
                    int i = row + x * 4;
                    for (int c = 0; c < 3; c++)
                    {
                        byte v = mid[i + c];
                        if (y > 0) v = Math.Min(v, mid[i + c - stride]);
                        if (y < height - 1) v = Math.Min(v, mid[i + c + stride]);
                        tmp[i + c] = v;
                    }
                    tmp[i + 3] = mid[i + 3];
                }
            }
            return tmp;
        }
    }
