/*
 * Writes the current ink strokes back into the open PDF file, with the result enums and Win32
 * layout structs the window uses. The write first runs guard checks and skips files that are
 * protected, blocked from rewriting or read-only. It then commits text boxes, saves to SQLite and
 * snapshots the strokes on the UI thread. Next it exports to a temp file in the background, stops
 * services, disposes the document and moves the temp file over the original. Finally it re-keys
 * the database and caches by the new file hash. The _marksWriteRunning flag and _marksPdfDirty are
 * shared with the other rewrite paths.
 */
using System;
using System.Linq;
using System.IO;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Ink;
using System.Windows.Input;
using System.Threading.Tasks;
using PdfAnnotator.Annotations;
using PdfAnnotator.Engine;
using PdfAnnotator.Localization;

namespace PdfAnnotator
{
    public partial class MainWindow
    {
        /// <summary>
        /// Written means the file was replaced; Nothing means a guard stopped the write or there
        /// was no work; Skipped means the file cannot be rewritten; Failed means the export or the
        /// replacement failed.
        /// </summary>
        private enum MarksWriteResult { Written, Nothing, Skipped, Failed }

        private enum OcrOutlineState { None, Running, Paused }

        private enum PageSaveResult { Saved, Nothing, Failed }

        private enum PenOverride { None, Ink, Erase }

        /// <summary>
        /// Field order matches the Win32 POINT layout that WINDOWPLACEMENT embeds, so do not
        /// reorder it.
        /// </summary>
        private struct PlacementPoint
        {
            public int X;
            public int Y;
        }

        private struct PlacementRect
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
        }

        /// <summary>
        /// Mirrors the Win32 TRACKMOUSEEVENT layout; cbSize must be set to the struct size before
        /// it is passed, and hwndTrack is pointer-sized.
        /// </summary>
        private struct TRACKMOUSEEVENT
        {
            public int cbSize;
            public uint dwFlags;
            public nint hwndTrack;
            public uint dwHoverTime;
        }

        /// <summary>
        /// Mirrors the Win32 WINDOWPLACEMENT layout; length must hold the struct size, and the
        /// field order must stay as declared.
        /// </summary>
        private struct WINDOWPLACEMENT
        {
            public int length;
            public int flags;
            public int showCmd;
            public PlacementPoint ptMinPosition;
            public PlacementPoint ptMaxPosition;
            public PlacementRect rcNormalPosition;
        }

        // 把当前的墨迹和 SQLite 里的注释标记全部写回真正的 PDF，关掉就带走。
        // 加密、不允许重写或只读的文件跳过，标记只保存在 OrchidNote 里。
        private async Task<MarksWriteResult> TryWriteMarksToPdfAsync(bool force = false, bool quiet = false, bool reload = false)
        {
            // Returns early while any marks write, page save, page edit or ad-clean run is active,
            // so two rewrites of the same file do not overlap.
            if (!WriteMarksToPdf || _marksWriteRunning || _pageSaveRunning || _pageEditRunning || _adCleanRunning) return MarksWriteResult.Nothing;
            if (_pdfDocument == null || _annotationDb == null || string.IsNullOrEmpty(_currentPdfPath) || string.IsNullOrEmpty(_currentFileHash)) return MarksWriteResult.Nothing;
            // force bypasses the dirty check, so a forced call writes even when nothing changed
            // since the last write.
            if (!force && !_marksPdfDirty) return MarksWriteResult.Nothing;

            string path = _currentPdfPath;
            // oldKey is the database key that the records move away from after the file is
            // replaced.
            string oldKey = _currentFileHash;
            if (IsProtectedDocument || _pdfDocument.RewriteBlockReason != null || IsReadOnlyFile(path))
            {
                string reason = IsProtectedDocument ? Loc.T("文档有打开密码") : _pdfDocument.RewriteBlockReason ?? (IsReadOnlyFile(path) ? Loc.T("文件是只读的") : null)!;
                // Clearing the dirty flag means later non-forced calls return Nothing instead of
                // repeating the skip.
                _marksPdfDirty = false;
                WriteLog($"[写入标记] 跳过 {Path.GetFileName(path)}：{reason}");
                // A non-forced skip warns only the first time Add accepts this path; a forced call
                // warns every time unless quiet.
                if (!quiet && (force || _marksWriteNoticeShown.Add(path)))
                    Toast.Show(Loc.F("{0}，标记未写入 PDF，已保存在 OrchidNote", reason), ToastKind.Warning, null, null, 6000);
                return MarksWriteResult.Skipped;
            }

            PdfAnnotator.Annotations.TextBoxLayer.CommitAll();   // 编辑中的文本框写进页面，再保存（要求在 UI 线程）
            // 先做一次本地保存，把各页笔迹存进 SQLite。
            SaveAnnotations(false, false);
            // 现在就把各页墨迹拍成快照（要求在 UI 线程）；下面在后台线程用快照画进副本。
            var pages = _pages.Select(vm => (IAnnotatedPage)new AnnotatedPageData(
                new StrokeCollection(vm.Strokes.Select(s => s.Clone())),
                0, vm.BaseLogicalWidth, vm.BaseLogicalHeight)).ToList();
            // anyMarks is computed from the snapshot, not from the live pages.
            bool anyMarks = pages.Any(p => p.Strokes.Count > 0);

            _marksWriteRunning = true;
            var savedCursor = Mouse.OverrideCursor;
            Mouse.OverrideCursor = Cursors.Wait;
            // The temp file sits beside the original, so the later File.Move stays in the same
            // folder.
            string temp = path + ".marks.tmp";
            bool documentClosed = false, replaced = false;
            try
            {
                bool unrotated = await Task.Run(() => _annotationDb!.AllMarkedPagesAreUnrotated());
                // With no strokes and some marked page rotated, the method returns without
                // touching the file; with no strokes and every marked page unrotated, the export
                // still runs.
                if (!anyMarks && !unrotated)
                {
                    _marksPdfDirty = false;
                    if (force && !quiet) Toast.Success(Loc.T("已保存标记"));
                    return MarksWriteResult.Nothing;
                }

                // 1) 打开原 PDF（只读）→ 合并标记 → 保存到临时文件。
                await Task.Run(() => new PdfAnnotationExporter(path, pages, Logger.Log).ExportToEditablePdf(temp));

                // 2) 替换前先停掉占用当前文档的后台服务，再卸载文档，释放文件。
                _searchCts?.Cancel();
                // A failed Stop is only logged, so one stuck service does not prevent the
                // replacement.
                try { _ocrManager?.Stop(ServiceStopWaitMs); }
                catch (Exception ex) { WriteLog("停止 OCR 失败: " + ex.Message); }
                try { _translationManager?.Stop(ServiceStopWaitMs); }
                catch (Exception ex) { WriteLog("停止翻译失败: " + ex.Message); }
                _pdfDocument?.Dispose();
                _pdfDocument = null;
                // documentClosed tells the catch block that the document must be reopened if the
                // file was not swapped.
                documentClosed = true;

                // 3) 换文件：失败时返回原因。
                string? replaceError = await Task.Run(() =>
                {
                    try
                    {
                        // overwrite is true, so the existing PDF is replaced in one move.
                        File.Move(temp, path, true);
                        return (string?)null;
                    }
                    catch (Exception ex)
                    {
                        return ex.Message;
                    }
                });
                if (replaceError != null)
                {
                    WriteLog("[写入标记] 替换原文件失败: " + replaceError);
                    ReopenAfterFailedReplace(path);
                    // The original file is untouched here, so after it is reopened nothing remains
                    // for the finally block to forget or reload.
                    documentClosed = false;
                    if (!quiet) Toast.Show(Loc.T("文件被其他程序占用，标记未写入 PDF，已保存在 OrchidNote"), ToastKind.Warning, null, null, 6000);
                    return MarksWriteResult.Failed;
                }

                // replaced makes the finally block release the old document and reload it if
                // asked.
                replaced = true;
                _marksPdfDirty = false;
                // 4) 新文件的指纹变了，把 DB 里的记录挂到新指纹上。
                await Task.Run(() =>
                {
                    // The hash is recomputed from the rewritten bytes, so it differs from oldKey.
                    string newKey = AnnotationDatabase.ComputeFileHash(path);
                    _annotationDb!.ReassignFile(oldKey, newKey);
                    // Page content is unchanged, so the learning records and the OCR/translation
                    // caches follow to the new key as well, as on the other rewrite paths.
                    try
                    {
                        FileKeyMigration.MigrateLearning(oldKey, newKey);
                        // Each PageSpec maps page i to page i, so the caches copy one-to-one onto
                        // the new key.
                        PdfAnnotator.PageEdit.PageEditService.CopyPageCaches(Enumerable.Range(0, pages.Count)
                            .Select(i => new PdfAnnotator.PageEdit.PageSpec(path, oldKey, i, i, 0L, 0, 0.0, 0.0, null)).ToList(), newKey, null);
                    }
                    catch (Exception ex) { WriteLog($"[写入标记] 学习记录 / 缓存迁移失败: {ex.Message}"); }
                });
                WriteLog($"[写入标记] 已写入 {Path.GetFileName(path)}（{pages.Count(p => p.Strokes.Count > 0)} 页带标记）");
                if (!quiet && reload) Toast.Success(Loc.T("已将标记写入 PDF"));
                return MarksWriteResult.Written;
            }
            catch (Exception ex)
            {
                WriteLog($"[写入标记] 失败: {ex}");
                if (documentClosed && !replaced) ReopenAfterFailedReplace(path);   // 文档已卸载但文件没替换：重新打开原文件
                if (!quiet) Toast.Show(Loc.T("标记未能写入 PDF，已保存在 OrchidNote"), ToastKind.Warning, null, null, 6000);
                return MarksWriteResult.Failed;
            }
            finally
            {
                // After a successful move the temp file is already gone; after a failure this
                // removes the partial export.
                TryDeleteFile(temp);
                _marksWriteRunning = false;
                Mouse.OverrideCursor = savedCursor;
                if (replaced)                                    // 换过文件 → 释放当前旧文档，再按调用方要求重开（退出时不重开）
                {
                    ForgetDocumentAfterReplace(path);
                    if (reload) LoadPdf(path);
                }
            }
        }

    }
}
