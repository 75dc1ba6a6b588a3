/*
 * Wraps one printer's DEVMODE as a byte array obtained from the driver through winspool's
 * DocumentProperties. Open reads the driver's defaults, and ShowProperties replaces the buffer
 * with whatever the driver's own dialog returns. The Landscape, Duplex, Monochrome and SetCopies
 * members patch fields at fixed DEVMODEW byte offsets and set the matching dmFields bit. Clone
 * copies the buffer so a print job can change its own copy. CreateDC and Measure copy the bytes to
 * unmanaged memory to open a printing DC or an information context, while the capability
 * properties ask DeviceCapabilities by printer name on each access.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing.Printing;
using System.Runtime.InteropServices;
using System.Text;

namespace PdfAnnotator.Printing
{
    /// <summary>
    /// 一台打印机的“底子”——来自驱动自己的 DEVMODE（winspool 的 DocumentProperties）。
    ///
    /// 用法：
    ///   Open 取一份 DEVMODE → 用户点“属性”→ ShowProperties 原地改它 →
    ///   打印作业用 Clone、用 Landscape/Duplex/Monochrome 按需覆盖 → CreateDC 出本次作业的 DC。
    ///   Measure 用这份 DEVMODE 开 IC——尺寸、分辨率、可打印区域全部来自驱动。
    /// </summary>
    public sealed class PrinterSetup
    {
        /// <summary>
        /// The whole DEVMODE, including any driver-private bytes after the public part; its length
        /// is whatever size DocumentProperties reported, and the offset accessors read and write
        /// inside it directly.
        /// </summary>
        private byte[] _devMode;

        // DEVMODEW 各字段的字节偏移
        private const int OffFields = 72;
        private const int OffOrientation = 76;
        private const int OffCopies = 86;
        private const int OffColor = 92;
        private const int OffDuplex = 94;
        private const int OffCollate = 100;
        private const int OffFormName = 102;   // CCHFORMNAME 宽字符、\0 结尾

        /// <summary>
        /// dmFields bits: the getters treat a field whose bit is clear as unset, and SetShort sets
        /// the bit with each write.
        /// </summary>
        private const int DM_ORIENTATION = 0x1;
        private const int DM_COPIES = 0x100;
        private const int DM_COLOR = 0x800;
        private const int DM_DUPLEX = 0x1000;
        private const int DM_COLLATE = 0x8000;
        private const int DM_FORMNAME = 0x10000;

        /// <summary>
        /// DocumentProperties modes: OUT_BUFFER fills the output, IN_BUFFER merges the given
        /// DEVMODE, IN_PROMPT shows the dialog, and mode 0 returns the required buffer size.
        /// </summary>
        private const int DM_OUT_BUFFER = 2;
        private const int DM_IN_PROMPT = 4;
        private const int DM_IN_BUFFER = 8;
        private const int IDOK = 1;

        /// <summary>
        /// DeviceCapabilities indices; the duplex, collate and color queries count only a result of
        /// exactly 1 as support.
        /// </summary>
        private const ushort DC_DUPLEX = 7;
        private const ushort DC_COPIES = 18;
        private const ushort DC_COLLATE = 22;
        private const ushort DC_COLORDEVICE = 32;

        /// <summary>
        /// GetDeviceCaps indices read by MetricsOf.
        /// </summary>
        private const int HORZRES = 8, VERTRES = 10, LOGPIXELSX = 88, LOGPIXELSY = 90;
        private const int PHYSICALWIDTH = 110, PHYSICALHEIGHT = 111, PHYSICALOFFSETX = 112, PHYSICALOFFSETY = 113;

        [DllImport("winspool.drv", EntryPoint = "OpenPrinterW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool OpenPrinter(string name, out IntPtr handle, IntPtr defaults);

        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool ClosePrinter(IntPtr handle);

        [DllImport("winspool.drv", EntryPoint = "DocumentPropertiesW", CharSet = CharSet.Unicode)]
        private static extern int DocumentProperties(IntPtr hwnd, IntPtr printer, string name,
                                                     IntPtr output, IntPtr input, int mode);

        [DllImport("winspool.drv", EntryPoint = "DeviceCapabilitiesW", CharSet = CharSet.Unicode)]
        private static extern int DeviceCapabilities(string device, string port, ushort capability,
                                                     IntPtr output, IntPtr devMode);

        [DllImport("winspool.drv", EntryPoint = "GetDefaultPrinterW", CharSet = CharSet.Unicode)]
        private static extern bool GetDefaultPrinter(StringBuilder buffer, ref int size);

        [DllImport("gdi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr CreateDCW(string driver, string device, string output, IntPtr devMode);

        [DllImport("gdi32.dll", EntryPoint = "CreateICW", CharSet = CharSet.Unicode)]
        private static extern IntPtr CreateIC(string driver, string device, string output, IntPtr devMode);

        [DllImport("gdi32.dll")]
        internal static extern bool DeleteDC(IntPtr dc);

        [DllImport("gdi32.dll")]
        private static extern int GetDeviceCaps(IntPtr dc, int index);

        public string Name { get; }

        /// <summary>
        /// Private, so instances come only from Open or Clone, each with a DEVMODE buffer already
        /// filled.
        /// </summary>
        private PrinterSetup(string name, byte[] devMode)
        {
            Name = name;
            _devMode = devMode;
        }

        /// <summary>本机已装的打印机，打印机驱动报什么列什么（虚拟打印机、网络队列一并在内）。</summary>
        public static List<string> InstalledPrinters()
        {
            var names = new List<string>();
            try
            {
                // An enumeration failure is logged and yields the names collected so far instead
                // of an exception.
                foreach (string n in PrinterSettings.InstalledPrinters)
                    names.Add(n);
            }
            catch (Exception e)
            {
                Logger.Log("[打印] 列打印机失败: " + e.Message);
            }
            return names;
        }

        /// <summary>系统默认打印机；没装任何打印机时为 null。</summary>
        public static string DefaultPrinter()
        {
            int size = 0;
            // The first call, with no buffer, only learns the required length in characters; size
            // stays 0 when there is no default printer.
            GetDefaultPrinter(null, ref size);
            if (size <= 0) return null;
            var buf = new StringBuilder(size);
            return GetDefaultPrinter(buf, ref size) ? buf.ToString() : null;
        }

        /// <summary>取这台打印机当前的 DEVMODE 拷贝（驱动的默认设置）。打印机不存在或打不开时为 null。</summary>
        public static PrinterSetup Open(string name)
        {
            // Returns null when the printer cannot be opened; the handle is needed only while
            // DocumentProperties runs and is closed in finally.
            if (!OpenPrinter(name, out IntPtr h, IntPtr.Zero))
                return null;
            try
            {
                // Mode 0 returns the full size, including the driver-private area.
                int size = DocumentProperties(IntPtr.Zero, h, name, IntPtr.Zero, IntPtr.Zero, 0);
                if (size <= 0) return null;

                IntPtr buf = Marshal.AllocHGlobal(size);
                try
                {
                    // Only a negative result is treated as failure here.
                    if (DocumentProperties(IntPtr.Zero, h, name, buf, IntPtr.Zero, DM_OUT_BUFFER) < 0)
                        return null;
                    var dm = new byte[size];
                    Marshal.Copy(buf, dm, 0, size);
                    return new PrinterSetup(name, dm);
                }
                finally { Marshal.FreeHGlobal(buf); }
            }
            finally { ClosePrinter(h); }
        }

        /// <summary>
        /// 弹出打印机自己的属性窗口，原地改这一份 DEVMODE。
        /// owner 是父窗口句柄（传 0 也可）；用户取消时返回 false，原值不变。
        /// </summary>
        public bool ShowProperties(IntPtr owner)
        {
            if (!OpenPrinter(Name, out IntPtr h, IntPtr.Zero))
                return false;
            try
            {
                // The output buffer uses the size the driver reports now, and the input buffer is
                // at least as large as both that size and the stored DEVMODE, so the copy below
                // fits.
                int size = DocumentProperties(owner, h, Name, IntPtr.Zero, IntPtr.Zero, 0);
                if (size <= 0) return false;

                IntPtr inBuf = Marshal.AllocHGlobal(Math.Max(size, _devMode.Length));
                IntPtr outBuf = Marshal.AllocHGlobal(size);
                try
                {
                    // 把“当前值”作为输入——属性窗口据此显示现状（双面、方向、纸张等）
                    Marshal.Copy(_devMode, 0, inBuf, _devMode.Length);

                    // Only IDOK accepts the result; any other return, including cancel, leaves
                    // _devMode untouched.
                    int r = DocumentProperties(owner, h, Name, outBuf, inBuf, DM_OUT_BUFFER | DM_IN_BUFFER | DM_IN_PROMPT);
                    if (r != IDOK) return false;

                    var dm = new byte[size];
                    Marshal.Copy(outBuf, dm, 0, size);
                    // The buffer is replaced as a whole; setups cloned earlier keep their own
                    // bytes.
                    _devMode = dm;
                    return true;
                }
                finally
                {
                    Marshal.FreeHGlobal(inBuf);
                    Marshal.FreeHGlobal(outBuf);
                }
            }
            finally { ClosePrinter(h); }
        }

        /// <summary>
        /// These query by printer name each time and ignore the stored DEVMODE.
        /// </summary>
        public bool SupportsDuplex => DeviceCapabilities(Name, null, DC_DUPLEX, IntPtr.Zero, IntPtr.Zero) == 1;
        public bool SupportsCollate => DeviceCapabilities(Name, null, DC_COLLATE, IntPtr.Zero, IntPtr.Zero) == 1;

        /// <summary>驱动声明的彩色能力。</summary>
        public bool IsColorDevice => DeviceCapabilities(Name, null, DC_COLORDEVICE, IntPtr.Zero, IntPtr.Zero) == 1;

        /// <summary>驱动报的最大份数（DC_COPIES），至少为 1。</summary>
        public int MaxCopies => Math.Max(1, DeviceCapabilities(Name, null, DC_COPIES, IntPtr.Zero, IntPtr.Zero));

        /// <summary>
        /// dmFields is read and written in place; setters only OR bits in, and nothing here clears
        /// them.
        /// </summary>
        private int Fields { get => BitConverter.ToInt32(_devMode, OffFields); set => BitConverter.GetBytes(value).CopyTo(_devMode, OffFields); }

        private short GetShort(int offset) => BitConverter.ToInt16(_devMode, offset);

        /// <summary>
        /// Example: Landscape = true writes 2 at offset 76 and ORs 0x1 into dmFields.
        /// </summary>
        private void SetShort(int offset, int field, short value)
        {
            BitConverter.GetBytes(value).CopyTo(_devMode, offset);
            Fields |= field;
        }

        public bool Landscape
        {
            // With the orientation bit clear, this reads portrait whatever value is stored.
            get => (Fields & DM_ORIENTATION) != 0 && GetShort(OffOrientation) == 2;
            set => SetShort(OffOrientation, DM_ORIENTATION, (short)(value ? 2 : 1));
        }

        /// <summary>0 单面 / 1 长边翻转 / 2 短边翻转。</summary>
        public int Duplex
        {
            // Maps dmDuplex 1/2/3 to 0/1/2, so a stored 3 reads as 2; a clear bit or any other
            // value reads as 0, and the setter writes 1 for any value except 1 or 2.
            get => (Fields & DM_DUPLEX) == 0 ? 0
                   : GetShort(OffDuplex) switch { 2 => 1, 3 => 2, _ => 0 };
            set => SetShort(OffDuplex, DM_DUPLEX,
                   value switch { 1 => (short)2, 2 => (short)3, _ => (short)1 });
        }

        /// <summary>灰度/单色——走驱动自己的 DM_COLOR。</summary>
        public bool Monochrome
        {
            // dmColor 1 means monochrome and 2 means color; a clear bit reads as color.
            get => (Fields & DM_COLOR) != 0 && GetShort(OffColor) == 1;
            set => SetShort(OffColor, DM_COLOR, (short)(value ? 1 : 2));
        }

        public void SetCopies(int copies, bool collate)
        {
            // Copies are clamped to 1..32767 to fit the 16-bit field; collate is written as 1 or
            // 0.
            SetShort(OffCopies, DM_COPIES, (short)Math.Clamp(copies, 1, short.MaxValue));
            SetShort(OffCollate, DM_COLLATE, (short)(collate ? 1 : 0));
        }

        /// <summary>当前纸张名（DM_FORMNAME）；没指定或字段不在时为 null。</summary>
        public string FormName
        {
            get
            {
                // Needs the full 64 bytes (32 UTF-16 characters) to be present; the text is cut at
                // the first NUL and trimmed, and a blank name gives null.
                if ((Fields & DM_FORMNAME) == 0 || _devMode.Length < OffFormName + 64) return null;
                string s = Encoding.Unicode.GetString(_devMode, OffFormName, 64);
                int nul = s.IndexOf('\0');
                s = nul >= 0 ? s[..nul] : s;
                return string.IsNullOrWhiteSpace(s) ? null : s.Trim();
            }
        }

        /// <summary>
        /// The byte array is cloned, so changes on the copy do not reach this instance.
        /// </summary>
        public PrinterSetup Clone() => new(Name, (byte[])_devMode.Clone());

        /// <summary>
        /// 按当前 DEVMODE 开 IC 读纸张几何，不会输出到打印机。开不出 IC 时为 null。
        /// </summary>
        public PaperMetrics? Measure()
        {
            // The unmanaged DEVMODE is freed only after the IC is deleted, because the inner
            // finally runs first.
            IntPtr dm = Marshal.AllocHGlobal(_devMode.Length);
            try
            {
                Marshal.Copy(_devMode, 0, dm, _devMode.Length);
                IntPtr dc = CreateIC(null, Name, null, dm);
                if (dc == IntPtr.Zero) return null;
                try { return MetricsOf(dc); }
                finally { DeleteDC(dc); }
            }
            finally { Marshal.FreeHGlobal(dm); }
        }

        /// <summary>
        /// Works on any DC; DPI is raised to at least 1 so PaperMetrics conversions never divide by
        /// zero, while the other values are kept as returned.
        /// </summary>
        internal static PaperMetrics MetricsOf(IntPtr dc)
        {
            return new PaperMetrics(
                GetDeviceCaps(dc, PHYSICALWIDTH), GetDeviceCaps(dc, PHYSICALHEIGHT),
                GetDeviceCaps(dc, HORZRES), GetDeviceCaps(dc, VERTRES),
                GetDeviceCaps(dc, PHYSICALOFFSETX), GetDeviceCaps(dc, PHYSICALOFFSETY),
                Math.Max(1, GetDeviceCaps(dc, LOGPIXELSX)), Math.Max(1, GetDeviceCaps(dc, LOGPIXELSY)));
        }

        /// <summary>按当前 DEVMODE 开普通 DC——真正出纸走这个。</summary>
        internal IntPtr CreateDC()
        {
            // The caller owns the returned DC and must release it with DeleteDC, as PrintJob.Run
            // does.
            IntPtr dm = Marshal.AllocHGlobal(_devMode.Length);
            try
            {
                Marshal.Copy(_devMode, 0, dm, _devMode.Length);
                IntPtr dc = CreateDCW("WINSPOOL", Name, null, dm);
                // Throws instead of returning zero, unlike Measure, which returns null.
                if (dc == IntPtr.Zero)
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                return dc;
            }
            finally { Marshal.FreeHGlobal(dm); }
        }
    }
}
