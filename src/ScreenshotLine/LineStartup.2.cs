/*
 * Turns start-with-Windows on or off through a value under the current user's Run key, which
 * launches this process with --screenshot-line. The older value name counts as on when read and is
 * removed every time Set runs.
 */
using Microsoft.Win32;

namespace PdfAnnotator.ScreenshotLine;

public static class LineStartup
{
    const string Key = @"Software\Microsoft\Windows\CurrentVersion\Run";
    const string Name = "OrchidNoteScreenshotLine";
    const string LegacyName = "DeftScreenshotLine";

    public static bool IsOn
    {
        get
        {
            try
            {
                using var k = Registry.CurrentUser.OpenSubKey(Key);
                return k?.GetValue(Name) != null || k?.GetValue(LegacyName) != null;
            }
            catch { return false; }
        }
    }

    public static void Set(bool on)
    {
        try
        {
            using var k = Registry.CurrentUser.OpenSubKey(Key, true);
            // If the Run key does not exist, nothing is written or removed.
            if (k == null) return;
            k.DeleteValue(LegacyName, false);
            if (on)
                k.SetValue(Name, $"\"{Environment.ProcessPath}\" --screenshot-line");
            else
                k.DeleteValue(Name, false);
        }
        catch (Exception ex)
        {
            Logger.Log("[晾图架] 设置开机启动失败: " + ex.Message);
        }
    }
}
