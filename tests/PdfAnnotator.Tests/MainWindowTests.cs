using PdfAnnotator.Models;

namespace PdfAnnotator.Tests;

/// <summary>
/// What the main window starts that runs without a window. MainWindow itself derives from the WPF
/// Window, which the tests do not load (no WPF runtime on Linux), so its own members are not driven here.
/// </summary>
public class MainWindowTests
{
    [Fact]
    public void Start_deletes_model_folders_no_component_uses_and_keeps_the_current_ones()
    {
        var root = Path.Combine(AppPaths.DataDir, "models");
        var current = Path.Combine(root, ModelCatalog.Layout.SubDirectory);
        var retired = Path.Combine(root, "retired-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(current);
        Directory.CreateDirectory(Path.Combine(retired, "sub"));
        File.WriteAllText(Path.Combine(current, "keep.onnx"), "x");
        File.WriteAllText(Path.Combine(retired, "sub", "old.onnx"), "x");

        ModelCatalog.DeleteRetiredModels();

        Assert.False(Directory.Exists(retired));
        Assert.True(File.Exists(Path.Combine(current, "keep.onnx")));
        File.Delete(Path.Combine(current, "keep.onnx"));
    }
}
