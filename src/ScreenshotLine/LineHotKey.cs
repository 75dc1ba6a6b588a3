/*
 * Registers one global hotkey, given as text such as "Ctrl+Alt+A", on a hidden window and raises
 * Pressed when it fires. Parse turns the text into modifier flags and a virtual-key code, the
 * constructor registers it with MOD_NOREPEAT, and Dispose unregisters it and destroys the window.
 */
using System.Runtime.InteropServices;
using System.Windows.Interop;
using Keys = System.Windows.Forms.Keys;

namespace PdfAnnotator.ScreenshotLine;

/// 挂在 message-only 窗口上，主窗口被隐藏时也有效
public sealed class LineHotKey
{
    const uint MOD_ALT = 0x1, MOD_CONTROL = 0x2, MOD_SHIFT = 0x4, MOD_NOREPEAT = 0x4000;

    public static readonly string[] CapturePresets = { "Ctrl+Alt+A", "Ctrl+Alt+S", "Ctrl+Shift+A", "F1" };

    public event Action? Pressed;
    public bool Registered { get; private set; }
    /// <summary>
    /// Each instance takes the next id from the static counter, so several hotkeys can exist at
    /// once and Proc reacts only to its own id.
    /// </summary>
    readonly int _id = _nextId++;
    static int _nextId = 0x4C49;
    HwndSource? _source;

    [DllImport("user32.dll")] static extern bool RegisterHotKey(IntPtr h, int id, uint mod, uint vk);
    [DllImport("user32.dll")] static extern bool UnregisterHotKey(IntPtr h, int id);

    public LineHotKey(string keys)
    {
        // Parent -3 makes this a message-only window, which receives WM_HOTKEY without ever being
        // shown. The window is created even when parsing fails, in which case Registered stays
        // false.
        _source = new HwndSource(new HwndSourceParameters("OrchidNote_LineHotKey") { ParentWindow = new IntPtr(-3), WindowStyle = 0 });
        _source.AddHook(Proc);
        if (!Parse(keys, out uint mod, out uint vk)) return;
        Registered = RegisterHotKey(_source.Handle, _id, mod | MOD_NOREPEAT, vk);
        if (!Registered) Logger.Log("[晾图架] " + keys + " 已被其他程序占用");
    }

    static bool Parse(string keys, out uint mod, out uint vk)
    {
        mod = 0; vk = 0;
        foreach (var part in keys.Split('+', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            switch (part.ToLowerInvariant())
            {
                case "ctrl": mod |= MOD_CONTROL; break;
                case "alt": mod |= MOD_ALT; break;
                case "shift": mod |= MOD_SHIFT; break;
                default:
                    // Any part other than ctrl, alt or shift must name a Keys member, ignoring
                    // case, such as "F1"; if several parts do, the last one wins.
                    if (!Enum.TryParse(part, true, out Keys k)) return false;
                    vk = (uint)k; break;
            }
        }
        // A string of modifiers only, such as "Ctrl+Alt", fails here because no key was set.
        return vk != 0;
    }

    IntPtr Proc(IntPtr h, int m, IntPtr wp, IntPtr lp, ref bool handled)
    {
        // 0x0312 is WM_HOTKEY, and its wParam carries the registered id.
        if (m == 0x0312 && wp.ToInt32() == _id) { Pressed?.Invoke(); handled = true; }
        return IntPtr.Zero;
    }

    public void Dispose()
    {
        if (_source == null) return;
        try { if (Registered) UnregisterHotKey(_source.Handle, _id); _source.RemoveHook(Proc); _source.Dispose(); }
        catch { }
        _source = null;
    }
}
