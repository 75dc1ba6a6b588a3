using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data.SQLite;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Forms;
using System.Windows.Ink;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using DataObject = System.Windows.DataObject;
using ColumnDefinition = System.Windows.Controls.ColumnDefinition;
using Image = System.Windows.Controls.Image;
using MessageBox = System.Windows.MessageBox;
using Path = System.IO.Path;
using Pen = System.Windows.Media.Pen;
using Point = System.Windows.Point;
using RowDefinition = System.Windows.Controls.RowDefinition;
using Size = System.Windows.Size;
using PdfAnnotator.Localization;

namespace PdfAnnotator
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// 另一实例 / 资源管理器的「追加页面」会跑到这里：把对话框压到自己窗口，让用户选「是/否」。
        /// </summary>
        private async Task<FileInstanceRegistry.MergeAnswer> HandleExternalMergeAsync(IReadOnlyList<string> sources)
        {
            // The reply is Busy rather than Declined while anything else holds the document,
            // including a merge prompt that is already open. The modal dialog below keeps the
            // dispatcher running, so a second request can arrive during it.
            if (_externalMergeAsking || _pageEditRunning || _pageSaveRunning || PageManager.IsBusy
                || ObjectEdit.ObjectEditSession.Current != null
                || _pdfDocument == null || string.IsNullOrEmpty(_currentPdfPath))
            {
                return FileInstanceRegistry.MergeAnswer.Busy;
            }
            // Paths that no longer exist are dropped. If none are left, the request counts as
            // declined, not as failed.
            var files = sources.Where(File.Exists).ToList();
            if (files.Count == 0) return FileInstanceRegistry.MergeAnswer.Declined;

            // This flag is set before the window is activated and the prompt is shown, and the
            // finally block clears it on every exit path, including a throwing append.
            _externalMergeAsking = true;
            try
            {
                ActivateFromExternalRequest();   // 先把窗口唤到前台，对话框才能落在它上面

                // The list holds at most five names. With 8 files it shows five names plus a total
                // line reading 8.
                string list = string.Join("\n", files.Take(5).Select(f => "· " + Path.GetFileName(f)))
                              + (files.Count > 5 ? "\n" + Loc.F("共 {0} 个文件", files.Count) : "");
                var r = ThemedMessageBox.Show(this,
                    Loc.F("是否将以下文件追加到「{0}」末尾？\n\n{1}\n\n点击「应用」后写入文件，原文件保持不变。", Path.GetFileName(_currentPdfPath), list),
                    Loc.T("追加页面"), MessageBoxButton.YesNo, MessageBoxImage.Question);
                WriteLog($"[拖放合并] {files.Count} 个文件拖到 {Path.GetFileName(_currentPdfPath)} 上，用户选择：{r}");
                if (r != MessageBoxResult.Yes) return FileInstanceRegistry.MergeAnswer.Declined;

                if (!PageManager.IsOpen) EnterPageManager();
                // EnterPageManager may leave the manager closed, so the state is checked again
                // before appending.
                if (!PageManager.IsOpen) return FileInstanceRegistry.MergeAnswer.Declined;
                bool ok = await PageManager.AppendFilesAsync(files);
                return ok ? FileInstanceRegistry.MergeAnswer.Applied : FileInstanceRegistry.MergeAnswer.Failed;
            }
            finally
            {
                _externalMergeAsking = false;
            }
        }

        // ==========================================
        // 页面管理
        // ==========================================
        private async System.Threading.Tasks.Task ExitPageManagerAsync(int? jumpTo)
        {
            // Closing is ignored while an edit is being applied. jumpTo is used only when it is a
            // valid index into _pages.
            if (!PageManager.IsOpen || _pageEditRunning) return;
            await PageManager.CloseAsync();
            Focus();
            if (jumpTo is { } page && page >= 0 && page < _pages.Count)
                ScrollToPageWithOffset(page, 0);
        }

        private async System.Threading.Tasks.Task<bool> LeavePageManagerForNavigationAsync()
        {
            // 换文件 / 回首页前先把页面管理关掉
            if (_pageEditRunning) return false;
            if (PageManager.HasChanges)
            {
                var pick = ThemedMessageBox.Show(this, Loc.T("页面管理中有未应用的修改，打开其他文件将丢弃这些修改。\n\n是否继续？"),
                    Loc.T("页面管理"), MessageBoxButton.YesNo, MessageBoxImage.Warning);
                if (pick != MessageBoxResult.Yes) return false;
            }
            await PageManager.CloseAsync();
            return true;
        }

#if REPEAT // ConfirmClosePageManager(): built from MainWindow.PageEditHelpers.cs
        private bool ConfirmClosePageManager()
        {
            if (_pageEditRunning)
            {
                Toast.Warning(Loc.T("正在应用修改，请稍候"));
                return false;
            }
            // No prompt is needed when the manager is closed or holds no changes.
            if (!PageManager.IsOpen || !PageManager.HasChanges) return true;
            return ThemedMessageBox.Show(this, Loc.T("页面管理中有未应用的修改，关闭窗口将丢弃这些修改。\n\n是否关闭？"),
                Loc.T("页面管理"), MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes;
        }
#endif

        /// <summary>用临时文件替换目标文件，原文件留作同目录备份；File.Replace 多次失败后退回两步移动。</summary>
#if REPEAT // ReplaceFileKeepingBackup(string,string,string): built from MainWindow.PageEditHelpers.cs
        private static (bool Ok, string Error, string BackupPath) ReplaceFileKeepingBackup(string temp, string target, string label = null)
        {
            label ??= Loc.T("页面管理前");
            string dir = Path.GetDirectoryName(target) ?? ".";
            string stem = Path.GetFileNameWithoutExtension(target);
            string backup = Path.Combine(dir, $"{stem}（{label} {DateTime.Now:yyyyMMdd-HHmmss}）{Path.GetExtension(target)}");
            string lastError = null;
            for (int attempt = 1; attempt <= 12; attempt++)
            {
                try
                {
                    // Swap the new file into place. File.Replace moves the current target to the
                    // backup name in the same step. IO, access and platform errors are retried 12
                    // times, 150 ms apart, which blocks the calling thread for about 1.8 s in all
                    // before the two-step fallback.
                    File.Replace(temp, target, backup, true);
                    return (true, null, backup);
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is PlatformNotSupportedException)
                {
                    lastError = ex.Message;
                    Thread.Sleep(150);
                }
            }
            try
            {
                // The fallback moves the original aside first. If that fails, the target is
                // untouched and the error from the last File.Replace attempt is reported when
                // there is one.
                File.Move(target, backup);
            }
            catch (Exception ex)
            {
                return (false, lastError ?? ex.Message, null);
            }
            try
            {
                File.Move(temp, target);
                return (true, null, backup);
            }
            catch (Exception ex)
            {
                // The new file could not take the target name, so the backup is moved back to it.
                // A failure of this restore is swallowed and the original's name is not reported.
                try { File.Move(backup, target); } catch { }
                return (false, ex.Message, null);
            }
        }
#endif

        /// <summary>把备份送进回收站，返回给用户看的说明。</summary>
        private string RecycleBackup(string backupPath)
        {
            // An empty string means there is no backup, so the caller has nothing to add to its
            // message.
            if (string.IsNullOrEmpty(backupPath) || !File.Exists(backupPath)) return string.Empty;
            try
            {
                // Only error dialogs are shown. Any exception leaves the backup in its directory,
                // and its file name is reported instead.
                Microsoft.VisualBasic.FileIO.FileSystem.DeleteFile(backupPath,
                    Microsoft.VisualBasic.FileIO.UIOption.OnlyErrorDialogs,
                    Microsoft.VisualBasic.FileIO.RecycleOption.SendToRecycleBin);
                return Loc.T("原文件已移至 Windows 回收站，可随时还原。");
            }
            catch (Exception ex)
            {
                WriteLog("[页面管理] 备份送回收站失败，留在原目录: " + ex.Message);
                return Loc.F("原文件备份在同目录：{0}", Path.GetFileName(backupPath));
            }
        }

        private void ReopenAfterFailedReplace(string path)
        {
            try
            {
                // The original is reloaded and every page view is rebound to it. A failure here is
                // only logged.
                _pdfDocument = AppPdfDocument.Load(path);
                foreach (PdfPageViewModel vm in _pages)
                    vm.ReplaceDocument(_pdfDocument);
                RestartBackgroundServicesAfterRotation();
            }
            catch (Exception ex)
            {
                WriteLog("[页面管理] 替换失败后重新打开原文件也失败: " + ex.Message);
            }
        }

        private async System.Threading.Tasks.Task ExtractPagesAsync(IReadOnlyList<PageEdit.PageSlot> slots, PageEdit.PageExtractMode mode)
        {
            if (mode == PageEdit.PageExtractMode.SinglePdf)
                await ExtractToOnePdfAsync(slots);
            else
                await ExtractEachPageAsync(slots, mode == PageEdit.PageExtractMode.ImagePerPage);
        }

        /// <summary>把所选页另存成一个新 PDF，当前文档不动。</summary>
        private async System.Threading.Tasks.Task ExtractToOnePdfAsync(IReadOnlyList<PageEdit.PageSlot> slots)
        {
            if (_pageEditRunning || slots.Count == 0
                || _annotationDb == null || string.IsNullOrEmpty(_currentPdfPath))
                return;

            string src = _currentPdfPath;
            string dir = Path.GetDirectoryName(src) ?? Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
            string baseName = Path.GetFileNameWithoutExtension(src);
            // Positions are sorted, and the selection is contiguous when the span equals the
            // count. For 3,4,5 the span is 5−3+1 = 3, so the name is 第3-5页. For 3,5 the span is 3
            // but the count is 2, so the name is 选取2页.
            var positions = slots.Select(s => s.Position).OrderBy(p => p).ToList();
            bool contiguous = positions[positions.Count - 1] - positions[0] + 1 == positions.Count;
            string suggested = !contiguous
                ? Loc.F("{0}_选取{1}页.pdf", baseName, positions.Count)
                : positions.Count == 1
                    ? Loc.F("{0}_第{1}页.pdf", baseName, positions[0])
                    : Loc.F("{0}_第{1}-{2}页.pdf", baseName, positions[0], positions[positions.Count - 1]);

            var dlg = new Microsoft.Win32.SaveFileDialog
            {
                Title = Loc.T("将所选页另存为新 PDF"),
                Filter = Loc.T("PDF 文件 (*.pdf)|*.pdf"),
                InitialDirectory = dir,
                FileName = suggested,
                OverwritePrompt = true
            };
            if (dlg.ShowDialog(this) != true) return;
            string outPath = dlg.FileName;
            // The open file cannot be the destination. Full paths are compared ignoring case.
            if (string.Equals(Path.GetFullPath(outPath), Path.GetFullPath(src), StringComparison.OrdinalIgnoreCase))
            {
                ThemedMessageBox.Show(this, Loc.T("无法覆盖正在编辑的文件，请使用其他文件名。"),
                    Loc.T("提取为新文件"), MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Specs, database and page manager are captured on the UI thread before Task.Run uses
            // them.
            var specs = slots.Select(PageEdit.PageSpec.From).ToList();
            var db = _annotationDb;
            var pm = PageManager;
            // Every page-edit entry point checks this flag. It is cleared only in finally, so a
            // failed export does not leave it stuck.
            _pageEditRunning = true;
            pm.SetBusy(Loc.F("正在提取 {0} 页", specs.Count));
            try
            {
                int stamped = await Task.Run(() => WriteExtractedPdf(outPath, specs, db));
                pm.SetBusy(null);
                string done = stamped > 0
                    ? Loc.F("已提取 {0} 页到 {1}，{2} 页的标记已带过去", specs.Count, Path.GetFileName(outPath), stamped)
                    : Loc.F("已提取 {0} 页到 {1}", specs.Count, Path.GetFileName(outPath));
                Toast.Success(Loc.F("已提取 {0} 页", specs.Count), Loc.T("打开文件夹"),
                    () => { try { System.Diagnostics.Process.Start("explorer.exe", "/select,\"" + outPath + "\""); } catch { } });
                WriteLog("[页面管理] " + done);
            }
            catch (Exception ex)
            {
                pm.SetBusy(null);
                WriteLog($"[页面管理] 提取失败: {ex}");
                ThemedMessageBox.Show(this, Loc.F("提取失败：{0}", ex.Message),
                    Loc.T("提取为新文件"), MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally { _pageEditRunning = false; }
        }

        /// <summary>写出新 PDF，并把各页标记和 OCR 缓存挂到新文件上；返回带标记的页数。</summary>
        private static int WriteExtractedPdf(string outPath, List<PageEdit.PageSpec> specs, AnnotationDatabase db)
        {
            // The PDF is built beside the destination under a temporary name. On any failure the
            // temporary file is removed and the exception rethrown.
            string tmp = outPath + ".extract.tmp";
            try
            {
                PageEdit.PageEditService.BuildNewPdf(tmp, specs, Logger.Log);
                // An existing file is deleted first because File.Move without overwrite throws
                // when the destination exists.
                if (File.Exists(outPath)) File.Delete(outPath);
                File.Move(tmp, outPath);
            }
            catch
            {
                try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
                throw;
            }

            // The identity key is computed from the file now at outPath, so it must come after the
            // move. Annotations are stored under the new file's key.
            string key = AnnotationDatabase.ComputeFileHash(outPath);
            var strokes = new List<(int Page, byte[] Strokes, int End)>();
            for (int i = 0; i < specs.Count; i++)
            {
                var spec = specs[i];
                // Strokes are rotated to match the page's total rotation and stored under the
                // page's index in the new file. A null result means the page has no strokes and is
                // not counted.
                byte[] data = PageEdit.PageEditService.RotateStrokeData(spec.StrokeData, spec.TotalRotation, spec.BaseWidth, spec.BaseHeight);
                if (data != null) strokes.Add((i, data, 0));
            }
            db.SaveDocumentAndAnnotations(key, outPath, specs.Count, strokes);
            try
            {
                // A failed cache copy is only logged. The PDF and its annotations are already
                // saved at this point.
                PageEdit.PageEditService.CopyPageCaches(specs, key, null);
            }
            catch (Exception ex)
            {
                Logger.Log("[页面管理] 提取时复制 OCR 缓存失败: " + ex.Message);
            }
            return strokes.Count;
        }

        private async System.Threading.Tasks.Task ExtractEachPageAsync(IReadOnlyList<PageEdit.PageSlot> slots, bool asImages)
        {
            if (_pageEditRunning || slots.Count == 0
                || _annotationDb == null || string.IsNullOrEmpty(_currentPdfPath))
                return;

            string src = _currentPdfPath;
            var dlg = new Microsoft.Win32.OpenFolderDialog
            {
                Title = asImages ? Loc.T("每页一张图片：选择保存到的文件夹")
                    : Loc.T("每页一个 PDF：选择保存到的文件夹"),
                InitialDirectory = Path.GetDirectoryName(src)
                                   ?? Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)
            };
            if (dlg.ShowDialog(this) != true) return;
            string outFolder = dlg.FolderName;
            await ExtractEachPageToAsync(slots, asImages, outFolder);
        }

        private async System.Threading.Tasks.Task ExportSegmentsAsync(IReadOnlyList<IReadOnlyList<PageEdit.PageSlot>> segments)
        {
            // Splitting needs at least two segments.
            if (_pageEditRunning || segments.Count < 2
                || _annotationDb == null || string.IsNullOrEmpty(_currentPdfPath))
                return;
            var dlg = new Microsoft.Win32.OpenFolderDialog
            {
                Title = Loc.F("拆分为 {0} 个 PDF：选择保存到的文件夹", segments.Count),
                InitialDirectory = Path.GetDirectoryName(_currentPdfPath)
                                   ?? Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)
            };
            if (dlg.ShowDialog(this) != true) return;
            string folder = dlg.FolderName;
            await ExportSegmentsToAsync(segments, folder);
        }

        /// <summary>
        /// 每段页另存成一个 PDF，写到 folder 下；返回实际写出的文件路径。
        /// </summary>
        internal async System.Threading.Tasks.Task<List<string>> ExportSegmentsToAsync(
            IReadOnlyList<IReadOnlyList<PageEdit.PageSlot>> segments, string folder)
        {
            var written = new List<string>();
            if (_pageEditRunning || _annotationDb == null
                || string.IsNullOrEmpty(_currentPdfPath))
                return written;
            string baseName = Path.GetFileNameWithoutExtension(_currentPdfPath);
            var db = _annotationDb;
            var pm = PageManager;
            var jobs = segments.Select(seg =>
            {
                // The name uses the first and last slot of each segment as given, and segments are
                // not reordered here. 第3页 is used when both ends are the same page.
                int first = seg[0].Position, last = seg[seg.Count - 1].Position;
                string stem = first == last
                    ? Loc.F("{0}_第{1}页", baseName, first)
                    : Loc.F("{0}_第{1}-{2}页", baseName, first, last);
                return (Stem: stem, Specs: seg.Select(PageEdit.PageSpec.From).ToList());
            }).ToList();
            _pageEditRunning = true;
            pm.SetBusy(Loc.F("正在拆分 {0}/{1}", 0, jobs.Count));
            // The Progress is created on the UI thread, so SetBusy calls from the background loop
            // are posted back to it.
            var progress = new Progress<int>(n => pm.SetBusy(Loc.F("正在拆分 {0}/{1}", n, jobs.Count)));
            try
            {
                await Task.Run(() =>
                {
                    for (int i = 0; i < jobs.Count; i++)
                    {
                        // The unique name is chosen just before each write, so files written
                        // earlier in the same run are already taken into account.
                        string path = UniquePath(folder, jobs[i].Stem, ".pdf");
                        WriteExtractedPdf(path, jobs[i].Specs, db);
                        lock (written) written.Add(path);
                        ((IProgress<int>)progress).Report(i + 1);
                    }
                });
                pm.SetBusy(null);
                WriteLog($"[页面管理] 拆分导出 {written.Count} 个文件到 {folder}");
                string firstFile = written[0];
                Toast.Success(Loc.F("已拆分为 {0} 个 PDF", written.Count), Loc.T("打开文件夹"),
                    () => { try { System.Diagnostics.Process.Start("explorer.exe", "/select,\"" + firstFile + "\""); } catch { } });
            }
            catch (Exception ex)
            {
                pm.SetBusy(null);
                WriteLog($"[页面管理] 拆分导出失败（已写 {written.Count} 个）: {ex}");
                ThemedMessageBox.Show(this, Loc.F("拆分失败：{0}", ex.Message),
                    Loc.T("拆分导出"), MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally { _pageEditRunning = false; }
            // The list is returned even after a failure and then holds only the files written
            // before it.
            return written;
        }

        private async System.Threading.Tasks.Task ExtractEachPageToAsync(IReadOnlyList<PageEdit.PageSlot> slots, bool asImages, string folder)
        {
            if (_pageEditRunning || slots.Count == 0
                || _annotationDb == null || string.IsNullOrEmpty(_currentPdfPath))
                return;
            string baseName = Path.GetFileNameWithoutExtension(_currentPdfPath);
            // Pages are exported in position order, whatever order they were selected in.
            var ordered = slots.OrderBy(s => s.Position).ToList();
            var db = _annotationDb;
            var pm = PageManager;

            _pageEditRunning = true;
            pm.SetBusy(Loc.F("正在提取 {0}/{1}", 0, ordered.Count));
            var progress = new Progress<int>(n => pm.SetBusy(Loc.F("正在提取 {0}/{1}", n, ordered.Count)));
            var written = new List<string>();
            try
            {
                int used = await Task.Run(() =>
                {
                    // One document is opened per source path, matched ignoring case and only when
                    // first needed. All of them are disposed even if a page fails.
                    var docs = new Dictionary<string, AppPdfDocument.ThreadLocalDocument>(StringComparer.OrdinalIgnoreCase);
                    int stamped = 0;
                    try
                    {
                        for (int i = 0; i < ordered.Count; i++)
                        {
                            var slot = ordered[i];
                            string stem = Loc.F("{0}_第{1}页", baseName, slot.Position);
                            if (asImages)
                            {
                                if (!docs.TryGetValue(slot.SourcePath, out var doc))
                                    docs[slot.SourcePath] = doc = new AppPdfDocument.ThreadLocalDocument(slot.SourcePath);
                                // Image pages become JPG and all other pages PNG.
                                bool photo = doc.IsImagePage(slot.SourceIndex);
                                string path = UniquePath(folder, stem, photo ? ".jpg" : ".png");
                                SaveSlotImage(doc, slot, path, photo);
                                // In image mode this counts pages that have strokes, which are
                                // drawn onto the picture.
                                if (slot.HasStrokes) stamped++;
                                written.Add(path);
                            }
                            else
                            {
                                string path = UniquePath(folder, stem, ".pdf");
                                stamped += WriteExtractedPdf(path, new List<PageEdit.PageSpec> { PageEdit.PageSpec.From(slot) }, db);
                                written.Add(path);
                            }
                            ((IProgress<int>)progress).Report(i + 1);
                        }
                    }
                    finally { foreach (var doc in docs.Values) doc.Dispose(); }
                    return stamped;
                });

                pm.SetBusy(null);
                string what = asImages ? Loc.F("{0} 张图片", written.Count) : Loc.F("{0} 个 PDF", written.Count);
                string done = used > 0
                    ? (asImages ? Loc.F("已提取 {0} 到 {1}，{2} 页的标记画在图上", what, Path.GetFileName(folder), used)
                                : Loc.F("已提取 {0} 到 {1}，{2} 页的标记已带过去", what, Path.GetFileName(folder), used))
                    : Loc.F("已提取 {0} 到 {1}", what, Path.GetFileName(folder));
                    string first = written[0];
                    Toast.Success(Loc.F("已提取 {0}", what), Loc.T("打开文件夹"),
                        () => { try { System.Diagnostics.Process.Start("explorer.exe", "/select,\"" + first + "\""); } catch { } });
                WriteLog("[页面管理] " + done);
            }
            catch (Exception ex)
            {
                pm.SetBusy(null);
                WriteLog($"[页面管理] 逐页提取失败（已写出 {written.Count} 个）: {ex}");
                ThemedMessageBox.Show(this, written.Count == 0
                    ? Loc.F("提取失败：{0}", ex.Message)
                    : Loc.F("提取失败：{0}\n\n已写出的 {1} 个文件保留在文件夹里。", ex.Message, written.Count),
                    Loc.T("提取为新文件"), MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally { _pageEditRunning = false; }
        }

        // 重名时在文件名后加 (2)、(3)…
        private static string UniquePath(string folder, string stem, string ext)
        {
            string p = Path.Combine(folder, stem + ext);
            // Names are numbered from 2. When a_第3页.pdf exists, the next name is a_第3页 (2).pdf,
            // then (3), and so on.
            for (int i = 2; File.Exists(p); i++) p = Path.Combine(folder, $"{stem} ({i}){ext}");
            return p;
        }

        /// <summary>一页一张图：画上标记并按页面旋转，矢量页存 PNG，照片页存高质量 JPG。</summary>
        private void SaveSlotImage(AppPdfDocument.ThreadLocalDocument doc, PageEdit.PageSlot slot, string outPath, bool photo)
        {
            Size pageSize = doc.GetPageSize(slot.SourceIndex);
            // Render at 300 dpi, but cap the longer side at 6000 px. For a 595×842 pt page the
            // zoom is min(4.17, 7.13) = 4.17, which gives about 3508 px in height. For a 2000 pt
            // side the zoom is 3. Max(1.0, …) keeps a zero-sized page from dividing by zero.
            double zoom = Math.Min(300.0 / 72.0, 6000.0 / Math.Max(1.0, Math.Max(pageSize.Width, pageSize.Height)));
            var bitmap = doc.RenderToBitmapSource(slot.SourceIndex, zoom, 0);
            if (slot.DisplayStrokes.Count > 0)
                bitmap = DrawStrokesOnBitmap(bitmap, slot.DisplayStrokes, zoom * 72.0 / 96.0);
            // Rotation comes after the strokes are drawn, so strokes are placed in unrotated page
            // coordinates.
            bitmap = RotateBitmap(bitmap, slot.TotalRotation);
            BitmapEncoder encoder;
            if (photo)
            {
                encoder = new JpegBitmapEncoder { QualityLevel = 92 };
                // JPEG has no alpha channel, so the bitmap is converted to Bgr24 first.
                encoder.Frames.Add(BitmapFrame.Create(new FormatConvertedBitmap(bitmap, PixelFormats.Bgr24, null, 0)));
            }
            else
            {
                encoder = new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(bitmap));
            }
            // The image is written under a temporary name and then moved. File.Move throws if
            // outPath exists, which is why callers pass a name from UniquePath.
            string tmp = outPath + ".tmp";
            using (var fs = File.Create(tmp)) encoder.Save(fs);
            File.Move(tmp, outPath);
        }
    }
}
