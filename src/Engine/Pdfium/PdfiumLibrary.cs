/*
 * Loads pdfium.dll into a small pool of instances and hands them out by load. Acquire, under a
 * static lock, returns the instance with the fewest holders. It adds a new instance when the pool
 * is empty, or when every instance is busy and the pool is under its cap; Release lowers the
 * count. Each instance after the first loads its own copy of the DLL from the local data folder,
 * so it gets separate pdfium global state. Callers pair each Acquire with a Release and lock Sync
 * while using the instance.
 */
using System.IO;
using System.Runtime.InteropServices;
using PdfAnnotator.Engine.Win32;

namespace PdfAnnotator.Engine.Pdfium;

/// <summary>
/// pdfium.dll 的外壳加载层。
///
/// pdfium 的全局状态在进程内一份动态库只能初始化一次，
/// 为此每份 PdfiumLibrary 加载各自的一份 DLL 副本，并独立初始化其全局状态。
/// 对同一实例的所有访问均通过 Sync 加锁。
/// </summary>
internal sealed partial class PdfiumLibrary
{
    public readonly object Sync = new();
    /// <summary>
    /// Number of current holders; Acquire and Release change it under _allocLock.
    /// </summary>
    internal int Assigned;

    private readonly nint _h;

    // ---------- 常量 ----------
    public const int FPDF_ANNOT = 1;
    public const int FPDF_GRAYSCALE = 1 << 3;
    public const int FPDF_PRINTING = 1 << 11;
    public const int FPDF_PRINTMODE_EMF = 0;
    public const int FLAT_PRINT = 1;

    public const int FPDFBitmap_BGRA = 4;

    public const int FPDF_PAGEOBJ_TEXT = 1, FPDF_PAGEOBJ_PATH = 2, FPDF_PAGEOBJ_IMAGE = 3,
                     FPDF_PAGEOBJ_SHADING = 4, FPDF_PAGEOBJ_FORM = 5;

    public const int FPDF_ANNOT_LINK = 2;
    public const int FPDF_ANNOT_STAMP = 13;
    public const int FPDF_ANNOT_WIDGET = 20;
    public const int FPDF_ANNOT_WATERMARK = 24;

    public const uint FPDF_NO_INCREMENTAL = 2;

    public const int FPDF_SEGMENT_LINETO = 0, FPDF_SEGMENT_BEZIERTO = 1, FPDF_SEGMENT_MOVETO = 2;

    public const uint PDFACTION_GOTO = 1;
    public const uint PDFACTION_URI = 3;

    private const int FormFillInfoSize = 512;

    // ---------- 动态库分配 ----------
    private static readonly int MaxLibraries =
        Math.Clamp(Environment.ProcessorCount, 2, 8);
    /// <summary>
    /// Instances are never removed, so the pool only grows, up to MaxLibraries. That cap is the
    /// processor count held between 2 and 8, so 1 core gives 2 and 16 cores give 8.
    /// </summary>
    private static readonly List<PdfiumLibrary> _libraries = new();
    private static readonly object _allocLock = new();

    public static PdfiumLibrary Acquire()
    {
        lock (_allocLock)
        {
            PdfiumLibrary? best = null;
            foreach (var lib in _libraries)
                if (best == null || lib.Assigned < best.Assigned) best = lib;

            // If every instance has holders, the least-loaded one is still busy, so a new one is
            // made while under the cap; at the cap the least-loaded instance is shared. Example:
            // with a cap of 2 and counts 1 and 1, the first instance is returned with count 2.
            if (best == null || (best.Assigned > 0 && _libraries.Count < MaxLibraries))
            {
                // The list count is the next index, so the first instance uses the original DLL
                // and later ones use copies 1, 2 and so on.
                best = new PdfiumLibrary(PrepareDllCopy(_libraries.Count));
                _libraries.Add(best);
            }
            best.Assigned++;
            return best;
        }
    }

    public static void Release(PdfiumLibrary lib)
    {
        lock (_allocLock) lib.Assigned--;
    }

    // ---------- DLL 副本准备 ----------
    /// <summary>
    /// 返回可安全加载并独立初始化的 pdfium 加载路径。
    /// 首份直接使用原始 DLL；后续各份从本地数据目录下的 pdfium 文件夹取副本。
    /// 以文件长度和 LastWriteTimeUtc 判定，应用升级后自动刷新。
    /// </summary>
    private static string PrepareDllCopy(int index)
    {
        string original = FindOriginalDll();
        if (index == 0) return original;

        string dir = Path.Combine(AppPaths.LocalDir, "pdfium");
        Directory.CreateDirectory(dir);
        string copy = Path.Combine(dir, $"pdfium_{index}.dll");

        // A named session-local mutex keeps processes from writing the same copy at once. After a
        // 10 second timeout the work goes on without the lock, and an abandoned mutex still counts
        // as owned.
        using var mutex = new Mutex(false, "Local\\OrchidNote.PdfiumCopy");
        bool acquired;
        try { acquired = mutex.WaitOne(TimeSpan.FromSeconds(10)); }
        catch (AbandonedMutexException) { acquired = true; }
        try
        {
            if (IsCurrentCopy(copy, original)) return copy;

            // Copying to a per-process temp name first and then moving it means the final name is
            // only ever replaced by a complete file.
            string tmp = Path.Combine(dir, $"pdfium_{index}.{Environment.ProcessId}.tmp");
            File.Copy(original, tmp, true);
            try
            {
                File.Move(tmp, copy, true);
                return copy;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // the copy is in use by another process; fall back to a per-process file name
                string fallback = Path.Combine(dir, $"pdfium_{index}_{Environment.ProcessId}.dll");
                File.Move(tmp, fallback, true);
                return fallback;
            }
        }
        finally
        {
            // Release only when owned, because ReleaseMutex on an unowned mutex throws.
            if (acquired) mutex.ReleaseMutex();
        }
    }

    private static bool IsCurrentCopy(string copy, string original)
    {
        var src = new FileInfo(original);
        var dst = new FileInfo(copy);
        // A copy counts as current when it exists, has the same length and is no older than the
        // original; otherwise it is rewritten.
        return dst.Exists && dst.Length == src.Length && dst.LastWriteTimeUtc >= src.LastWriteTimeUtc;
    }

    private static string FindOriginalDll()
    {
        string baseDir = AppContext.BaseDirectory;
        string rid = RuntimeInformation.ProcessArchitecture switch
        {
            Architecture.X86 => "win-x86",
            Architecture.Arm64 => "win-arm64",
            _ => "win-x64",
        };
        // Looks beside the executable first, then under the runtime-specific native folder for the
        // process architecture, with x64 as the default.
        foreach (var path in new[]
        {
            Path.Combine(baseDir, "pdfium.dll"), // self-contained publish
            Path.Combine(baseDir, "runtimes", rid, "native", "pdfium.dll"), // framework-dependent
        })
            if (File.Exists(path)) return path;
        throw new FileNotFoundException(Localization.Loc.T("找不到 PDF 引擎组件，请重新安装 OrchidNote"));
    }

    // ---------- 构造 ----------
    private PdfiumLibrary(string path)
    {
        string dir = Path.GetDirectoryName(path)!;
        // The helper is loaded from the DLL's folder, or by name from the search path, before
        // pdfium itself.
        LoadHelper(dir, "libEGL.dll");
        _h = NativeLibrary.Load(path);
        InitLibraryWithConfig();
        SetCallbacks();
    }

    private static void LoadHelper(string dir, string name)
    {
        foreach (var path in new[] { Path.Combine(dir, name), name })
            if (NativeLibrary.TryLoad(path, out _)) return;
        throw new FileNotFoundException(string.Format(Localization.Loc.T("找不到 {0}"), name));
    }

    private nint Get(string name) => NativeLibrary.GetExport(_h, name);

    /// <summary>
    /// Returns 0 when the export is missing, so callers can test for optional entry points.
    /// </summary>
    private nint GetOptional(string name) =>
        NativeLibrary.TryGetExport(_h, name, out var p) ? p : 0;
}
