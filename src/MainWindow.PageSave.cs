using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using System.Windows.Media.TextFormatting;
using Microsoft.Win32;

using PdfAnnotator.Licensing;
using PdfAnnotator.Localization;
using PdfAnnotator.ObjectEdit;
using PdfAnnotator.Settings;

namespace PdfAnnotator
{
    public partial class MainWindow : Window
    {
        // ==================== 保存页面修改 ====================
        // 把改动写回原 PDF 文件(原地覆盖),保留现有标注数据库。

#if REPEAT // PageSaveResult: built from MainWindow.Marks.cs
        private enum PageSaveResult { Saved, Nothing, Failed }
#endif

        private async Task<PageSaveResult> SavePageChangesAsync(bool restoreTool, bool quiet = false, bool reload = false)
        {
            // A save already in progress makes a second call fail at once rather than run two
            // writes to the same file.
            if (_pageSaveRunning) return PageSaveResult.Failed;

            // 先把还开着的文字框落到编辑记录里,再看有没有改动——只改了文字没动对象也能保存
            ObjectEditLayer.CommitAllTextEdits();
            PdfAnnotator.Annotations.TextBoxLayer.CommitAll();
            PdfAnnotator.Forms.FormFieldLayer.CommitAll();

            var session = ObjectEditSession.Current;
            bool objDirty = session?.IsDirty == true;
            int rotatedCount = PendingRotationCount;
            bool ownedFill = HasPendingFormFills;

            // Checked after the commits above, so a change made only in a text box still counts as
            // dirty.
            if (!objDirty && rotatedCount == 0 && !ownedFill)
            {
                if (session != null) EndObjectEdit(restoreTool);     // 空转,顺手退出来
                return PageSaveResult.Nothing;
            }
            // Other file-rewriting work, or no open document, database, path or hash, makes the
            // save fail without touching anything.
            if (_adCleanRunning || _pageEditRunning || _pdfDocument == null
                || _annotationDb == null || string.IsNullOrEmpty(_currentPdfPath)
                || string.IsNullOrEmpty(_currentFileHash))
            {
                return PageSaveResult.Failed;
            }

            // The prompt is only shown for object edits; rotation alone saves without asking.
            SaveGate.Mode gate = objDirty && !session!.OnlySignatures ? SaveGate.Ask("object_edit", this) : SaveGate.Mode.Save;
            if (gate == SaveGate.Mode.Cancel) return PageSaveResult.Failed;

            // 保存修改是会落到原文件的操作,先把标注存一遍,以数据库为准
            SaveAnnotations(false, false);

            string path = _currentPdfPath;
            string oldKey = _currentFileHash;
            AnnotationDatabase db = _annotationDb;
            int count = _pages.Count;

            var specs = new List<PageEdit.PageSpec>(count);
            for (int i = 0; i < count; i++)
            {
                PdfPageViewModel vm = _pages[i];
                // Rotation is only carried when rotations are pending; strokes are serialized only
                // for pages that have any.
                specs.Add(new PageEdit.PageSpec(path, oldKey, i, i, 0,
                    rotatedCount > 0 ? NormalizeRotation(vm.Rotation) : 0,
                    vm.BaseLogicalWidth, vm.BaseLogicalHeight,
                    vm.Strokes.Count > 0 ? AnnotationDatabase.SerializeStrokes(vm.Strokes) : null));
            }

            // 大纲和「变动」记录都按内容指纹存着,内容一变就跟着没了——先读出来,
            // 写完再挂到新指纹上。读不出来就保持原样,不能因为读失败就删掉现有大纲。
            string? outlineJson = null;
            string? genSettingsJson = null;
            List<PageChange> changes = new();
            // A failed read leaves these empty and nothing is written under the new hash, so the
            // existing outline is never deleted just because it could not be read.
            try
            {
                outlineJson = db.LoadOutline(oldKey);
                genSettingsJson = db.LoadOutlineGenSettings(oldKey);
                changes = db.GetPageChanges(oldKey).ToList();
            }
            catch (Exception ex)
            {
                WriteLog($"[保存页面修改] 读取大纲 / 变动记录失败: {ex.Message}");
            }

            _pageSaveRunning = true;
            _objectEditSaving = true;             // OCR 在保存期间不要改 _pages
            UpdateObjectEditBar();
            Cursor oldCursor = Mouse.OverrideCursor;
            Mouse.OverrideCursor = Cursors.Wait;

            // Temp files sit beside the original; the finally block deletes both whatever the
            // outcome.
            string tempEdit = path + ".objedit.tmp";
            string tempRot = path + ".rotate.tmp";
            string tempForms = path + ".form.tmp";
            var state = new SavePagesState
            {
                timings = new List<string>(), clock = System.Diagnostics.Stopwatch.StartNew(),
                path = path, tempEdit = tempEdit, tempRot = tempRot, specs = specs, gate = gate,
                db = db, oldKey = oldKey, count = count, outlineJson = outlineJson,
                genSettingsJson = genSettingsJson, changes = changes, applied = new List<int>(),
            };
            var result = new SavePagesResult { state = state };
            bool formsWritten = false;
            int formCount = 0;
            bool objApplied = false;
            bool rotWritten = false;
            bool backedUp = false;
            bool replaced = false;
            List<int> applied = new();

            try
            {
                // 后台:先改页面再旋转。改过的页写进新文件,没动的照搬
                if (objDirty)
                {
                    var objectEdit = new ObjectEditState { edits = session!.SnapshotEdits(), result = result };
                    List<int> skipped = objectEdit.skipped = await Task.Run(objectEdit.ApplyObjectEdits);
                    var edits = objectEdit.edits;

                    // Only pages the applier accepted count as saved; they are sorted so the
                    // message lists them in page order, e.g. edits on 5 and 2 with 5 skipped gives
                    // [2].
                    applied = state.applied = edits.Keys.Where(objectEdit.IsNotSkipped).OrderBy(p => p).ToList();
                    state.RecordTiming("写编辑");
                    // If every edited page was skipped nothing is written and the original stays
                    // untouched.
                    if (applied.Count == 0)
                    {
                        ThemedMessageBox.Show(this,
                            Loc.F("第 {0} 页的排版比较复杂（对象和文字交织、带裁剪），为免改坏页面没有保存。原文件没有改动。",
                                PageList(skipped)),
                            Loc.T("编辑对象"), MessageBoxButton.OK, MessageBoxImage.Warning);
                        return PageSaveResult.Failed;
                    }
                    // Some pages skipped: the user must agree to save the rest, any answer but Yes
                    // cancels.
                    if (skipped.Count > 0 && ThemedMessageBox.Show(this,
                            Loc.F("第 {0} 页的排版比较复杂，这些页的修改没法安全保存，会保持原样。\n\n其余 {1} 页照常保存吗？",
                                PageList(skipped), applied.Count),
                            Loc.T("编辑对象"), MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                    {
                        return PageSaveResult.Failed;
                    }
                    objApplied = true;
                }

                if (rotatedCount > 0)
                {
                    // Rotation is applied on top of the object-edited copy when there is one, so
                    // both changes land in one final file; otherwise it reads the original.
                    string rotSource = objApplied ? tempEdit : path;
                    try
                    {
                        await Task.Run(new RotationSource { source = rotSource, result = result }.BuildRotatedPdf);
                        rotWritten = state.rotWritten = true;
                        state.RecordTiming("写旋转");
                    }
                    catch (PdfAnnotator.PageEdit.RotationNotWritableException rawEx)
                    {
                        // 换个编辑器保存的这种写法改不了真的角度。跳过文件里的旋转，
                        // 但身份照常：文字框的改动还是要落到新身份下, hash 还会换
                        SkipRotationWrite(path, rawEx.Message, quiet);
                        // With no object edits there is nothing else to write, so a skipped
                        // rotation ends the save with nothing changed on disk.
                        if (!objApplied && !ownedFill)
                        {
                            return PageSaveResult.Nothing;
                        }
                    }
                }
                // If rotation was skipped or failed to write, every spec drops its rotation so
                // stored strokes are not rotated for pages that the file itself never turned.
                if (!rotWritten)
                    specs = state.specs = specs.Select(s => s with { TotalRotation = 0 }).ToList();

                if (ownedFill)
                {
                    // Form fills read the latest stage: rotated, else edited, else the original.
                    string fillSource = rotWritten ? tempRot : objApplied ? tempEdit : path;
                    formCount = await WriteFormFillsAsync(fillSource, tempForms);
                    formsWritten = true;
                    state.RecordTiming("写表单");
                }

                string final = result.final = formsWritten ? tempForms : rotWritten ? tempRot : tempEdit;

                // The save gate marks the final file before the new hash is taken from it.
                await Task.Run(result.FinishSaveGate);

                var (rotatedStrokes, newKey) = await Task.Run(result.ComputeNewKey);
                result.rotatedStrokes = rotatedStrokes;
                result.newKey = newKey;
                state.RecordTiming("主键");

                // The flag is dropped around EndObjectEdit and raised again, so ending the session
                // runs as a normal exit while OCR stays held off for the rest of the save.
                _objectEditSaving = false;
                if (ObjectEditSession.Current != null) EndObjectEdit(restoreTool);
                _objectEditSaving = true;

                // 关掉文件句柄才能覆盖
                _searchCts?.Cancel();
                try
                {
                    _ocrManager?.Stop(ServiceStopWaitMs);
                }
                catch (Exception ex)
                {
                    WriteLog($"停止 OCR 失败: {ex.Message}");
                }
                try
                {
                    _translationManager?.Stop(ServiceStopWaitMs);
                }
                catch (Exception ex)
                {
                    WriteLog($"停止翻译失败: {ex.Message}");
                }

                // The file handle must be released before the original can be overwritten.
                _pdfDocument?.Dispose();
                _pdfDocument = null;

                // Set before the document is disposed, so any failure from here on reopens the
                // original file.
                backedUp = true;
                result.label = (objApplied ? 1 : 0) + (rotWritten ? 1 : 0) + (formsWritten ? 1 : 0) > 1
                    ? Loc.T("修改页面前") : objApplied ? Loc.T("编辑对象前") : rotWritten ? Loc.T("旋转前") : Loc.T("填表前");
                (bool ok, string err, string bak) = await Task.Run(result.ReplaceOriginalFile);
                // A failed replace leaves the original in place, so the document is reopened from
                // the same path.
                if (!ok)
                {
                    ReopenAfterFailedReplace(path);
                    backedUp = false;
                    if (!quiet)
                        ThemedMessageBox.Show(this,
                            Loc.F("替换原文件失败：{0}\n\n原文件没有改动。", err),
                            Loc.T("保存修改"), MessageBoxButton.OK, MessageBoxImage.Error);
                    return PageSaveResult.Failed;
                }
                replaced = true;
                state.RecordTiming("替换");

                string bakMsg = RecycleBackup(bak);

                // 大纲和变动记录挂到新指纹上。
                result.identity = Enumerable.Range(0, count).ToArray();
                List<string> migrateNotes = await Task.Run(result.MigrateDocumentData);
                state.RecordTiming("数据换主键");

                var msgParts = new List<string>();
                if (objApplied)
                    msgParts.Add(Loc.F("已保存第 {0} 页的对象修改。", PageList(applied)));
                if (rotWritten)
                    msgParts.Add(Loc.F("已把 {0} 页的旋转写入文件。", rotatedCount));
                if (formsWritten)
                    msgParts.Add(Loc.F("已将 {0} 项表单内容保存到文件。", formCount));
                string msg = string.Concat(msgParts) + bakMsg;
                WriteLog($"[保存页面修改] {Path.GetFileName(path)}: {msg}");

                if (migrateNotes.Count > 0)
                {
                    WriteLog("[保存页面修改] 部分记录没带到新文件: " + string.Join("; ", migrateNotes));
                    if (!quiet)
                        ThemedMessageBox.Show(this,
                            msg + Loc.T("\n\n但有部分记录没能带到新文件：\n")
                                 + string.Join("\n", migrateNotes) + Loc.T("\n\n详情见 debug.log。"),
                            Loc.T("保存修改"), MessageBoxButton.OK, MessageBoxImage.Warning);
                }
                else if (!quiet)
                    Toast.Success(msg);

                return PageSaveResult.Saved;
            }
            catch (Exception ex)
            {
                WriteLog($"[保存页面修改] 失败: {ex}");
                // 替换成功后的失败不能还原文档，否则窗口上留着死掉的文档。
                if (replaced) return PageSaveResult.Saved;
                if (backedUp) ReopenAfterFailedReplace(path);
                if (!quiet)
                    ThemedMessageBox.Show(this,
                        Loc.F("保存失败：{0}\n\n原文件没有改动。", ex.Message),
                        Loc.T("保存修改"), MessageBoxButton.OK, MessageBoxImage.Error);
                return PageSaveResult.Failed;
            }
            finally
            {
                TryDeleteFile(tempEdit);
                TryDeleteFile(tempRot);
                TryDeleteFile(tempForms);
                _pageSaveRunning = false;
                _objectEditSaving = false;
                Mouse.OverrideCursor = oldCursor;
                // 换过文件才重装
                if (replaced) { ForgetDocumentAfterReplace(path); if (reload) LoadPdf(path); }
                UpdateObjectEditBar();
                if (state.timings.Count > 0)
                    WriteLog($"[保存页面修改] 用时：{string.Join("，", state.timings)}（{count} 页）");
            }
        }

        private struct MONITORINFO
        {
            public int cbSize;
            public RECT rcMonitor;
            public RECT rcWork;
            public uint dwFlags;
        }

        private struct RECT
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
        }

#if REPEAT // OcrOutlineState: built from MainWindow.Marks.cs
        private enum OcrOutlineState { None, Running, Paused }
#endif
    }

#if REPEAT // TextLineViewModel: built from TextLineViewModel.cs
    public class TextLineViewModel
    {
        public double X { get; set; }
        public double Y { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }
        public double FontSize { get; set; }
        public string Text { get; set; } = "";
    }
#endif
}
