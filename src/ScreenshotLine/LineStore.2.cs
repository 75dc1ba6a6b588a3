/*
 * Keeps the ordered list of files hung on the line, with each file's hang time and optional
 * position, and stores them in line.json under Root. Load rebuilds the three collections from disk
 * and Save writes them back. Prune, Forget and Visible edit or filter them in memory, and of these
 * only Prune saves. Items, HungAt and Pos are public static state shared with callers.
 */
using System.IO;
using System.Text.Json;

namespace PdfAnnotator.ScreenshotLine;

public static class LineStore
{
    public static readonly string Root = Path.Combine(AppPaths.LocalDir, "ScreenshotLine");
    public static readonly string Folder = Path.Combine(Root, "Screenshots");
    static readonly string IndexFile = Path.Combine(Root, "line.json");

    /// <summary>
    /// The order of files on the line; HungAt and Pos are keyed by the same paths, ignoring case.
    /// </summary>
    public static List<string> Items = new List<string>();
    public static readonly Dictionary<string, DateTime> HungAt = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
    public static readonly Dictionary<string, double> Pos = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);

    public static readonly string[] ImageExtensions =
        { ".png", ".jpg", ".jpeg", ".bmp", ".gif", ".tif", ".tiff", ".webp" };

    public static bool IsImage(string path) =>
        ImageExtensions.Contains(Path.GetExtension(path).ToLowerInvariant());

    /// <summary>
    /// True only for a .png directly inside Folder, not in a subfolder; OpaqueFile checks this
    /// before rewriting a file.
    /// </summary>
    public static bool IsOurs(string path) =>
        Path.GetExtension(path).Equals(".png", StringComparison.OrdinalIgnoreCase)
        && string.Equals(Path.GetDirectoryName(Path.GetFullPath(path)), Path.GetFullPath(Folder).TrimEnd('\\'),
            StringComparison.OrdinalIgnoreCase);

    public static void Load()
    {
        // Creating Folder also creates Root, where Save later writes the index without creating
        // the directory itself.
        Directory.CreateDirectory(Folder);
        Items = new List<string>();
        HungAt.Clear();
        Pos.Clear();
        try
        {
            if (!File.Exists(IndexFile)) return;
            var json = File.ReadAllText(IndexFile);
            List<Entry>? entries;
            try
            {
                // An older index stored as a plain array of paths fails to parse as entries and is
                // read by the fallback below.
                entries = JsonSerializer.Deserialize<List<Entry>>(json);
            }
            catch (JsonException)
            {
                // In that older form, only files that still exist are kept, and each file's last
                // write time becomes its hang time.
                entries = (JsonSerializer.Deserialize<List<string>>(json) ?? new List<string>())
                    .Where(File.Exists)
                    .Select(p => new Entry(p, File.GetLastWriteTime(p)))
                    .ToList();
            }
            foreach (var e in entries ?? new List<Entry>())
            {
                // Missing files are dropped, and a path already seen (ignoring case) is kept only
                // at its first position.
                if (!File.Exists(e.Path) || HungAt.ContainsKey(e.Path)) continue;
                Items.Add(e.Path);
                HungAt[e.Path] = e.HungAt;
                if (e.Pos is double p) Pos[e.Path] = p;
            }
        }
        catch
        {
            // Any other failure leaves the line empty rather than partly loaded.
            Items = new List<string>();
            HungAt.Clear();
            Pos.Clear();
        }
    }

    public static void Save()
    {
        try
        {
            // A path with no recorded hang time is saved with the current time, and a missing
            // position is saved as null.
            var list = Items.Select(p => new Entry(p,
                HungAt.TryGetValue(p, out var t) ? t : DateTime.Now,
                Pos.TryGetValue(p, out var pos) ? pos : null)).ToList();
            File.WriteAllText(IndexFile, JsonSerializer.Serialize(list));
        }
        catch (Exception ex)
        {
            Logger.Log("[晾图架] 保存列表失败: " + ex.Message);
        }
    }

    public static bool Prune()
    {
        // Returns false and writes nothing when every file still exists; otherwise it removes the
        // stale keys and saves.
        if (Items.RemoveAll(p => !File.Exists(p)) == 0) return false;
        foreach (var k in HungAt.Keys.Where(k => !Items.Contains(k)).ToList()) HungAt.Remove(k);
        foreach (var k in Pos.Keys.Where(k => !Items.Contains(k)).ToList()) Pos.Remove(k);
        Save();
        return true;
    }

    /// <summary>
    /// Changes memory only; callers must call Save to make it last.
    /// </summary>
    public static void Forget(string path)
    {
        Items.Remove(path);
        HungAt.Remove(path);
        Pos.Remove(path);
    }

    public static List<string> Visible(bool recentOnly)
    {
        if (!recentOnly) return Items.ToList();
        var since = DateTime.Now.AddHours(-24);
        // Shows items hung within the last 24 hours, plus any item with no recorded time.
        return Items.Where(p => !HungAt.TryGetValue(p, out var t) || t >= since).ToList();
    }

    public static string ScreenshotsFolder() =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), "Screenshots");

    public static bool IsVideo(string path) =>
        Path.GetExtension(path).Equals(".mp4", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Serialized with the field names Path, HungAt and Pos; Pos may be absent.
    /// </summary>
    sealed record Entry(string Path, DateTime HungAt, double? Pos = null);
}
