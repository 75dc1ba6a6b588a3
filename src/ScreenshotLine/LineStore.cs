using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace PdfAnnotator.ScreenshotLine;

/// <summary>
/// The screenshot line's bookkeeping — pure file and list work, no UI. It owns the screenshots folder, the list
/// of what's hanging, and the small JSON file that carries it across runs.
///
/// The JSON file lives in the plugin's folder under the app's local-data folder (the LocalDir the core already
/// resolves), so the list survives an update.
/// </summary>
public static class LineStore
{
    /// <summary>The plugin's folder under the app's local-data folder.</summary>
    public static readonly string Root = Path.Combine(AppPaths.LocalDir, "ScreenshotLine");

    /// <summary>The plugin's screenshots folder — what the screenshot tool saves to.</summary>
    public static readonly string Folder = Path.Combine(Root, "Screenshots");

    private static readonly string IndexFile = Path.Combine(Root, "line.json");

    /// <summary>What's hanging, in list order — oldest first, newest last.</summary>
    public static List<string> Items = new();

    /// <summary>When each image was hung — drives the Recent filter.</summary>
    public static readonly Dictionary<string, DateTime> HungAt =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Each image's scroll position, for picking up where you left off.</summary>
    public static readonly Dictionary<string, double> Pos =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>What the line can hold — still images.</summary>
    public static readonly string[] ImageExtensions =
        { ".png", ".jpg", ".jpeg", ".bmp", ".gif", ".tif", ".tiff", ".webp" };

    /// <summary>Whether a file is one the line can hold — an image.</summary>
    public static bool IsImage(string path) =>
        ImageExtensions.Contains(Path.GetExtension(path).ToLowerInvariant());

    /// <summary>Whether a file is one of OURS: a PNG saved directly inside the plugin's screenshots folder — not
    /// just any image, so the plugin can tell its own creations apart from images copied in by other apps.</summary>
    public static bool IsOurs(string path) =>
        Path.GetExtension(path).Equals(".png", StringComparison.OrdinalIgnoreCase) &&
        string.Equals(Path.GetDirectoryName(Path.GetFullPath(path)), Path.GetFullPath(Folder).TrimEnd('\\'),
                      StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Read what was hung last time. The file holds what was hanging and when each went up, in list order —
    /// the list is rebuilt from the files; a file that's gone, or one already listed, drops out.
    ///
    /// Two file shapes, one parse chain: the CURRENT one ({Path,HungAt} records) and the one it replaced (a bare
    /// list of paths — HungAt lost, so those come back with the file's last-write time). The old shape still gets
    /// read so an update doesn't empty anyone's line; everything writes the current shape.
    /// </summary>
    public static void Load()
    {
        // Also creates Root as Folder's parent. Save writes line.json without creating any folder,
        // so it relies on Load having run first.
        Directory.CreateDirectory(Folder);
        // This assigns a new list rather than calling Clear(), so anyone still holding the old
        // Items reference keeps its old contents.
        Items   = new List<string>();
        HungAt.Clear();
        Pos.Clear();
        try
        {
            if (File.Exists(IndexFile))
            {
                string json = File.ReadAllText(IndexFile);
                List<Entry>? entries;
                // The old shape is an array of strings, which cannot bind to Entry records and
                // throws JsonException. That throw is what routes to the old-shape parse. A
                // literal null gives null, which is handled below.
                try { entries = JsonSerializer.Deserialize<List<Entry>>(json); }
                catch (JsonException)
                {
                    // The older shape: a bare list of image paths. Files only; HungAt was the thing it lost.
                    entries = (JsonSerializer.Deserialize<List<string>>(json) ?? new List<string>())
                        .Where(File.Exists)
                        .Select(p => new Entry(p, File.GetLastWriteTime(p)))
                        .ToList();
                }
                // The first occurrence wins. HungAt is case-insensitive, so a path listed twice,
                // even in different case, is added once. Entries whose file is gone are skipped.
                foreach (Entry e in entries ?? new List<Entry>())
                    if (File.Exists(e.Path) && !HungAt.ContainsKey(e.Path))
                    {
                        Items.Add(e.Path);
                        HungAt[e.Path] = e.HungAt;
                        if (e.Pos is { } pos) Pos[e.Path] = pos;   // where reading stopped last run
                    }
            }
        }
        catch
        {
            // Any failure, including an old-shape parse that also fails, leaves all three
            // collections empty rather than half-filled.
            Items = new List<string>();   // unreadable — the screenshots are still in the folder
            HungAt.Clear();
            Pos.Clear();
        }
    }

    /// <summary>
    /// Write what's hanging, in list order, each with when it went up and where reading stopped.
    /// </summary>
    public static void Save()
    {
        try
        {
            // An item without a hang time is stamped with the save time, so from then on it counts
            // as Recent for 24 hours. A missing position is written as null.
            var entries = Items.Select(p => new Entry(p,
                HungAt.TryGetValue(p, out var t) ? t : DateTime.Now,
                Pos.TryGetValue(p, out var pos) ? pos : null)).ToList();
            File.WriteAllText(IndexFile, JsonSerializer.Serialize(entries));
        }
        catch (Exception ex)
        {
            Logger.Log($"[晾图架] 保存列表失败: {ex.Message}");
        }
    }

    /// <summary>Drop anything the list holds that's no longer on disk — a screenshot deleted behind our back must
    /// not sit as a dead entry. Returns true when something actually went, so the caller can redraw.</summary>
    public static bool Prune()
    {
        if (Items.RemoveAll(p => !File.Exists(p)) == 0) return false;
        // ToList snapshots the keys so the dictionary is not changed while it is being enumerated.
        foreach (string gone in HungAt.Keys.Where(k => !Items.Contains(k)).ToList()) HungAt.Remove(gone);
        foreach (string gone in Pos.Keys.Where(k => !Items.Contains(k)).ToList()) Pos.Remove(gone);
        Save();
        return true;
    }

    /// <summary>Take a thread off — the picture stays in the folder, just no longer hanging.</summary>
    public static void Forget(string path)
    {
        // Nothing is saved here; the caller persists. Remove drops only the first matching entry.
        Items.Remove(path);
        HungAt.Remove(path);
        Pos.Remove(path);
    }

    /// <summary>
    /// What the filter shows, in list order. "Recent" is the last 24 hours; an item with no hang time always shows.
    /// </summary>
    public static List<string> Visible(bool recentOnly)
    {
        if (!recentOnly) return Items.ToList();
        // This uses local time and is inclusive: at 10:00 today, something hung at 10:00 yesterday
        // still shows.
        DateTime since = DateTime.Now.AddHours(-24);
        return Items.Where(p => !HungAt.TryGetValue(p, out var t) || t >= since).ToList();
    }

    /// <summary>The Windows screenshots folder (Pictures\Screenshots).</summary>
    public static string ScreenshotsFolder() =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), "Screenshots");

    /// <summary>Whether this file is video (.mp4).</summary>
    public static bool IsVideo(string path) => Path.GetExtension(path).Equals(".mp4", StringComparison.OrdinalIgnoreCase);

    private sealed record Entry(string Path, DateTime HungAt, double? Pos = null);
}
