/*
 * Points the Windows Screenshots known folder at LineStore.Folder and later points it back. Apply
 * saves the current location in LineSettings before switching, unless the folder already points
 * here. Restore reads that saved path back, falling back to Pictures\Screenshots. WatchFolder
 * reports which folder currently receives screenshots.
 */
using System.IO;
using System.Runtime.InteropServices;

namespace PdfAnnotator.ScreenshotLine;

/// 把系统的“截图”已知文件夹改指到晾图架的文件夹，关掉时再指回原来的位置。
public static class LineInbox
{
    static Guid ScreenshotsId = new("B7BEDE81-DF94-4682-A7D8-57A52620B86F");

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    static extern int SHGetKnownFolderPath(ref Guid id, uint flags, IntPtr token, out IntPtr path);
    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    static extern int SHSetKnownFolderPath(ref Guid id, uint flags, IntPtr token, string path);
    [DllImport("ole32.dll")]
    static extern void CoTaskMemFree(IntPtr p);

    public static string? Current()
    {
        try
        {
            // A nonzero HRESULT gives null; the string is allocated by the shell and freed after
            // it is copied.
            if (SHGetKnownFolderPath(ref ScreenshotsId, 0, IntPtr.Zero, out var p) != 0) return null;
            var s = Marshal.PtrToStringUni(p);
            CoTaskMemFree(p);
            return s;
        }
        catch { return null; }
    }

    /// <summary>
    /// Paths are compared as full paths with any trailing backslash trimmed, ignoring case; null on
    /// either side never matches.
    /// </summary>
    static bool Same(string? a, string? b) =>
        a != null && b != null && string.Equals(Path.GetFullPath(a).TrimEnd('\\'), Path.GetFullPath(b).TrimEnd('\\'),
            StringComparison.OrdinalIgnoreCase);

    public static bool IsApplied => Same(Current(), LineStore.Folder);

    public static bool Apply()
    {
        try
        {
            Directory.CreateDirectory(LineStore.Folder);
            // 存的是“原来的”；本来就是晾图架（重构失败回来，或记录本来就漂了）就不碰存着的真路径
            var cur = Current();
            // Saving is skipped when the folder already points here, so the saved original is
            // never overwritten with the store's own path.
            if (!Same(cur, LineStore.Folder))
            {
                var s = LineSettings.Load();
                // If the current location cannot be read, the default Pictures\Screenshots path is
                // saved instead.
                s.SavedScreenshotsPath = cur ?? LineStore.ScreenshotsFolder();
                s.Save();
            }
            // Returns true only when the shell call returns S_OK; the settings may already have
            // been saved even if it fails.
            return SHSetKnownFolderPath(ref ScreenshotsId, 0, IntPtr.Zero, LineStore.Folder) == 0;
        }
        catch (Exception ex)
        {
            Logger.Log("[晾图架] 接管截图文件夹失败: " + ex.Message);
            return false;
        }
    }

    public static void Restore()
    {
        try
        {
            if (!IsApplied) return;
            // 晾图架没关掉就崩了的话，记录里可能还是晾图架自己——搬过去等于原地踏步
            var to = LineSettings.Load().SavedScreenshotsPath;
            // An empty record, or one naming the store folder itself, falls back to the default
            // Pictures\Screenshots.
            if (string.IsNullOrEmpty(to) || Same(to, LineStore.Folder)) to = LineStore.ScreenshotsFolder();
            Directory.CreateDirectory(to);
            SHSetKnownFolderPath(ref ScreenshotsId, 0, IntPtr.Zero, to);
        }
        catch (Exception ex)
        {
            Logger.Log("[晾图架] 还原截图文件夹失败: " + ex.Message);
        }
    }

    public static string WatchFolder()
    {
        if (IsApplied) return LineStore.Folder;
        return Current() ?? LineStore.ScreenshotsFolder();
    }
}
