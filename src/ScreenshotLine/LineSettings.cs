using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PdfAnnotator.ScreenshotLine;

/// <summary>
/// The plugin's settings — its OWN file (settings.json in the plugin's folder), not the board's settings file.
/// With Enabled off the plugin does nothing.
/// </summary>
public class LineSettings
{
    /// <summary>
    /// The file lives in Root; Save creates that folder if it is missing.
    /// </summary>
    private static readonly string FilePath = Path.Combine(LineStore.Root, "settings.json");

    /// <summary>The plugin's own on/off switch.</summary>
    public bool Enabled { get; set; } = true;

    /// <summary>The filter — on (the default) shows the last day's images; off shows the whole line.
    /// Persisted so the choice survives a restart instead of resetting to the default every time.</summary>
    public bool RecentOnly { get; set; } = true;

    public bool KeepInTray { get; set; } = true;

    /// <summary>Take-over of other apps' copied images (off by default).</summary>
    public bool HangCopied { get; set; }

    public string CaptureHotKey { get; set; } = "Ctrl+Alt+A";

    /// <summary>"Hemp" or "Washi".</summary>
    public string RopeStyle { get; set; } = "Hemp";

    /// <summary>The size of the hanging items; "Medium" by default.</summary>
    public string ItemSize { get; set; } = "Medium";

    /// <summary>The screenshot plugin's own inbox watch (off by default).</summary>
    public bool InboxEnabled { get; set; }

    /// <summary>The screenshots folder other apps save to, as chosen in the picker.</summary>
    public string? SavedScreenshotsPath { get; set; }

    /// <summary>The "I'm still here" balloon — shown once, on the first close to tray.</summary>
    public bool TrayHintShown { get; set; }

    /// <summary>
    /// One-shot flag for the startup entry's default, so it is set up only once.
    /// </summary>
    public bool StartupDefaulted { get; set; }

    /// <summary>Where new threads come in — false is the left.</summary>
    public bool NewOnRight { get; set; }

    /// <summary>
    /// One-shot migration off the OLD takeover default: a settings.json written BEFORE the default changed has
    /// HangCopied=true in place, so without this flip that install would NOT get the new default. Set on the FIRST
    /// load after an upgrade, then saved; from then on the user's own choice is respected.
    /// </summary>
    public bool TakeoverOffMigrated { get; set; }

    public static LineSettings Load()
    {
        try
        {
            if (File.Exists(FilePath))
            {
                // Properties missing from the file keep their initializer values. A file written
                // before TakeoverOffMigrated existed therefore reads it as false and gets migrated
                // below.
                var s = JsonSerializer.Deserialize<LineSettings>(File.ReadAllText(FilePath))
                        // A deserialized "null" would hand callers a null object — fall back to the defaults.
                        ?? new LineSettings { TakeoverOffMigrated = true };
                // The flag is saved with the change, so this runs once per file. If that save
                // fails, the next load forces HangCopied off again.
                if (!s.TakeoverOffMigrated)
                {
                    s.HangCopied = false;      // the old shipped default — flipped ONCE, see above
                    s.TakeoverOffMigrated = true;
                    s.Save();
                    Logger.Log("[晾图架] 默认不再接管其他截图软件：已关闭「自动挂上复制的图片」");
                }
                return s;
            }
        }
        catch (Exception ex) { Logger.Log($"[晾图架] 读取设置失败: {ex.Message}"); return new LineSettings { TakeoverOffMigrated = true }; }   // no save back — the defaults are the behavior (TakeoverOffMigrated included).
        // This point is reached only when settings.json does not exist.
        var fresh = new LineSettings { TakeoverOffMigrated = true };   // new data — never needed the migration
        // New installs: line starts OFF; existing settings never overridden here.
        if (AppSettings.IsFreshInstall || !File.Exists(AppSettings.SettingsFilePath))
        {
            // Only a new app install starts disabled and writes the file. Otherwise nothing is
            // written, so this branch runs again on every load until something saves.
            fresh.Enabled = false;
            fresh.Save();
            Logger.Log("[晾图架] 新安装：晾图架默认关闭");
        }
        return fresh;
    }

    public void Save()
    {
        try
        {
            // The plugin folder may not exist yet.
            Directory.CreateDirectory(LineStore.Root);
            // Every public property is serialized, so a new setting is written with its current
            // value on the next save.
            File.WriteAllText(FilePath, JsonSerializer.Serialize(this));
        }
        catch (Exception ex) { Logger.Log($"[晾图架] 保存设置失败: {ex.Message}"); }
    }
}
