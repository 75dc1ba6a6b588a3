/*
 * Puts screenshots and recordings onto the Windows clipboard. A video path goes on as a file drop
 * list. Any other file is loaded as a bitmap and goes on as both a bitmap and a PNG stream. Every
 * write goes through SetAsync, which retries while another process holds the clipboard, calls
 * Suppress on Watcher after a successful write, and logs the holder when the retries run out.
 */
using System;
using System.Collections.Specialized;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace PdfAnnotator.ScreenshotLine;

// 把图丢进系统剪贴板：粘贴端读到什么自己决定。
// 图丢位图加 png，视频丢文件。
//
// 写入有竞争：剪贴板可能正被别的进程短暂占着。
// 写入本身重试，仍然拿不到的话记下谁拿着不放。
public static class LineClipboard
{
    [DllImport("user32.dll")] private static extern IntPtr GetOpenClipboardWindow();
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(IntPtr h, out uint pid);

    /// <summary>
    /// Optional, and null unless assigned; it is told about each successful write.
    /// </summary>
    public static LineClipboardWatcher? Watcher { get; set; }

    // 只丢图：一份位图，一份 png
    public static Task<bool> SetImageAsync(Bitmap image)
    {
        var data = new DataObject();
        data.SetImage(image);
        // SetImage 只给一段位图，透明会丢；另存一份 png
        var png = new MemoryStream();
        image.Save(png, ImageFormat.Png);
        data.SetData("PNG", false, png);
        return SetAsync(data);
    }

    public static async Task<bool> SetFileAsync(string path)
    {
        if (LineStore.IsVideo(path))
        {
            var data = new DataObject();
            data.SetFileDropList(new StringCollection { path });
            return await SetAsync(data);
        }
        // Non-video files are decoded here, and the bitmap is disposed once the image write
        // finishes.
        using var bmp = Load(path);
        return await SetImageAsync(bmp);
    }

    // 先拷成新位图，文件流才能关掉
    public static Bitmap Load(string path)
    {
        using var stream = File.OpenRead(path);
        using var img = Image.FromStream(stream);
        return new Bitmap(img);
    }

    // 25 × 40ms：拿不到说明真有软件霸着，别一直等
    private static async Task<bool> SetAsync(DataObject data)
    {
        // Up to 25 attempts with a 40 ms wait after each failure, about one second in all.
        for (int i = 0; i < 25; i++)
        {
            try
            {
                // The arguments ask for one attempt with no delay, so this loop does the retrying;
                // copy set to true keeps the data after the app exits.
                Clipboard.SetDataObject(data, true, 1, 0);
                Watcher?.Suppress();
                return true;
            }
            catch (ExternalException) { await Task.Delay(40); }
        }
        Logger.Log($"[晾图架] 剪贴板一直被占用（{Holder()}）");
        return false;
    }

    private static string Holder()
    {
        try
        {
            var w = GetOpenClipboardWindow();
            // A zero handle means no window is reported as holding the clipboard open.
            if (w == IntPtr.Zero) return "未知";
            GetWindowThreadProcessId(w, out var pid);
            using var p = System.Diagnostics.Process.GetProcessById((int)pid);
            return $"{p.ProcessName} {pid}";
        }
        catch { return "未知"; }
    }
}
