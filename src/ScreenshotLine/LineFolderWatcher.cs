/*
 * Watches one folder for newly created picture or .mp4 files and raises Captured with each path
 * once the file can be opened exclusively, or after about six seconds. Calling Watch again
 * switches to another folder.
 */
using System.IO;

namespace PdfAnnotator.ScreenshotLine;

/// 晾图架只认图片和视频：安装包、文本、日志落进去就当没看见
public sealed class LineFolderWatcher
{
    public event Action<string>? Captured;
    FileSystemWatcher? _fsw;
    static readonly string[] Exts = { ".png", ".jpg", ".jpeg", ".bmp", ".gif", ".mp4" };

    public LineFolderWatcher(string dir) => Watch(dir);

    public void Watch(string dir)
    {
        // The old watcher is disposed first, so at most one folder is watched; if creating the new
        // one fails, none is.
        _fsw?.Dispose();
        _fsw = null;
        try
        {
            Directory.CreateDirectory(dir);
            _fsw = new FileSystemWatcher(dir) { EnableRaisingEvents = true };
        }
        catch (Exception ex) { Logger.Log($"[晾图架] 无法监视 {dir}: {ex.Message}"); return; }
        _fsw.Created += async (_, e) =>
        {
            if (!Exts.Contains(Path.GetExtension(e.FullPath).ToLowerInvariant())) return;
            // Up to 40 tries, 150 ms apart, about 6 seconds in total; Captured is raised even if
            // the file never became free.
            for (int i = 0; i < 40; i++)
            {
                await Task.Delay(150);
                try { using var fs = File.Open(e.FullPath, FileMode.Open, FileAccess.Read, FileShare.None); break; }
                catch (IOException) { }
            }
            Captured?.Invoke(e.FullPath);
        };
    }

    public void Dispose() { _fsw?.Dispose(); _fsw = null; }
}
