using System;
using System.Collections.Generic;

namespace PdfAnnotator
{
    /// <summary>
    /// Finds and removes the slight rotation a user puts into a scanned page when they lay
    /// it on the glass slightly crooked — measured on the ink itself, so it works on any
    /// page with text on it.
    /// </summary>
    public static class PageDeskew
    {
        /// <summary>±5°, past which it is never a crooked lay but a deliberately turned page.</summary>
        private const double MaxSkew = 0.087;
        /// <summary>Coarse search step ≈ 0.25°.</summary>
        private const double CoarseStep = 0.0044;
        /// <summary>
        /// Fine search step, about 0.02°, covering one coarse step either side of the coarse
        /// winner: roughly 25 candidates.
        /// </summary>
        private const double FineStep = 0.00035;
        /// <summary>Corrections below ~0.05° are inside the scanner's own noise; leave them.</summary>
        private const double MinSkew = 0.0009;
        /// <summary>
        /// The variance at the recovered skew has to clear the unskewed variance by this
        /// factor, otherwise the page is simply straight and whatever the search returned is
        /// noise.
        /// </summary>
        private const double MinGain = 1.02;
        private const int SampleLongSide = 2048;
        private const int InkLuma = 140;

        /// <summary>
        /// The skew of the page, in radians — measured as the shear that makes the ink's
        /// text lines stack into the sharpest horizontal bands, which for small tilts is
        /// equivalent to correcting their tilt.
        /// </summary>
        public static double EstimateSkew(byte[] bgra, int width, int height)
        {
            // Whole-number stride: a 5000×3500 scan gives step 3 and a 1666×1166 sample grid.
            int step = Math.Max(1, (int)Math.Ceiling(Math.Max(width, height) / (double)SampleLongSide));
            int sw = width / step;
            int sh = height / step;

            var points = new List<(int X, int Y)>();
            for (int y = 0; y < sh; y++)
            {
                // Assumes rows packed at exactly width·4 bytes, with no row padding.
                int row = y * step * width;
                for (int x = 0; x < sw; x++)
                {
                    // Four bytes per pixel in B, G, R, A order; the luma weights on B, G and R sum
                    // to 256, so the shift gives 0–255 and alpha is ignored.
                    int p = (row + x * step) * 4;
                    // Ink = dark.
                    if ((bgra[p] * 29 + bgra[p + 1] * 150 + bgra[p + 2] * 77) >> 8 < InkLuma) points.Add((x, y));
                }
            }
            // Fewer than 200 ink samples, a blank or nearly blank page, reports no skew rather
            // than fitting noise.
            if (points.Count < 200) return 0;

            // Bins along the band axis y' = y - tanθ·x.
            int pad = (int)Math.Ceiling(sw * MaxSkew) + 1;
            // pad exceeds sw·MaxSkew, so for any |a| ≤ MaxSkew the index y − x·a + pad stays
            // inside the array at both ends. Angles past MaxSkew must never be scored.
            var bins = new int[sh + 2 * pad];
            // Sum of squared bin counts. The ink total is fixed, so it rises as ink piles into
            // fewer bins: 100 points in one bin score 10000, split over two bins 5000.
            double Score(double a)
            {
                Array.Clear(bins, 0, bins.Length);
                foreach (var (x, y) in points) bins[(int)Math.Round(y - x * a) + pad]++;
                double s = 0;
                foreach (int c in bins) s += (double)c * c;
                return s;
            }

            // Zero-shear score, the reference the result must beat by MinGain.
            double baseline = Score(0);
            // Coarse scan, then a fine scan around the best coarse candidate. The fine scan
            // can overhang ±MaxSkew, so the guard stays per-candidate.
            double best = 0, bestScore = baseline;
            // About 40 coarse candidates; the 1e-9 keeps +MaxSkew itself in range despite rounding
            // in the repeated addition.
            for (double a = -MaxSkew; a <= MaxSkew + 1e-9; a += CoarseStep)
            {
                double s = Score(a);
                // Strict > keeps the earlier angle on ties, and nothing better than the baseline
                // leaves best at 0.
                if (s > bestScore) { bestScore = s; best = a; }
            }
            double mid = best;
            for (double a = mid - CoarseStep; a <= mid + CoarseStep + 1e-9; a += FineStep)
            {
                if (Math.Abs(a) > MaxSkew) continue;
                double s = Score(a);
                if (s > bestScore) { bestScore = s; best = a; }
            }
            // Both gates apply. A best of 0.0005, or a score under 1.02 × baseline, returns 0 and
            // the page stays unrotated.
            return Math.Abs(best) >= MinSkew && bestScore >= baseline * MinGain ? best : 0;
        }

        /// <summary>
        /// <paramref name="bgra"/> rotated by <c>atan(skew)</c> about its own center, output
        /// the same size with white fill. Bilinear, so a fractional tilt does not step the
        /// page edges.
        /// </summary>
        public static byte[] Rotate(byte[] bgra, int width, int height, double skew)
        {
            // skew is a shear slope; atan turns it into the angle, so 0.0175 is about 1.0°.
            double theta = Math.Atan(skew);
            double cos = Math.Cos(theta), sin = Math.Sin(theta);
            double cx = width / 2.0, cy = height / 2.0;
            // A new buffer of the input's length; the input is only read.
            var output = new byte[bgra.Length];

            for (int dy = 0; dy < height; dy++)
            {
                double oy = dy - cy;
                for (int dx = 0; dx < width; dx++)
                {
                    double ox = dx - cx;
                    // Inverse map: where in the source does this output pixel come from.
                    double sx = cx + ox * cos - oy * sin;
                    double sy = cy + ox * sin + oy * cos;
                    int o = (dy * width + dx) * 4;
                    int x0 = (int)Math.Floor(sx), y0 = (int)Math.Floor(sy);
                    if (x0 < 0 || y0 < 0 || x0 + 1 >= width || y0 + 1 >= height)
                    {
                        output[o] = output[o + 1] = output[o + 2] = output[o + 3] = 0xFF;
                        continue;
                    }
                    double fx = sx - x0, fy = sy - y0;
                    int p00 = (y0 * width + x0) * 4, p10 = p00 + 4, p01 = p00 + width * 4, p11 = p01 + 4;
                    for (int c = 0; c < 4; c++)
                    {
                        double v = bgra[p00 + c] * (1 - fx) * (1 - fy)
                                 + bgra[p10 + c] * fx * (1 - fy)
                                 + bgra[p01 + c] * (1 - fx) * fy
                                 + bgra[p11 + c] * fx * fy;
                        // The four weights sum to 1, so v stays within 0–255 and +0.5 rounds to
                        // nearest before the byte cast.
                        output[o + c] = (byte)(v + 0.5);
                    }
                }
            }
            return output;
        }

        /// <summary>
        /// Carries OCR boxes stored in the <i>deskewed</i> image's space back onto the page
        /// as the user sees it, so they land on the glyphs of the uncorrected scan.
        /// </summary>
        /// <param name="words">Mutated in place.</param>
        /// <param name="width">The deskewed image's width in pixels.</param>
        /// <param name="height">The deskewed image's height in pixels.</param>
        public static void MapBack(List<OcrWord> words, int width, int height, double scale, double skew)
        {
            // Zero skew means no rotation was applied, so the boxes already match.
            if (skew == 0) return;
            double theta = Math.Atan(skew), cos = Math.Cos(theta), sin = Math.Sin(theta);
            // Work in page units about the image center, where the rotation is about.
            double cx = width / 2.0 / scale, cy = height / 2.0 / scale;

            foreach (var w in words)
            {
                // The word centre moves with the rotation while W stays, so the box keeps its
                // width.
                double px = w.X + w.W / 2, py = w.Y + w.H / 2;
                var (qx, qy) = Rot(px, py);
                double ddx = qx - px;
                // A tilted word spans |w·sinθ| more height; grow the box by that from its
                // middle so the glyphs stay covered.
                double grow = Math.Abs(w.W * sin);
                // Rotated per character too, so the character slots follow the word.
                if (w.CharX != null && w.CharY == null)
                {
                    // Without per-character heights, every character takes the word's height.
                    int n = w.CharX.Length / 2;
                    var charY = new double[n * 2];
                    for (int i = 0; i < n; i++)
                    {
                        // Reads w.Y and w.H before they are rewritten below, so the characters use
                        // the deskewed word centre.
                        var (ccx, ccy) = Rot(w.CharX[2 * i] + w.CharX[2 * i + 1] / 2, w.Y + w.H / 2);
                        w.CharX[2 * i] = ccx - w.CharX[2 * i + 1] / 2;
                        charY[2 * i] = ccy - w.H / 2;
                        charY[2 * i + 1] = w.H;
                    }
                    w.CharY = charY;
                }
                else if (w.CharX != null)
                {
                    for (int i = 0; i < w.CharX.Length / 2; i++)
                    {
                        var (ccx, ccy) = Rot(w.CharX[2 * i] + w.CharX[2 * i + 1] / 2,
                            w.CharY[2 * i] + w.CharY[2 * i + 1] / 2);
                        w.CharX[2 * i] = ccx - w.CharX[2 * i + 1] / 2;
                        w.CharY[2 * i] = ccy - w.CharY[2 * i + 1] / 2;
                    }
                }

                // Must come after the character mapping above, which needs the unmodified Y and H.
                w.X += ddx;
                // Shift first, grow from the new middle.
                w.Y = qy - w.H / 2 - grow / 2;
                w.H += grow;
            }

            (double x, double y) Rot(double x, double y)
            {
                // The same output-to-source mapping Rotate uses, applied here in page units.
                double dx = x - cx, dy = y - cy;
                return (cx + dx * cos - dy * sin, cy + dx * sin + dy * cos);
            }
        }
    }
}
