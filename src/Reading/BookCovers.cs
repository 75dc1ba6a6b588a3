/*
 * Caches library-grid covers as one PNG plus a small JSON record per PDF, keyed by the SHA-1 of
 * the lowercased path in uppercase hex. GetAsync runs Get on the thread pool. Get returns the
 * cached image when the recorded write-time ticks and file length still match; otherwise it opens
 * the document, renders page 0 at Width pixels wide and rewrites both files. Any exception is
 * logged at verbose level and turns into a null result. Images are frozen so the UI thread can
 * take them from a worker thread.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Windows.Media.Imaging;

namespace PdfAnnotator.Reading;

/// <summary>
/// 书房网格的封面图单缓存。封面只有书这条路会用到，和跟着被标注的页走的缩略图分开存。
/// 放在 AppPaths.DataDir 下的 Covers 目录，是可以清的缓存目录。
///
/// 缓存键是路径哈希，校验靠记下的文件时间和大小——路径哈希只能定位，
/// 不能在读之前确认 PDF 有没有被换掉；靠这两项就不用在每次开书馆时去摸一遍每份文件的内容了。</summary>
public static class BookCovers
{
    /// 书房卡片的封面宽度。
    public const int Width = 240;

    /// 文件时间和大小没对上——PDF 换了内容——就把旧图和旧记录一起重写一遍。
    /// 时间存的是 LastWriteTimeUtc 的 Ticks，读回来只做数值比较，不碰 DateTime 的 Kind。
    private sealed record Meta(long Ticks, long Length, int Pages);

    /// <summary>
    /// Rebuilt on each access from AppPaths.DataDir; CreateDirectory is called before writing, so a
    /// cleared folder just means every call misses.
    /// </summary>
    private static string Folder => Path.Combine(AppPaths.DataDir, "Covers");

    public sealed record Cover(BitmapSource? Image, int PageCount);

    // 算缓存 key 那套路径哈希和 DB 里 datapath_hash 用的是同一套（大写十六进制），
    // 规则别出现两个——哪边改了大小写另一边的比对就全是错的。

    /// 后台拿书房封面，调用方等的是 Task，不发 IPC、不碰文档锁。
    /// 缓存命中的小 JSON 读写微秒起跳，仍然不用挤 UI 线程。
    public static Task<Cover?> GetAsync(string pdfPath) =>
        Task.Run(() => Get(pdfPath));

    // 缓存命中时不开文档：缓存目录里 PNG 和记录都在，且记下的文件时间（ticks）和大小都对得上。
    // 未命中才开文档渲染第一页当封面。
    private static Cover? Get(string pdfPath)
    {
        // 摸文件失败也不抛给调它的任务——书房会白丢一次机会，下次重来就回来了。
        try
        {
        var file = new FileInfo(pdfPath);
        if (!file.Exists) return null;

        // Lowercasing first makes paths that differ only in letter case share one cache entry; the
        // 20-byte hash becomes a 40-character key.
        var key = Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(pdfPath.ToLowerInvariant())));
        var png = Path.Combine(Folder, key + ".png");
        var meta = Path.Combine(Folder, key + ".json");

        // A record that deserializes to null fails the pattern and falls through to a re-render,
        // the same as a stale time or size.
        if (File.Exists(png) && File.Exists(meta) &&
            JsonSerializer.Deserialize<Meta>(File.ReadAllText(meta)) is { } m &&
            m.Ticks == file.LastWriteTimeUtc.Ticks && m.Length == file.Length)
            return new Cover(Load(png), m.Pages);

        // 未命中：开文档渲染这一次，PNG 和记录一起写上。
        Directory.CreateDirectory(Folder);
        // The document is opened only on a miss; both usings dispose it when Get returns or
        // throws.
        using var doc = AppPdfDocument.Load(pdfPath);
        using var local = doc.CreateThreadLocalDocument();
        var pages = local.PageCount;
        BitmapSource? image = null;
        if (pages > 0)
        {
            var size = local.GetPageSize(0);
            // The height keeps the page's aspect ratio, e.g. a 612×792 pt page gives 240×792/612 ≈
            // 310.6 → 311. Math.Max guards against zero width and zero height.
            var height = Math.Max(1, (int)Math.Round(Width * size.Height / Math.Max(1d, size.Width)));
            // 后台线程渲染出来的图要冻上，UI 线程才能直接挂到 Image.Source 上。
            image = local.RenderToBitmapSource(0, Width, height, 0);
            if (image.CanFreeze) image.Freeze();

            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(image));
            // With zero pages no PNG is written, so the File.Exists(png) check above fails next
            // time and the document is opened again.
            using var stream = File.Create(png);
            encoder.Save(stream);
        }
        // The record is written after the PNG, so if the PNG write throws, no matching record is
        // written for it.
        File.WriteAllText(meta, JsonSerializer.Serialize(new Meta(file.LastWriteTimeUtc.Ticks, file.Length, pages)));
        return new Cover(image, pages);
        }
        catch (Exception ex)
        {
            // 白丢一次机会，下次打开书馆再来，不值得崩掉调它的那次 Task。
            var verbose = new VerboseMessage(13, 2, out var shown);  // 13=[在读]
            if (shown)
            {
                verbose.AppendLiteral("[在读] 封面 ");
                verbose.AppendFormatted(Path.GetFileName(pdfPath));
                verbose.AppendLiteral(" 失败: ");
                verbose.AppendFormatted(ex.Message);
            }
            Logger.Verbose(ref verbose);
            return null;
        }
    }

    // OnLoad 一次读完再冻上：不占着 PNG 文件，也能跨线程交给 UI 用。
    private static BitmapSource? Load(string png)
    {
        var image = new BitmapImage();
        image.BeginInit();
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.UriSource = new Uri(png);
        image.EndInit();
        image.Freeze();
        return image;
    }
}
