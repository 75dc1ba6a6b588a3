/*
 * Listens for clipboard changes on a WPF window's message loop and saves each newly copied picture
 * as a PNG in LineStore.Folder, then reports its path through ImageCopied. The constructor
 * attaches the listener right away, or after SourceInitialized if the window has no handle yet.
 * Proc only queues Check on the dispatcher. Check reads the image with ReadImage, encodes it,
 * skips a repeat of the last saved bytes and writes the file. ReadImage, FromDib, Opaque and
 * OpaqueFile are public static helpers: they try the clipboard formats in a fixed order and turn
 * images whose alpha is all zero into opaque ones.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace PdfAnnotator.ScreenshotLine;

/// 监听剪贴板，复制进来的图片存成 PNG 落进晾图架
public sealed class LineClipboardWatcher
{
    const int WM_CLIPBOARDUPDATE = 0x031D;

    /// <summary>
    /// Raised with the full path of each PNG that Check writes, on the application dispatcher that
    /// runs Check.
    /// </summary>
    public event Action<string>? ImageCopied;
    /// <summary>
    /// Hex SHA-1 of the last saved PNG bytes. Only one hash is kept, so copying A, then B, then A
    /// again saves three files.
    /// </summary>
    string? _lastHash;
    /// <summary>
    /// Clipboard updates arriving before this UTC time are dropped; Suppress sets it one second
    /// ahead.
    /// </summary>
    DateTime _ignoreUntil;

    /// <summary>
    /// Read for each message in Proc; while false, clipboard changes are ignored but the listener
    /// stays registered.
    /// </summary>
    public bool Enabled { get; set; }

    public LineClipboardWatcher(Window w)
    {
        // A window without a handle cannot take a clipboard listener, so hooking waits for
        // SourceInitialized in that case.
        if (new WindowInteropHelper(w).Handle == IntPtr.Zero) w.SourceInitialized += (_, _) => Hook(w);
        else Hook(w);
    }

    void Hook(Window w)
    {
        _source = (HwndSource)PresentationSource.FromVisual(w)!;
        AddClipboardFormatListener(_source.Handle);
        _source.AddHook(Proc);
    }

    public void Dispose()
    {
        // Returns early if Hook never ran or Dispose already ran; errors while detaching are
        // swallowed and the source is dropped anyway.
        if (_source == null) return;
        try { RemoveClipboardFormatListener(_source.Handle); _source.RemoveHook(Proc); }
        catch { }
        _source = null;
    }

    /// 自己写进剪贴板之前挂一下，不然贴图会把自己录下来
    public void Suppress() => _ignoreUntil = DateTime.UtcNow.AddSeconds(1);

    [DllImport("user32.dll")] static extern bool AddClipboardFormatListener(IntPtr h);
    [DllImport("user32.dll")] static extern bool RemoveClipboardFormatListener(IntPtr h);

    HwndSource? _source;
    IntPtr Proc(IntPtr h, int msg, IntPtr wp, IntPtr lp, ref bool handled)
    {
        // The time test runs when the message arrives, so Suppress must be called before the app's
        // own clipboard write. The clipboard itself is read later, at Background priority, after
        // the hook has returned.
        if (msg == WM_CLIPBOARDUPDATE && Enabled && DateTime.UtcNow > _ignoreUntil)
            Application.Current.Dispatcher.BeginInvoke(new Action(Check), DispatcherPriority.Background);
        return IntPtr.Zero;
    }

    void Check()
    {
        try
        {
            if (!System.Windows.Clipboard.ContainsImage()) return;
            // 同时带文字或文件列表的不收
            if (System.Windows.Clipboard.ContainsText() || System.Windows.Clipboard.ContainsFileDropList()) return;
            // 密码管理器等声明不让监视的内容不收
            if (System.Windows.Clipboard.ContainsData("ExcludeClipboardContentFromMonitorProcessing")) return;
            var img = ReadImage();
            if (img == null) return;
            // Re-encoding to PNG produces the bytes that are both hashed and written, so
            // duplicates are compared by their encoded pixels, not by which clipboard format
            // supplied them.
            var enc = new PngBitmapEncoder();
            enc.Frames.Add(BitmapFrame.Create(img));
            using var ms = new MemoryStream();
            enc.Save(ms);
            var bytes = ms.ToArray();
            var hash = Convert.ToHexString(SHA1.HashData(bytes));
            if (hash == _lastHash) return;       // 反复复制同一张图（Win+Shift+S 常连发两件）
            _lastHash = hash;

            Directory.CreateDirectory(LineStore.Folder);
            // The name uses local time down to milliseconds, with dots in place of colons, which
            // Windows file names cannot contain.
            var path = Path.Combine(LineStore.Folder, $"Clip {DateTime.Now:yyyy-MM-dd HH.mm.ss.fff}.png");
            File.WriteAllBytes(path, bytes);
            ImageCopied?.Invoke(path);
        }
        catch { }
    }

    /// 依次试 "PNG"、DIB、Format17，都读不到才交给 Clipboard.GetImage()
    public static BitmapSource? ReadImage()
    {
        BitmapSource? img = null;
        try
        {
            // PNG is tried first; a failure at any step resets img so the next format is tried.
            if (System.Windows.Clipboard.GetData("PNG") is MemoryStream png)
            {
                img = BitmapFrame.Create(png, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
            }
        }
        catch { img = null; }

        // DIB and then Format17 are each rebuilt into a BMP file by FromDib, stopping at the first
        // one that decodes.
        foreach (var fmt in new[] { System.Windows.DataFormats.Dib, "Format17" })
        {
            if (img != null) break;
            try
            {
                if (System.Windows.Clipboard.GetData(fmt) is MemoryStream dib)
                    img = FromDib(dib.ToArray());
            }
            catch { img = null; }
        }

        if (img == null)
            img = System.Windows.Clipboard.GetImage();

        // Every result passes through Opaque, so a 32-bit image with an all-zero alpha comes back
        // as Bgr32.
        return img is { } r ? Opaque(r) : null;
    }

    /// 剪贴板上的 DIB 没有文件头：补上 14 字节的 BITMAPFILEHEADER 交给 BmpBitmapDecoder
    public static BitmapSource? FromDib(byte[] dib)
    {
        // Forty bytes is the smallest header that contains the fields read at offsets 14, 16 and
        // 32.
        if (dib.Length < 40) return null;
        int size = BitConverter.ToInt32(dib, 0);
        int bpp = BitConverter.ToInt16(dib, 14);
        int comp = BitConverter.ToInt32(dib, 16);
        int clrUsed = BitConverter.ToInt32(dib, 32);
        int masks = 0;
        // With a 40-byte header, compression 3 is followed by three 4-byte masks and compression 6
        // by four.
        if (size == 40 && comp is 3 or 6) masks = comp == 3 ? 12 : 16;
        int colors = clrUsed != 0 ? clrUsed : (bpp <= 8 ? 1 << bpp : 0);
        // Example: an 8-bit DIB with a 40-byte header and clrUsed 0 has a 256-colour palette, so
        // off = 14+40+0+1024 = 1078. A 32-bit DIB with compression 3 has no palette, so off =
        // 14+40+12 = 66.
        int off = 14 + size + masks + colors * 4;          // BITMAPFILEHEADER + 位图头 + 掩码 + 调色板
        // Rejects headers under 12 bytes and headers whose declared header, masks and palette run
        // past the end of the data.
        if (size < 12 || off - 14 > dib.Length) return null;

        // The file is a 14-byte header followed by the unchanged DIB: the 'BM' signature, the
        // total size at offset 2 and the pixel-data offset at offset 10.
        var file = new byte[14 + dib.Length];
        file[0] = 0x42; file[1] = 0x4D;
        BitConverter.GetBytes(file.Length).CopyTo(file, 2);
        BitConverter.GetBytes(off).CopyTo(file, 10);
        dib.CopyTo(file, 14);
        return new BmpBitmapDecoder(new MemoryStream(file), BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad).Frames[0];
    }

    /// 32bpp 而 alpha 全是 0 的图按不透明处理，不然粘到别的软件里是一片黑
    public static BitmapSource Opaque(BitmapSource img)
    {
        // Only 32-bit formats with alpha are examined; any other format is returned as is.
        if (img.Format != PixelFormats.Bgra32 && img.Format != PixelFormats.Pbgra32) return img;
        int stride = img.PixelWidth * 4;
        var px = new byte[stride * img.PixelHeight];
        img.CopyPixels(px, stride, 0);
        // A single nonzero alpha byte means the transparency is real, and the image is kept
        // unchanged.
        for (int i = 3; i < px.Length; i += 4) if (px[i] != 0) return img;
        // A premultiplied image with all-zero alpha is also returned unchanged; only Bgra32 is
        // converted.
        if (img.Format == PixelFormats.Pbgra32) return img;
        // Converting to Bgr32 drops the alpha byte; freezing lets the bitmap be used from other
        // threads.
        var fixedImg = new FormatConvertedBitmap(img, PixelFormats.Bgr32, null, 0);
        fixedImg.Freeze();
        return fixedImg;
    }

    /// 透明通道全是 0 的图片文件读成不透明的 Bgr32；是晾图架自己的 PNG 就顺手存回去。
    /// 不是这种图 → 返回 null
    public static BitmapSource? OpaqueFile(string path)
    {
        BitmapSource? img;
        using (var fs = File.OpenRead(path))
        {
            // Pixels must be copied while the stream is open, because the decoder is created with
            // BitmapCacheOption.None.
            BitmapSource raw = BitmapDecoder.Create(fs, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.None).Frames[0];
            // 16-bit RGBA files are converted to Bgra32; any format other than these two returns
            // null.
            if (raw.Format == PixelFormats.Rgba64) raw = new FormatConvertedBitmap(raw, PixelFormats.Bgra32, null, 0);
            else if (raw.Format != PixelFormats.Bgra32) return null;

            int w = raw.PixelWidth, h = raw.PixelHeight;
            int stride = w * 4;
            var row = new byte[stride];
            // Scanning the first row before copying the whole image lets most images with real
            // transparency exit early.
            raw.CopyPixels(new Int32Rect(0, 0, w, 1), row, stride, 0);
            for (int i = 3; i < row.Length; i += 4) if (row[i] != 0) return null;
            var px = new byte[stride * h];
            raw.CopyPixels(px, stride, 0);
            for (int i = 3; i < px.Length; i += 4) if (px[i] != 0) return null;

            // Built from the copied pixels as Bgr32 with the source DPI, and frozen before the
            // file stream closes.
            img = BitmapSource.Create(w, h, raw.DpiX, raw.DpiY, PixelFormats.Bgr32, null, px, stride);
            img.Freeze();
        }
        // Only PNGs directly inside LineStore.Folder are rewritten; a write failure is logged and
        // the opaque image is still returned.
        if (LineStore.IsOurs(path))
        {
            try
            {
                var enc = new PngBitmapEncoder();
                enc.Frames.Add(BitmapFrame.Create(img));
                using var ms = new MemoryStream();
                enc.Save(ms);
                File.WriteAllBytes(path, ms.ToArray());
                Logger.Log("[晾图架] 透明通道全是 0，已存成不透明: " + Path.GetFileName(path));
            }
            catch (Exception ex) { Logger.Log("[晾图架] 修复透明图片失败 " + Path.GetFileName(path) + ": " + ex.Message); }
        }
        return img;
    }
}
