using System;
using System.Threading.Tasks;
using Microsoft.Win32;
using Windows.ApplicationModel;

namespace PdfAnnotator.ScreenshotLine;

/// <summary>
/// Start with Windows — two paths, one off-switch:
///  • SELF-CONTAINED (portable): a value under the current user's Run registry key.
///  • MSIX: the manifest's startup task — shows in Windows' own startup apps list.
/// Never touches an install or uninstall entry.
/// </summary>
public static class LineStartup
{
    private const string Key = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string Name = "OrchidNoteScreenshotLine";
    private const string LegacyName = "DeftScreenshotLine";   // the old name — removed whenever we write

    /// <summary>Current state — packaged apps ask WinRT; self-contained reads the Run value.</summary>
    public static bool IsOn
    {
        get
        {
            if (AppPackage.IsPackaged)
            {
                var st = PackagedState();
                return st == StartupTaskState.Enabled || st == StartupTaskState.EnabledByPolicy;
            }
            try
            {
                using var run = Registry.CurrentUser.OpenSubKey(Key);
                // Either name counts as on, so an install that still carries only the legacy value
                // reads as enabled.
                return run?.GetValue(Name) != null || run?.GetValue(LegacyName) != null;
            }
            catch { return false; }
        }
    }

    public static void Set(bool on)
    {
        if (AppPackage.IsPackaged) { SetPackaged(on); return; }
        try
        {
            using var run = Registry.CurrentUser.OpenSubKey(Key, writable: true);
            // If the Run key does not exist, nothing is written; the key is never created.
            if (run == null) return;
            // The legacy value is removed when switching on and off alike, so after any write only
            // the new name can remain.
            run.DeleteValue(LegacyName, throwOnMissingValue: false);   // the old Run value is removed whenever we write
            // The path is quoted so a folder with spaces stays one argument. The flag is passed on
            // every Windows start.
            if (on)
                run.SetValue(Name, $"\"{Environment.ProcessPath}\" --screenshot-line");
            else
                run.DeleteValue(Name, throwOnMissingValue: false);
        }
        catch (Exception ex)
        {
            Logger.Log($"[晾图架] 设置开机启动失败: {ex.Message}");
        }
    }

    // ---- Packaged: startup task ----
    private static StartupTask? GetTask()
    {
        // Task.Run keeps the await off the caller's thread, so blocking on GetResult cannot
        // deadlock a UI synchronization context. On any failure this returns null, which makes
        // IsOn false and Set do nothing.
        try { return Task.Run(async () => await StartupTask.GetAsync(Name)).GetAwaiter().GetResult(); }
        catch (Exception ex) { Logger.Log($"[晾图架] 读取开机启动任务失败: {ex.Message}"); return null; }
    }

    private static StartupTaskState? PackagedState() => GetTask()?.State;

    private static void SetPackaged(bool on)
    {
        var task = GetTask();
        if (task == null) return;
        try
        {
            if (on)
            {
                // Only a plain Disabled task is enabled from code; the resulting state is logged.
                if (task.State == StartupTaskState.Disabled)
                {
                    var result = Task.Run(async () => await task.RequestEnableAsync()).GetAwaiter().GetResult();
                    Logger.Log($"[晾图架] 开机启动任务: {result}");
                }
                // DisabledByUser / DisabledByPolicy / EnabledByPolicy: Windows owns the switch — nothing for code to press.
            }
            else if (task.State == StartupTaskState.Enabled)  // only a plain Enabled task is ours to switch off
                task.Disable();                               // EnabledByPolicy is left untouched
        }
        catch (Exception ex) { Logger.Log($"[晾图架] 设置开机启动失败: {ex.Message}"); }
    }
}
