/*
 * Applies the page manager's edits to the open PDF. The slot list is snapshotted into page specs
 * and turned into an old-to-new page map, and the outlines, outline-generation settings and change
 * records are remapped before any file is touched. A background task writes the new PDF to a temp
 * file, hashes it and files deleted pages that carry strokes into the recycle area. The open
 * document is then released and the temp file replaces the original. Marks, learning records,
 * survey data and reading-status files move from the old hash to the new one, and the PDF reloads.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using PdfAnnotator.PageEdit;

namespace PdfAnnotator;

public partial class MainWindow
{
    private async Task ApplyPageEditAsync()
    {
        // Returns without doing anything if an edit is already running or the page manager is
        // closed.
        if (_pageEditRunning || !PageManager.IsOpen) return;
        if (_pdfDocument == null || _annotationDb == null || string.IsNullOrEmpty(_currentPdfPath) || string.IsNullOrEmpty(_currentFileHash))
            return;
        var view = PageManager;
        // Materialized here, so every later step works on the same fixed list of specs.
        var specs = view.Slots.Select(PageSpec.From).ToList();
        if (specs.Count == 0) return;

        var path = _currentPdfPath!;
        var oldKey = _currentFileHash!;
        var oldCount = _pages.Count;
        var db = _annotationDb;
        var consumedIds = view.ConsumedRecycleIds.ToList();

        // Slots with a positive RecycleId come from recycle files, and their source paths are
        // collected for deletion once marks have migrated.
        var sources = view.Slots.Where(s => s.RecycleId > 0).Select(s => s.SourcePath).Distinct().ToList();
        // map[i] holds the new index of old page i, and a negative value means the page was
        // deleted.
        var map = PageEditService.BuildOldToNew(oldCount, specs);

        string? embeddedOutline = null;
        try
        {
            // If reading the outline fails, embeddedOutline stays null and the new file is written
            // without rewriting bookmarks.
            var nodes = _pdfDocument.GetOutline();
            if (nodes.Count > 0) embeddedOutline = PageEditService.RemapOutline(nodes, map);
        }
        catch (Exception ex) { WriteLog("[页面管理] 读取内嵌大纲失败（书签不重写）: " + ex.Message); }

        string? customOutlineJson = null;
        try
        {
            // Each remap sits in its own try, so one failure leaves only its own value empty and
            // the other steps still run.
            var oldOutline = db.LoadOutline(oldKey);
            if (oldOutline != null)
                customOutlineJson = OutlineJson.Serialize(PageEditService.RemapOutline(OutlineJson.Deserialize(oldOutline), map));
        }
        catch (Exception ex) { WriteLog("[页面管理] 重映射已编辑的大纲失败: " + ex.Message); }

        string? genSettingsJson = null;
        try { genSettingsJson = PageEditService.RemapGenSettings(db.LoadOutlineGenSettings(oldKey), map); }
        catch (Exception ex) { WriteLog("[页面管理] 重映射大纲生成条件失败: " + ex.Message); }

        var changes = new List<PageChange>();
        try { changes.AddRange(PageEditService.RemapChanges(db.GetPageChanges(oldKey), map)); }
        catch (Exception ex) { WriteLog("[页面管理] 读取旧的变动记录失败: " + ex.Message); }
        // Old change records are remapped first, and the changes made by this edit are appended
        // after them.
        changes.AddRange(PageEditService.ComputeChanges(oldCount, specs, map));

        var deletedMarked = new List<PageSpec>();
        // Deleted pages with strokes are kept as recycle specs, with rotation normalized to 0–359;
        // for example, -90 gives (-90 % 360 + 360) % 360 = 270.
        for (var i = 0; i < oldCount; i++)
        {
            if (map[i] >= 0) continue;
            var page = _pages[i];
            if (page.Strokes.Count == 0) continue;
            deletedMarked.Add(new PageSpec(path, oldKey, i, i, 0,
                (page.Rotation % 360 + 360) % 360, page.BaseLogicalWidth, page.BaseLogicalHeight,
                AnnotationDatabase.SerializeStrokes(page.Strokes)));
        }

        var current = _cachedPageIndex >= 0 ? _cachedPageIndex : 0;
        // The current index is clamped to the last old page, and the nearest page that survives
        // the edit is later saved as the page to reopen.
        var nearest = PageEditService.NearestSurviving(map, Math.Min(current, Math.Max(0, oldCount - 1)));

        // The flag is set before the first await, so a second call during the edit returns at the
        // guard.
        _pageEditRunning = true;
        var temp = path + ".pageedit.tmp";
        var createdRecycleFiles = new List<string>();
        var replacedFile = false;
        try
        {
            view.SetBusy(Localization.Loc.T("正在生成新的 PDF"));
            var built = await Task.Run(() =>
            {
                // Returns the per-page OCR data, the hash of the temp file (used as the new key)
                // and the created recycle items.
                var pageOcr = PageEditService.Execute(path, specs, temp, embeddedOutline);
                var newKey = AnnotationDatabase.ComputeFileHash(temp);
                var recycled = new List<PageRecycleItem>();
                foreach (var spec in deletedMarked)
                {
                    var recycleId = db.AddRecycle(spec);
                    // A non-positive id means no recycle entry was created, so the page is
                    // skipped.
                    if (recycleId <= 0) continue;
                    // Recorded so the catch block can delete these files if the original is never
                    // replaced.
                    createdRecycleFiles.Add(RecycleDir.RecycleFilePath(path, recycleId));
                    recycled.Add(db.GetRecycleItem(recycleId));
                }
                return (pageOcr, newKey, recycled);
            });

            view.SetBusy(Localization.Loc.T("正在替换文件"));
            // The file handles are released, search, OCR and translation are stopped, and the
            // document is disposed before the file on disk is swapped.
            await view.ReleaseFilesAsync();
            _searchCts?.Cancel();
            try { _ocrManager?.Stop(ServiceStopWaitMs); } catch (Exception ex) { WriteLog("停止 OCR 失败: " + ex.Message); }
            try { _translationManager?.Stop(ServiceStopWaitMs); } catch (Exception ex) { WriteLog("停止翻译失败: " + ex.Message); }
            _pdfDocument.Dispose();
            _pdfDocument = null;

            // Replacement errors are returned as a tuple rather than thrown, so the old file can
            // be reopened on this thread before raising.
            var replaceResult = await Task.Run(() =>
            {
                try
                {
                    var backup = path + ".pageedit.bak";
                    if (File.Exists(path))
                    {
                        // When the original exists, File.Replace swaps the temp file in and keeps
                        // the old contents as the .pageedit.bak backup.
                        File.Replace(temp, path, backup);
                        return (true, "", backup);
                    }
                    File.Move(temp, path);
                    return (true, "", "");
                }
                catch (Exception ex)
                {
                    return (false, ex.Message, "");
                }
            });
            // On failure, replacedFile is still false, so the catch block removes the temp file
            // and the new recycle files.
            if (!replaceResult.Item1)
            {
                ReopenAfterFailedReplace(path);
                throw new IOException(Localization.Loc.F("替换原文件失败：{0}", replaceResult.Item2));
            }
            replacedFile = true;
            // Receives the backup path, which is empty when there was no original to back up; its
            // returned text is appended to the summary.
            var recycled = RecycleBackup(replaceResult.Item3);

            view.SetBusy(Localization.Loc.T("正在整理标记、OCR 与学习记录"));
            var marksMigrated = false;
            // The file is already replaced, so migration failures are collected as messages
            // instead of aborting.
            var extraErrors = await Task.Run(() =>
            {
                var errors = new List<string>();
                var newKey = built.Item2;

                try
                {
                    db.ReplaceFileData(oldKey, newKey, path, map, built.Item1, customOutlineJson, genSettingsJson, changes, consumedIds);
                    marksMigrated = true;
                }
                catch (Exception ex) { errors.Add(Localization.Loc.F("{0} 的标记：{1}", Path.GetFileName(path), ex.Message)); }

                try
                {
                    new AppDbContext().RemapPages(oldKey, newKey, map);
                }
                catch (Exception ex) { errors.Add(Localization.Loc.T("学习库中对应上的记录：") + ex.Message); }

                try
                {
                    SurveyMigration.MigrateAfterReorder(oldKey, map, oldCount, path);
                    DbBackup.AfterCommand("页面管理");
                }
                catch (Exception ex) { errors.Add(Localization.Loc.T("反馈调查记录：") + ex.Message); }

                try
                {
                    var aiDir = AppDataUtil.AiClientsDir();
                    Directory.CreateDirectory(aiDir);
                    // A reading-status file is rewritten only when remapping changed its text, and
                    // failures on single files are ignored.
                    foreach (var file in new DirectoryInfo(aiDir).GetFiles("*.json"))
                    {
                        try
                        {
                            var text = File.ReadAllText(file.FullName, Encoding.UTF8);
                            var remapped = PageEditService.RemapReadStatus(text, oldKey, map, path, newKey);
                            if (remapped != text) File.WriteAllText(file.FullName, remapped, Encoding.UTF8);
                        }
                        catch { }
                    }
                }
                catch (Exception ex) { errors.Add(Localization.Loc.T("阅读连接的已读范围：") + ex.Message); }

                return errors;
            });

            // Recycle source files are deleted only after the marks have migrated, so a failed
            // migration leaves them in place.
            if (marksMigrated)
            {
                foreach (var source in sources)
                {
                    try { if (File.Exists(source)) File.Delete(source); } catch { }
                }
            }

            _pageStateManager.UpdateLastPage(path, nearest, 0d);

            await view.CloseAsync();
            // Page state is cleared and the flag reset before LoadPdf opens the path as a fresh
            // document.
            _pages.Clear();
            _currentFileHash = null;
            _currentPdfPath = null;
            _annotationsDirty = false;
            _pageEditRunning = false;
            LoadPdf(path);

            // For example, with 10 old pages, 7 kept and 2 inserted, 3 pages were deleted, 2
            // inserted and 9 remain.
            var deletedPages = oldCount - specs.Count(s => s.OriginalIndex >= 0);
            var insertedPages = specs.Count(s => s.OriginalIndex < 0);
            var parts = new List<string> { Localization.Loc.F("已应用：现在共 {0} 页", specs.Count) };
            if (deletedPages > 0) parts.Add(Localization.Loc.F("删除 {0} 页", deletedPages));
            if (insertedPages > 0) parts.Add(Localization.Loc.F("插入 {0} 页", insertedPages));
            if (built.Item3.Count > 0) parts.Add(Localization.Loc.F("{0} 页带标记的已进回收区", built.Item3.Count));
            var summary = string.Join("，", parts) + "。" + recycled;

            // If any migration step failed, a warning dialog lists the failures; otherwise a
            // success toast is shown.
            if (extraErrors.Count > 0)
                ThemedMessageBox.Show(this, summary + Localization.Loc.T("\n\n但有部分记录没能带到新文件：\n") + string.Join("\n", extraErrors)
                    + Localization.Loc.T("\n\n详情见 debug.log。"), Localization.Loc.T("页面管理"),
                    MessageBoxButton.OK, MessageBoxImage.Warning);
            else Toast.Success(Localization.Loc.F("已应用，共 {0} 页", specs.Count));

            WriteLog("[页面管理] " + summary);
        }
        catch (Exception ex)
        {
            WriteLog($"[页面管理] 应用失败: {ex}");
            // Cleanup happens only while the original is untouched; after replacement, the recycle
            // files belong to the new file.
            if (!replacedFile)
            {
                try { if (File.Exists(temp)) File.Delete(temp); } catch { }
                foreach (var f in createdRecycleFiles)
                    try { if (File.Exists(f)) File.Delete(f); } catch { }
            }
            view.SetBusy(null);
            // Three messages cover an error after replacement, an outside change to the file, and
            // any other failure, where the page manager's edits are kept for a retry.
            ThemedMessageBox.Show(this, replacedFile
                    ? Localization.Loc.F("应用过程中出错：{0}\n\n文件已经更新，详情见 debug.log。", ex.Message)
                    : ex is FileChangedOutsideException
                        ? Localization.Loc.F("应用失败：{0}\n\n原文件和标记均未改动。请退出页面管理并重新打开文件后重试。", ex.Message)
                        : Localization.Loc.F("应用失败：{0}\n\n原文件和标记均未改动，页面管理中的修改已保留，可重试。", ex.Message),
                Localization.Loc.T("页面管理"), MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            // Runs on every path, including early failures, so later edits are not blocked.
            _pageEditRunning = false;
        }
    }
}
