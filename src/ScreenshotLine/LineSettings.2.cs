/*
 * Holds the screenshot line's user options and reads and writes them as JSON in settings.json
 * under LineStore.Root. Load returns defaults when the file is missing, unreadable or holds null;
 * Save logs failures instead of throwing.
 */
using System.IO;
using System.Text.Json;

namespace PdfAnnotator.ScreenshotLine;

public class LineSettings
{
    public bool Enabled { get; set; } = true;
    public bool HangCopied { get; set; } = true;
    public bool RecentOnly { get; set; } = true;
    public bool KeepInTray { get; set; } = true;
    public string CaptureHotKey { get; set; } = "Ctrl+Alt+A";
    public string RopeStyle { get; set; } = "Hemp";
    public string ItemSize { get; set; } = "Medium";
    public bool InboxEnabled { get; set; }
    /// <summary>
    /// The original Screenshots folder path, written by LineInbox.Apply and read by
    /// LineInbox.Restore.
    /// </summary>
    public string? SavedScreenshotsPath { get; set; }
    public bool TrayHintShown { get; set; }

    static readonly string FilePath = Path.Combine(LineStore.Root, "settings.json");

    public static LineSettings Load()
    {
        try
        {
            // Properties absent from the file keep their initializer values, because the
            // serializer only sets the ones it finds.
            if (File.Exists(FilePath))
                return JsonSerializer.Deserialize<LineSettings>(File.ReadAllText(FilePath)) ?? new LineSettings();
        }
        catch (Exception ex)
        {
            Logger.Log("[晾图架] 读取设置失败: " + ex.Message);
        }
        return new LineSettings();
    }

    public void Save()
    {
        try
        {
            Directory.CreateDirectory(LineStore.Root);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(this));
        }
        catch (Exception ex)
        {
            Logger.Log("[晾图架] 保存设置失败: " + ex.Message);
        }
    }
    public bool StartupDefaulted { get; set; }

    public bool NewOnRight { get; set; }
}
