/*
 * Small state holders for MainWindow that carry values into background work and dispatcher
 * callbacks while a document is edited, saved, replaced or opened. Edit and save work follows one
 * pattern. A new PDF is written to a temp file, and its content hash becomes the new key.
 * ReplaceFileKeepingBackup moves it over the original. A MigrateDocumentData method then moves
 * annotations, per-page caches and learning records from the old key to the new one. Each
 * migration step catches its own errors as a localized warning, so one failure does not stop the
 * rest. ReplaceCurrentFileAsync runs that sequence for the open document and then reloads it; the
 * open-file states forward external requests to the window's Dispatcher.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Input;
using PdfAnnotator.Localization;

namespace PdfAnnotator
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Holds saved generator settings, a chapter page, a title string t and a reference heading
        /// candidate; its predicates test outline candidates against them, so these fields must be
        /// set before any predicate is called.
        /// </summary>
        private sealed class HeadingMatchState
        {
            public OutlineGenerator.GenSettings saved;

            public int chapterPage;

            public string t;

            public OutlineGenerator.Candidate heading;

            public HeadingMatchState()
            {
            }

            /// <summary>
            /// Returns the first saved size within 0.6 of the given size, otherwise null. With
            /// Sizes {12, 14.5} and size 14.0, the gap to 14.5 is 0.5, so 14.5 is returned. For
            /// 13.2 both gaps exceed 0.6 (1.2 and 1.3), so the result is null. When two saved sizes
            /// are in range, their order in Sizes decides.
            /// </summary>
            internal float? FindSavedSize(float size)
            {
                foreach (var s in this.saved.Sizes)
                    if (Math.Abs(s - size) <= 0.6f) return s;
                return null;
            }

            /// <summary>
            /// A candidate matches only on chapterPage, and only if its normalized text equals t or
            /// either string contains the other. t is compared as stored, without normalizing.
            /// Because any string contains the empty string, a candidate whose normalized text is
            /// empty also matches on that page.
            /// </summary>
            internal bool MatchesChapterTitle(OutlineGenerator.Candidate c) => c.PageIndex == this.chapterPage && (MainWindow.NormalizeTitle(c.Text) == this.t || MainWindow.NormalizeTitle(c.Text).Contains(this.t) || this.t.Contains(MainWindow.NormalizeTitle(c.Text)));

            /// <summary>
            /// The reference heading itself always passes via the reference check; any other
            /// candidate passes when its font size is at least the heading's. heading must be
            /// non-null.
            /// </summary>
            internal bool IsHeadingOrLarger(OutlineGenerator.Candidate c) => ReferenceEquals(c, this.heading) || c.FontSize >= this.heading.FontSize;

        }

        /// <summary>
        /// Inputs for rebuilding a document after a page edit: the source path, the temp output,
        /// the page specs in their new order, the outline, the old page count, the pages marked for
        /// deletion, and the values handed to the annotation database.
        /// </summary>
        private sealed class PageEditState
        {
            public string path;

            public string temp;

            public List<PdfAnnotator.PageEdit.PageSpec> specs;

            public List<PdfOutlineNode> embeddedOutline;

            public int oldCount;

            public List<PdfAnnotator.PageEdit.PageSpec> deletedMarked;

            /// <summary>
            /// Shared with other threads, so it is only written under a lock on the list itself.
            /// </summary>
            public List<string> createdRecycleFiles;

            public AnnotationDatabase db;

            public string oldKey;

            public string customOutlineJson;

            public string genSettingsJson;

            public List<long> consumedIds;

            public List<PageChange> changes;

            public int[] map;

            public PageEditState()
            {
            }

            /// <summary>
            /// Writes the edited PDF to temp, then rotates each page's strokes by its total
            /// rotation. Results are keyed by the page's new position i, and pages where
            /// RotateStrokeData returns null are left out. Next it hashes temp to get the new key.
            /// Last, it writes one single-page PDF per deleted page into the recycle directory and
            /// records it with its rotated strokes and size.
            /// </summary>
            internal (List<(int Index, byte[] Bytes)> Rotated, string NewKey, List<PageRecycleItem> Recycled) BuildEditedDocument()
            {
                PdfAnnotator.PageEdit.PageEditService.BuildEditedPdf(this.path, this.temp, this.specs, this.embeddedOutline, Logger.Log, this.oldCount);
                List<ValueTuple<int, byte[]>> rotated = new List<ValueTuple<int, byte[]>>();
                for (int i = 0; i < this.specs.Count; i = i + 1)
                {
                    PdfAnnotator.PageEdit.PageSpec page = this.specs[i];
                    byte[] r = PdfAnnotator.PageEdit.PageEditService.RotateStrokeData(page.StrokeData, page.TotalRotation, page.BaseWidth, page.BaseHeight);
                    if (r != null)
                    {
                        rotated.Add(new ValueTuple<int, byte[]>(i, r));
                    }
                }

                // The key is the hash of the finished temp file. ReplaceOriginalFile moves this
                // content to path, so the key describes the file that ends up there.
                string newKey = AnnotationDatabase.ComputeFileHash(this.temp);
                List<PageRecycleItem> recycled = new List<PageRecycleItem>();
                if (this.deletedMarked.Count > 0)
                {
                    // The recycle directory is created only when at least one page was marked
                    // deleted.
                    Directory.CreateDirectory(PdfAnnotator.PageEdit.PageEditService.RecycleDir);
                }

                foreach (var item in this.deletedMarked)
                {
                    // The N format gives a GUID with no hyphens, so each recycled page gets its
                    // own file name.
                    string recycleFile = Path.Combine(PdfAnnotator.PageEdit.PageEditService.RecycleDir, $"{Guid.NewGuid():N}.pdf");
                    lock (this.createdRecycleFiles)
                    {
                        // The path is recorded before BuildNewPdf runs, so the list names the file
                        // even if building it throws.
                        this.createdRecycleFiles.Add(recycleFile);
                    }

                    PdfAnnotator.PageEdit.PageEditService.BuildNewPdf(recycleFile, new PdfAnnotator.PageEdit.PageSpec[]
                    {
                        item
                    }, null);
                    // Width and height after the page's total rotation, so the stored size matches
                    // the rotated stroke data saved with it.
                    var size = PdfAnnotator.PageEdit.PageEditService.RotatedSize(item.TotalRotation, item.BaseWidth, item.BaseHeight);
                    double baseWidth = size.Item1;
                    double baseHeight = size.Item2;
                    recycled.Add(new PageRecycleItem
                    {
                        OriginalPageIndex = item.OriginalIndex,
                        PagePdfPath = recycleFile,
                        StrokeData = PdfAnnotator.PageEdit.PageEditService.RotateStrokeData(item.StrokeData, item.TotalRotation, item.BaseWidth, item.BaseHeight),
                        BaseWidth = baseWidth,
                        BaseHeight = baseHeight
                    });
                }

                return (rotated, newKey, recycled);
            }

            /// <summary>
            /// Moves temp over path; no backup label is passed, unlike the save and replace
            /// variants.
            /// </summary>
            internal (bool Ok, string Error, string BackupPath) ReplaceOriginalFile() => MainWindow.ReplaceFileKeepingBackup(this.temp, this.path, null);

        }

        /// <summary>
        /// Moves a document's stored records to the new key after a page edit, using the output of
        /// BuildEditedDocument and the edit's inputs.
        /// </summary>
        private sealed class PageEditMigration
        {
            public (List<(int Index, byte[] Bytes)> Rotated, string NewKey, List<PageRecycleItem> Recycled) built;

            /// <summary>
            /// Set to true only after ApplyPageEdit returns without throwing.
            /// </summary>
            public bool marksMigrated;

            public MainWindow.PageEditState edit;

            public PageEditMigration()
            {
            }

            /// <summary>
            /// Runs three independent steps in order: annotation rewrite, page-cache copy,
            /// learning-record remap. Each is wrapped in its own try, so a failure adds a localized
            /// warning and a log entry, and the next step still runs. An empty result means all
            /// three succeeded.
            /// </summary>
            internal List<string> MigrateDocumentData()
            {
                List<string> warnings = new List<string>();
                try
                {
                    // Passes the new page count and the strokes keyed by new page position, plus
                    // the recycled pages, consumed ids and change list. If this throws, the log
                    // states that records under the old key stay as they were.
                    this.edit.db.ApplyPageEdit(this.edit.oldKey, this.built.NewKey, this.edit.path, this.edit.specs.Count, this.built.Rotated, this.edit.customOutlineJson, this.edit.genSettingsJson, this.built.Recycled, this.edit.consumedIds, this.edit.changes);
                    this.marksMigrated = true;
                }
                catch (Exception marksEx)
                {
                    warnings.Add(Loc.F("标记：{0}", new object[]
                    {
                        marksEx.Message
                    }));
                    Logger.Log($"[页面管理] 标注库改写失败（新文件没带上标记，旧主键 {this.edit.oldKey} 下的原样保留）: {marksEx}");
                }

                try
                {
                    // CopyPageCaches returns the number of rows copied, which is only logged.
                    int ocrCopied = PdfAnnotator.PageEdit.PageEditService.CopyPageCaches(this.edit.specs, this.built.NewKey, null);
                    Logger.Log($"[页面管理] OCR/表格/翻译缓存复制 {ocrCopied} 行");
                }
                catch (Exception cacheEx)
                {
                    warnings.Add(Loc.F("OCR 缓存：{0}", new object[]
                    {
                        cacheEx.Message
                    }));
                    Logger.Log($"[页面管理] OCR 缓存复制失败: {cacheEx}");
                }

                try
                {
                    // The page map and the pages rotated in the edit let the learning records
                    // follow each page to its new index under the new key.
                    PdfAnnotator.PageEdit.PageEditService.RemapLearning(this.edit.oldKey, this.built.NewKey, this.edit.map, this.edit.specs.Count, this.edit.path, PdfAnnotator.PageEdit.PageEditService.RotatedOriginalPages(this.edit.specs, this.edit.oldKey));
                }
                catch (Exception learnEx)
                {
                    warnings.Add(Loc.F("学习记录：{0}", new object[]
                    {
                        learnEx.Message
                    }));
                    Logger.Log($"[页面管理] 学习记录重映射失败: {learnEx}");
                }

                return warnings;
            }

        }

        /// <summary>
        /// Values shared across the steps of saving page modifications: the temp paths for the
        /// edited and rotated output, the specs, the save gate mode, whether a rotated file was
        /// written, and the data passed to the annotation database.
        /// </summary>
        private sealed class SavePagesState
        {
            public List<string> timings;

            public Stopwatch clock;

            public string path;

            public string tempEdit;

            public string tempRot;

            public List<PdfAnnotator.PageEdit.PageSpec> specs;

            public PdfAnnotator.Licensing.SaveGate.Mode gate;

            public bool rotWritten;

            public AnnotationDatabase db;

            public string oldKey;

            public int count;

            public string outlineJson;

            public string genSettingsJson;

            public List<PageChange> changes;

            /// <summary>
            /// Original page indices whose content was changed; MigrateDocumentData drops their
            /// cache source key.
            /// </summary>
            public List<int> applied;

            public Func<PdfAnnotator.PageEdit.PageSpec, PdfAnnotator.PageEdit.PageSpec> clearModifiedSourceKey;

            public SavePagesState()
            {
            }

            /// <summary>
            /// Appends the step name with the milliseconds since the last restart, then restarts
            /// the clock, so each entry times one step only. If the clock reads 120 ms, "render"
            /// becomes "render 120ms" and the next step counts from zero. Requires timings to be
            /// non-null and clock to be set.
            /// </summary>
            internal void RecordTiming(string step)
            {
                this.timings.Add($"{step} {this.clock.ElapsedMilliseconds}ms");
                this.clock.Restart();
            }

        }

        /// <summary>
        /// Outcome of a page save: the final file path, the backup label, the new key, the rotated
        /// strokes and the page map, linked back to the state that produced them.
        /// </summary>
        private sealed class SavePagesResult
        {
            public string final;

            public string label;

            public string newKey;

            public List<(int Index, byte[] Bytes)> rotatedStrokes;

            public int[] identity;

            public MainWindow.SavePagesState state;

            public SavePagesResult()
            {
            }

            internal void FinishSaveGate()
            {
                PdfAnnotator.Licensing.SaveGate.Finish(this.final, this.state.gate);
            }

            /// <summary>
            /// Rotated strokes are produced only when a rotated file was written, and are keyed by
            /// OriginalIndex; otherwise the list is empty. The key is always the hash of the final
            /// file.
            /// </summary>
            internal (List<(int Index, byte[] Bytes)> Rotated, string NewKey) ComputeNewKey()
            {
                List<(int Index, byte[] Bytes)> rotated = new List<(int Index, byte[] Bytes)>();
                if (this.state.rotWritten)
                {
                    foreach (var page in this.state.specs)
                    {
                        byte[] r = PdfAnnotator.PageEdit.PageEditService.RotateStrokeData(page.StrokeData, page.TotalRotation, page.BaseWidth, page.BaseHeight);
                        if (r != null)
                        {
                            rotated.Add(new ValueTuple<int, byte[]>(page.OriginalIndex, r));
                        }
                    }
                }

                return (rotated, AnnotationDatabase.ComputeFileHash(this.final));
            }

            internal (bool Ok, string Error, string BackupPath) ReplaceOriginalFile() => MainWindow.ReplaceFileKeepingBackup(this.final, this.state.path, this.label);

            /// <summary>
            /// Needs newKey and rotatedStrokes filled in first. With rotation, the database goes
            /// through ApplyPageEdit with no recycled pages or consumed ids; without rotation, the
            /// document is copied as is to the new key. Either way, a failure leaves the old key's
            /// records untouched and becomes a warning.
            /// </summary>
            internal List<string> MigrateDocumentData()
            {
                List<string> warnings = new List<string>();
                try
                {
                    if (this.state.rotWritten)
                    {
                        this.state.db.ApplyPageEdit(this.state.oldKey, this.newKey, this.state.path, this.state.count, this.rotatedStrokes, this.state.outlineJson, this.state.genSettingsJson, Array.Empty<PageRecycleItem>(), Array.Empty<long>(), this.state.changes);
                    }
                    else
                    {
                        this.state.db.CopyDocumentTo(this.state.oldKey, this.newKey, this.state.path, this.state.count);
                    }
                }
                catch (Exception markErr)
                {
                    warnings.Add(Loc.F("标记：{0}", new object[]
                    {
                        markErr.Message
                    }));
                    Logger.Log($"[保存页面修改] 标注带到新主键失败（旧主键 {this.state.oldKey} 下的原样保留）: {markErr}");
                }

                try
                {
                    // 逐页缓存照搬：保存时不重跑 OCR。内容改过的页没来源键可搬，新主键下会缺。
                    PdfAnnotator.PageEdit.PageEditService.CopyPageCaches(this.state.specs.Select(s => this.state.applied.Contains(s.OriginalIndex) ? s with
                    {
                        SourceKey = null
                    } : s).ToList(), this.newKey, null);
                }
                catch (Exception cacheErr)
                {
                    warnings.Add(Loc.F("OCR 缓存：{0}", new object[]
                    {
                        cacheErr.Message
                    }));
                    Logger.Log($"[保存页面修改] OCR 缓存复制失败: {cacheErr}");
                }

                try
                {
                    // Rotated original pages are passed only when rotation was written; otherwise
                    // null goes in their place.
                    PdfAnnotator.PageEdit.PageEditService.RemapLearning(this.state.oldKey, this.newKey, this.identity, this.state.count, this.state.path, this.state.rotWritten ? PdfAnnotator.PageEdit.PageEditService.RotatedOriginalPages(this.state.specs, this.state.oldKey) : null);
                }
                catch (Exception learnErr)
                {
                    warnings.Add(Loc.F("学习记录：{0}", new object[]
                    {
                        learnErr.Message
                    }));
                    Logger.Log($"[保存页面修改] 学习记录换主键失败: {learnErr}");
                }

                return warnings;
            }

        }

        /// <summary>
        /// Per-page object edits for a save, the pages to skip, and the save result whose paths the
        /// writer uses.
        /// </summary>
        private sealed class ObjectEditState
        {
            public Dictionary<int, PdfAnnotator.Engine.PageObjectEdits> edits;

            public List<int> skipped;

            public MainWindow.SavePagesResult result;

            public ObjectEditState()
            {
            }

            /// <summary>
            /// The first pass gets an empty set as its fourth argument. Pages whose rendered output
            /// then differs are added to the set and the edits are applied again from the original
            /// file with that set passed in. The result, the pages left as they were, is the union of
            /// both passes plus the mismatched pages, sorted ascending.
            /// </summary>
            internal List<int> ApplyObjectEdits()
            {
                // First pass: Apply writes tempEdit from the original path and returns the pages
                // it left as they were.
                var unchanged = new HashSet<int>(PdfAnnotator.Engine.PdfObjectWriter.Apply(this.result.state.path, this.result.state.tempEdit, this.edits, new HashSet<int>(), Logger.Log));
                // Compares rendering of the original and tempEdit for edited pages not already
                // unchanged. No cancellation token is used, so the check always runs to the end.
                List<int> mismatched = PdfAnnotator.Engine.PdfObjectWriter.FindMismatchedPages(this.result.state.path, this.result.state.tempEdit, this.edits, unchanged, System.Threading.CancellationToken.None);
                if (mismatched.Count > 0)
                {
                    // Logged page numbers are 1-based: index 0 is shown as 1.
                    Logger.Log("[对象编辑] 渲染比对不一致，保持原样的页：" + string.Join(",", from p in mismatched
                                                                                        select (p + 1)));
                    unchanged.UnionWith(mismatched);
                    // Second pass rebuilds tempEdit from the original path, now told to leave the
                    // mismatched pages alone; any pages it reports as unchanged are merged in.
                    unchanged.UnionWith(PdfAnnotator.Engine.PdfObjectWriter.Apply(this.result.state.path, this.result.state.tempEdit, this.edits, unchanged, Logger.Log));
                }

                return (from p in unchanged
                        orderby p
                        select p).ToList<int>();
            }

            internal bool IsNotSkipped(int p) => !this.skipped.Contains(p);

        }

        /// <summary>
        /// Names the file that BuildRotatedPdf reads from; the rotated output always goes to the
        /// save state's tempRot, using its specs.
        /// </summary>
        private sealed class RotationSource
        {
            public string source;

            public MainWindow.SavePagesResult result;

            public RotationSource()
            {
            }

            internal void BuildRotatedPdf()
            {
                PdfAnnotator.PageEdit.PageEditService.BuildRotatedPdf(this.source, this.result.state.tempRot, this.result.state.specs);
            }

        }

        /// <summary>
        /// Inputs for replacing the open file with an already written temp and moving its records
        /// to the new key.
        /// </summary>
        private sealed class ReplaceFileState
        {
            public string temp;

            public string path;

            public string backupLabel;

            public AnnotationDatabase db;

            public string oldKey;

            public int pageCount;

            public string title;

            public IReadOnlyCollection<int> modified;

            public Func<int, PdfAnnotator.PageEdit.PageSpec> specForPage;

            public ReplaceFileState()
            {
            }

            internal (bool Ok, string Error, string BackupPath) ReplaceOriginalFile() => MainWindow.ReplaceFileKeepingBackup(this.temp, this.path, this.backupLabel);

            /// <summary>
            /// The new key is hashed from path, not temp, so this must run after
            /// ReplaceOriginalFile has put the new content there. With a null db the annotation
            /// copy is skipped without a warning. Cache copy builds one spec per page with the same
            /// source and target index; modified pages get a null source key. With pageCount 3 and
            /// modified {1}, pages 0 and 2 carry oldKey and page 1 copies nothing. Learning records
            /// are moved whole.
            /// </summary>
            internal List<string> MigrateDocumentData()
            {
                List<string> warnings = new List<string>();
                string newKey = AnnotationDatabase.ComputeFileHash(this.path);
                try
                {
                    if (this.db != null) this.db.CopyDocumentTo(this.oldKey, newKey, this.path, this.pageCount);
                }
                catch (Exception ex)
                {
                    warnings.Add(Loc.F("标记：{0}", new object[]
                    {
                        ex.Message
                    }));
                    Logger.Log($"[{this.title}] 标注复制失败: {ex}");
                }

                try
                {
                    int copied = PdfAnnotator.PageEdit.PageEditService.CopyPageCaches((from i in Enumerable.Range(0, this.pageCount)
                                                                                       select new PdfAnnotator.PageEdit.PageSpec(this.path, this.modified.Contains(i) ? null : this.oldKey, i, i, 0L, 0, 0.0, 0.0, null)).ToList<PdfAnnotator.PageEdit.PageSpec>(), newKey, null);
                    Logger.Log($"[{this.title}] OCR/表格/翻译缓存复制 {copied} 行（{this.modified.Count} 页内容有改动，不复制）");
                }
                catch (Exception cacheEx)
                {
                    warnings.Add(Loc.F("OCR 缓存：{0}", new object[]
                    {
                        cacheEx.Message
                    }));
                    Logger.Log($"[{this.title}] OCR 缓存复制失败: {cacheEx}");
                }

                try
                {
                    FileKeyMigration.MigrateLearning(this.oldKey, newKey);
                }
                catch (Exception learnEx)
                {
                    warnings.Add(Loc.F("学习记录：{0}", new object[]
                    {
                        learnEx.Message
                    }));
                    Logger.Log($"[{this.title}] 学习记录迁移失败: {learnEx}");
                }

                return warnings;
            }

            /// <summary>
            /// Builds the same per-page spec used in the cache copy above.
            /// </summary>
            internal PdfAnnotator.PageEdit.PageSpec CreatePageSpec(int i) => new PdfAnnotator.PageEdit.PageSpec(this.path, this.modified.Contains(i) ? null : this.oldKey, i, i, 0L, 0, 0.0, 0.0, null);

        }

        /// <summary>
        /// Swaps an already written temp file in for the open document (the original is kept as a
        /// backup and sent to the recycle bin), moves its stored records to the new file's key, then
        /// reopens it. On a failed swap the temp is deleted and the original is reopened unchanged.
        /// </summary>
        private async Task ReplaceCurrentFileAsync(string path, string temp, IReadOnlyCollection<int> modified,
            string backupLabel, string title, string summary)
        {
            // Snapshots the database, current hash and page count before the document is disposed;
            // pageCount is the page list size at call time.
            var state = new ReplaceFileState
            {
                temp = temp, path = path, backupLabel = backupLabel, db = _annotationDb,
                oldKey = _currentFileHash, pageCount = _pages.Count, title = title, modified = modified,
            };
            state.specForPage = state.CreatePageSpec;

            // Search is cancelled and OCR and translation stopped first; stop failures are only
            // logged, so the replacement continues.
            _searchCts?.Cancel();
            try { _ocrManager?.Stop(ServiceStopWaitMs); }
            catch (Exception ex) { WriteLog($"停止 OCR 失败: {ex.Message}"); }
            try { _translationManager?.Stop(ServiceStopWaitMs); }
            catch (Exception ex) { WriteLog($"停止翻译失败: {ex.Message}"); }

            // 放开文件，替换原文件。若无法替换，旧文件保持不动。
            _pdfDocument?.Dispose();
            // Cleared after disposal so no later code uses the released document while the file is
            // swapped.
            _pdfDocument = null;

            (bool replaced, string error, string oldBackup) = await Task.Run(state.ReplaceOriginalFile);
            if (!replaced)
            {
                // Delete errors are ignored; the user is told the original is unchanged, and it is
                // reopened before the message box.
                try { if (File.Exists(temp)) File.Delete(temp); } catch { }
                ReopenAfterFailedReplace(path);
                ThemedMessageBox.Show(this, Loc.F("替换原文件失败：{0}\n\n原文件没有改动。", error),
                    title, MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // Returns text that is appended to the final message.
            string recycled = RecycleBackup(oldBackup);
            // Runs after the swap: the new key is read from the file now at path.
            List<string> lost = await Task.Run(state.MigrateDocumentData);

            // Per-document state is dropped before LoadPdf reopens the same path under its new
            // key.
            ForgetDocumentAfterReplace(path);
            LoadPdf(path);

            string message = summary + "。" + recycled;
            WriteLog($"[{title}] {message}");
            // If any migration step failed, a warning box lists each lost record; otherwise only a
            // success toast is shown.
            if (lost.Count > 0)
                ThemedMessageBox.Show(this,
                    message + Loc.T("\n\n但有部分记录没能带到新文件：\n") + string.Join("\n", lost) + Loc.T("\n\n详情见 debug.log。"),
                    title, MessageBoxButton.OK, MessageBoxImage.Warning);
            else
                Toast.Success(summary);
        }

        /// <summary>
        /// Per-open-file context holding the window; its callbacks can be invoked off the UI thread
        /// and marshal work to the window's Dispatcher.
        /// </summary>
        private sealed class OpenFileState
        {
            public string filePath;

            public MainWindow window;

            public StrokeCollectionChangedEventHandler strokesChangedHandler;

            public OpenFileState()
            {
            }

            internal void LogMigration(string msg)
            {
                this.window.WriteLog("[迁移] " + msg);
            }

            internal AppPdfDocument LoadDocument() => AppPdfDocument.Load(this.filePath);

            internal void ActivateFromExternal()
            {
                // BeginInvoke queues the activation and returns without waiting.
                this.window.Dispatcher.BeginInvoke(new Action(this.window.ActivateFromExternalRequest));
            }

            /// <summary>
            /// InvokeAsync yields a task of a task. Unwrap returns one task that completes when the
            /// merge handler on the UI thread finishes, so the caller gets its answer.
            /// </summary>
            internal Task<FileInstanceRegistry.MergeAnswer> MergeFromExternalAsync(IReadOnlyList<string> sources) => this.window.Dispatcher.InvokeAsync<Task<FileInstanceRegistry.MergeAnswer>>(() => this.window.HandleExternalMergeAsync(sources)).Task.Unwrap<FileInstanceRegistry.MergeAnswer>();

            internal void NavigateFromExternal(int? page, string find)
            {
                // page and find are captured and used when the queued action runs.
                this.window.Dispatcher.BeginInvoke(new Action(() =>
                {
                    this.window.GoToTargetFromExternal(page, find);
                }));
            }

            /// <summary>
            /// Any change to the stroke collection marks annotations as needing a save.
            /// </summary>
            internal void OnStrokesChanged(object sender, StrokeCollectionChangedEventArgs e)
            {
                this.window.MarkAnnotationsDirty();
            }

        }

        /// <summary>
        /// Saved view state for the document just loaded: tool, per-file page state, last page and
        /// scroll offset, pages to preload and optional text to highlight.
        /// </summary>
        private sealed class DocumentLoadedState
        {
            public string documentTool;

            public FilePageState pageState;

            public int lastPageIndex;

            public double lastScrollOffset;

            public List<int> pagesToCache;

            public string targetFind;

            public MainWindow.OpenFileState open;

            public Action restoreView;

            public DocumentLoadedState()
            {
            }

            /// <summary>
            /// Applies the tool, then picks one zoom path. Fit mode refits to width. A pending
            /// panel zoom is updated instead. Otherwise the slider gets the manual zoom for this
            /// document. Then it scrolls to the saved page and offset, focuses reading, and queues
            /// AfterRestore.
            /// </summary>
            internal void RestoreView()
            {
                this.open.window.ApplyDocumentTool(this.documentTool);
                if (this.open.window.IsFitMode)
                {
                    this.open.window.WriteLog("PDF加载完成，复核自动适应宽度");
                    this.open.window.FitToWidthNow();
                }
                else if (this.open.window._zoomBeforePanel.HasValue)
                {
                    this.open.window.UpdatePanelZoom();
                }
                else
                {
                    this.open.window.WriteLog($"PDF加载完成，复核固定缩放比例: {this.open.window._currentZoom:F2}");
                    this.open.window.ZoomSlider.Value = this.open.window.ManualZoomForDocument(this.pageState);
                }

                this.open.window.ScrollToPageWithOffset(this.lastPageIndex, this.lastScrollOffset);
                this.open.window.FocusReadingArea();
                // Loaded priority is below Render, so AfterRestore runs after pending layout and
                // rendering.
                this.open.window.Dispatcher.InvokeAsync(new Action(this.AfterRestore), System.Windows.Threading.DispatcherPriority.Loaded);
            }

            internal void AfterRestore()
            {
                // Runs the visibility check once directly, as if its timer ticked, then preloads
                // the listed pages.
                this.open.window.VisibilityCheck_Tick(null, EventArgs.Empty);
                this.open.window.PreloadCachedPages(this.pagesToCache);
                // Highlighting runs only for non-empty text and only on the last saved page.
                if (!string.IsNullOrEmpty(this.targetFind))
                {
                    this.open.window.HighlightOnPage(this.targetFind, this.lastPageIndex);
                }
            }

        }

        private sealed class DocumentKeyState
        {
            public AnnotationDatabase dbForKey;

            public MainWindow.DocumentLoadedState loaded;

            public DocumentKeyState()
            {
            }

            /// <summary>
            /// IsMove is true only when a database exists and has no document under the resolved
            /// key; with a null database it is false.
            /// </summary>
            internal (string Key, bool IsMove) ResolveDocumentKey()
            {
                string key = FileKeyMigration.ResolveKey(this.loaded.open.filePath, this.dbForKey);
                return new ValueTuple<string, bool>(key, this.dbForKey != null && !this.dbForKey.HasDocument(key));
            }

        }

        private sealed class ExternalMergeState
        {
            public IReadOnlyList<string> sources;

            public MainWindow.OpenFileState open;

            public ExternalMergeState()
            {
            }

            internal Task<FileInstanceRegistry.MergeAnswer> MergeAsync() => this.open.window.HandleExternalMergeAsync(this.sources);

        }

        private sealed class ExternalTargetState
        {
            public int? page;

            public string find;

            public MainWindow.OpenFileState open;

            public ExternalTargetState()
            {
            }

            internal void GoToTarget()
            {
                this.open.window.GoToTargetFromExternal(this.page, this.find);
            }

        }

        private sealed class DocumentRegistration
        {
            public AnnotationDatabase dbForReg;

            public string keyForReg;

            public int pageCountForReg;

            public MainWindow.DocumentLoadedState loaded;

            public DocumentRegistration()
            {
            }

            /// <summary>
            /// Registration failures are logged with their message only and not rethrown, so
            /// loading continues.
            /// </summary>
            internal void RegisterDocument()
            {
                try
                {
                    this.dbForReg.SaveDocument(this.keyForReg, this.loaded.open.filePath, this.pageCountForReg);
                }
                catch (Exception ex)
                {
                    Logger.Log("[主键] 登记文档失败: " + ex.Message);
                }
            }

        }

        private sealed class AnnotationLoadState
        {
            public bool importEmbedded;

            public AnnotationDatabase dbForLoad;

            public string hashForLoad;

            public int pageCountForLoad;

            public MainWindow.DocumentLoadedState loaded;

            public AnnotationLoadState()
            {
            }

            /// <summary>
            /// Embedded strokes are imported first when requested, so the returned map of page
            /// index to strokes and design width already includes them.
            /// </summary>
            internal Dictionary<int, (System.Windows.Ink.StrokeCollection Strokes, int DesignWidth)> LoadAnnotations()
            {
                if (this.importEmbedded)
                    ImportEmbeddedStrokes(this.dbForLoad, this.hashForLoad, this.loaded.open.filePath, this.pageCountForLoad);
                return this.dbForLoad.GetAllPageAnnotations(this.hashForLoad);
            }

        }
    }
}
