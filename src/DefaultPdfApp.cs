/*
 * Reports whether this app's PDF association is registered and whether the current user's Explorer
 * choice for .pdf points at it, and opens the Windows default-apps settings page so the user can
 * make that choice. IsRegistered looks for the fixed ProgId under the classes root, or returns
 * true when packaged. IsDefault reads the per-user UserChoice ProgId and compares it with the
 * fixed ProgId and two application entries, or, when packaged, checks it through
 * IsOwnPackagedProgId. Registry errors are swallowed and become false or null. Nothing here writes
 * the registry.
 */
using System;
using System.Diagnostics;
using Microsoft.Win32;

namespace PdfAnnotator
{
    /// <summary>
    /// galdanix「默认的 PDF 阅读器」这一侧：查询/拉起系统机制。
    ///
    /// 只在安装版生效。便携版 := 什么都不做 + 隐藏「设为默认」按钮（PRD A.5）。
    /// ==================================================================
    /// Windows 10/11 不允许应用用代码改 UserChoice（校验从未公开），
    /// 强行写 Open\Command 也不会改打开方式。所以只能「拉起系统机制、指引用户」。
    /// ==================================================================
    /// </summary>
    internal static class DefaultPdfApp
    {
        /// <summary>安装版写死的 ProgId。</summary>
        private const string ProgId = "Deft.Document";
        /// <summary>
        /// The trailing backslash lets ReadProgId append the subkey name directly, e.g. ExtKey +
        /// "UserChoice".
        /// </summary>
        private const string ExtKey = @"Software\Microsoft\Windows\CurrentVersion\Explorer\FileExts\.pdf\";

        /// <summary>ProgId 已登记（资源管理器里看得见 OrchidNote/文档；便携版永远 false）。</summary>
        public static bool IsRegistered
        {
            get
            {
                if (AppPackage.IsPackaged) return true; // 清单里的 FileTypeAssociation，装上就有
                try
                {
                    // OpenSubKey yields null for a missing key; a thrown exception, e.g. denied
                    // access, also ends as false.
                    using var k = Registry.ClassesRoot.OpenSubKey(ProgId);
                    return k != null;
                }
                catch { return false; }
            }
        }

        /// <summary>
        /// 是不是我们。**只认 ProgId**——绝不做「OpenWithProgids 里有我们就算」的宽判：
        /// 那会把「另一款 Store/Win32 PDF 阅读器仍是默认、我们只是备选」误报成「已默认」。
        /// UserChoice 读不到 → 诚实地「未设为默认」；打包版按自家 AUMID 判。
        /// </summary>
        public static bool IsDefault
        {
            get
            {
                // UserChoiceLatest wins; the older UserChoice key is consulted only when the first
                // yields no string ProgId.
                string? p = ReadProgId("UserChoiceLatest") ?? ReadProgId("UserChoice");
                // Packaged builds do not accept the constant ProgId or the application entries at
                // all; only an AppX ProgId tied to the own package family counts.
                if (AppPackage.IsPackaged)
                    return p != null && IsOwnPackagedProgId(p);
                return p != null && (
                    p.Equals(ProgId, StringComparison.OrdinalIgnoreCase)
                    || p.Equals("Applications\\OrchidNote.exe", StringComparison.OrdinalIgnoreCase)
                    || p.Equals("Applications\\Deft.exe", StringComparison.OrdinalIgnoreCase)); // 过渡：升级前登记的进来也算默认
            }
        }

        /// <summary>
        /// 打包版的 UserChoice 写的是清单里的 AppX* FileTypeAssociation ProgId，
        /// 不再是我们的常量——按「AppX 开头 + 它的 Application 子键是否指向自家 Package」认。
        /// </summary>
        private static bool IsOwnPackagedProgId(string progId)
        {
            // Non-AppX ProgIds are rejected before any registry read.
            if (!progId.StartsWith("AppX", StringComparison.OrdinalIgnoreCase)) return false;
            string? family = AppPackage.FamilyName;
            if (family == null) return false;
            try
            {
                using var k = Registry.ClassesRoot.OpenSubKey(progId + @"\Application");
                string? aumid = k?.GetValue("AppUserModelID") as string;
                // Appending "!" makes the family match as a whole segment, e.g. family "X_abc"
                // accepts "X_abc!App" but not "X_abcd!App".
                return aumid != null && aumid.StartsWith(family + "!", StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        }

        private static string? ReadProgId(string sub)
        {
            try
            {
                using var k = Registry.CurrentUser.OpenSubKey(ExtKey + sub);
                // A missing key or a non-string value gives null, the same result as an exception.
                return k?.GetValue("ProgId") as string;
            }
            catch { return null; }
        }

        /// <summary>打开系统「默认应用」页——有 AUMID（打包版）就深链到本应用，否则通用页。</summary>
        public static void OpenSystemSettings()
        {
            string? aumid = AppPackage.AppUserModelId;
            // Each array holds a targeted URI first and the generic page as fallback.
            string[] uris = aumid != null
                ? new[] { "ms-settings:defaultapps?registeredAUMID=" + aumid, "ms-settings:defaultapps" }
                : new[] { "ms-settings:defaultapps?registeredAppMachine=OrchidNote", "ms-settings:defaultapps" };
            foreach (string uri in uris)
            {
                try
                {
                    Process.Start(new ProcessStartInfo(uri) { UseShellExecute = true });
                    // Stops at the first launch that does not throw; if both throw, only log lines
                    // result and the method returns without signalling failure.
                    return;
                }
                catch (Exception ex) { Logger.Log($"[默认程序] 打开 {uri} 失败: {ex.Message}"); }
            }
        }
    }
}
