using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows;

namespace PdfAnnotator;

/// <summary>指针来源：鼠标、触摸或手写笔（系统把触摸和笔也模拟成鼠标消息）。</summary>
public enum InputDeviceType { Mouse, Touch, Pen }

/// <summary>全局指针事件：屏幕像素坐标 + 来源。</summary>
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

/// <summary>
/// 低级鼠标钩子（WH_MOUSE_LL）：主窗口靠它在笔 / 触摸落下前记住鼠标所在位置。
/// 触摸和笔模拟出的鼠标消息在 dwExtraInfo 里带系统签名，据此区分来源。
/// 回调在安装钩子的线程（UI 线程）上触发。
/// </summary>
public sealed class GlobalInputHook : IDisposable
{
    private const int WH_MOUSE_LL = 14;
    private const int WM_MOUSEMOVE = 0x0200, WM_LBUTTONDOWN = 0x0201, WM_LBUTTONUP = 0x0202,
        WM_RBUTTONDOWN = 0x0204, WM_RBUTTONUP = 0x0205;
    // Mouse messages synthesised from pen or touch carry this signature in dwExtraInfo; bit 0x80
    // marks touch.
    private const long MI_WP_SIGNATURE = 0xFF515700, SIGNATURE_MASK = 0xFFFFFF00, TOUCH_FLAG = 0x80;

    [StructLayout(LayoutKind.Sequential)]
    private struct MSLLHOOKSTRUCT
    {
        public int X;
        public int Y;
        public uint MouseData;
        public uint Flags;
        public uint Time;
        public nint ExtraInfo;
    }

    private delegate nint LowLevelMouseProc(int code, nint wParam, nint lParam);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern nint SetWindowsHookEx(int idHook, LowLevelMouseProc proc, nint hMod, uint threadId);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool UnhookWindowsHookEx(nint hook);

    [DllImport("user32.dll")]
    private static extern nint CallNextHookEx(nint hook, int code, nint wParam, nint lParam);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern nint GetModuleHandle(string? name);

    // Kept in a field so the delegate outlives the native hook.
    private readonly LowLevelMouseProc _proc;
    private nint _hook;

    public event EventHandler<InputEventArgs>? InputMoved;
    public event EventHandler<InputEventArgs>? InputDown;
    public event EventHandler<InputEventArgs>? InputUp;

    public GlobalInputHook() => _proc = HookProc;

    public void Install()
    {
        if (_hook != 0) return;
        using var module = Process.GetCurrentProcess().MainModule;
        _hook = SetWindowsHookEx(WH_MOUSE_LL, _proc, GetModuleHandle(module?.ModuleName), 0);
        if (_hook == 0) Logger.Log($"[全局输入] 安装钩子失败: {Marshal.GetLastWin32Error()}");
    }

    private nint HookProc(int code, nint wParam, nint lParam)
    {
        if (code >= 0)
        {
            var info = Marshal.PtrToStructure<MSLLHOOKSTRUCT>(lParam);
            long extra = info.ExtraInfo;
            var device = (extra & SIGNATURE_MASK) != MI_WP_SIGNATURE ? InputDeviceType.Mouse
                : (extra & TOUCH_FLAG) != 0 ? InputDeviceType.Touch : InputDeviceType.Pen;
            var args = new InputEventArgs(new Point(info.X, info.Y), device);
            // A handler that throws must not break the system's input chain.
            try
            {
                switch ((int)wParam)
                {
                    case WM_MOUSEMOVE: InputMoved?.Invoke(this, args); break;
                    case WM_LBUTTONDOWN or WM_RBUTTONDOWN: InputDown?.Invoke(this, args); break;
                    case WM_LBUTTONUP or WM_RBUTTONUP: InputUp?.Invoke(this, args); break;
                }
            }
            catch (Exception ex) { Logger.Log("[全局输入] 处理失败: " + ex.Message); }
        }
        return CallNextHookEx(_hook, code, wParam, lParam);
    }

    public void Dispose()
    {
        if (_hook == 0) return;
        UnhookWindowsHookEx(_hook);
        _hook = 0;
    }
}
