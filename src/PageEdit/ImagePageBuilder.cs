/*
 * Turns image files, bitmaps or already-encoded image bytes into single-image PDF files in a temp
 * folder. Each page is as wide as the requested width (595 pt when none is given), and its height
 * follows the image's aspect ratio. BuildFromFile decodes the file and corrects EXIF orientation.
 * It then either embeds the original JPEG bytes or re-encodes the image, as JPEG 90 for photo-like
 * formats and PNG otherwise, downsampling only above 1.2 times the 300 dpi target width. Every
 * builder ends in WritePdf, which writes a GUID-named file through PdfSharpUtil and returns its
 * path and size; ClearTempDir empties that folder.
 */
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace PdfAnnotator.PageEdit
{
    /// <summary>
    /// 支持导入为页面的图片格式（扩展名）。
    /// PNG/JPG/BMP/GIF/TIFF 走 WPF 原生解码；WebP/HEIC/HEIF 在 Windows 10/11 上也能
    /// 用 WPF 解码（依赖系统 WebP 扩展或 HEVC 解码器）。
    /// </summary>
    public static class ImagePageBuilder
    {
        public static readonly string[] Extensions = { ".jpg", ".jpeg", ".jfif", ".png", ".bmp", ".gif", ".tif", ".tiff", ".webp", ".heic", ".heif" };
        private const double TargetDpi = 300.0;   // 插入页面的目标分辨率，清晰又不至于过大
        private const double A4WidthPt = 595.0;   // 没有活动 PDF 时的回退页宽

        /// <summary>是否是「导入为新页面」支持的图片格式。</summary>
        public static bool IsImage(string path) =>
            Extensions.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase);

        /// <summary>「添加文件」对话框用的过滤器。</summary>
        public static string FilterPattern { get => string.Join(";", Extensions.Select(e => "*" + e)); }

        /// <summary>临时渲染 PDF 的文件夹。</summary>
        public static string TempDir { get => Path.Combine(AppPaths.DataDir, "page_edit_tmp"); }

        /// <summary>
        /// Only files directly in the folder are deleted; a file that cannot be deleted is skipped,
        /// and any other failure is swallowed.
        /// </summary>
        public static void ClearTempDir()
        {
            try
            {
                if (!Directory.Exists(TempDir)) return;
                foreach (var f in Directory.GetFiles(TempDir))
                    try { File.Delete(f); } catch { }
            }
            catch { }
        }

        /// <summary>
        /// 把一张图的每一帧（GIF 只取首帧）各转成一个只有这张图的 PDF 页面（按页宽。缺省 A4）。
        /// 不丢画质：
        /// - 照片型图片（JPEG，且本身不超过目标）：原样嵌入原始 JPEG 字节，0 点损失、文件不变大；
        /// - 其它图片：按原分辨率（旋转校正后）嵌入；
        /// - 只有在图片像素数超过目标（约 300dpi）时才下采样，避免巨幅图造成过大文件。
        /// </summary>
        public static List<ImagePageBuilder.ImagePage> BuildFromFile(string imagePath, double pageWidthPt)
        {
            // The file is read once, so the same bytes can be decoded and, in the passthrough
            // case, embedded unchanged.
            var bytes = File.ReadAllBytes(imagePath);
            var ext = Path.GetExtension(imagePath).ToLowerInvariant();
            bool isJpeg = ext is ".jpg" or ".jpeg" or ".jfif";
            // WebP and HEIC/HEIF are never embedded as-is, but they are re-encoded as JPEG rather
            // than PNG.
            bool photoLike = isJpeg || ext is ".webp" or ".heic" or ".heif";

            using var ms = new MemoryStream(bytes);
            var decoder = BitmapDecoder.Create(ms, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
            var pages = new List<ImagePageBuilder.ImagePage>();
            // Multi-frame files such as TIFF yield one page per frame; GIF is limited to its first
            // frame.
            var frames = ext == ".gif" ? decoder.Frames.Take(1) : decoder.Frames; // GIF 只取首帧
            foreach (var frame in frames)
            {
                int orientation = ReadOrientation(frame); // EXIF 旋转（照片常见）
                BitmapSource source = orientation > 1 ? ApplyOrientation(frame, orientation) : frame;

                // Example: pageWidthPt 0 falls back to 595 pt, so maxPx = 595 / 72 * 300 ≈ 2479
                // px, and downsampling starts above 1.2 times that, about 2975 px.
                double targetW = pageWidthPt > 0 ? pageWidthPt : A4WidthPt; // 没有活动 PDF 就用 A4
                double maxPx = (targetW / 72.0) * TargetDpi; // 插入页面的目标宽度（约 300dpi）

                byte[] payload;
                // Raw bytes are reused only when nothing would alter them: no EXIF rotation (the
                // bytes hold unrotated pixels), width within the threshold, and a single frame, so
                // the bytes describe exactly this page.
                if (isJpeg && orientation <= 1 && source.PixelWidth <= maxPx * 1.2 && decoder.Frames.Count == 1)
                {
                    // 照片型 + 不超过目标 → 原始 JPEG 字节原样嵌入（无损，体积不变）
                    payload = bytes;
                }
                else
                {
                    if (source.PixelWidth > maxPx * 1.2)
                    {
                        // Example: a 4000 px wide image scales by 2479 / 4000 ≈ 0.62 on both axes,
                        // which keeps the aspect ratio.
                        double sc = maxPx / source.PixelWidth; // 只有超大图才降到目标分辨率
                        source = new TransformedBitmap(source, new ScaleTransform(sc, sc));
                    }
                    payload = Encode(source, photoLike);
                }
                // Page height comes from the final pixel size, so a 90-degree EXIF rotation swaps
                // the page proportions.
                pages.Add(WritePdf(payload, source.PixelWidth, source.PixelHeight, targetW));
            }
            return pages;
        }

        /// <summary>把一张位图（如剪贴板图片）做成新页面；超过约 300dpi 的目标宽度时才下采样。</summary>
        public static ImagePageBuilder.ImagePage BuildFromBitmap(BitmapSource bmp, double pageWidthPt)
        {
            // Same width and threshold rule as BuildFromFile, but with no EXIF handling and always
            // PNG, since a bitmap has no original bytes to reuse.
            double targetW = pageWidthPt > 0 ? pageWidthPt : A4WidthPt;
            double maxPx = (targetW / 72.0) * TargetDpi; // 约 300dpi 的目标宽度
            BitmapSource source = bmp;
            if (source.PixelWidth > maxPx * 1.2)
            {
                double sc = maxPx / source.PixelWidth;
                source = new TransformedBitmap(source, new ScaleTransform(sc, sc));
            }
            byte[] payload = Encode(source, false); // 一律 PNG，无损
            return WritePdf(payload, source.PixelWidth, source.PixelHeight, targetW);
        }

        /// <summary>把预先编码好的图片 payload（PNG/JPEG）原样做成新页面，一字节不重编码。</summary>
        public static ImagePageBuilder.ImagePage BuildFromEncoded(byte[] data, int pxW, int pxH, double pageWidthPt)
        {
            // pxW and pxH come from the caller and only set the page height ratio; the data is
            // passed through without being checked against them.
            double targetW = pageWidthPt > 0 ? pageWidthPt : A4WidthPt;
            return WritePdf(data, pxW, pxH, targetW);
        }

        /// <summary>给定页宽下约 300dpi 的目标像素宽度（与 BuildFromBitmap 的下采样阈值一致）。</summary>
        public static double TargetPixelWidth(double pageWidthPt)
        {
            // Returns the 300 dpi target itself; the builders downsample only above 1.2 times this
            // value.
            double targetW = pageWidthPt > 0 ? pageWidthPt : A4WidthPt;
            return (targetW / 72.0) * TargetDpi;
        }

        /// <summary>从文件读取并按 EXIF 旋转校正，得到不可变的渲染图；可在后台线程调用。</summary>
        public static BitmapSource LoadOriented(string imagePath)
        {
            BitmapDecoder dec;
            // The file is closed right after decoding; OnLoad has already loaded the pixels into
            // memory, so the frame stays usable.
            using (var src = File.OpenRead(imagePath))
                dec = BitmapDecoder.Create(src, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
            var frame = dec.Frames[0];
            int o = ReadOrientation(frame);
            BitmapSource bi = o > 1 ? ApplyOrientation(frame, o) : frame;
            if (!bi.IsFrozen) bi.Freeze(); // 跨线程共享必须冻结
            return bi;
        }

        /// <summary>把编码好的图片铺满一个 PDF 页面：页宽为 widthPt，页高按图片宽高比。</summary>
        private static ImagePageBuilder.ImagePage WritePdf(byte[] data, int pxW, int pxH, double widthPt)
        {
            // Each call creates a fresh GUID-named file, so pages never overwrite each other; the
            // files remain until ClearTempDir.
            Directory.CreateDirectory(TempDir);
            string path = Path.Combine(TempDir, $"{Guid.NewGuid():N}.pdf");
            float w = (float)widthPt;
            // Example: 595 pt wide with a 2000 × 3000 px image gives 595 * 3000 / 2000 = 892.5 pt;
            // Max(1, pxW) avoids dividing by zero.
            float h = (float)(widthPt * pxH / Math.Max(1, pxW));
            PdfSharpUtil.WriteImagePages(path, new[] { (data, (double)w, (double)h) });
            return new ImagePageBuilder.ImagePage(path, w, h);
        }

        /// <summary>按格式编码 WPF 位图：照片型用 JPEG 90，其它用 PNG（无损）。</summary>
        private static byte[] Encode(BitmapSource src, bool photoLike)
        {
            // JPEG 不支持带 alpha 的像素格式（会报 "different format"），先统一转 Bgr24
            BitmapEncoder enc;

            // Converting to Bgr24 drops any alpha channel, so transparent areas are not kept in
            // JPEG output; the PNG branch keeps the source pixel format.
            if (photoLike)
            {
                var jpegSrc = new FormatConvertedBitmap(src, PixelFormats.Bgr24, null, 0);
                enc = new JpegBitmapEncoder { QualityLevel = 90 };
                enc.Frames.Add(BitmapFrame.Create(jpegSrc));
            }
            else
            {
                enc = new PngBitmapEncoder();
                enc.Frames.Add(BitmapFrame.Create(src));
            }
            using var ss = new MemoryStream();
            enc.Save(ss);
            return ss.ToArray();
        }

        /// <summary>读 EXIF 中的方向（TIFF 0x0112）；1=正常，2-8 需要旋转。</summary>
        private static int ReadOrientation(BitmapFrame frame)
        {
            try
            {
                // Missing metadata, a missing tag or any read or conversion exception falls
                // through to 1, meaning no correction.
                if (frame.Metadata is BitmapMetadata md && md.ContainsQuery("System.Photo.Orientation"))
                {
                    var v = md.GetQuery("System.Photo.Orientation");
                    if (v != null) return Convert.ToInt32(v);
                }
            }
            catch { }
            return 1;
        }

        /// <summary>按 EXIF 方向应用旋转/翻转，得到像素正确朝向的位图。</summary>
        private static BitmapSource ApplyOrientation(BitmapSource src, int orientation)
        {
            // Values 5 and 7 combine a horizontal mirror with a rotation; values outside 2 to 8
            // map to identity.
            Transform t = orientation switch
            {
                2 => new ScaleTransform(-1, 1), // 水平翻转
                3 => new RotateTransform(180),
                4 => new ScaleTransform(1, -1), // 垂直翻转
                5 => new TransformGroup { Children = { new ScaleTransform(-1, 1), new RotateTransform(270) } },
                6 => new RotateTransform(90),
                7 => new TransformGroup { Children = { new ScaleTransform(-1, 1), new RotateTransform(90) } },
                8 => new RotateTransform(270),
                _ => Transform.Identity,
            };
            var tb = new TransformedBitmap(src, t);
            // Frozen so the result can be shared across threads, as LoadOriented requires.
            tb.Freeze();
            return tb;
        }

        /// <summary>
        /// Path of the temporary single-page PDF and its page size in points.
        /// </summary>
        public sealed record ImagePage(string Path, double WidthPt, double HeightPt);
    }
}
