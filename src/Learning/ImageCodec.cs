/*
 * Re-encodes any image WPF can decode as an opaque JPEG. ToJpeg decodes the first frame, converts
 * it to 32-bit BGRA, blends each pixel over white into a 24-bit BGR buffer, then saves that buffer
 * with the JPEG encoder at the caller's quality.
 */
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace PdfAnnotator.Learning
{
    public static class ImageCodec
    {
        /// <summary>Encodes an image byte array as JPEG at the given quality level (1-100).</summary>
        public static byte[] ToJpeg(byte[] image, int quality)
        {
            BitmapSource frame;
            using (var ms = new MemoryStream(image))
            {
                // OnLoad caches the pixels, so the frame stays usable after the stream is
                // disposed; later frames of multi-frame input are ignored.
                frame = BitmapDecoder.Create(ms, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad).Frames[0];
            }

            // Flatten onto a white background so transparency doesn't become dark.
            var argb = new FormatConvertedBitmap(frame, PixelFormats.Bgra32, null, 0);
            int w = argb.PixelWidth, h = argb.PixelHeight;
            var pixels = new byte[w * h * 4];
            // Stride w*4 packs rows tightly, matching the buffer size.
            argb.CopyPixels(pixels, w * 4, 0);
            var bgr = new byte[w * h * 3];
            for (int i = 0, j = 0; i < pixels.Length; i += 4, j += 3)
            {
                int a = pixels[i + 3];
                if (a == 255) { bgr[j] = pixels[i]; bgr[j + 1] = pixels[i + 1]; bgr[j + 2] = pixels[i + 2]; }
                else
                {
                    int inv = 255 - a;
                    // Example: blue 0 at alpha 128 gives (0*128 + 255*127)/255 = 127, halfway
                    // toward white.
                    bgr[j] = (byte)((pixels[i] * a + 255 * inv) / 255);
                    bgr[j + 1] = (byte)((pixels[i + 1] * a + 255 * inv) / 255);
                    bgr[j + 2] = (byte)((pixels[i + 2] * a + 255 * inv) / 255);
                }
            }
            // Resolution is fixed at 96 DPI regardless of the source.
            var source = BitmapSource.Create(w, h, 96, 96, PixelFormats.Bgr24, null, bgr, w * 3);
            var encoder = new JpegBitmapEncoder { QualityLevel = quality };
            encoder.Frames.Add(BitmapFrame.Create(source));
            using (var ms = new MemoryStream())
            {
                encoder.Save(ms);
                return ms.ToArray();
            }
        }
    }
}
