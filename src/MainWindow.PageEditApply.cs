/*
 * Applies the page manager's pending page edits to the open PDF and then reopens it. An old-to-new
 * page map is built first and used to remap the embedded outline, the saved custom outline, the
 * outline generation settings and the earlier page change records. Inked pages that are being
 * deleted are also collected. The new PDF is built on a worker thread, and only after that are
 * file handles released, background services stopped and the original file replaced. Annotation
 * data is migrated once the file has been swapped, and the document is then reloaded from the same
 * path. The replaced flag decides whether leftovers are cleaned up and which error message is
 * shown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using PdfAnnotator.Localization;
using PdfAnnotator.PageEdit;

namespace PdfAnnotator
{
    public partial class MainWindow : System.Windows.Window
    {
        private async Task RunPageEditApplyAsync()
        {
            // Guards against re-entry while an apply is running, and does nothing unless the page
            // manager is open and a document with its key is loaded.
            if (_pageEditRunning || !PageManager.IsOpen) return;
            if (_pdfDocument == null || _annotationDb == null
                || string.IsNullOrEmpty(_currentPdfPath) || string.IsNullOrEmpty(_currentFileHash)) return;
            var manager = PageManager;
            var specs = manager.Slots.Select(PageSpec.From).ToList();
            if (specs.Count == 0) return;

            // These values are copied into locals because the fields are cleared before LoadPdf
            // while this method is still running.
            string path = _currentPdfPath;
            string oldKey = _currentFileHash;
            int oldCount = _pages.Count;
            var db = _annotationDb;
            var consumedIds = manager.ConsumedRecycleIds.ToList();
            // Slots with a positive RecycleId come from the recycle area, and their source files
            // are deleted only after migration succeeds.
            var inFileItemIds = manager.Slots.Where(s => s.RecycleId > 0).Select(s => s.SourcePath).Distinct().ToList();
            // map[i] holds the new index of old page i, and a negative value marks a deleted page,
            // as the loop below relies on.
            var map = PageEditService.BuildOldToNew(oldCount, specs);

            // 书签与自定义大纲都按旧页序号存的，得按新序重映射
            List<PdfOutlineNode>? embeddedOutline = null;
            // If reading the outline fails, embeddedOutline stays null and the apply still goes
            // ahead.
            try
            {
                var raw = _pdfDocument.GetOutline();
                if (raw.Count > 0) embeddedOutline = PageEditService.RemapOutline(raw, map);
            }
            catch (Exception ex) { WriteLog("[页面管理] 读取内嵌大纲失败（书签不重写）: " + ex.Message); }
            string? customOutlineJson = null;
            try
            {
                var saved = db.LoadOutline(oldKey);
                if (saved != null)
                    customOutlineJson = OutlineJson.Serialize(
                        PageEditService.RemapOutline(OutlineJson.Deserialize(saved), map));
            }
            catch (Exception ex) { WriteLog("[页面管理] 重映射已编辑的大纲失败: " + ex.Message); }
            // 大纲生成条件要跟着页走，不然应用完重开后再手动生成出来的大纲会对错位置
            string? genSettingsJson = null;
            try { genSettingsJson = PageEditService.RemapGenSettings(db.LoadOutlineGenSettings(oldKey), map); }
            catch (Exception ex) { WriteLog("[页面管理] 重映射大纲生成条件失败: " + ex.Message); }

            // 旧的变动记录按同一份映射重排，再加上这次的变动
            var changes = new List<PageChange>();
            // If the old records cannot be read, only the changes from this edit are kept.
            try { changes.AddRange(PageEditService.RemapChanges(db.GetPageChanges(oldKey), map)); }
            catch (Exception ex) { WriteLog("[页面管理] 读取旧的变动记录失败: " + ex.Message); }
            changes.AddRange(PageEditService.ComputeChanges(oldCount, specs, map));

            // 要删掉的页如果有笔迹，连同笔迹记一份
            var deletedMarked = new List<PageSpec>();
            for (int i = 0; i < oldCount; i++)
            {
                if (map[i] >= 0) continue;
                var vm = _pages[i];
                if (vm.Strokes.Count == 0) continue;
                // Rotation is normalized into 0–359, so -90 becomes ((-90 % 360) + 360) % 360 =
                // 270.
                deletedMarked.Add(new PageSpec(path, oldKey, i, i, 0,
                    ((vm.Rotation % 360) + 360) % 360,
                    vm.BaseLogicalWidth, vm.BaseLogicalHeight,
                    AnnotationDatabase.SerializeStrokes(vm.Strokes)));
            }

            // 先算下落点在哪一页，_pages 现在还是旧的
            int anchor = _cachedPageIndex >= 0 ? _cachedPageIndex : 0;
            // The anchor is clamped to the last old page. With oldCount 0, Math.Max(0, -1) gives
            // 0.
            int newCachedPage = PageEditService.NearestSurviving(map, Math.Min(anchor, Math.Max(0, oldCount - 1)));

            // 应用期间关掉所有自动保存
            _pageEditRunning = true;
            var temp = path + ".pageedit.tmp";
            var createdRecycleFiles = new List<string>();
            bool replaced = false;

            try
            {
                // 第一步：在线程里生成新 PDF、算好所有要写库的数据
                manager.SetBusy(Loc.T("正在生成新的 PDF…"));
                var edit = new PageEditState
                {
                    path = path, temp = temp, specs = specs, embeddedOutline = embeddedOutline, oldCount = oldCount,
                    deletedMarked = deletedMarked, createdRecycleFiles = createdRecycleFiles, db = db, oldKey = oldKey,
                    customOutlineJson = customOutlineJson, genSettingsJson = genSettingsJson,
                    consumedIds = consumedIds, changes = changes, map = map,
                };
                // All PageEditState fields are set above because this worker-thread step and the
                // later ones read them from this one object.
                var built = await Task.Run(edit.BuildEditedDocument);

                manager.SetBusy(Loc.T("正在替换文件…"));
                await manager.ReleaseFilesAsync();
                // 锁放掉之后再停后台
                _searchCts?.Cancel();
                try { _ocrManager?.Stop(ServiceStopWaitMs); } catch (Exception ex) { WriteLog("停止 OCR 失败: " + ex.Message); }
                try { _translationManager?.Stop(ServiceStopWaitMs); } catch (Exception ex) { WriteLog("停止翻译失败: " + ex.Message); }
                // The document handle is disposed so the original file is no longer held open
                // while it is replaced.
                _pdfDocument.Dispose();
                _pdfDocument = null;

                // 复制+改名是文件传输，整份 PDF 能出几百 MB，放线程里
                var (replaceOk, replaceErr, backupTemp) = await Task.Run(edit.ReplaceOriginalFile);
                if (!replaceOk)
                {
                    // 换名失败（文件被别的程序占着）：原文件没动，文档句柄已经放掉了，
                    // 重开一次
                    ReopenAfterFailedReplace(path);
                    // The catch below sees this with replaced still false, so the temp file and
                    // any new recycle files are removed.
                    throw new IOException(Loc.F("替换原文件失败：{0}", replaceErr));
                }
                // From this point an error reports that the file was already updated, and temp and
                // recycle files are left in place.
                replaced = true;

                string recycleMsg = RecycleBackup(backupTemp);

                // 第二步：换好文件之后再迁移标记/OCR/学习记录
                manager.SetBusy(Loc.T("正在整理标记、OCR 与学习记录…"));
                // 迁移成没成看后台那一步的结果
                var migration = new PageEditMigration { built = built, edit = edit };
                var warnings = await Task.Run(migration.MigrateDocumentData);
                // 回收区页的源文件已经并进新文件，删掉
                if (migration.marksMigrated)
                    foreach (var src in inFileItemIds)
                        try { if (File.Exists(src)) File.Delete(src); } catch { }

                // 第三步：记下新文件的落点页，关掉页面管理
                _pageStateManager.UpdateLastPage(path, newCachedPage, 0);
                await manager.CloseAsync();

                // 第四步：重开新文件。旧实例的内存状态先清空
                _pages.Clear();
                // The hash and path are nulled and the running flag is cleared before LoadPdf, so
                // the reload treats the file as newly opened.
                _currentFileHash = null;
                _currentPdfPath = null;
                _annotationsDirty = false;
                _pageEditRunning = false;
                LoadPdf(path);

                // Inserted slots have a negative OriginalIndex. For example, with 10 old pages and
                // 9 specs of which 8 are originals, the result is 2 deleted and 1 inserted.
                int deleted = oldCount - specs.Count(s => s.OriginalIndex >= 0);
                int inserted = specs.Count(s => s.OriginalIndex < 0);
                var parts = new List<string> { Loc.F("已应用：现在共 {0} 页", specs.Count) };
                if (deleted > 0) parts.Add(Loc.F("删除 {0} 页", deleted));
                if (inserted > 0) parts.Add(Loc.F("插入 {0} 页", inserted));
                if (built.Recycled.Count > 0) parts.Add(Loc.F("{0} 页带标记的已进回收区", built.Recycled.Count));
                var msg = string.Join("，", parts) + "。" + recycleMsg;
                if (warnings.Count > 0)
                    ThemedMessageBox.Show(this,
                        msg + Loc.T("\n\n但有部分记录没能带到新文件：\n")
                            + string.Join("\n", warnings) + Loc.T("\n\n详情见 debug.log。"),
                        Loc.T("页面管理"), MessageBoxButton.OK, MessageBoxImage.Warning);
                else
                    Toast.Success(msg);
                WriteLog("[页面管理] " + msg);
            }
            catch (Exception ex)
            {
                // The full exception, including its stack trace, goes to the log, while the dialog
                // shows only its message.
                WriteLog($"[页面管理] 应用失败: {ex}");
                // The original file is untouched in this case, so only this run's temp output and
                // recycle files are deleted.
                if (!replaced)
                {
                    // 文件没换成时清掉残留的临时文件和回收文件
                    try { if (File.Exists(temp)) File.Delete(temp); } catch { }
                    foreach (var f in createdRecycleFiles)
                        try { if (File.Exists(f)) File.Delete(f); } catch { }
                }
                manager.SetBusy(null);
                // There are three wordings. The first is for when the file was already replaced,
                // and the second is for FileChangedOutsideException, which asks the user to reopen
                // the file and redo the edit. The third is for other failures and leaves the
                // manager's edits available to retry.
                ThemedMessageBox.Show(this,
                    replaced
                        ? Loc.F("应用过程中出错：{0}\n\n文件已经更新，详情见 debug.log。", ex.Message)
                        : ex is FileChangedOutsideException
                            ? Loc.F("应用失败：{0}\n\n原文件和标记都没有改动。请退出页面管理、重新打开这个文件，再重做这次的修改。", ex.Message)
                            : Loc.F("应用失败：{0}\n\n原文件和标记都没有改动，页面管理里的修改还在，可以重试。", ex.Message),
                    Loc.T("页面管理"), MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // This resets the flag on every exit path, including failures before the try
                // block's first await and errors thrown from the catch.
                _pageEditRunning = false;
            }
        }
    }
}
