global using Xunit;

using System.Runtime.CompilerServices;

// The program keeps one data folder per process (AppPaths.DataDir), and PDFium is one native library:
// the tests share both, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PdfAnnotator.Tests;

internal static class TestDataDir
{
    /// <summary>Points the program's data folder (ORCHIDNOTE_DATA_DIR, read once by AppPaths) at a
    /// fresh temp folder before any test runs, unless another module initializer chose it first.</summary>
    [ModuleInitializer]
    internal static void Init()
    {
        if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("ORCHIDNOTE_DATA_DIR")))
            Environment.SetEnvironmentVariable("ORCHIDNOTE_DATA_DIR", Directory.CreateTempSubdirectory("orchid-data-").FullName);
    }
}
