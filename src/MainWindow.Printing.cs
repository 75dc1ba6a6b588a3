/*
 * Builds print-ready copies of a PDF on demand and caches one build task per effective marks flag.
 * Form values are filled in first, then strokes are exported onto that result, with each
 * intermediate written to a recorded temp file. If a build fails, it falls back to the original
 * file and warns once. Dispose waits for the pending builds, disposes their documents and only
 * then deletes the temp files.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Ink;
using System.Linq;
using System.Threading.Tasks;
using System.IO;
using PdfAnnotator.Engine;
using PdfAnnotator.Localization;

namespace PdfAnnotator
{
    // 按需生成打印用的文件，同一种只生成一次。
    // 没标记也没表单值的 PDF 走原文件，不产生任何临时文件。
    internal sealed class PrintSources : IDisposable
    {
        private readonly string _path;
        private readonly bool _protected;
        private readonly IReadOnlyList<IAnnotatedPage> _pages;
        private readonly IReadOnlyDictionary<string, PdfAnnotator.Forms.FormValue> _formValues;
        /// <summary>
        /// Keyed by the effective marks flag, so there are at most two entries.
        /// </summary>
        private readonly Dictionary<bool, Task<PdfPrintDocument>> _docs = new();
        private readonly List<string> _tempFiles = new();
        private readonly object _lock = new();
        private bool _disposed, _warned;

        public PrintSources(string path, bool isProtected, IReadOnlyList<IAnnotatedPage> pages, IReadOnlyDictionary<string, PdfAnnotator.Forms.FormValue> formValues)
        {
            _path = path;
            _protected = isProtected;
            _pages = pages;
            _formValues = formValues;
            // Protected documents never report marks, so Get never builds a marked copy for them.
            HasMarks = !isProtected && pages.Any(p => p.Strokes.Count > 0);
        }

        public bool HasMarks { get; }

        public Task<PdfPrintDocument> Get(bool includeMarks)
        {
            // For example, includeMarks true on a page set with no strokes gives false, which
            // shares the plain request's task.
            bool marks = includeMarks && HasMarks;
            lock (_lock)
            {
                if (_disposed) throw new ObjectDisposedException(nameof(PrintSources));
                if (!_docs.TryGetValue(marks, out var task))
                    _docs[marks] = task = Task.Run(() => Build(marks));
                return task;
            }
        }

        private PdfPrintDocument Build(bool marks)
        {
            var form = _formValues;
            // Form values are ignored for a protected document.
            bool fill = form is { Count: > 0 } && !_protected;
            // With neither marks nor form values, the original path is printed directly and no
            // temp file is created.
            if (!marks && !fill) return new PdfPrintDocument(_path, _path);

            var t0 = DateTime.UtcNow;
            try
            {
                string source = _path;
                if (fill)
                {
                    string filled = NewTempFile();
                    // The fill output becomes the source for the marks export, so a copy with both
                    // carries both.
                    PdfAnnotator.Forms.FormFillWriter.Apply(source, filled, form!, Logger.Log);
                    source = filled;
                }
                if (marks)
                {
                    string annotated = NewTempFile();
                    new PdfAnnotationExporter(source, _pages, Logger.Log).ExportForPrint(annotated);
                    source = annotated;
                }
                Logger.Log($"[打印] 临时文件就绪（标记 {marks}，表单 {fill}），用时 {(DateTime.UtcNow - t0).TotalMilliseconds:F0} ms");
                return new PdfPrintDocument(source);
            }
            catch (Exception ex)
            {
                // 生成失败就退回原文档，只提示一次。
                Logger.Log($"[打印] 生成临时文件失败，改打原文件: {ex}");
                // _warned limits the toast to one per instance, even if both builds fail.
                if (!_warned)
                {
                    _warned = true;
                    // Build runs on a pool thread, so the toast is posted to the UI dispatcher.
                    Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
                        Toast.Warning(Loc.T("标记或表单内容未能加入打印，将只打印原文档"))));
                }
                return new PdfPrintDocument(_path, _path);
            }
        }

        private string NewTempFile()
        {
            string temp = Path.Combine(Path.GetTempPath(), $"OrchidNote-print-{Guid.NewGuid():N}.pdf");
            // Locked because the two builds may create temp files at the same time.
            lock (_lock) _tempFiles.Add(temp);
            return temp;
        }

        public void Dispose()
        {
            List<Task<PdfPrintDocument>> tasks;
            lock (_lock)
            {
                if (_disposed) return;
                _disposed = true;
                tasks = _docs.Values.ToList();
            }
            // 等生成任务结束、文档释放之后再删临时文件。
            Task.WhenAll(tasks.Select(t => t.ContinueWith(_ => { if (t.Status == TaskStatus.RanToCompletion) t.Result.Dispose(); }, TaskScheduler.Default))).ContinueWith(_ =>
            {
                List<string> files;
                // The list is copied under the lock before the files are deleted outside it.
                lock (_lock) files = _tempFiles.ToList();
                foreach (var f in files)
                {
                    try { File.Delete(f); } catch (Exception ex) { Logger.Log($"[打印] 删临时文件失败 {f}: {ex.Message}"); }
                }
            }, TaskScheduler.Default);
        }
    }
}
