using System.Runtime.InteropServices;

namespace PdfAnnotator;

/// <summary>主窗口直接调用的几个 Win32 函数。</summary>
internal static class NativeMethods
{
    /// <summary>把系统光标移到屏幕像素坐标（笔 / 触摸抬起后把鼠标放回原处）。</summary>
    [DllImport("user32.dll", SetLastError = true)]
    internal static extern bool SetCursorPos(int x, int y);
}
