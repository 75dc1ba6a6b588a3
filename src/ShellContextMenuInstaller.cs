/*
 * Registers and removes the program's Explorer context-menu entries under HKEY_CLASSES_ROOT, and
 * requires an elevated process for both. Install first clears older key names, then writes a PDF
 * "open with" verb. When the handler DLL sits beside the executable, it also writes COM class
 * registrations, a drop handler, and verbs that route selected files into that DLL. Uninstall
 * removes the same keys, plus every forward-slot CLSID. Both paths end by telling the shell that
 * associations changed, and both log a failure before rethrowing it to the caller.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Principal;
using Microsoft.Win32;
using PdfAnnotator.Localization;
using PdfAnnotator.ScreenshotLine;

namespace PdfAnnotator
{
    public static class ShellContextMenuInstaller
    {
        /// <summary>
        /// These fixed CLSIDs are written by RegisterClsid and deleted on uninstall. MergeDropClsid
        /// also marks the DropHandler values this class owns, so uninstall can tell them apart from
        /// handlers written by others.
        /// </summary>
        public const string MergeDropClsid = "{9D3C4E8A-1B6F-4A2D-9C7E-5F0A2B8D6E41}";
        public const string ConvertVerbClsid = "{9D3C4E8A-1B6F-4A2D-9C7E-5F0A2B8D6E42}";
        public const string SplitVerbClsid = "{9D3C4E8A-1B6F-4A2D-9C7E-5F0A2B8D6E43}";

        /// <summary>
        /// Uninstall deletes this many forward-slot CLSIDs, slots 0 through 15, whether or not an
        /// active ForwardVerb uses a slot.
        /// </summary>
        private const int ForwardSlotCount = 16;

        private const string DllName = "DeftDropHandler.dll";

        [DllImport("shell32.dll")]
        private static extern void SHChangeNotify(int wEventId, uint uFlags,
            IntPtr dwItem1, IntPtr dwItem2);

        /// <summary>
        /// The last byte of the GUID is 80 + slot, written as two hex digits. Slot 0 gives 50, slot
        /// 1 gives 51, and slot 15 gives 5F.
        /// </summary>
        private static string ForwardSlotClsid(int slot) =>
            "{9D3C4E8A-1B6F-4A2D-9C7E-5F0A2B8D6E" + (80 + slot).ToString("X2") + "}";

        /// <summary>
        ///   当前活跃的转发动词（转 PDF / 挂到晾图架）。
        /// </summary>
        static readonly ForwardVerb[] ForwardVerbs =
        {
            new(0, "OrchidNote.WordToPdf", "转换为 PDF", "--convert-word", WordToPdf.Extensions),
            new(1, "OrchidNote.HangOnLine", "挂到晾图架", "--hang", LineStore.ImageExtensions),
        };

        /// <summary>
        /// These image types receive the convert-to-PDF verb and the merge drop handler, and they
        /// drive the matching legacy-key cleanup.
        /// </summary>
        private static readonly string[] ImageExtensions =
        {
            ".jpg", ".jpeg", ".png", ".bmp", ".gif", ".tiff", ".tif",
        };

        /// <summary>
        /// Slot picks the CLSID, KeyName names the shell verb key, Title is localized at
        /// registration, and Args is stored as DeftArgs on the slot's CLSID.
        /// </summary>
        private sealed record ForwardVerb(int Slot, string KeyName, string Title, string Args, string[] Extensions);

        /// <summary>旧版注册过的键，安装和卸载时一并清掉。</summary>
        static IEnumerable<string> LegacyKeys()
        {
            yield return @"*\shell\XPDF.Merge";
            yield return @"*\shell\XPDF.Extract";
            yield return @"*\shell\XPDF.Editor";
            yield return @"*\shell\XPDF.ConvertToPdf";
            yield return @"*\shell\XPDF.SplitPdf";
            yield return @"*\shell\XPDF.Reader";
            foreach (var ext in ImageExtensions)
                yield return $@"SystemFileAssociations\{ext}\shell\XPDF.ConvertToPdf";
            yield return @"SystemFileAssociations\.pdf\shell\XPDF.SplitPdf";
            yield return @"*\shell\Deft.Reader";
            foreach (var ext in ImageExtensions)
                yield return $@"SystemFileAssociations\{ext}\shell\Deft.ConvertToPdf";
            yield return @"SystemFileAssociations\.pdf\shell\Deft.SplitPdf";
            // Older installs used a Deft. prefix, so the text before the first dot is replaced.
            // For example, OrchidNote.WordToPdf becomes Deft.WordToPdf.
            foreach (var verb in ForwardVerbs)
                foreach (var ext in verb.Extensions)
                    yield return $@"SystemFileAssociations\{ext}\shell\Deft.{verb.KeyName[(verb.KeyName.IndexOf('.') + 1)..]}";
        }

        /// <summary>
        /// Any failure while querying the current identity counts as not an administrator.
        /// </summary>
        public static bool IsAdministrator()
        {
            try
            {
                using var identity = WindowsIdentity.GetCurrent();
                return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
            }
            catch
            {
                return false;
            }
        }

        public static void Install()
        {
            if (!IsAdministrator())
                throw new UnauthorizedAccessException(Loc.T("需要管理员权限才能注册右键菜单"));

            // The running executable's path is used for the icon, the command line and the DeftExe
            // values, so registration cannot go ahead without it.
            string exePath = Environment.ProcessPath ?? throw new InvalidOperationException(Loc.T("无法获取程序路径"));
            try
            {
                // Old key names are removed before the new ones are written. The current
                // OrchidNote keys are not in this list; CreateSubKey and SetValue overwrite them
                // instead.
                foreach (var key in LegacyKeys())
                    DeleteRegistryKey(key);

                RegisterReaderContextMenu(exePath);

                // The DLL is expected beside the executable. If it is missing, only the PDF reader
                // verb is registered.
                var dllPath = Path.Combine(Path.GetDirectoryName(exePath)!, DllName);
                if (File.Exists(dllPath))
                    RegisterQuickOps(exePath, dllPath);
                else
                    Logger.Log($"未找到 {dllPath}，跳过拖放合并 / 转换 / 拆分的注册");

                // This runs only after every registry write has succeeded; an exception skips it
                // and goes to the catch below.
                NotifyAssociationsChanged();
                Logger.Log("右键菜单注册成功");
            }
            catch (Exception ex)
            {
                Logger.LogError("右键菜单注册失败", ex);
                throw;
            }
        }

        public static void Uninstall()
        {
            if (!IsAdministrator())
                throw new UnauthorizedAccessException(Loc.T("需要管理员权限才能卸载右键菜单"));

            try
            {
                // The reader verb is not part of LegacyKeys, so it is deleted explicitly here.
                DeleteRegistryKey(@"*\shell\OrchidNote.Reader");
                foreach (var key in LegacyKeys())
                    DeleteRegistryKey(key);
                UnregisterQuickOps();
                NotifyAssociationsChanged();
                Logger.Log("右键菜单卸载成功");
            }
            catch (Exception ex)
            {
                Logger.LogError("右键菜单卸载失败", ex);
                throw;
            }
        }

        static void RegisterReaderContextMenu(string exePath)
        {
            using var fileKey = Registry.ClassesRoot.CreateSubKey(@"*\shell\OrchidNote.Reader")!;
            fileKey.SetValue("", "用 OrchidNote 打开");
            fileKey.SetValue("Icon", exePath);
            // This restricts the verb, registered for all files, so that it appears only for files
            // whose extension is .pdf.
            fileKey.SetValue("AppliesTo", "System.FileExtension:=\".pdf\"");
            using var cmdKey = fileKey.CreateSubKey("command")!;
            // Both paths are quoted so that spaces in the executable path or the file name
            // survive. The shell substitutes %1 with the clicked file.
            cmdKey.SetValue("", $"\"{exePath}\" \"%1\"");
        }

        /// <summary>
        /// 注册快捷操作（拖放合并 / 转换为 PDF / 拆分）：DeftDropHandler 的 CLSID
        /// + 静态 DropTarget 菜单动词。DLL 与主程序同目录，写绝对路径。
        /// </summary>
        static void RegisterQuickOps(string exePath, string dllPath)
        {
            // Only the merge handler and the forward slots get DeftExe; the convert and split
            // classes are registered without an executable path.
            RegisterClsid(MergeDropClsid, Loc.T("OrchidNote 拖放合并"), dllPath, exePath);
            RegisterClsid(ConvertVerbClsid, Loc.T("OrchidNote 转换为 PDF"), dllPath, null);
            RegisterClsid(SplitVerbClsid, Loc.T("OrchidNote 拆分为单页 PDF"), dllPath, null);

            foreach (var verb in ForwardVerbs)
            {
                // The CLSID name is built from KeyName and is not localized, unlike the verb title
                // registered further down.
                RegisterClsid(ForwardSlotClsid(verb.Slot), "OrchidNote " + verb.KeyName, dllPath, exePath);
                using var key = Registry.ClassesRoot.CreateSubKey(@"CLSID\" + ForwardSlotClsid(verb.Slot))!;
                key.SetValue("DeftArgs", verb.Args);
            }

            foreach (var ext in AllExtensions())
                foreach (var progId in GetProgIdsForExtension(ext))
                {
                    // This overwrites any existing DropHandler for the extension's ProgID and for
                    // its SystemFileAssociations key.
                    using var key = Registry.ClassesRoot.CreateSubKey(progId + @"\shellex\DropHandler")!;
                    key.SetValue("", MergeDropClsid);
                }

            foreach (var ext in ImageExtensions)
                RegisterDropTargetVerb($@"SystemFileAssociations\{ext}\shell\OrchidNote.ConvertToPdf",
                    Loc.T("转换为 PDF"), exePath, ConvertVerbClsid);

            RegisterDropTargetVerb($@"SystemFileAssociations\.pdf\shell\OrchidNote.SplitPdf",
                Loc.T("拆分为单页 PDF"), exePath, SplitVerbClsid);

            // Each forward verb is registered for every one of its extensions, with its drop
            // target pointing at that verb's slot CLSID.
            foreach (var verb in ForwardVerbs)
                foreach (var ext in verb.Extensions)
                    RegisterDropTargetVerb($@"SystemFileAssociations\{ext}\shell\{verb.KeyName}",
                        Loc.T(verb.Title), exePath, ForwardSlotClsid(verb.Slot));
        }

        static void UnregisterQuickOps()
        {
            foreach (var ext in AllExtensions())
                foreach (var progId in GetProgIdsForExtension(ext))
                {
                    try
                    {
                        using (var dropHandler = Registry.ClassesRoot.OpenSubKey(progId + @"\shellex\DropHandler"))
                        {
                            // A missing key or a non-string value compares unequal, so it is
                            // skipped. The CLSID comparison ignores case.
                            if (!string.Equals(dropHandler?.GetValue("") as string, MergeDropClsid,
                                    StringComparison.OrdinalIgnoreCase))
                                continue;  // 别人写的，别碰
                        }

                        // Errors for one ProgID are swallowed so that the rest of the cleanup
                        // still runs.
                        DeleteRegistryKey(progId + @"\shellex\DropHandler");
                    }
                    catch { }
                }

            foreach (var ext in ImageExtensions)
                DeleteRegistryKey($@"SystemFileAssociations\{ext}\shell\OrchidNote.ConvertToPdf");
            DeleteRegistryKey(@"SystemFileAssociations\.pdf\shell\OrchidNote.SplitPdf");
            foreach (var verb in ForwardVerbs)
                foreach (var ext in verb.Extensions)
                    DeleteRegistryKey($@"SystemFileAssociations\{ext}\shell\{verb.KeyName}");

            DeleteRegistryKey(@"CLSID\" + MergeDropClsid);
            DeleteRegistryKey(@"CLSID\" + ConvertVerbClsid);
            DeleteRegistryKey(@"CLSID\" + SplitVerbClsid);
            // Every slot up to ForwardSlotCount is deleted, so a slot no current verb uses is
            // still cleaned up.
            for (int slot = 0; slot < ForwardSlotCount; slot++)
                DeleteRegistryKey(@"CLSID\" + ForwardSlotClsid(slot));
        }

        public static void TryRemoveDll()
        {
            try
            {
                // A null ProcessPath yields a null directory, which ends the method quietly.
                var dir = Path.GetDirectoryName(Environment.ProcessPath);
                if (dir == null) return;
                File.Delete(Path.Combine(dir, DllName));
                Logger.Log("已删除 DeftDropHandler.dll");
            }
            catch (Exception ex)
            {
                Logger.Log("DeftDropHandler.dll 正在被使用，留着（不影响使用，下次安装直接沿用）: " + ex.Message);
            }
        }

        static void RegisterClsid(string clsid, string name, string dllPath, string? exePath)
        {
            using var key = Registry.ClassesRoot.CreateSubKey(@"CLSID\" + clsid)!;
            key.SetValue("", name);
            // A stale XpdfExe value is removed if present. Passing false means no error when it is
            // absent.
            key.DeleteValue("XpdfExe", false);
            if (exePath != null)
                key.SetValue("DeftExe", exePath);
            // Explorer loads the DLL in-process through this key. "Apartment" declares the object
            // single-threaded-apartment.
            using var server = key.CreateSubKey("InprocServer32")!;
            server.SetValue("", dllPath);
            server.SetValue("ThreadingModel", "Apartment");
        }

        static void RegisterDropTargetVerb(string keyPath, string title, string exePath, string clsid)
        {
            using var key = Registry.ClassesRoot.CreateSubKey(keyPath)!;
            key.SetValue("", title);
            key.SetValue("Icon", exePath);
            // "Player" lets the verb take part in a multi-file selection. The DropTarget subkey
            // makes the shell hand the selected items to the COM object named by clsid, instead of
            // running a command line.
            key.SetValue("MultiSelectModel", "Player");
            using var dropTarget = key.CreateSubKey("DropTarget")!;
            dropTarget.SetValue("CLSID", clsid);
        }

        static IEnumerable<string> AllExtensions()
        {
            // The .pdf extension comes first, followed by every image extension, which is the full
            // set that gets the merge drop handler.
            yield return ".pdf";
            foreach (var ext in ImageExtensions)
                yield return ext;
        }

        static List<string> GetProgIdsForExtension(string ext)
        {
            // The SystemFileAssociations key is always included. A non-empty default value of
            // HKCR\<ext> is added when it differs. For example, .png with a default of pngfile
            // yields SystemFileAssociations\.png and pngfile.
            var progIds = new List<string> { @"SystemFileAssociations\" + ext };
            try
            {
                using var key = Registry.ClassesRoot.OpenSubKey(ext);
                if (key?.GetValue("") is string progId && progId.Length > 0 && !progIds.Contains(progId))
                    progIds.Add(progId);
            }
            catch { }
            return progIds;
        }

        static void DeleteRegistryKey(string keyPath)
        {
            try
            {
                // A missing key is ignored via throwOnMissingSubKey false, and ArgumentException
                // is swallowed. Other errors, such as access denied, propagate to Install or
                // Uninstall.
                Registry.ClassesRoot.DeleteSubKeyTree(keyPath, false);
            }
            catch (ArgumentException) { }
        }

        static void NotifyAssociationsChanged()
        {
            try
            {
                // Explorer then reloads association data so that added or removed verbs show up
                // without a restart. Any failure is ignored.
                SHChangeNotify(0x08000000, 0, IntPtr.Zero, IntPtr.Zero);  // SHCNE_ASSOCCHANGED, SHCNF_IDLIST
            }
            catch { }
        }

        public static bool IsInstalled()
        {
            try
            {
                // Only the reader verb is checked, so a system with just the quick operations
                // registered reports false.
                using var key = Registry.ClassesRoot.OpenSubKey(@"*\shell\OrchidNote.Reader");
                return key != null;
            }
            catch
            {
                return false;
            }
        }
    }
}
