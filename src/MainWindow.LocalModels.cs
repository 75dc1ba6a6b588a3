/*
 * Reruns text recognition on the open document whenever a model component becomes installed, and
 * lets the user request the layout component download.
 */
using PdfAnnotator.Learning;
using PdfAnnotator.Localization;
using PdfAnnotator.Models;
using PdfAnnotator.Notes;
using PdfAnnotator.ObjectEdit;
using PdfAnnotator.Reading;

namespace PdfAnnotator
{
    public partial class MainWindow
    {
        /// <summary>依赖模型的能力来源：模型就绪后重新识别当前文档</summary>
        private void InitModels()
        {
            ModelCatalog.Changed += OnModelChanged;
            // Unsubscribing on close keeps catalog events from reaching a closed window.
            Closed += (_, _) => ModelCatalog.Changed -= OnModelChanged;
            Task.Run(ModelCatalog.DeleteRetiredModels);
        }

        private void OnModelChanged(ModelComponent component)
        {
            // Catalog events can arrive on any thread, so the handler re-enters itself on the
            // dispatcher before it touches the document.
            if (!Dispatcher.CheckAccess()) { Dispatcher.InvokeAsync(() => OnModelChanged(component)); return; }
            if (!component.IsInstalled) return;
            if (_pdfDocument == null || _ocrManager == null) return;
            WriteLog("[模型] " + component.Id + " 已就绪，重新识别当前文档");
            StartOcrForCurrentDocument();
        }

        private void OcrDownloadLayout_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            ModelDownloadWindow.Ensure(this, ModelCatalog.Layout,
                Loc.T("版面识别组件可区分标题、正文、分栏和图表，使识别出的文字按正确的阅读顺序排列。下载完成后将自动重新识别本文档。"));
        }
    }
}
