/*
 * Reveals files in Explorer. Select filters to files that exist, then tries a single multi-select
 * call through shell PIDLs, falling back to a /select command for the first file. TrySelectMany
 * builds one absolute PIDL for the folder and one per file, passes each file's last ID segment to
 * the shell, and frees every PIDL it allocated in a finally block. Files outside the first file's
 * folder are left out of the selection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace PdfAnnotator
{
    /// <summary>
    /// 在资源管理器里选中文件：与第一个文件同目录的项用 SHOpenFolderAndSelectItems 一次性选中；
    /// 只有一个文件或调用失败时退回 explorer.exe /select。
    /// </summary>
    public static class ShellReveal
    {
        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr ILCreateFromPathW([MarshalAs(UnmanagedType.LPWStr)] string path);

        [DllImport("shell32.dll")]
        private static extern void ILFree(IntPtr pidl);

        [DllImport("shell32.dll")]
        private static extern IntPtr ILFindLastID(IntPtr pidl);

        [DllImport("shell32.dll")]
        private static extern int SHOpenFolderAndSelectItems(IntPtr pidlFolder, uint cidl,
            [MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.SysInt, SizeParamIndex = 1)] IntPtr[] apidl,
            uint flags);

        public static void Select(System.Collections.Generic.IReadOnlyList<string> files)
        {
            // Missing paths are dropped up front, so an empty or all-missing list does nothing.
            var existing = files.Where(System.IO.File.Exists).ToList();
            if (existing.Count == 0) return;

            // A second attempt is not made with the other files; the fallback reveals only the
            // first existing file.
            if (existing.Count == 1 || !TrySelectMany(existing))
            {
                try
                {
                    System.Diagnostics.Process.Start("explorer.exe", "/select,\"" + existing[0] + "\"");
                }
                catch { }
            }
        }

        private static bool TrySelectMany(System.Collections.Generic.List<string> files)
        {
            var folder = System.IO.Path.GetDirectoryName(files[0]);
            if (folder is null) return false;

            // Folder names are compared ignoring case, so paths differing only in letter case
            // count as the same folder.
            var sameFolder = files.Where(f => string.Equals(System.IO.Path.GetDirectoryName(f), folder,
                StringComparison.OrdinalIgnoreCase)).ToList();

            IntPtr parent = IntPtr.Zero;
            var childs = new System.Collections.Generic.List<IntPtr>();
            try
            {
                parent = ILCreateFromPathW(folder);
                // A null PIDL means the shell could not parse the path, so the fallback is used.
                if (parent == IntPtr.Zero) return false;

                foreach (var f in sameFolder)
                {
                    var pidl = ILCreateFromPathW(f);
                    if (pidl != IntPtr.Zero) childs.Add(pidl);
                }
                if (childs.Count == 0) return false;

                // 从每个绝对 PIDL 里取最后一段相对 PIDL（父目录下的名字）
                var relative = childs.Select(ILFindLastID).ToArray();
                // The IDs from ILFindLastID point into the child PIDLs rather than into separate
                // allocations. They stay valid until the finally block frees those PIDLs.
                return SHOpenFolderAndSelectItems(parent, (uint)relative.Length, relative, 0) == 0;  // S_OK
            }
            catch { return false; }
            finally
            {
                // Children are freed before the parent. This also runs on early returns and
                // exceptions, so nothing allocated here is leaked.
                foreach (var p in childs) ILFree(p);
                if (parent != IntPtr.Zero) ILFree(parent);
            }
        }
    }
}
