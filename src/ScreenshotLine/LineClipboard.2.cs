/*
 * Puts images or video file paths on the Windows clipboard and reports whether the write landed.
 * Images go up as both a bitmap and a PNG stream; videos go up as a file-drop list. Every write
 * goes through SetAsync, which retries while another process holds the clipboard and tells the
 * shared Watcher to ignore the change it just made. If every try fails, it logs which process held
 * the clipboard and returns false.
 */
using System.Collections.Specialized;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace PdfAnnotator.ScreenshotLine;

// 把东西放上系统剪贴板。
//
// 两件事不能少:
//
//  1. 单次 Clipboard.SetDataObject,不是先 Clear 再 SetAs。两步之间别的进程一抢,
//     这边第二步就整个丢了。
//  2. 被占用就退避重试,最多 25 次;写不进去绝不报成功。
public static class LineClipboard {
    [DllImport("user32.dll")] private static extern nint GetOpenClipboardWindow();
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(nint h, out uint pid);

    public static LineClipboardWatcher? Watcher { get; set; }

    /// 把一张图写进剪贴板 —— 同时写位图与 PNG。
    public static Task<bool> SetImageAsync(Bitmap image) {
        var data = new DataObject();
        data.SetImage(image);
        var ms = new MemoryStream();
        image.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
        data.SetData("PNG", false, ms);
        return SetAsync(data);
    }

    /// 把一个文件当"复制的文件"放上去 —— 只有视频这么做。
    /// 图照旧位图。
    public static async Task<bool> SetFileAsync(string path) {
        if (LineStore.IsVideo(path)) {
            var data = new DataObject();
            data.SetFileDropList(new StringCollection { path });
            return await SetAsync(data);
        }

        // 先读进内存再放。
        using var img = Load(path);
        return await SetImageAsync(img);
    }

    /// 读一张图成位图。
    public static Bitmap Load(string path) {
        using var fs = File.OpenRead(path);
        using var img = Image.FromStream(fs);
        // Image.FromStream needs its stream open for as long as the image lives, so the image is
        // copied into a new Bitmap before the stream and decoded image are closed.
        return new Bitmap(img);
    }

    private static async Task<bool> SetAsync(DataObject data) {
        // With 40 ms between tries, 25 tries wait about one second before giving up.
        for (int i = 0; i < 25; i++) {
            try {
                Clipboard.SetDataObject(data, copy: true, retryTimes: 1, retryDelay: 0);
                Watcher?.Suppress();   // 自己写的不算别人拷的 —— 下一次轮询不许读回来
                return true;
            } catch (ExternalException) {
                await Task.Delay(40);
            }
        }
        Logger.Log($"[晾图架] 剪贴板一直被占用（{Holder()}）");
        return false;
    }

    /// 谁占着剪贴板 —— 查进程名。
    private static string Holder() {
        try {
            var h = GetOpenClipboardWindow();
            // A zero handle means no window has the clipboard open, so no owner can be named.
            if (h == System.IntPtr.Zero) return "未知";
            GetWindowThreadProcessId(h, out var pid);
            using var p = Process.GetProcessById((int)pid);
            return $"{p.ProcessName} {pid}";
        } catch { return "未知"; }
    }
}
