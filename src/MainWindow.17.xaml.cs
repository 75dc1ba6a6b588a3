using System;
using System.IO;
using System.Linq;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Ink;
using System.Windows.Media.Effects;
using Microsoft.Win32;
using PdfAnnotator.Annotations;
using PdfAnnotator.Controls;
using PdfAnnotator.Forms;
using PdfAnnotator.Licensing;
using PdfAnnotator.Localization;
using PdfAnnotator.PageEdit;
using MediaBrushes = System.Windows.Media.Brushes;
using MediaColor = System.Windows.Media.Color;
using MediaColors = System.Windows.Media.Colors;
using MessageBox = System.Windows.MessageBox;
using PdfAnnotator.ObjectEdit;

namespace PdfAnnotator;

public partial class MainWindow
{
#if REPEAT // PageSaveResult: built from MainWindow.Marks.cs
    private enum PageSaveResult
    {
        Failed,
        Nothing,
        Saved
    }
#endif

    /// <summary>
    /// Swaps an already written temp file in for the document, moves its stored records to a new
    /// key, then reopens it. On a failed swap the temp is deleted and the original is reopened
    /// unchanged.
    /// </summary>
    private async Task ReplaceFileAndReloadAsync(string temp, string path, string backupLabel, string title,
        IReadOnlyCollection<int> modified, string summary)
    {
        string oldKey = _currentFileHash;
        int pageCount = _pages.Count;
        // Clamped so a negative cached index is stored as page 0.
        int lastPage = Math.Max(0, _cachedPageIndex);
        var db = _annotationDb;

        _searchCts?.Cancel();
        try { _ocrManager?.Stop(ServiceStopWaitMs); }
        catch (Exception ex) { WriteLog($"停止 OCR 失败: {ex.Message}"); }
        try { _translationManager?.Stop(ServiceStopWaitMs); }
        catch (Exception ex) { WriteLog($"停止翻译失败: {ex.Message}"); }

        // 放开文件，替换原文件。若无法替换，旧文件保持不动。
        _pdfDocument?.Dispose();
        // Disposed and nulled before the swap, since the replace works on the file this document
        // has open.
        _pdfDocument = null;

        (bool replaced, string error, string oldBackup) = await Task.Run(() =>
            FileReplacement.Replace(temp, path, backupLabel));
        if (!replaced)
        {
            try
            {
                if (File.Exists(temp))
                    File.Delete(temp);
            }
            catch
            {
            }
            ReopenAfterFailedReplace(path);
            ThemedMessageBox.Show(this,
                Loc.F("替换原文件失败：{0}\n\n原文件没有改动。", error),
                title, MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }

        // The backup is recycled only after a successful swap; the failure path returns before
        // this.
        string recycled = RecycleBackup(oldBackup);

        var lost = await Task.Run(() =>
        {
            var failures = new List<string>();
            try
            {
                // The new key is the file length plus the UTC ticks in hex, e.g. 2048 bytes at
                // tick 255 gives "2048|ff".
                string newKey = new FileInfo(path).Length.ToString() + "|" +
                                DateTime.UtcNow.Ticks.ToString("x");
                db.ReassignFile(oldKey, newKey);
                foreach (int page in modified)
                {
                    // Pages at or beyond the old page count are not marked stale.
                    if (page < pageCount)
                        db.MarkSearchIndexStale(newKey, page, 1);
                }
            }
            catch (Exception ex)
            {
                failures.Add(ex.Message);
            }
            return failures;
        });

        // Saved while path is still set; the old key and path are cleared next because the records
        // now live under the new key.
        _pageStateManager.UpdateLastPage(path, lastPage, 0d);
        _pages.Clear();
        _currentFileHash = null;
        _currentPdfPath = null;
        _annotationsDirty = false;
        LoadPdf(path);

        string message = summary + "。" + recycled;
        WriteLog($"[{title}] {message}");
        if (lost.Count > 0)
        {
            ThemedMessageBox.Show(this,
                message + Loc.T("\n\n但有部分记录没能带到新文件：\n") + string.Join("\n", lost) + Loc.T("\n\n详情见 debug.log。"),
                title, MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        else
        {
            Toast.Success(summary, null, null);
        }
    }

    /// <summary>
    /// Writes object edits, rotations and form fills as a chain of temp files, so each stage reads
    /// the previous stage's output. Then it swaps the last one in. `quiet` suppresses dialogs and
    /// toasts, and `reload` decides whether the file is reopened.
    /// </summary>
    private async Task<PageSaveResult> SavePageEditsAsync(bool restoreTool, bool quiet = false, bool reload = true)
    {
        // A second call while a save is running reports Failed rather than waiting.
        if (_pageSaveRunning)
            return PageSaveResult.Failed;

        // Pending text, text-box and form edits are committed first so the dirty checks below see
        // them.
        ObjectEditLayer.CommitAllTextEdits();
        TextBoxLayer.CommitAll();
        FormFieldLayer.CommitAll();

        var session = ObjectEditSession.Current;
        bool hasObjectEdits = session?.IsDirty == true;
        int pendingRotations = PendingRotationCount;
        bool ownedFill = HasPendingFormFills;
        // With nothing pending, the edit session is still ended and this counts as Nothing, even
        // with no document open.
        if (!hasObjectEdits && pendingRotations == 0 && !ownedFill)
        {
            if (session is not null)
                EndObjectEdit(restoreTool);
            return PageSaveResult.Nothing;
        }
        if (_adCleanRunning || _pageEditRunning
            || _pdfDocument is null || _annotationDb is null
            || string.IsNullOrEmpty(_currentPdfPath) || string.IsNullOrEmpty(_currentFileHash))
            return PageSaveResult.Failed;
        // Sessions holding only signatures skip the confirmation gate.
        var gate = hasObjectEdits && !session.OnlySignatures
            ? SaveGate.Ask("object_edit", this) : SaveGate.Mode.Proceed;
        if (gate == SaveGate.Mode.Cancel)
            return PageSaveResult.Failed;

        // 先落盘现有标注，再让写入读取最新内容。
        SaveAnnotations(background: false);

        string path = _currentPdfPath;
        string oldKey = _currentFileHash;
        var db = _annotationDb;
        int count = _pages.Count;

        var specs = new List<PageSpec>(count);
        for (int i = 0; i < count; i++)
        {
            var page = _pages[i];
            specs.Add(new PageSpec(
                path,
                oldKey,
                i,
                i,
                0,
                pendingRotations > 0 ? NormalizeRotation(page.Rotation) : 0,
                page.BaseLogicalWidth,
                page.BaseLogicalHeight,
                page.Strokes.Count > 0 ? AnnotationDatabase.SerializeStrokes(page.Strokes) : null));
        }
        // 先读出大纲与变动记录，文件替换后再迁到新主键下；读取失败只丢这部分，不会动到页面。
        string? outlineJson = null;
        string? genSettingsJson = null;
        var changes = new List<PageChange>();
        try
        {
            outlineJson = db.LoadOutline(oldKey);
            genSettingsJson = db.LoadOutlineGenSettings(oldKey);
            changes = db.GetPageChanges(oldKey);
        }
        catch (Exception ex)
        {
            WriteLog($"[保存页面修改] 读取大纲 / 变动记录失败: {ex.Message}");
        }

        // The busy flags are set only after every early return above, so those returns need no
        // cleanup. Returns inside the try are reset by the finally.
        _pageSaveRunning = true;
        _objectEditSaving = true;
        UpdateObjectEditBar();
        var oldCursor = Mouse.OverrideCursor;
        Mouse.OverrideCursor = Cursors.Wait;
        // 分阶段计时，便于一眼看出瓶颈在哪。
        var phase = Stopwatch.StartNew();
        var timings = new List<string>();
        void Mark(string name)
        {
            timings.Add($"{name} {phase.Elapsed.TotalSeconds:F1}秒");
            phase.Restart();
        }
        string tempEdit = path + ".objedit.tmp";
        string tempRot = path + ".rotate.tmp";
        string tempForms = path + ".form.tmp";
        bool pageEditApplied = false;
        bool rotationWritten = false;
        bool formsWritten = false;
        bool backupLocked = false;
        bool fileReplaced = false;
        int formCount = 0;
        var applied = new List<int>();
        try
        {
            if (hasObjectEdits)
            {
                // 写改动要克隆整份文档，大文件上耗时较长，放到后台线程，不占界面主线程。
                // 快照在主线程取好。
                var edits = session.SnapshotEdits();
                var skipped = await Task.Run(() => session.WriteCloneTo(
                    tempEdit, edits, _ocrPipeline?.AnalysisQueue, _pdfDocument));

                // Only pages whose edit is not an identity and was not skipped count as applied,
                // in ascending page order.
                applied = edits.Keys.Where(page => !edits[page].IsIdentity && !skipped.Contains(page)).OrderBy(p => p).ToList();
                Mark("写编辑");

                // If every edited page was skipped, nothing is swapped in. The finally deletes the
                // temp file.
                if (applied.Count == 0)
                {
                    ThemedMessageBox.Show(this,
                        Loc.F("第 {0} 页排版较复杂，为保证页面完整未保存修改，原文件未改动。", PageList(skipped)),
                        Loc.T("编辑对象"), MessageBoxButton.OK, MessageBoxImage.Warning);
                    return PageSaveResult.Failed;
                }
                if (skipped.Count > 0)
                {
                    if (ThemedMessageBox.Show(this, Loc.F("第 {0} 页排版较复杂，修改无法安全保存，将保持原样。\n\n是否保存其余 {1} 页？", PageList(skipped), applied.Count),
                            Loc.T("编辑对象"), MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                        return PageSaveResult.Failed;
                }
                pageEditApplied = true;
            }

            // 旋转只回写可证明安全的页。不可回写时丢弃旋转状态并继续保存其它修改，
            // 这样既不会生成旋转失真的文件，也不会把表单等内容截掉。
            if (pendingRotations > 0)
            {
                // Rotations build on the edited copy when there is one, so object edits are not
                // lost.
                string rotationSource = pageEditApplied ? tempEdit : path;
                try
                {
                    await Task.Run(() => PageOperations.WriteRotationsTo(
                        rotationSource, tempRot, specs, _ocrPipeline?.AnalysisQueue, _pdfDocument));
                    rotationWritten = true;
                }
                catch (RotationNotWritableException ex)
                {
                    SkipRotationWrite(path, ex.Message, quiet);
                    // If the rotations were the only change, the save ends as Nothing.
                    if (!pageEditApplied && !ownedFill)
                        return PageSaveResult.Nothing;
                }
            }
            // 旋转没有写进文件时，各页只保留文档尺寸规范化，绝不能再把旋转写进最终文件。
            if (!rotationWritten)
                specs = specs.Select(spec => spec with { TotalRotation = 0 }).ToList();
            if (pendingRotations > 0)
                Mark("写旋转");

            if (ownedFill)
            {
                // Form fills read the latest stage: rotated, else edited, else the original.
                string fillSource = rotationWritten ? tempRot : pageEditApplied ? tempEdit : path;
                formCount = await WriteFormFillsAsync(fillSource, tempForms);
                formsWritten = true;
                Mark("写表单");
            }

            // The tempEdit fallback is reached only when object edits were applied. Every other
            // combination either wrote forms or rotations or has already returned.
            string finalTemp = formsWritten ? tempForms
                : rotationWritten ? tempRot : tempEdit;
            if (pageEditApplied)
                await Task.Run(() => StampWatermarkIfOwed(finalTemp));
            (List<(int Page, byte[] Content)> rotatedStrokes, string newKey) = await Task.Run(() =>
            {
                    // The key is taken from finalTemp's length before the swap. That is the same
                    // length the file at path has afterward.
                    var strokes = ReadRotationMigrations(path, specs);
                    string key = new FileInfo(finalTemp).Length.ToString() + "|" +
                                 DateTime.UtcNow.Ticks.ToString("x");
                    return (strokes, key);
                });
            Mark("水印/主键");

            // The saving flag is lowered only while EndObjectEdit runs and is raised again before
            // the file is released.
            _objectEditSaving = false;
            if (ObjectEditSession.Current is not null)
                EndObjectEdit(restoreTool);
            _objectEditSaving = true;

            // 停掉检索、OCR 与翻译，再放开文件。
            _searchCts?.Cancel();
            try { _ocrManager?.Stop(ServiceStopWaitMs); }
            catch (Exception ex) { WriteLog($"停止 OCR 失败: {ex.Message}"); }
            try { _translationManager?.Stop(ServiceStopWaitMs); }
            catch (Exception ex) { WriteLog($"停止翻译失败: {ex.Message}"); }

            // 放开文件，替换原文件。若新文件打不开 / 无法替换，旧文件保持不动。
            _pdfDocument?.Dispose();
            _pdfDocument = null;
            // From here the document is closed, so the catch must reopen the original.
            backupLocked = true;
            Mark("放开文件");

            // More than one written stage gets the general label; e.g. edits plus forms is 2.
            string backupLabel = (pageEditApplied ? 1 : 0) + (rotationWritten ? 1 : 0) + (formsWritten ? 1 : 0) > 1
                ? Loc.T("修改页面前") : pageEditApplied ? Loc.T("编辑对象前") : rotationWritten ? Loc.T("旋转前") : Loc.T("填表前");
            (bool replaced, string error, string oldBackup) = await Task.Run(() =>
                FileReplacement.Replace(finalTemp, path, backupLabel));
            if (!replaced)
            {
                ReopenAfterFailedReplace(path);
                // Already reopened, so the catch will not reopen it a second time.
                backupLocked = false;
                if (!quiet)
                    ThemedMessageBox.Show(this,
                        Loc.F("替换原文件失败：{0}\n\n原文件没有改动。", error),
                        Loc.T("保存修改"), MessageBoxButton.OK, MessageBoxImage.Error);
                return PageSaveResult.Failed;
            }
            // From here on, any exception is reported as Saved, because the new file is in place.
            fileReplaced = true;
            Mark("替换");

            // 把旧文件放进回收站这层兜底：用户可以反悔，误操作有救。
            string recycled = RecycleBackup(oldBackup);
            Mark("回收站");

            // 页序没有变化，记录按原页号迁到新主键下；迁不过去的逐项记下。
            int[] identity = Enumerable.Range(0, count).ToArray();
            // Each record kind is migrated in its own try, so one failure does not stop the others
            // and each is reported separately.
            var lost = await Task.Run(() =>
            {
                var failures = new List<string>();
                try
                {
                    db.ReassignFile(oldKey, newKey);
                }
                catch (Exception ex)
                {
                    failures.Add($"标注: {ex.Message}");
                }
                try
                {
                    foreach (var item in rotatedStrokes)
                        db.SaveStrokes(newKey, item.Page, item.Content);
                }
                catch (Exception ex)
                {
                    failures.Add($"笔迹: {ex.Message}");
                }
                try
                {
                    if (outlineJson is not null)
                        db.SaveOutline(newKey, PageOperations.Remap(outlineJson, identity));
                    if (genSettingsJson is not null)
                        db.SaveOutlineGenSettings(newKey, genSettingsJson);
                }
                catch (Exception ex)
                {
                    failures.Add($"大纲: {ex.Message}");
                }
                try
                {
                    foreach (var change in PageOperations.RemapChanges(changes, identity))
                        db.RecordPageChange(newKey, change.OldPage, change.NewPage, change.Step);
                }
                catch (Exception ex)
                {
                    failures.Add($"变动记录: {ex.Message}");
                }
                return failures;
            });
            Mark("数据换主键");

            var summary = new List<string>();
            if (pageEditApplied)
                summary.Add(Loc.F("已保存第 {0} 页的对象修改。", PageList(applied)));
            if (rotationWritten)
                summary.Add(Loc.F("已将 {0} 页的旋转保存到文件。", pendingRotations));
            if (formsWritten)
                summary.Add(Loc.F("已将 {0} 项表单内容保存到文件。", formCount));
            string message = string.Concat(summary) + recycled;
            WriteLog($"[保存页面修改] {System.IO.Path.GetFileName(path)}: {message}");

            if (lost.Count > 0)
            {
                WriteLog($"[保存页面修改] 部分记录没带到新文件: {string.Join("; ", lost)}");
                if (!quiet)
                    ThemedMessageBox.Show(this,
                        message + Loc.T("\n\n但有部分记录没能带到新文件：\n") + string.Join("\n", lost) + Loc.T("\n\n详情见 debug.log。"),
                        Loc.T("保存修改"), MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            else if (!quiet)
            {
                Toast.Success(Loc.T("已保存修改"), null, null);
            }
            return PageSaveResult.Saved;
        }
        catch (Exception ex)
        {
            WriteLog($"[保存页面修改] 失败: {ex}");
            // 替换成功后的任何异常都发生在新文件就位之后，此时按已保存处理。
            if (fileReplaced)
                return PageSaveResult.Saved;
            if (backupLocked)
                ReopenAfterFailedReplace(path);
            if (!quiet)
                ThemedMessageBox.Show(this,
                    Loc.F("保存失败：{0}\n\n原文件没有改动。", ex.Message),
                    Loc.T("保存修改"), MessageBoxButton.OK, MessageBoxImage.Error);
            return PageSaveResult.Failed;
        }
        finally
        {
            // All three temps are deleted on every outcome; after a successful swap they are no
            // longer needed.
            TryDeleteFile(tempEdit);
            TryDeleteFile(tempRot);
            TryDeleteFile(tempForms);
            _pageSaveRunning = false;
            _objectEditSaving = false;
            Mouse.OverrideCursor = oldCursor;
            // Only after a successful swap is the document state for this path dropped and, if
            // requested, reloaded.
            if (fileReplaced)
            {
                // 文件确已换上新页面：原文件路径上的文档/搜索/页布局对应旧内容。
                ForgetDocumentAfterReplace(path);
                if (reload)
                    LoadPdf(path);
                if (reload)
                    Mark("重新打开");
            }
            UpdateObjectEditBar();
            // Timings are logged only if at least one phase was reached.
            if (timings.Count > 0)
                WriteLog($"[保存页面修改] 用时：{string.Join("，", timings)}（{count} 页）");
        }
    }
}
