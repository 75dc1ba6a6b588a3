/*
 * Answers, for the current user, whether the app's document class is registered and whether the
 * .pdf user choice points at this app, and opens the Windows default-apps settings page. Registry
 * failures are swallowed and reported as false or null.
 */
using System.Diagnostics;
using Microsoft.Win32;

namespace PdfAnnotator;

/// <summary>
/// PDF 默认打开程序的查询 (当前用户级, 不需要管理员权限)。
///
/// 默认应用记录在 HKCU\Software\Microsoft\Windows\CurrentVersion\Explorer\FileExts\.pdf\ 下:
/// 先读 UserChoiceLatest, 再读 UserChoice。
/// </summary>
internal static class DefaultPdfApp
{
    private const string ProgId = "Deft.Document";
    private const string ExtKey = @"Software\Microsoft\Windows\CurrentVersion\Explorer\FileExts\.pdf\";

    /// <summary>当前用户的 Deft.Document 类是否已注册。</summary>
    public static bool IsRegistered
    {
        get { try { using var k = Registry.ClassesRoot.OpenSubKey(ProgId); return k != null; } catch { return false; } }
    }

    /// <summary>当前 .pdf 默认打开的程序是不是本程序。</summary>
    public static bool IsDefault
    {
        get
        {
            // UserChoiceLatest takes precedence; UserChoice is read only when the first key or its
            // ProgId value is missing.
            var id = ReadProgId("UserChoiceLatest") ?? ReadProgId("UserChoice");
            // The match ignores case. The document class and two Applications\ executable entries
            // all count as this app.
            return id != null && (id.Equals(ProgId, StringComparison.OrdinalIgnoreCase)
                                  || id.Equals(@"Applications\OrchidNote.exe", StringComparison.OrdinalIgnoreCase)
                                  || id.Equals(@"Applications\Deft.exe", StringComparison.OrdinalIgnoreCase));
        }
    }

    private static string? ReadProgId(string sub)
    {
        try
        {
            using var k = Registry.CurrentUser.OpenSubKey(ExtKey + sub);
            return k?.GetValue("ProgId") as string;
        }
        catch { return null; }
    }

    /// <summary>打开系统 "默认应用" 设置页 (先尝试带应用名的深链)。</summary>
    public static void OpenSystemSettings()
    {
        // The deep link is tried first. The generic page is opened only if starting the first one
        // throws, and the loop stops after the first success.
        foreach (var uri in new[] { "ms-settings:defaultapps?registeredAppMachine=OrchidNote",
                                    "ms-settings:defaultapps" })
        {
            try { Process.Start(new ProcessStartInfo(uri) { UseShellExecute = true }); return; }
            catch (Exception ex) { Logger.Log("[默认程序] 打开 " + uri + " 失败: " + ex.Message); }
        }
    }
}
