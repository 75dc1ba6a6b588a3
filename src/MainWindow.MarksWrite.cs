using PdfSharp.Pdf;
using PdfAnnotator.Annotations;
using PdfAnnotator.Localization;
using System.IO;
using System.Linq;
using System.Windows;
using Button = System.Windows.Controls.Button;

namespace PdfAnnotator
{
    public partial class MainWindow
    {
        #region 标记写入 PDF

        /// <summary>
        /// Marks go into the PDF only when the save mode setting is exactly "pdf"; any other value
        /// leaves them out of the file.
        /// </summary>
        private bool WriteMarksToPdf => _settings.MarksSaveMode == "pdf";
        /// <summary>
        /// A write is pending only when marks are dirty, no write is running, and a document with a
        /// path is open.
        /// </summary>
        private bool MarksPdfWritePending => WriteMarksToPdf && _marksPdfDirty && !_marksWriteRunning && _pdfDocument != null && !string.IsNullOrEmpty(_currentPdfPath);

#if REPEAT // WriteMarksIntoPdfAsync: the marks write is MainWindow.Marks.cs TryWriteMarksToPdfAsync
        private async Task<MarksWriteResult> WriteMarksIntoPdfAsync(bool reload, bool force, bool quiet)
        {
            if (_pdfDocument == null || string.IsNullOrEmpty(_currentPdfPath)) return MarksWriteResult.NotNeeded;
            if (IsProtectedDocument) return MarksWriteResult.Failed;
            // Unsaved page content is flushed first. If some page is still unsaved afterwards, the
            // marks write stops rather than write around it.
            if (_pages.Any(p => p.HasUnsavedContent)) await SaveContentToPdfAsync(_currentPdfPath);
            if (_pages.Any(p => p.HasUnsavedContent)) return MarksWriteResult.Failed;
            if (!force && !MarksPdfWritePending && !reload && !IsDocumentTextEditDirty) return MarksWriteResult.NotNeeded;
            // Without force, a write needs dirty marks and no write already running. A reload of
            // clean marks also ends here.
            if (!force && (!_marksPdfDirty || _marksWriteRunning)) return MarksWriteResult.Failed;

            string path = _currentPdfPath!;
            // Compares the identity recorded at open with the file's current identity. Any
            // difference means the file changed on disk since then.
            bool fileChanged = !string.Equals(_pdfFileKey, AnnotationDatabase.ComputeFileHash(path), StringComparison.Ordinal);
            // The read-only check applies only to a plain write of an unchanged file.
            if (!reload && !fileChanged && IsReadOnlyFile(path))
            {
                if (!quiet) Toast.Warning(Loc.T("文件只读，标记未写入"), duration: 5000);
                return MarksWriteResult.Failed;
            }

            // The local snapshot is taken only for an interactive, non-reload write over a file
            // that changed on disk.
            if (!quiet && !reload && fileChanged) await WriteLocalSnapshotAsync();

            _marksWriteRunning = true;
            // Max keeps the pending serial from moving backwards.
            _marksDbPending = Math.Max(_marksDbPending, ++_marksWriteSerial);
            // A reload sends no strokes.
            EmbeddedStrokes[] pending = reload ? Array.Empty<EmbeddedStrokes>() : PendingStrokesByPage();
            var request = new MarksPdfRequest(path, pending, reload);
            try
            {
                MarksPdfResult result = await Task.Run(() => SaveMarksIntoPdfFile(request));
                // A result for a path other than the one requested is discarded as Failed.
                if (result.CurrentPath != path) return MarksWriteResult.Failed;
                if (result.Status == MarksPdfStatus.LostToOtherProcess)
                {
                    if (!quiet)
                    {
                        ReloadWithMessage(path, fileChanged, Loc.T("文件已被其他操作重写"));
                        Toast.Show(Loc.T("文件已被其他操作重写，标记未写入"), ToastKind.Warning);
                    }
                    return MarksWriteResult.Lost;
                }
                if (result.Status != MarksPdfStatus.Written) return MarksWriteResult.Failed;

                PdfDocument reopened = result.Document!;
                ClearUnsavedChanges();
                ReplaceOpenPdfDocument(reopened, path);
                // The dirty flag is cleared only after the reopened document is in place, so any
                // failure above leaves marks dirty.
                _marksPdfDirty = false;
                _rotationNeedsWrite.Clear();
                await PersistMarkStateAsync();
                if (!quiet)
                {
                    AddRecent(path);
                    if (reload || fileChanged) ReloadNotes();
                    ToastIfNeeded(reload ? Loc.T("已保存") : Loc.T("已写入文件"));
                }
                return reload ? MarksWriteResult.Failed : MarksWriteResult.Written;
            }
            catch (IOException) when (!reload && fileChanged)
            {
                if (!quiet)
                {
                    ReloadWithMessage(path, true, Loc.T("文件已被其他程序修改"));
                    Toast.Show(Loc.T("文件已被其他程序修改，标记未写入"), ToastKind.Warning);
                }
                return MarksWriteResult.Lost;
            }
            catch (IOException ex)
            {
                if (!quiet)
                {
                    WriteLog(Loc.F("[标记写入] 文件被占用: {0}", ex.Message));
                    Toast.Warning(Loc.T("文件被占用，标记未写入"));
                }
                return MarksWriteResult.Failed;
            }
            catch (Exception ex)
            {
                if (!quiet)
                {
                    WriteLog(Loc.F("[标记写入] 失败: {0}", ex));
                    ThrottledWarn(null, Loc.T("标记写入失败"));
                }
                return MarksWriteResult.Failed;
            }
            finally
            {
                // Always reset, even on early return or exception, so later writes are not
                // blocked.
                _marksWriteRunning = false;
                UpdateDocumentChrome();
            }
        }
#endif

        private static bool IsReadOnlyFile(string path)
        {
            // If the attributes cannot be read, the file counts as writable.
            try { return (File.GetAttributes(path) & FileAttributes.ReadOnly) != 0; }
            catch { return false; }
        }

        private static bool FileHasEmbeddedMarks(string path)
        {
            try
            {
                using PdfDocument doc = PdfSharpUtil.OpenForImport(path);
                // Any failure to open or inspect the file counts as unmarked.
                return EmbeddedStrokes.IsMarked(doc);
            }
            catch { return false; }
        }

        #endregion

        #region 保存 (Ctrl+S)

        private void SaveMarksCommand()
        {
            // Pending form fills take the page-save path, as the marks write rebuilds the file without
            // them. In pdf mode Ctrl+S always forces a reload write. Protected documents fall back to
            // saving annotations.
            if (HasPendingFormFills) _ = SavePageChangesAsync(reload: true, quiet: false, restoreTool: ObjectEdit.ObjectEditSession.ToolActive);
            else if (WriteMarksToPdf && !IsProtectedDocument) _ = TryWriteMarksToPdfAsync(force: true, quiet: false, reload: true);
            else SaveAnnotations(true, false);
        }

        private async Task WriteMarksThenCloseAsync()
        {
            // The window closes whatever the quiet write's outcome.
            try { await TryWriteMarksToPdfAsync(force: false, quiet: true, reload: false); } catch (Exception ex) { WriteLog($"[写入标记] 关窗口前写入失败: {ex}"); }
            _closeAfterMarksWrite = true;
            Close();
        }

        #endregion
    }
}
