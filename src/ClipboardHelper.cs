/*
 * Puts plain text, file lists and tables on the Windows clipboard through the Win32 API instead of
 * the WPF clipboard class. The public TrySet methods turn their input into one byte array per
 * clipboard format and pass them to TrySetData. TrySetData opens the clipboard with a short retry
 * loop, empties it, and copies each array into global memory that the system takes over. Every
 * write first resets LastFailureInfo, then fills it either with a failure reason or with the
 * holder seen before a late success, using DescribeClipboardHolder. AppendHtmlCell and
 * HtmlTableOpen help callers build the HTML fragment that TrySetTable wraps in the CF_HTML header.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using PdfAnnotator.Localization;
using Win = System.Windows;
using WinInterop = System.Windows.Interop;

namespace PdfAnnotator
{
    /// <summary>
    /// 可靠的剪贴板写入。
    /// WPF 的 <see cref="System.Windows.Clipboard"/> 遇到别的程序正占着剪贴板时会
    /// 直接抛 CLIPBRD_E_CANT_OPEN 异常，并且只重试约 10ms——而剪贴板被监听、
    /// 同步、C/V 管理器常驻占用是完全正常的现象，对方正写入时仅持有约 1ms。
    /// 这里直接调用 OpenClipboard，遇冲突就退避重试，失败返回 false 而不是抛异常。
    /// </summary>
    internal static class ClipboardHelper
    {
        /// <summary>重试次数。每次间隔 5ms，合计最多 200ms，足以让绝大多数占用者释放。</summary>
        private const int RetryCount = 40;
        private const int RetryDelayMs = 5;

        /// <summary>
        /// 最近一次操作的诊断信息：失败原因，或重试后才成功时首次失败的占用者，
        /// 用来区分剪贴板被谁占着（本程序自身？监听器？C/V 管理器？）。
        /// null 表示最近一次操作首次即成功。
        /// </summary>
        public static string? LastFailureInfo { get; private set; }

        /// <summary>仅纯文本（单个坐标 / IP）：键值工具按文本粘贴。</summary>
        public static bool TrySetText(string text)
        {
            // Null or empty text returns false before TrySetData runs, so LastFailureInfo keeps
            // whatever the previous call left there.
            if (string.IsNullOrEmpty(text)) return false;
            return TrySetData((CF_UNICODETEXT, Utf16Z(text)));
        }

        /// <summary>文件 / 文件夹（CF_HDROP）：可在资源管理器里粘贴。</summary>
        public static bool TrySetFiles(IReadOnlyList<string> paths)
        {
            // An empty list is rejected without touching the clipboard or LastFailureInfo.
            if (paths.Count == 0) return false;
            // DROPFILES 头 20 字节：pFiles = 20（路径表紧跟其后）、pt、fNC 为 0、fWide = 1；路径表 UTF-16，双 0 结尾。
            var list = Encoding.Unicode.GetBytes(string.Join("\0", paths) + "\0\0");
            // Example: paths "C:\a" and "C:\b" join to "C:\a\0C:\b\0\0", which is 11 UTF-16 units
            // or 22 bytes, so data is 42 bytes with the list starting at offset 20.
            var data = new byte[20 + list.Length];
            // BitConverter writes in the machine's byte order, little-endian on Windows hardware,
            // matching the header layout; bytes 4 to 15 stay zero from the array allocation.
            BitConverter.GetBytes(20).CopyTo(data, 0);
            // Offset 16 is the wide-character flag, set to 1 because the list was encoded with
            // Encoding.Unicode.
            BitConverter.GetBytes(1).CopyTo(data, 16);
            list.CopyTo(data, 20);
            return TrySetData((CF_HDROP, data));
        }

        /// <summary>
        /// 表格：Excel / WPS 识别 HTML 表格；键值工具等纯文本场景取 TSV。
        /// 文字类单元格单独带 <c>mso-number-format:'\@'</c>，让 Excel 以文本方式显示。
        /// </summary>
        public static bool TrySetTable(string tsv, string htmlFragment)
        {
            if (string.IsNullOrEmpty(tsv)) return false;
            // Both formats go through one TrySetData call, so they are written in the same
            // open-and-empty cycle; the trailing null after the HTML lies past EndHTML and is not
            // counted in the offsets.
            return TrySetData(
                (CF_UNICODETEXT, Utf16Z(tsv)),
                (CF_HTML, Encoding.UTF8.GetBytes(BuildCfHtml(htmlFragment) + "\0")));
        }

        /// <summary>
        /// Callers start a table with this tag and fill it with AppendHtmlCell; the table carries
        /// the collapse style, while each cell repeats its own border.
        /// </summary>
        public const string HtmlTableOpen = "<table border=\"1\" style=\"border-collapse:collapse\">";

        /// <summary>
        /// 追加一个内容单元格或表头单元格（<c>th</c> 由调用方传入）。
        /// 自带边框样式（见 <see cref="CellBorderStyle"/>）：Excel 按区域粘贴时
        /// 会丢弃样式规则，必须写在每个单元格上才能保留边框。
        /// 内容中的换行符写成 <c>&lt;br style="mso-data-placement:same-cell"&gt;</c>
        ///（单行换行，仍是同一个单元格），而非 <c>white-space</c>：
        /// Excel 不认 CSS white-space，换行符不会随粘贴保留。
        /// 需按文本显示的值（见 <see cref="KeepAsTextRx"/>）单独带 <c>mso-number-format:'\@'</c>。
        /// <paramref name="rowSpan"/> 大于 1 时写入 HTML <c>rowspan</c> 属性，
        /// 使 Excel / WPS / Word 合并相应行。
        /// <paramref name="colSpan"/> 大于 1 时写入 HTML <c>colspan</c> 属性，
        /// 使 Excel / WPS / Word 合并相应列。
        /// </summary>
        public static void AppendHtmlCell(
            StringBuilder sb, string tag, string text,
            string? align = null, int rowSpan = 1, int colSpan = 1)
        {
            // Attributes are written in a fixed order: rowspan, colspan, align, then style; spans
            // of 1 or less are left out.
            sb.Append('<').Append(tag);
            if (rowSpan > 1) sb.Append(" rowspan=\"").Append(rowSpan).Append('"');
            if (colSpan > 1) sb.Append(" colspan=\"").Append(colSpan).Append('"');
            if (align is not null) sb.Append(" align=\"").Append(align).Append('"');
            sb.Append(" style=\"").Append(CellBorderStyle);
            // The regex runs on the raw text before encoding, so "007" gets the text number format
            // while "7" does not.
            if (KeepAsTextRx.IsMatch(text)) sb.Append(";mso-number-format:'\\@'");
            sb.Append("\">");
            // 文本内换行符转 <br>，让单元格内换行在粘贴后保留（仍是一个单元格）
            var lines = text.Split('\n');
            // Example: "a\nb" becomes "a", the same-cell br tag, then "b"; each piece is encoded
            // on its own, so the inserted tags stay unescaped.
            for (int i = 0; i < lines.Length; i++)
            {
                if (i > 0) sb.Append("<br style=\"mso-data-placement:same-cell\">");
                sb.Append(WebUtility.HtmlEncode(lines[i]));
            }
            sb.Append("</").Append(tag).Append('>');
        }

        /// <summary>
        /// HTML 剪贴板格式需要带偏移头（StartFragment/EndFragment 为字节偏移）。
        /// </summary>
        private static string BuildCfHtml(string fragment)
        {
            var enc = Encoding.UTF8;
            // The header is measured with ten-digit zero placeholders, and the real values are
            // formatted with D10, so the final header has exactly the same byte length and the
            // offsets below stay valid.
            int headerLen = enc.GetByteCount(
                "Version:0.9\r\nStartHTML:0000000000\r\nEndHTML:0000000000\r\nStartFragment:0000000000\r\nEndFragment:0000000000\r\n");
            // Worked example: the header is 105 bytes, so StartHTML is 105; the prefix up to the
            // StartFragment marker adds 67 bytes, giving StartFragment 172.
            int startHtml = headerLen;
            int startFrag = startHtml + enc.GetByteCount("<html><head><meta charset=\"utf-8\"></head><body><!--StartFragment-->");
            // Offsets count UTF-8 bytes, not characters, so each Chinese character in the fragment
            // adds 3.
            int endFrag = startFrag + enc.GetByteCount(fragment);
            int endHtml = endFrag + enc.GetByteCount("<!--EndFragment--></body></html>");

            // These literal pieces must stay identical to the ones measured above; changing one
            // without the other shifts every offset.
            return string.Format(
                "Version:0.9\r\nStartHTML:{0:D10}\r\nEndHTML:{1:D10}\r\nStartFragment:{2:D10}\r\nEndFragment:{3:D10}\r\n",
                startHtml, endHtml, startFrag, endFrag) +
                "<html><head><meta charset=\"utf-8\"></head><body><!--StartFragment-->" +
                fragment + "<!--EndFragment--></body></html>";
        }

        // ---- 原生剪贴板写入 ----

        private static bool TrySetData(params (uint format, byte[] data)[] items)
        {
            LastFailureInfo = null;
            string? firstFailure = null;
            // Resolved once and reused for every attempt.
            IntPtr owner = GetOwnerWindow();

            for (int attempt = 0; attempt < RetryCount; attempt++)
            {
                // Only a failure to open is retried; once the clipboard is open, any later error
                // returns at once through Fail.
                if (OpenClipboard(owner))
                {
                    try
                    {
                        // Emptying must happen while the clipboard is open and before any
                        // SetClipboardData; it drops other programs' formats and makes the owner
                        // window the clipboard owner.
                        if (!EmptyClipboard())
                            return Fail(Loc.T("清空剪贴板失败"));

                        foreach (var (format, data) in items)
                        {
                            IntPtr hMem = GlobalAlloc(GMEM_MOVEABLE, (UIntPtr)data.Length);
                            if (hMem == IntPtr.Zero)
                                return Fail(Loc.T("内存不足"));

                            // The block is locked only long enough to copy the bytes and is
                            // unlocked before it is handed to SetClipboardData.
                            IntPtr ptr = GlobalLock(hMem);
                            Marshal.Copy(data, 0, ptr, data.Length);
                            GlobalUnlock(hMem);

                            // SetClipboardData 成功后内存归系统所有，失败则需自行释放
                            if (SetClipboardData(format, hMem) == IntPtr.Zero)
                            {
                                GlobalFree(hMem);
                                return Fail(Loc.F("写入格式 {0} 失败", format));
                            }
                        }
                    }
                    finally
                    {
                        // Runs on every path out of the try, including the early Fail returns, so
                        // the clipboard is closed even when a write fails.
                        CloseClipboard();
                    }

                    // attempt is zero-based: success on the third pass reports 3, together with
                    // the holder captured on the first failure.
                    if (attempt > 0)
                        LastFailureInfo =
                            Loc.F("第 {0} 次尝试成功；首次失败时占用者: {1}", attempt + 1, firstFailure);
                    return true;
                }

                // ??= records the holder only on the first failed attempt; later failures keep
                // that description.
                firstFailure ??= DescribeClipboardHolder();
                Thread.Sleep(RetryDelayMs);
            }

            // The holder is queried again after the last attempt, so the message shows both who
            // blocked first and who still holds the clipboard.
            LastFailureInfo = Loc.F("重试 {0} 次均失败；首次失败时占用者: {1}，最终占用者: {2}",
                RetryCount, firstFailure, DescribeClipboardHolder());
            return false;
        }

        private static bool Fail(string info)
        {
            LastFailureInfo = info;
            return false;
        }

        /// <summary>
        /// Zero is returned when there is no application or main window, or when the lookup throws,
        /// for example on a thread that does not own the application's dispatcher.
        /// </summary>
        private static IntPtr GetOwnerWindow()
        {
            try
            {
                Win::Window? main = Win::Application.Current?.MainWindow;
                return main is not null ? new WinInterop::WindowInteropHelper(main).Handle : IntPtr.Zero;
            }
            catch
            {
                return IntPtr.Zero;
            }
        }

        /// <summary>
        /// Example: "ab" becomes 6 bytes, two UTF-16 little-endian characters plus a 2-byte
        /// terminator that CF_UNICODETEXT expects.
        /// </summary>
        private static byte[] Utf16Z(string s) =>
            Encoding.Unicode.GetBytes(s + "\0");

        /// <summary>
        /// 查询此刻是哪个进程正占着剪贴板，用于写入失败时定位（监听器、同步器、
        /// 本程序自身等）。查询本身不会打开剪贴板，不会互相影响。
        /// </summary>
        public static string DescribeClipboardHolder()
        {
            try
            {
                // Only the window that currently has the clipboard open is reported, so zero means
                // nobody holds it at this moment.
                IntPtr hwnd = GetOpenClipboardWindow();
                if (hwnd == IntPtr.Zero)
                    return Loc.T("无（此刻已没有进程打开剪贴板）");

                GetWindowThreadProcessId(hwnd, out uint pid);
                // A process id of 0 means the handle could not be resolved, for example because
                // the window closed between the two calls.
                if (pid == 0)
                    // 0x{0:X} 是窗口句柄（HWND），按十六进制展示更规范
                    return Loc.F("未知窗口 0x{0:X}", hwnd.ToInt64());

                // GetProcessById throws if the process has already exited; the catch turns that
                // into a message instead of an exception.
                using var proc = Process.GetProcessById((int)pid);
                bool self = (int)pid == Process.GetCurrentProcess().Id;
                return $"{proc.ProcessName} (PID {pid})" +
                       (self ? Loc.T(" ←本程序自身!") : "");
            }
            catch (Exception ex)
            {
                return Loc.F("查询失败: {0}", ex.Message);
            }
        }

        // ---- P/Invoke ----

        [DllImport("user32.dll")]
        private static extern IntPtr GetOpenClipboardWindow();

        [DllImport("user32.dll")]
        private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint processId);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool OpenClipboard(IntPtr hWndNewOwner);

        [DllImport("user32.dll")]
        private static extern bool CloseClipboard();

        [DllImport("user32.dll")]
        private static extern bool EmptyClipboard();

        [DllImport("user32.dll", SetLastError = true)]
        private static extern IntPtr SetClipboardData(uint uFormat, IntPtr hMem);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern uint RegisterClipboardFormat(string lpszFormat);

        [DllImport("kernel32.dll")]
        private static extern IntPtr GlobalAlloc(uint uFlags, UIntPtr dwBytes);

        [DllImport("kernel32.dll")]
        private static extern IntPtr GlobalLock(IntPtr hMem);

        [DllImport("kernel32.dll")]
        private static extern bool GlobalUnlock(IntPtr hMem);

        [DllImport("kernel32.dll")]
        private static extern IntPtr GlobalFree(IntPtr hMem);

        /// <summary>
        /// Standard Windows format ids for Unicode text and dropped-file lists.
        /// </summary>
        private const uint CF_UNICODETEXT = 13;
        private const uint CF_HDROP = 15;
        /// <summary>
        /// HTML has no fixed format id; registering the well-known name returns the id every
        /// program shares for it, obtained once at class initialization.
        /// </summary>
        private static readonly uint CF_HTML = RegisterClipboardFormat("HTML Format");
        private const uint GMEM_MOVEABLE = 0x0002;

        /// <summary>
        /// 表格单元格边框。粗细必须 ≥0.5pt：Excel 的剪贴板解析
        /// 会把更细的值（如 <c>.3pt</c>）四舍五入成 <c>.0pt</c>，导致边框消失。
        /// </summary>
        private const string CellBorderStyle = "border:.5pt solid windowtext";

        /// <summary>
        /// 写入为文本比写成数字更稳妥的值：以 0 开头的编号、SN 等大数、括号数字（会被 Excel 当负数）、
        /// 形似日期的值（会被 Excel 转成日期）。
        /// </summary>
        private static readonly Regex KeepAsTextRx = new(
            @"^(0\d+|\d{16,}|[（(]\s*[-+]?\d+(\.\d+)?\s*[）)]|\d{1,4}\s*[/\-]\s*\d{1,2}(\s*[/\-]\s*\d{1,4})?)$",
            RegexOptions.Compiled);
    }
}
