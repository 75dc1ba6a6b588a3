using System.Runtime.InteropServices;

namespace PdfAnnotator.Engine.Win32;

// pdfium 头文件（fpdfview.h / fpdf_save.h / fpdf_ext.h）里按值传递的结构。
// C 的 unsigned long 在 Windows 上是 32 位，这里按指针宽度声明：x64 上低 32 位落在原位，高位落在对齐填充里。

/// <summary>FPDF_LIBRARY_CONFIG（version 2）。</summary>
[StructLayout(LayoutKind.Sequential)]
internal struct FpdfLibraryConfig
{
    public int Version;
    public nint UserFontPaths;
    public nint Isolate;
    public uint V8EmbedderSlot;
    public nint Platform;
}

/// <summary>FS_RECTF：left, top, right, bottom（页面坐标，Y 向上）。</summary>
[StructLayout(LayoutKind.Sequential)]
internal struct FsRectF
{
    public float Left, Top, Right, Bottom;
}

/// <summary>FS_MATRIX：a b c d e f。</summary>
[StructLayout(LayoutKind.Sequential)]
internal struct FsMatrix
{
    public float A, B, C, D, E, F;
}

/// <summary>FS_QUADPOINTSF。</summary>
[StructLayout(LayoutKind.Sequential)]
internal struct FsQuadPointsF
{
    public float X1, Y1, X2, Y2, X3, Y3, X4, Y4;
}

[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
internal delegate int FpdfGetBlock(nint param, nuint position, nint buffer, nuint size);

[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
internal delegate int FpdfWriteBlock(nint self, nint data, nuint size);

[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
internal delegate void FsdkUnsupportHandler(nint self, int type);

/// <summary>FPDF_FILEACCESS：m_FileLen, m_GetBlock, m_Param。</summary>
[StructLayout(LayoutKind.Sequential)]
internal struct FpdfFileAccess
{
    public nuint FileLen;
    public nint GetBlock;
    public nint Param;
}

/// <summary>FPDF_FILEWRITE：version, WriteBlock。</summary>
[StructLayout(LayoutKind.Sequential)]
internal struct FpdfFileWrite
{
    public int Version;
    public nint WriteBlock;
}

/// <summary>UNSUPPORT_INFO：version, FSDK_UnSupport_Handler。</summary>
[StructLayout(LayoutKind.Sequential)]
internal struct UnsupportInfo
{
    public int Version;
    public nint Handler;
}
