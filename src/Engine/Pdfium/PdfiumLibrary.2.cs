using System.Runtime.InteropServices;
namespace PdfAnnotator.Engine.Pdfium;

/// <summary>One loaded copy of pdfium.dll and its exports, plus the allocator that spreads users over copies.</summary>
internal sealed partial class PdfiumLibrary
{
    public const int FPDF_ANNOT = 0x01, FPDFBitmap_BGRA = 4;
    public const int FPDF_PAGEOBJ_TEXT = 1, FPDF_PAGEOBJ_PATH = 2, FPDF_PAGEOBJ_IMAGE = 3, FPDF_PAGEOBJ_SHADING = 4, FPDF_PAGEOBJ_FORM = 5;
    public const int FPDF_ANNOT_LINK = 2, FPDF_ANNOT_STAMP = 13, FPDF_ANNOT_WIDGET = 20, FPDF_ANNOT_WATERMARK = 24;              // fpdf_annot.h subtype enum (FPDF_ANNOT_UNKNOWN = 0)
    public const uint FPDF_NO_INCREMENTAL = 2;                                       // fpdf_save.h flags
    public const int FPDF_SEGMENT_LINETO = 0, FPDF_SEGMENT_BEZIERTO = 1, FPDF_SEGMENT_MOVETO = 2;   // fpdf_edit.h FPDF_SEGMENT_*
    public const uint PDFACTION_GOTO = 1, PDFACTION_URI = 3;                         // fpdf_doc.h FPDF_ACTION_TYPE

    /// <summary>
    /// Every native call on this copy must hold this lock; separate copies have separate native
    /// state and can run in parallel.
    /// </summary>
    public readonly object Sync = new();                                             // serializes calls — PDFium is not thread-safe
    // Number of users assigned to this library. The allocator balances this count, not thread count.
    internal int Assigned;
    private readonly nint _h;

    private nint Get(string name) => NativeLibrary.GetExport(_h, name);             // name must match the exported symbol exactly

    /// <summary>Optional export; returns 0 when the DLL doesn't export it. Call sites must guard.</summary>
    private nint GetOptional(string name) => NativeLibrary.TryGetExport(_h, name, out var p) ? p : nint.Zero;

    private const int FormFillInfoSize = 512;

    // ---------------- Allocation ----------------
    // Between 2 and 8 copies of the DLL. Each user goes to the least-assigned copy; while every copy is in use
    // and the cap isn't reached, a new copy is loaded instead of sharing.
    private static readonly int MaxLibraries = Math.Clamp(Environment.ProcessorCount, 2, 8);
    private static readonly List<PdfiumLibrary> _libraries = [];
    private static readonly object _allocLock = new();

    /// <summary>
    /// A new copy is loaded when none exist, or when even the least-used copy already has a user
    /// and the cap allows more; otherwise the least-assigned copy is shared.
    /// </summary>
    public static PdfiumLibrary Acquire()
    {
        lock (_allocLock)
        {
            PdfiumLibrary? pick = null;
            foreach (var c in _libraries)
                if (pick == null || c.Assigned < pick.Assigned) pick = c;
            if (pick == null || (pick.Assigned > 0 && _libraries.Count < MaxLibraries))
            {
                // The list count before Add becomes the new copy's index, so index 0 always maps
                // to the original DLL.
                pick = new PdfiumLibrary(PrepareDllCopy(_libraries.Count));
                _libraries.Add(pick);
            }
            pick.Assigned++;
            return pick;
        }
    }

    public static void Release(PdfiumLibrary lib)
    {
        // The count only drops; copies stay loaded and are reused by later Acquire calls.
        lock (_allocLock) lib.Assigned--;
    }

    /// <summary>Map a library index to a physical DLL: index 0 uses the original, every other index its own copy in the local data folder.</summary>
    private static string PrepareDllCopy(int index)
    {
        var src = FindOriginalDll();
        if (index == 0) return src;
        var dir = Path.Combine(AppPaths.LocalDir, "pdfium");
        Directory.CreateDirectory(dir);
        var dst = Path.Combine(dir, $"pdfium_{index}.dll");
        var si = new FileInfo(src); var di = new FileInfo(dst);
        // The copy is refreshed when missing, a different size, or older than the original.
        if (!di.Exists || di.Length != si.Length || di.LastWriteTimeUtc < si.LastWriteTimeUtc)
        {
            // If an existing copy is locked by another process, a per-process file name is used
            // instead.
            try { File.Copy(src, dst, true); }
            catch (IOException) when (di.Exists) { dst = Path.Combine(dir, $"pdfium_{index}_{Environment.ProcessId}.dll"); File.Copy(src, dst, true); }
        }
        return dst;
    }

    /// <summary>Locate the original pdfium.dll, either next to the program or under runtimes/{rid}/native/.</summary>
    private static string FindOriginalDll()
    {
        var baseDir = AppContext.BaseDirectory;
        var rid = RuntimeInformation.ProcessArchitecture switch
            { Architecture.X86 => "win-x86", Architecture.Arm64 => "win-arm64", _ => "win-x64" };
        foreach (var candidate in new[]
        {
            Path.Combine(baseDir, "pdfium.dll"),
            Path.Combine(baseDir, "runtimes", rid, "native", "pdfium.dll"),
        })
            if (File.Exists(candidate)) return candidate;
        throw new FileNotFoundException(Localization.Loc.T("找不到 pdfium.dll（应随 bblanchon.PDFium.Win32 包复制到程序目录）"));
    }
}
