/*
 * Opens a PDF into the viewer and, after an in-place rewrite, swaps the new file over the original
 * and reopens it. LoadPdf first returns early when a page save is running, when leaving the page
 * manager is refused, when the file is already open here or in another window, or when pending
 * page changes are not resolved. Only then does it save the old annotations and clear the old
 * document's OCR, translation, search and scroll-restore state. It opens the new file off the UI
 * thread, builds one page model per page at the chosen zoom, fills in strokes loaded from the
 * annotation database, and queues the jump back to the last saved position.
 * ReopenRewrittenFileAsync stops the background services and disposes the document before
 * replacing the file. It then moves the stored annotations from the old file hash to the new one
 * and clears the path and hash so that LoadPdf reloads instead of taking its same-file early
 * return. Both methods share _currentPdfPath, _currentFileHash, _pdfDocument and _pages.
 */
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using WpfPoint = System.Windows.Point;
using WpfColor = System.Windows.Media.Color;
using PdfAnnotator.Models;
using System.Windows.Media.TextFormatting;
using MessageBox = System.Windows.MessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;
using System.Runtime;

namespace PdfAnnotator
{
    public partial class MainWindow : Window
    {
#region 加载 / 打开 PDF

        /// <summary>打开 PDF。切换前交由 ResolvePageChangesBeforeLeaveAsync 处理页面变更。</summary>
        private async void LoadPdf(string filePath)
        {
            try
            {
                // A call made while a page save is in progress is dropped without any message, and
                // so is one where the user declines to leave the page manager.
                if (_pageSaveRunning) return;
                if (PageManager.IsOpen && !await LeavePageManagerForNavigationAsync()) return;

                // 同一文件已打开时不重载：切换页面管理器等路径会多次调用 LoadPdf，
                // 若在打开前后各提问一次就会连续弹两次「不保存 / 另存为 / 保存」。
                if (!string.IsNullOrEmpty(_currentPdfPath)
                    && _pdfDocument != null
                    && IsSamePath(filePath, _currentPdfPath))
                {
                    // On this path nothing is reloaded: the home view is hidden and the visibility
                    // check is run by hand, so the pages already loaded are shown and rendered
                    // again.
                    WriteLog($"LoadPdf: 文件已打开，跳过重复加载: {Path.GetFileName(filePath)}");
                    HideHome();
                    UpdateLayout();
                    VisibilityCheck_Tick(this, EventArgs.Empty);
                    return;
                }

                // When another window owns this file, that window is brought forward instead; this
                // window falls back to the home view only if it has no document of its own.
                if (FileInstanceRegistry.TryActivateExisting(filePath))
                {
                    WriteLog($"LoadPdf: 文件已在其他 OrchidNote 窗口中打开，已激活该窗口: {Path.GetFileName(filePath)}");
                    if (string.IsNullOrEmpty(_currentPdfPath) || _pdfDocument == null)
                        ShowHome();
                    return;
                }

                // 换文件前，解决页面变更。
                if (!await ResolvePageChangesBeforeLeaveAsync(false))
                {
                    // A cancel here aborts the open before any state is touched, so the current
                    // document stays fully usable.
                    return;
                }

                // 换文件之前：把正在写的旧文件处理掉。
                // SaveAnnotations 内部自判（无 PDF / 当前文件已变均跳过）。
                if (!string.IsNullOrEmpty(_currentPdfPath) && _pdfDocument != null)
                    SaveAnnotations(false, false);
                // The new path is recorded before the old document is disposed, so every later
                // step, and the catch block, refer to the new file.
                _currentPdfPath = filePath;

                // 1) 结束上一个文档传下来的尾巴（它的摘要通知晚点弹，就没人读了）
                ResetSignatureState();

                // 1.5) 新开一个文档：停掉跑在上一个文档上的 OCR 束
                try { _ocrManager?.Stop(waitMs: 0); } catch { }

                // 1.51) 新开的文档还没跑过翻译。
                try { _translationManager?.Stop(waitMs: 0); } catch { }
                // Cleared per document so that StartTranslationForCurrentDocument treats the new
                // file as not yet translated.
                _translationStartedForThisDoc = false;

                // 1.6) 旧文件的搜索结果（哈希、OCR 块、文本）绝不能带进新文件。
                CloseSearchPanel();
                DropTextSelection();

                // The old handle is disposed and its page models dropped before the first await,
                // so from here until the new document opens the window holds no document.
                _pdfDocument?.Dispose();
                _pdfDocument = null;
                _pages.Clear();

                // 2) 计算文件哈希作为主键
                // PDF 里自带的批注先读下来，稍后由 LoadAnnotationsAuto 一并处理。
                bool importEmbedded = false;
                // The hash and the embedded-annotation check run together on the thread pool;
                // importEmbedded becomes true when the file carries at least one embedded
                // annotation.
                try
                {
                    (_currentFileHash, importEmbedded) = await Task.Run(() => (AnnotationDb.ComputeFileHash(filePath),
                        AnnotationDb.ReadEmbeddedAnnotations(filePath).Count > 0));
                    WriteLog($"PDF 文件主键: {_currentFileHash}");

                    // 一次性迁移：旧版数据按文件夹散落在 PDF 同级，捡起来搬进库。
                    // 下面立刻会读库，迁移写回再晚就读不到。
                    if (_annotationDb != null && AnnotationMigration.TryMigrateFromLegacyFolder(filePath, _annotationDb, m => WriteLog($"迁移标注: {m}")))
                        WriteLog("旧标注已成功迁移到数据库");
                }
                catch (Exception ex)
                {
                    // A null hash makes the later registry update and the database stroke load
                    // both skip, because each of them requires a non-empty hash.
                    WriteLog($"计算文件哈希失败: {ex.Message}，将使用旧的文件存储方式");
                    _currentFileHash = null;
                }

                // Render statistics are counted per document, so they start again at zero for each
                // file.
                PdfPageViewModel.ResetRenderStats();

                // 3) 重置本段新文档的缓存/去抖状态（跨文档时也不要带上上一份文档的指纹与时间）
                _lastSavedPageIndex = -1;
                // Minus one and MinValue mean that nothing has been saved yet for this document,
                // so the first page-state save after opening is not debounced against the old
                // file.
                _lastSavedScrollOffset = -1;
                _lastPageStateSaveTime = DateTime.MinValue;
                // 旧文档的页面视口会话与缓存槽位不能跨文档带到新文档。
                _cachedPageIndex = -1;
                _cachedIntraFraction = 0.0;
                // The restore flag is raised now, but the target stays inactive until the queued
                // dispatcher step at the end of LoadPdf sets a real page and fraction.
                _isRestoringPage = true;
                _restoreTargetPage = -1;
                _restoreTargetFraction = 0.0;
                _restoreTargetActive = false;

                // 重置滚动到顶部（必须，否则打开时会复用上一份文档的滚动位置）
                MainScrollViewer?.ScrollToVerticalOffset(0);

                // 4) 后台线程快速加载 PDF 文件句柄（只读元数据，不触发渲染）
                AppPdfDocument loadedDoc = await Task.Run(() => AppPdfDocument.Open(filePath));
                // Opening runs on the thread pool; the result is stored in the field only after
                // the await, back on the UI thread.
                _pdfDocument = loadedDoc;

                // When another window asks for this file, this window is activated and restored to
                // normal state; merge confirmation is answered by the screenshot view model's
                // Answer.
                FileInstanceRegistry.Register(
                    filePath,
                    onActivateRequested: () =>
                    {
                        Activate();
                        WindowState = WindowState.Normal;
                    },
                    confirmMerge: async paths => (await GetFileInstanceScreenshotViewModel(paths)).Answer);

                // 4.5) 更新 model_registry.json 缓存
                if (_annotationDb != null && !string.IsNullOrEmpty(_currentFileHash))
                {
                    // The database, hash and page count are copied into locals, so the background
                    // task keeps this document's values even if a later open changes the fields.
                    var dbForReg = _annotationDb;
                    string keyForReg = _currentFileHash;
                    int pageCountForReg = _pdfDocument.PageCount;
                    // The registry update runs in the background and is not awaited; its errors
                    // are swallowed so they can never fail the open.
                    _ = Task.Run(() =>
                    {
                        try
                        {
                            ModelRegistry.RecordDocument(
                                fileHash: keyForReg,
                                fileName: Path.GetFileName(filePath),
                                pageCount: pageCountForReg,
                                db: dbForReg);
                        }
                        catch { }
                    });
                }

                // 5) 添加到最近文件列表
                SaveRecentFile(filePath);

                // 5.5) 加载文档目录（从 PDF 书签）
                LoadDocumentOutline();

                ReloadNotes();

                // 5.6) 清空上一个 PDF 的搜索状态，避免「上一个 PDF 的高亮漏到这一个 PDF」
                // 以及「上一个 PDF 的索引号 → 当前 PDF 翻页时闪页错乱」两个问题。
                _searchCts?.Cancel();
                // Cancelling and clearing here means no result index from the old file survives
                // into page navigation for the new one.
                _searchMatches.Clear();
                _searchCurrentIndex = -1;
                _searchPulsedIndex = -1;
                _searchQuery = string.Empty;
                // 旗标也要跟着清掉：搜索开着时打开了另一份 PDF，
                // 上一份文档挂下来的「结果不完整」不该渗进这一份的搜索。
                _searchOcrIncomplete = false;
                // 同一个逃生口：没能跳成的意图是上一份文档的，不能挂到这一份身上。
                _searchJumped = false;
                // 「没开侧边栏就搜索」的旗标是上一份文档的 —— 留着它，
                // 下一次跳转在新文档里就会跳过「先展开标注卡」，面板被吃掉。
                _sidebarHiddenBeforeSearch = false;
                _sidebarTabBeforeSearch = null;
                SearchResultsPanel?.ClearAll();

                // OCR and translation were stopped in step 1.5; they are started again here only
                // after the page count and hash belong to the new file.
                StartOcrForCurrentDocument();
                // 学习面板的章节数据绑定当前文档哈希；未开过时也要主动刷新上一份文档残留的列表。
                if (_learningPanelInited) LearningPanel.ReloadChapters();
                if (_isTranslationOn) StartTranslationForCurrentDocument();

                WriteLog($"========== 开始加载 PDF (统一缓存模式) ==========");
                Logger.Log($"[PDF加载] 开始加载: {Path.GetFileName(filePath)}, 页数: {_pdfDocument.PageCount}");

                // 6) 强制刷新布局，确保 ScrollViewer 已完成测量
                UpdateLayout();

                // 1000 is the last-resort width; normally the viewer's width minus the scroll bar
                // is used, or 80% of the window width when there is no viewer.
                double viewerWidth = 1000;
                if (MainScrollViewer != null)
                {
                    viewerWidth = MainScrollViewer.ActualWidth - VerticalScrollBarThickness;
                }
                else
                {
                    viewerWidth = this.ActualWidth * 0.8;
                }

                // A width below 100 means layout has not happened yet (for example a
                // collapsed viewer), so the fixed fallback is used instead.
                if (viewerWidth < 100) viewerWidth = 1000;

                // 7) 预计算每页基础尺寸（PDF 点 → 96DPI 内部像素）
                // 未保存过比例尺（首次打开 / 重置）→ 自动适应宽度；
                // 用户保存过的比例尺则直接用它，不再因换文件而被适应宽度顶掉。
                var firstSize = _pdfDocument.PageSizes[0];
                // PDF sizes are in points at 72 per inch; for example, a 612 by 792 point page
                // becomes 612 / 72 * 96 = 816 by 1056 pixels.
                double firstPageNativeWidth = firstSize.Width / 72.0 * 96.0;
                double firstPageNativeHeight = firstSize.Height / 72.0 * 96.0;

                double zoom;
                // Example: a 1224-pixel viewer and an 816-pixel page give a fit zoom of 1.5. In
                // fit-page mode with a 700-pixel-high viewport, the height limit (700 - 8) / 1056
                // ≈ 0.655 is smaller and wins. The result is then clamped, so a computed 5.0
                // becomes 3.0.
                if (IsFitMode || _settings.ManualZoomLevel <= 0)
                {
                    zoom = viewerWidth / firstPageNativeWidth;
                    // 「适合页面」额外受视口高度约束：页面宽高比很大时（超宽幻灯片、长图纸），
                    // 只按宽度适应会让整页高度远超视口。
                    if (_fitPage && firstPageNativeHeight > 0 && MainScrollViewer != null
                        && MainScrollViewer.ActualHeight > 100)
                        zoom = Math.Min(zoom, (MainScrollViewer.ActualHeight - 8) / firstPageNativeHeight);
                }
                else
                {
                    zoom = _settings.ManualZoomLevel;
                }

                // Clamp zoom to a reasonable range (0.25x – 3.0x)
                zoom = Math.Max(0.25, Math.Min(zoom, 3.0));

                WriteLog($"初始缩放在建页面模型前确定: {zoom:F3}（{(_autoFitToWidth ? "适应宽度" : _fitPage ? "适合页面" : "用户保存值")}）");

                // 在创建页面前设定首个模型的初始尺寸。
                // 滑块的 Value 属性此时会改写 _currentZoom → 先摘事件再设值。
                ZoomSlider.ValueChanged -= ZoomSlider_ValueChanged;
                ZoomSlider.Value = zoom;
                ZoomSlider.ValueChanged += ZoomSlider_ValueChanged;
                // The field is set by hand because the slider handler was detached during the
                // assignment; the page models built below read _currentZoom.
                _currentZoom = zoom;
                UpdateZoomText();

                // 8) 设置窗口标题
                Title = System.IO.Path.GetFileNameWithoutExtension(filePath) + TitleSuffix;

                // The home view is collapsed directly rather than through HideHome, together with
                // showing the page and zoom pills.
                HomeView.Visibility = Visibility.Collapsed;

                // 显示页码/缩放胶囊
                PageNavPillHost.Visibility = Visibility.Visible;
                ZoomPill.Visibility = Visibility.Visible;
                UpdatePageNavToolTip();

                // 9) 只预创建页面模型，立即可见结构，渲染在滚动时进行
                WriteLog($"\n开始加载 {_pdfDocument.PageCount} 页...");

                _pages.Clear();

                // 清理缓存字典（确保没有残留）
                _cacheOrder.Clear();
                _cacheNodes.Clear();

                // 创建所有页面模型
                for (int i = 0; i < _pdfDocument.PageCount; i++)
                {
                    var pageSize = _pdfDocument.PageSizes[i];
                    var nativeWidth = pageSize.Width / 72.0 * 96.0;
                    var nativeHeight = pageSize.Height / 72.0 * 96.0;
                    // Each model keeps the native 96-DPI size for rendering and the zoomed size
                    // for layout, so an 816-pixel page at zoom 1.5 is laid out 1224 pixels wide;
                    // all models share _renderLock.
                    var pageViewModel = new PdfPageViewModel(_pdfDocument, i, nativeWidth, nativeHeight, _renderLock)
                    {
                        PageWidth = nativeWidth * _currentZoom,
                        PageHeight = nativeHeight * _currentZoom,
                        CurrentZoomLevel = _currentZoom
                    };

                    // Subscribing per page routes stroke edits on any page to OnStrokesChanged.
                    pageViewModel.Strokes.StrokesChanged += OnStrokesChanged;
                    _pages.Add(pageViewModel);
                }

                WriteLog($"\n========== PDF 加载完成 ==========\n");
                Logger.Log($"[PDF加载] 页面视图模型创建完成, 共 {_pages.Count} 页");

                // 10) 异步加载批注（标注数据库优先）
                // 在后台线程读取批注，避免卡住界面
                Dictionary<int, (System.Windows.Ink.StrokeCollection, int)> loadedAnnotations = null;

                // 优先从标注数据库读取（在后台线程）
                if (_annotationDb != null && !string.IsNullOrEmpty(_currentFileHash))
                {
                    var dbForLoad = _annotationDb;
                    string hashForLoad = _currentFileHash;
                    int pageCountForLoad = _pdfDocument.PageCount;
                    // The database is read on the thread pool using locals captured on the UI
                    // thread; the result is a map from page index to its strokes and stored
                    // rotation.
                    loadedAnnotations = await Task.Run(() =>
                    {
                        var annotations = new Dictionary<int, (System.Windows.Ink.StrokeCollection, int)>();
                        try
                        {
                            IEnumerable<(int pageIndex, string strokesJson, int rotation)> dbAnnotations =
                                dbForLoad.LoadAllAnnotations(hashForLoad);

                            var dbList = dbAnnotations.ToList();
                            if (dbList.Count > 0)
                            {
                                WriteLog($"从数据库读取到 {dbList.Count} 页批注");

                                foreach (var (pageIndex, strokesJson, rotation) in dbList)
                                {
                                    // Rows for pages outside this document are ignored; for
                                    // example, a row for page index 12 is skipped in a 10-page
                                    // file.
                                    if (pageIndex < 0 || pageIndex >= pageCountForLoad) continue;

                                    if (!string.IsNullOrEmpty(strokesJson))
                                    {
                                        try
                                        {
                                            var strokes = AnnotationDb.StrokeCollectionJsonToWpf(strokesJson);
                                            // Pages whose stored strokes deserialize to nothing
                                            // get no entry at all, rather than an empty
                                            // collection.
                                            if (strokes != null && strokes.Count > 0)
                                            {
                                                annotations[pageIndex] = (strokes, rotation);
                                                WriteLog($"  从数据库加载第 {pageIndex + 1} 页 {strokes.Count} 笔批注");
                                            }
                                        }
                                        catch (Exception ex)
                                        {
                                            // A page with corrupt JSON is logged and skipped, and
                                            // the remaining pages still load.
                                            WriteLog($"  第 {pageIndex + 1} 页批注数据损坏: {ex.Message}");
                                        }
                                    }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            WriteLog($"从数据库读取批注失败: {ex.Message}");
                        }

                        // A database failure yields an empty map rather than an exception, so the
                        // open goes on without stored strokes.
                        return annotations;
                    });
                }

                // loadedAnnotations stays null when there is no database or no hash, and
                // LoadAnnotationsAuto receives it like that.
                LoadAnnotationsAuto(loadedAnnotations); // 传入或自动加载

                // 若上次有「未应用」遗留，统一走托盘自动应用流程
                ShowPageChangePromptIfAny();

                NotifyDisplayOnlyRotationsOnOpen();
                UpdateObjectEditBar();
                OnDocumentLoadedForSignatures();

                // 更新文件浏览器的当前文件路径（用于高亮显示）
                try
                {
                    // The file browser update has its own try block; without it, a failure here
                    // would reach the outer catch and show the open-failed dialog for a document
                    // that did load.
                    this.FileBrowserPanel.CurrentOpenFilePath = filePath;

                    // 如果文件浏览器开启了"自动切换"模式，打开文件后自动切换到新目录
                    string folderPath = System.IO.Path.GetDirectoryName(filePath);
                    if (!string.IsNullOrEmpty(folderPath) && System.IO.Directory.Exists(folderPath))
                    {
                        // 调用文件浏览器的自动切换逻辑
                        this.FileBrowserPanel.OnDocumentOpened(folderPath);
                        Logger.Verbose($"文件浏览器已切换到: {System.IO.Path.GetFileName(folderPath)}");
                    }
                }
                catch (Exception ex)
                {
                    WriteLog($"设置文件浏览器路径失败: {ex.Message}");
                }

                // 11) Ensure we start at last page when reopening a previously opened document
                var lastState = _pageStateManager.GetState(filePath);
                // The saved scroll value is treated as a fraction of the page height, as the
                // scroll target computed below shows.
                int savedPage = lastState.LastPageIndex;
                double savedScroll = lastState.LastScrollOffset;

                // 恢复保存的页面位置
                int initialPage = savedPage;
                // A saved page outside the document resets both page and fraction; for example,
                // page index 40 in a 30-page file restarts at the top of page 0.
                if (initialPage < 0 || initialPage >= _pages.Count)
                {
                    initialPage = 0;
                    savedScroll = 0;
                }

                WriteLog($"恢复到上次打开的页面: {initialPage + 1}，滚动位置: {savedScroll}");

                // 12) Pre-cache 3-5 pages around saved position
                List<int> pagesToCache = _pageStateManager.GetPagesToCache(filePath, initialPage, _pages.Count, 3);
                WriteLog($"预缓存页面: {string.Join(", ", pagesToCache.Select(p => p + 1))}");

                // 13) 重置滚动到保存的位置
                Dispatcher.InvokeAsync(() =>
                {
                    // Queued at Background priority so it runs after the pages have been laid out.
                    // Example: pageTop 5000, page height 1100 and fraction 0.25 scroll to 5275.
                    _isRestoringPage = true;
                    _restoreTargetPage = initialPage;
                    _restoreTargetFraction = savedScroll;
                    _restoreTargetActive = true;
                    _isNavigatingToPage = true;

                    double pageTop = GetPageTopForIndex(initialPage);
                    double pageHeight = GetPageHeightAt(initialPage);
                    double scrollTarget = pageTop + savedScroll * pageHeight;
                    MainScrollViewer?.ScrollToVerticalOffset(scrollTarget);
                    // Recording the target as the last checked offset keeps the visibility check
                    // from treating this programmatic jump as a fresh user scroll.
                    _lastVisibilityCheckOffset = scrollTarget;

                }, DispatcherPriority.Background);
            }
            catch (Exception ex)
            {
                // The dialog text is picked by matching substrings of the exception message; a
                // message that matches none of them gets the generic text with the raw message.
                WriteLog($"打开PDF失败: {ex.Message}");
                WriteLog($"异常类型: {ex.GetType().Name}");
                WriteLog($"堆栈跟踪: {ex.StackTrace}");
                var loadErr = PdfAnnotator.Localization.Loc.F("打开 PDF 失败: {0}", (object)ex.Message);
                if (ex.Message.Contains("pdfium.dll") || ex.Message.Contains("Unable to load DLL"))
                {
                    loadErr = PdfAnnotator.Localization.Loc.T("PDF引擎加载失败！\n\n可能的解决方案：\n") +
                              PdfAnnotator.Localization.Loc.T("1. 确保 pdfium.dll 存在于程序目录\n") +
                              PdfAnnotator.Localization.Loc.T("2. 重新安装 OrchidNote\n") +
                              PdfAnnotator.Localization.Loc.T("3. 以管理员身份运行程序\n") +
                              PdfAnnotator.Localization.Loc.T("4. 检查防病毒软件是否阻止了文件\n\n") +
                              PdfAnnotator.Localization.Loc.F("详细错误: {0}", (object)ex.Message);
                }
                else if (ex.Message.Contains("Access") || ex.Message.Contains("权限"))
                {
                    loadErr = PdfAnnotator.Localization.Loc.T("文件访问被拒绝！\n\n可能的解决方案：\n") +
                              PdfAnnotator.Localization.Loc.T("1. 确保PDF文件没有被其他程序占用\n") +
                              PdfAnnotator.Localization.Loc.T("2. 检查文件权限\n") +
                              PdfAnnotator.Localization.Loc.T("3. 以管理员身份运行程序\n\n") +
                              PdfAnnotator.Localization.Loc.F("详细错误: {0}", (object)ex.Message);
                }
                else if (ex.Message.Contains("corrupt") || ex.Message.Contains("损坏"))
                {
                    loadErr = PdfAnnotator.Localization.Loc.T("PDF文件可能已损坏！\n\n建议：\n") +
                              PdfAnnotator.Localization.Loc.T("1. 尝试用其他PDF阅读器打开\n") +
                              PdfAnnotator.Localization.Loc.T("2. 重新下载PDF文件\n") +
                              PdfAnnotator.Localization.Loc.T("3. 检查文件完整性\n\n") +
                              PdfAnnotator.Localization.Loc.F("详细错误: {0}", (object)ex.Message);
                }

                ThemedMessageBox.Show(loadErr, PdfAnnotator.Localization.Loc.T("错误"), MessageBoxButton.OK, MessageBoxImage.Error);

                // The home view appears only when no document is loaded, which is the case for
                // every failure after the old document was disposed; earlier failures keep the
                // current document on screen.
                if (_pdfDocument == null)
                {
                    ShowHome();
                }
            }
        }

        #endregion
#region 保存 PDF

        /// <summary>用写好的临时文件替换原 PDF，把批注带到新文件后重新打开。</summary>
        private async Task ReopenRewrittenFileAsync(string temp, string path, string backupLabel, string title,
            IReadOnlyCollection<int> modified, string summary)
        {
            // The old hash and page count are captured first, because the reload below replaces
            // both; a cached page index of -1 is restored as page 0.
            string oldKey = _currentFileHash; int pageCount = _pages.Count;
            int pageToRestore = Math.Max(0, _cachedPageIndex);
            var db = _annotationDb;
            _searchCts?.Cancel();
            // OCR and translation are stopped, waiting up to ServiceStopWaitMs, and the document
            // is disposed before the replace, so nothing in this process is still reading the
            // file.
            try { _ocrManager?.Stop(ServiceStopWaitMs); }
            catch (Exception ex) { WriteLog($"停止 OCR 失败: {ex.Message}"); }
            try { _translationManager?.Stop(ServiceStopWaitMs); }
            catch (Exception ex) { WriteLog($"停止翻译失败: {ex.Message}"); }
            _pdfDocument?.Dispose(); _pdfDocument = null;

            (bool ok, string error, string backupPath) = await Task.Run(() =>
            {
                try
                {
                    string backup = path + backupLabel;
                    // File.Replace moves the temp file onto the original path and keeps the
                    // previous original at path plus backupLabel.
                    File.Replace(temp, path, backup);
                    return (true, string.Empty, backup);
                }
                catch (Exception ex) { return (false, ex.Message, string.Empty); }
            });

            if (!ok)
            {
                // If the replace fails, the temp file is deleted as far as possible and the
                // untouched original is reopened before the error is shown.
                try { if (File.Exists(temp)) File.Delete(temp); } catch { }
                ReopenAfterFailedReplace(path);
                ThemedMessageBox.Show(this, Localization.Loc.F("替换原文件失败：{0}\n\n原文件没有改动。", error), title,
                    MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // RecycleBackup returns a note that is appended to the summary message.
            string backupNote = RecycleBackup(backupPath);

            List<string> lost = await Task.Run(() =>
            {
                var failures = new List<string>();
                try
                {
                    // The rewritten file hashes to a new key, so stored annotations for pageCount
                    // pages are moved from the old key to the new one; failures are gathered as
                    // messages instead of thrown.
                    if (db != null && !string.IsNullOrEmpty(oldKey))
                        AnnotationDb.RekeyPageAnnotations(db, oldKey, AnnotationDb.ComputeFileHash(path), pageCount);
                }
                catch (Exception ex) { failures.Add(ex.Message); }
                return failures;
            });

            // The page to restore is saved with a scroll fraction of 0, so the reload lands at the
            // top of that page.
            _pageStateManager.UpdateLastPage(path, pageToRestore, 0);
            _pages.Clear();
            // Clearing the path and hash defeats LoadPdf's same-file early return and its save of
            // the old file, so a real reload happens.
            _currentFileHash = null;
            _currentPdfPath = null;
            // Strokes are reloaded from the database under the new key, so nothing is left pending
            // for the old file.
            _annotationsDirty = false;
            // LoadPdf is async void and is not awaited here, so the message below can appear while
            // the reload is still running.
            LoadPdf(path);

            string msg = summary + backupNote;
            WriteLog($"[{title}] {msg}");
            // Any failure to move annotations turns the success toast into a warning that lists
            // the lost items.
            if (lost.Count > 0)
            {
                ThemedMessageBox.Show(this, msg + Localization.Loc.T("\n\n但有部分记录没能带到新文件：\n") + string.Join("\n", lost)
                    + Localization.Loc.T("\n\n详情见 debug.log。"), title, MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            else
            {
                Toast.Success(msg);
            }
        }

        #endregion
    }
}
