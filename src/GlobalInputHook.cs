using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows;

namespace PdfAnnotator
{
    /// <summary>鼠标消息的真实来源。</summary>
    public enum InputDeviceType { Mouse, Touch, Pen }

    /// <summary>全局输入事件：屏幕坐标（像素）和来源设备。</summary>
    public sealed class InputEventArgs : EventArgs
    {
        public InputEventArgs(Point position, InputDeviceType deviceType)
        {
            Position = position;
            DeviceType = deviceType;
        }

        public Point Position { get; }
        public InputDeviceType DeviceType { get; }
    }

    internal static class NativeMethods
    {
        [DllImport("user32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool SetCursorPos(int x, int y);
    }

    /// <summary>
    /// 低级鼠标钩子（WH_MOUSE_LL）：看到整个桌面的鼠标移动 / 按下 / 抬起，并按消息附带的签名分出
    /// 这条鼠标消息是真鼠标、触摸还是手写笔模拟出来的。回调在安装它的线程（UI 线程）上触发。
    /// </summary>
    public sealed class GlobalInputHook : IDisposable
    {
        private const int WH_MOUSE_LL = 14;
        private const int WM_MOUSEMOVE = 0x0200, WM_LBUTTONDOWN = 0x0201, WM_LBUTTONUP = 0x0202;
        private const int WM_RBUTTONDOWN = 0x0204, WM_RBUTTONUP = 0x0205;

        /// <summary>触摸 / 笔模拟的鼠标消息在 dwExtraInfo 高 24 位带这个签名，第 8 位置位表示触摸。</summary>
        private const uint SignatureMask = 0xFFFFFF00, MiWpSignature = 0xFF515700, TouchFlag = 0x80;

        [StructLayout(LayoutKind.Sequential)]
        private struct MSLLHOOKSTRUCT
        {
            public int X, Y;
            public uint MouseData, Flags, Time;
            public UIntPtr ExtraInfo;
        }

        private delegate IntPtr LowLevelMouseProc(int nCode, IntPtr wParam, IntPtr lParam);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern IntPtr SetWindowsHookEx(int idHook, LowLevelMouseProc lpfn, IntPtr hMod, uint dwThreadId);

        [DllImport("user32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool UnhookWindowsHookEx(IntPtr hhk);

        [DllImport("user32.dll")]
        private static extern IntPtr CallNextHookEx(IntPtr hhk, int nCode, IntPtr wParam, IntPtr lParam);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr GetModuleHandle(string? lpModuleName);

        public event EventHandler<InputEventArgs>? InputMoved;
        public event EventHandler<InputEventArgs>? InputDown;
        public event EventHandler<InputEventArgs>? InputUp;

        // 回调委托要一直被引用着，否则 GC 回收后钩子会调进已释放的代码。
        private readonly LowLevelMouseProc _proc;
        private IntPtr _hook;

        public GlobalInputHook() => _proc = HookProc;

        public void Install()
        {
            if (_hook != IntPtr.Zero) return;
            using var module = Process.GetCurrentProcess().MainModule;
            _hook = SetWindowsHookEx(WH_MOUSE_LL, _proc, GetModuleHandle(module?.ModuleName), 0);
            if (_hook == IntPtr.Zero) throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
        }

        private IntPtr HookProc(int nCode, IntPtr wParam, IntPtr lParam)
        {
            if (nCode >= 0)
            {
                try
                {
                    var data = Marshal.PtrToStructure<MSLLHOOKSTRUCT>(lParam);
                    uint extra = (uint)data.ExtraInfo.ToUInt64();
                    var device = (extra & SignatureMask) != MiWpSignature ? InputDeviceType.Mouse
                        : (extra & TouchFlag) != 0 ? InputDeviceType.Touch : InputDeviceType.Pen;
                    var args = new InputEventArgs(new Point(data.X, data.Y), device);
                    switch ((int)wParam)
                    {
                        case WM_MOUSEMOVE: InputMoved?.Invoke(this, args); break;
                        case WM_LBUTTONDOWN: case WM_RBUTTONDOWN: InputDown?.Invoke(this, args); break;
                        case WM_LBUTTONUP: case WM_RBUTTONUP: InputUp?.Invoke(this, args); break;
                    }
                }
                catch (Exception ex)
                {
                    // 钩子里抛出的异常会拖慢整个桌面的鼠标，只记日志。
                    Logger.Log("[输入钩子] 处理失败: " + ex.Message);
                }
            }
            return CallNextHookEx(_hook, nCode, wParam, lParam);
        }

        public void Dispose()
        {
            if (_hook == IntPtr.Zero) return;
            UnhookWindowsHookEx(_hook);
            _hook = IntPtr.Zero;
        }
    }
}
