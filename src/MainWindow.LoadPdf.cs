/*
 * Opens a PDF in this window and closes the one being read. LoadPdf returns early if a save is
 * running, the page manager won't close, the file is already open, or another window owns it.
 * Otherwise it finishes the old document and resets the per-document state. It then computes the
 * document key and loads the PDF on worker threads, and picks the zoom before building one view
 * model per page. Last, it loads strokes from the database and queues the restore of the reading
 * position. ReleaseCurrentDocumentForFileOperationAsync closes the current document without
 * opening another. The one-line helpers each build a state object with the values they are given
 * and run one of its steps.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Ink;
using System.Windows.Threading;
using PdfAnnotator.Localization;


namespace PdfAnnotator
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// 打开 PDF：先收尾当前文档，再建页面模型、加载标注并恢复阅读位置
        /// </summary>
        private async void LoadPdf(string filePath)
        {
            try
            {
                // Both guards return before any state changes. A running page save drops the
                // request silently, and if the page manager is open but cannot be left, the
                // current document stays as it is.
                if (_pageSaveRunning) return;
                if (PageManager.IsOpen && !await LeavePageManagerForNavigationAsync()) return;

                // Asking again for the file already shown keeps its page models and strokes. Only
                // the home view is hidden and the visibility check runs once by calling its tick
                // handler directly.
                if (!string.IsNullOrEmpty(_currentPdfPath) && _pdfDocument != null && IsSamePath(filePath, _currentPdfPath))
                {
                    WriteLog("LoadPdf: 文件已打开，跳过重复加载: " + Path.GetFileName(filePath));
                    HideHome();
                    UpdateLayout();
                    VisibilityCheck_Tick(this, EventArgs.Empty);
                    return;
                }

                // Another window already owns this file. Home is shown here only when this window
                // has no document of its own. The file this window still serves (a reload after a
                // save) is not another window's.
                if (!IsSamePath(filePath, FileInstanceRegistry.RegisteredPath ?? "") && FileInstanceRegistry.TryActivateExisting(filePath, null))
                {
                    // When this window already shows a document, the handoff leaves that document
                    // on screen and only the log records it.
                    WriteLog("LoadPdf: 文件已在其他 OrchidNote 窗口中打开，已激活该窗口: " + Path.GetFileName(filePath));
                    if (string.IsNullOrEmpty(_currentPdfPath) || _pdfDocument == null)
                        ShowHome();
                    return;
                }

                // The password prompt and the pending page-change check both come before anything
                // of the current document is touched, so a false from either leaves the open file
                // fully intact.
                if (!await PdfPasswordWindow.EnsureAsync(this, filePath)) return;
                if (!await ResolvePageChangesBeforeLeaveAsync(false)) return;

                // Pending marks are written without reload, and the strokes are then saved under
                // the old path and key. Both must run here, because _currentPdfPath and
                // _currentFileHash are overwritten just below.
                if (MarksPdfWritePending)
                    await TryWriteMarksToPdfAsync(force: false, quiet: false, reload: false);

                if (!string.IsNullOrEmpty(_currentPdfPath) && _pdfDocument != null)
                    SaveAnnotations(false, false);

                // The tool for the new file is read now but applied only after the view is
                // restored, where it is passed to RestoreReadingPositionAfterLoad.
                var documentTool = ToolForDocument(filePath);
                _currentPdfPath = filePath;
                _marksPdfDirty = false;
                ResetSignatureState();
                // The services are stopped with a wait of 0. Any exception is swallowed so that a
                // failing stop cannot abort the open.
                try { _ocrManager?.Stop(0); } catch { }
                try { _translationManager?.Stop(0); } catch { }
                _translationStartedForThisDoc = false;
                CloseSearchPanel();
                DropTextSelection();
                // The old document is disposed before the key computation is awaited. During that
                // await the window holds no document, so if a later step throws before the new one
                // loads, the catch block finds _pdfDocument null and returns to home.
                _pdfDocument?.Dispose(); _pdfDocument = null;
                _pages.Clear();

                bool isNewKey = false;
                try
                {
                    // The database reference is copied into a local so the worker thread uses the
                    // value taken now. The second item of the result is true when the database has
                    // no entry for the key yet, and it later decides whether embedded strokes are
                    // imported.
                    var dbForKey = _annotationDb;
                    var keyResult = await Task.Run(() => ComputeDocumentKey(filePath, dbForKey));
                    _currentFileHash = keyResult.Item1;
                    isNewKey = keyResult.Item2;
                    WriteLog("PDF 文件主键: " + _currentFileHash);
                    if (_annotationDb != null && AnnotationMigration.TryMigrateFromLegacyFolder(filePath, _annotationDb, msg => WriteLog(msg)))
                        WriteLog("旧标注已成功迁移到数据库");
                }
                catch (Exception ex)
                {
                    // With a null key, the database registration and the database stroke load
                    // below are both skipped, and LoadAnnotationsAuto receives null.
                    WriteLog("计算文件哈希失败: " + ex.Message + "，将使用旧的文件存储方式");
                    _currentFileHash = null;
                }

                PdfPageViewModel.ResetRenderStats();
                _lastSavedPageIndex = -1;
                _lastSavedScrollOffset = -1;
                _lastPageStateSaveTime = DateTime.MinValue;
                _cachedPageIndex = -1;
                _cachedIntraFraction = 0;
                // The saved-position trackers, the cached position and the restore target are
                // reset together with the scroll offset. This keeps values from the previous
                // document from being read as positions in the new one.
                _isRestoringPage = true;
                _restoreTargetPage = -1;
                _restoreTargetFraction = 0;
                _restoreTargetActive = false;
                MainScrollViewer?.ScrollToVerticalOffset(0);

                // Only after the document loads is the file registered. Each of the three
                // callbacks captures filePath, so requests from other windows are handled against
                // this file.
                _pdfDocument = await Task.Run(() => AppPdfDocument.Load(filePath));
                FileInstanceRegistry.Register(filePath,
                    () => ActivateForFile(filePath),
                    files => HandleMergeRequestAsync(filePath, files),
                    (page, find) => NavigateFromOtherInstance(filePath, page, find));

                if (_annotationDb != null && !string.IsNullOrEmpty(_currentFileHash))
                {
                    var dbForReg = _annotationDb;
                    var keyForReg = _currentFileHash;
                    int pageCountForReg = _pdfDocument.PageCount;
                    // The registration runs in the background and is not awaited, using the page
                    // count captured on this thread. Per its summary, a failure there is only
                    // logged.
                    _ = Task.Run(() => RegisterDocumentInDatabase(dbForReg, keyForReg, pageCountForReg, filePath));
                }

                SaveRecentFile(filePath);
                LoadDocumentOutline();
                ReloadNotes();

                // A search still running for the previous document is cancelled, and its matches,
                // highlights, query and sidebar memory are cleared.
                _searchCts?.Cancel();
                _searchMatches.Clear();
                _searchCurrentIndex = -1;
                _searchPulsedIndex = -1;
                ClearSearchHighlights();
                _searchQuery = string.Empty;
                _searchOcrIncomplete = false;
                _searchJumped = false;
                _sidebarHiddenBeforeSearch = false;
                _sidebarTabBeforeSearch = null;
                SearchResultsPanel?.ClearAll();

                StartOcrForCurrentDocument();
                if (_learningPanelInited)
                    LearningPanel.ReloadChapters();
                AskComposer.OnDocumentChanged(_currentFileHash, false);
                if (_isTranslationOn)
                    StartTranslationForCurrentDocument();

                WriteLog("========== 开始加载 PDF (统一缓存模式) ==========");
                Logger.Log($"[PDF加载] 开始加载: {Path.GetFileName(filePath)}, 页数: {_pdfDocument.PageCount}");

                UpdateLayout();
                // A 12 px margin is taken off the viewer width. If the result is below
                // 100 (for example a viewer not yet measured), 1000 is used instead.
                double availableWidth = 1000;
                // This is the width the zoom is fitted to. For example, with no viewer and a
                // window 900 wide, the width is 720. A viewer not yet laid out reports 0, which
                // falls below 100 and becomes 1000.
                if (MainScrollViewer != null)
                    availableWidth = MainScrollViewer.ActualWidth - VerticalScrollBarThickness;
                else
                    availableWidth = ActualWidth * 0.8;
                if (availableWidth < 100)
                    availableWidth = 1000;

                // 初始缩放在建页面模型前确定，避免先按错误比例建完再重排
                Size firstPageSize = _pdfDocument.PageSizes[0];
                // PDF sizes are in points, 72 per inch, while WPF units are 96 per inch. An A4
                // width of 595 pt gives 595 / 72 × 96 ≈ 793.3 px.
                double firstWidthPx = firstPageSize.Width / 72.0 * 96.0;
                double firstHeightPx = firstPageSize.Height / 72.0 * 96.0;
                _docRefWidthPt = ReferencePageWidth(_pdfDocument.PageSizes.Select(sz => sz.Width));
                _zoomBeforePanel = null;
                LoadPageSpreadFor(filePath);
                int pageCount = _pdfDocument.PageCount;

                double zoom;
                // Fit mode, or a manual zoom of 0 or less, fits the first page to the width. With
                // fit-page set, the height also limits the zoom. For example, a viewer 900 high
                // and a page 1122.7 px tall give (900 − 12) / 1122.7 ≈ 0.791 if that is below the
                // width fit.
                if (IsFitMode || _settings.ManualZoomLevel <= 0)
                {
                    zoom = FitWidthScaleFor(availableWidth, firstWidthPx, pageCount);
                    if (_fitPage && firstHeightPx > 0 && MainScrollViewer != null && MainScrollViewer.ActualHeight > 100)
                        zoom = Math.Min(zoom, (MainScrollViewer.ActualHeight - 12) / firstHeightPx);
                }
                else
                {
                    // A manual zoom comes from the saved state for this file. The fit-width value
                    // replaces it when the learning panel or a multi-page spread is active and the
                    // fit is smaller by more than 0.005. In that case the manual value is kept in
                    // _zoomBeforePanel.
                    zoom = ManualZoomForDocument(_pageStateManager.TryGetState(filePath));
                    bool spreadActive = PageSpread != default && pageCount > 1;
                    if ((_isLearningPanelOn || spreadActive) && firstWidthPx > 0 && availableWidth > 100)
                    {
                        double fitZoom = FitWidthScaleFor(availableWidth, firstWidthPx, pageCount);
                        if (fitZoom < zoom - 0.005)
                        {
                            _zoomBeforePanel = zoom;
                            zoom = fitZoom;
                        }
                    }
                }
                // The zoom is clamped to 0.25–3.0, so 4.0 becomes 3.0 and 0.1 becomes 0.25.
                zoom = Math.Max(0.25, Math.Min(zoom, 3.0));
                WriteLog($"初始缩放在建页面模型前确定: {zoom:F3}（{(_autoFitToWidth ? "适应宽度" : _fitPage ? "适合页面" : "固定比例")}，参考页宽 {_docRefWidthPt:F0}pt）");

                // The handler is detached while the slider is set, so ZoomSlider_ValueChanged does
                // not run before the page models exist.
                ZoomSlider.ValueChanged -= ZoomSlider_ValueChanged;
                ZoomSlider.Value = zoom;
                ZoomSlider.ValueChanged += ZoomSlider_ValueChanged;
                _currentZoom = zoom;
                UpdateZoomText();

                Title = Path.GetFileNameWithoutExtension(filePath) + TitleSuffix;
                HomeView.Visibility = Visibility.Collapsed;
                SetReadingChromeVisible(true);
                UpdatePageNavToolTip();

                WriteLog($"\n开始加载 {_pdfDocument.PageCount} 页...");
                _pages.Clear();
                _cacheOrder.Clear();
                _cacheNodes.Clear();
                // Each page model gets its unscaled pixel size plus the size at the chosen zoom.
                // Its stroke handler only marks the strokes as unsaved.
                for (int i = 0; i < _pdfDocument.PageCount; i++)
                {
                    Size size = _pdfDocument.PageSizes[i];
                    double widthPx = size.Width / 72.0 * 96.0;
                    double heightPx = size.Height / 72.0 * 96.0;
                    var pageVm = new PdfPageViewModel(_pdfDocument, i, widthPx, heightPx, _renderLock);
                    pageVm.PageWidth = widthPx * _currentZoom;
                    pageVm.PageHeight = heightPx * _currentZoom;
                    pageVm.CurrentZoomLevel = _currentZoom;
                    pageVm.Strokes.StrokesChanged += (s, args) => OnPageStrokesChanged(filePath);
                    _pages.Add(pageVm);
                }
                WriteLog("\n========== PDF 加载完成 ==========\n");
                Logger.Log($"[PDF加载] 页面视图模型创建完成, 共 {_pages.Count} 页");

                // Strokes load on a worker thread. Strokes embedded in the PDF are imported only
                // for a key new to the database and a file without an open password. With no
                // database or key, null is passed on.
                Dictionary<int, (StrokeCollection, int)>? loadedAnnotations = null;
                if (_annotationDb != null && !string.IsNullOrEmpty(_currentFileHash))
                {
                    var dbForLoad = _annotationDb;
                    var hashForLoad = _currentFileHash;
                    bool importEmbedded = isNewKey && !_pdfDocument.HasOpenPassword;
                    int pageCountForLoad = _pdfDocument.PageCount;
                    loadedAnnotations = await Task.Run(() =>
                        LoadAnnotationsFromDatabase(dbForLoad, hashForLoad, importEmbedded, pageCountForLoad, filePath));
                }
                LoadAnnotationsAuto(loadedAnnotations);
                ShowPageChangePromptIfAny();
                NotifyDisplayOnlyRotationsOnOpen();
                UpdateObjectEditBar();
                EnterProtectedModeIfNeeded();
                OnDocumentLoadedForSignatures();

                // A failure updating the file browser is logged and does not stop the open.
                try
                {
                    FileBrowserPanel.CurrentOpenFilePath = filePath;
                    string? folder = Path.GetDirectoryName(filePath);
                    if (!string.IsNullOrEmpty(folder) && Directory.Exists(folder))
                    {
                        FileBrowserPanel.OnDocumentOpened(folder);
                        Logger.Verbose($"文件浏览器已切换到: {Path.GetFileName(folder)}");
                    }
                }
                catch (Exception ex)
                {
                    WriteLog("设置文件浏览器路径失败: " + ex.Message);
                }

                // 恢复阅读位置：链接指定的页优先，否则用上次的页与滚动位置
                var pageState = _pageStateManager.GetState(filePath);
                int lastPageIndex = pageState.LastPageIndex;
                double lastScrollOffset = pageState.LastScrollOffset;
                string? targetFind = null;
                // The pending link target is consumed here even when its path differs, so a stale
                // target is not applied to a later file.
                var openTarget = _pendingOpenTarget;
                _pendingOpenTarget = null;
                if (openTarget != null && string.Equals(Path.GetFullPath(openTarget.Path), Path.GetFullPath(filePath), StringComparison.OrdinalIgnoreCase))
                {
                    if (openTarget.Page.HasValue)
                    {
                        // A link page is 1-based, so page 5 becomes index 4 at scroll offset 0,
                        // while the link's find text is kept for after the restore.
                        lastPageIndex = openTarget.Page.GetValueOrDefault() - 1;
                        lastScrollOffset = 0;
                    }
                    targetFind = openTarget.Find;
                }
                if (lastPageIndex < 0 || lastPageIndex >= _pages.Count)
                {
                    // An index out of range is clamped when it came from a link, so page 50 of a
                    // 20-page file opens index 19. A saved position out of range restarts at index
                    // 0, and the offset resets in both cases.
                    lastPageIndex = openTarget != null && openTarget.Page.HasValue
                        ? Math.Clamp(lastPageIndex, 0, _pages.Count - 1)
                        : 0;
                    lastScrollOffset = 0;
                }
                WriteLog($"{(openTarget != null ? "按链接翻到" : "恢复到上次打开的")}页面: {lastPageIndex + 1}，滚动位置: {lastScrollOffset}");

                // The nearby pages to render first are chosen around the target index with a
                // radius of 3.
                var pagesToCache = _pageStateManager.GetPagesToCache(filePath, lastPageIndex, _pages.Count, 3);
                WriteLog("预缓存页面: " + string.Join(", ", pagesToCache.Select(p => p + 1)));

                // The restore is queued and not awaited. Loaded priority lets layout of the new
                // page models run first, so scroll offsets refer to measured pages.
                Dispatcher.InvokeAsync(
                    () => RestoreReadingPositionAfterLoad(filePath, documentTool, pageState, lastPageIndex, lastScrollOffset, targetFind, pagesToCache),
                    DispatcherPriority.Loaded);
            }
            catch (Exception ex)
            {
                WriteLog("打开PDF失败: " + ex.Message);
                WriteLog("异常类型: " + ex.GetType().Name);
                WriteLog("堆栈跟踪: " + ex.StackTrace);

                string message = Loc.F("打开 PDF 失败: {0}", ex.Message);
                // The message is chosen by substrings of the exception text, checked in this
                // order, and the first match wins. Any other error keeps the generic text.
                if (ex.Message.Contains("pdfium.dll") || ex.Message.Contains("Unable to load DLL"))
                {
                    message = Loc.T("PDF 引擎加载失败。\n\n请尝试：\n1. 重新安装 OrchidNote\n2. 以管理员身份运行 OrchidNote\n3. 检查防病毒软件是否拦截了 OrchidNote")
                        + "\n\n" + Loc.F("详细信息：{0}", ex.Message);
                }
                else if (ex.Message.Contains("Access") || ex.Message.Contains("权限"))
                {
                    message = Loc.T("无法访问文件。\n\n请尝试：\n1. 确认 PDF 文件未被其他程序占用\n2. 检查文件权限\n3. 以管理员身份运行 OrchidNote")
                        + "\n\n" + Loc.F("详细信息：{0}", ex.Message);
                }
                else if (ex.Message.Contains("corrupt") || ex.Message.Contains("损坏"))
                {
                    message = Loc.T("PDF 文件可能已损坏。\n\n请尝试：\n1. 使用其他 PDF 阅读器打开\n2. 重新获取该文件")
                        + "\n\n" + Loc.F("详细信息：{0}", ex.Message);
                }
                ThemedMessageBox.Show(message, Loc.T("错误"), MessageBoxButton.OK, MessageBoxImage.Error);
                // Home is shown only when no document object is held, and then no file is named as
                // open, so the same file can be tried again.
                if (_pdfDocument == null) { _currentPdfPath = null; ShowHome(); }
            }
        }

        /// <summary>
        /// 侧栏文件操作前放开正在阅读的文件：保存标注、停掉后台服务并关闭文档。
        /// 用户取消或仍在保存时返回 false。
        /// </summary>
        private async Task<bool> ReleaseCurrentDocumentForFileOperationAsync()
        {
            // The method returns false without changing anything when no document is open, a save
            // is running, or the user cancels leaving the page manager or the pending page
            // changes.
            if (!HasOpenDocument || _pageSaveRunning) return false;
            // The path is captured first because it is used for forgetting the document and for
            // the log after the document is closed.
            string? releasedPath = _currentPdfPath;

            if (PageManager.IsOpen && !await LeavePageManagerForNavigationAsync()) return false;
            if (!await ResolvePageChangesBeforeLeaveAsync(false)) return false;

            // The check runs again because the awaited steps above may leave no document open.
            if (HasOpenDocument)
                SaveAnnotations(false, false);
            _searchCts?.Cancel();
            CloseSearchPanel();
            DropTextSelection();
            try
            {
                // Unlike LoadPdf, this method waits ServiceStopWaitMs for each service and logs a
                // failed stop rather than ignoring it.
                _ocrManager?.Stop(ServiceStopWaitMs);
            }
            catch (Exception ex)
            {
                WriteLog("停止 OCR 失败: " + ex.Message);
            }
            try
            {
                _translationManager?.Stop(ServiceStopWaitMs);
            }
            catch (Exception ex)
            {
                WriteLog("停止翻译失败: " + ex.Message);
            }
            // The document is disposed before the path is forgotten and the undo history cleared.
            // The registry entry is dropped last, so no other window is told this one still owns
            // the file.
            _pdfDocument?.Dispose();
            _pdfDocument = null;
            if (!string.IsNullOrEmpty(_currentPdfPath))
                ForgetDocumentAfterReplace(releasedPath);
            ClearUndoHistory();
            FileInstanceRegistry.Unregister();
            WriteLog("[侧栏文件操作] 已放开正在阅读的文件 " + Path.GetFileName(releasedPath));
            return true;
        }

        // ==================== LoadPdf 交给登记表和后台线程的几步 ====================
        // Each runs the matching step of the state classes in MainWindow.DocumentStates.cs.

        /// <summary>别的窗口 / 进程要求显示这个文件：排到 UI 线程把窗口唤到前台。</summary>
        private void ActivateForFile(string filePath) =>
            new OpenFileState { filePath = filePath, window = this }.ActivateFromExternal();

        /// <summary>别处要把文件接到这个文档末尾：在 UI 线程上问用户，等到答复。</summary>
        private Task<FileInstanceRegistry.MergeAnswer> HandleMergeRequestAsync(string filePath, IReadOnlyList<string> sources) =>
            new OpenFileState { filePath = filePath, window = this }.MergeFromExternalAsync(sources);

        /// <summary>别处带着页码 / 查找词打开这个文件：跳过去。</summary>
        private void NavigateFromOtherInstance(string filePath, int? page, string? find) =>
            new OpenFileState { filePath = filePath, window = this }.NavigateFromExternal(page, find);

        /// <summary>文档主键（内容指纹，旧文件夹数据按需迁移）；IsMove：库里还没有这个键。</summary>
        private (string Key, bool IsMove) ComputeDocumentKey(string filePath, AnnotationDatabase? db) =>
            new DocumentKeyState { dbForKey = db, loaded = new DocumentLoadedState { open = new OpenFileState { filePath = filePath, window = this } } }.ResolveDocumentKey();

        /// <summary>把文档登记进标注库（失败只记日志）。</summary>
        private void RegisterDocumentInDatabase(AnnotationDatabase db, string key, int pageCount, string filePath) =>
            new DocumentRegistration { dbForReg = db, keyForReg = key, pageCountForReg = pageCount,
                loaded = new DocumentLoadedState { open = new OpenFileState { filePath = filePath, window = this } } }.RegisterDocument();

        /// <summary>页面建好后恢复工具、缩放和阅读位置，再预载附近的页。</summary>
        private void RestoreReadingPositionAfterLoad(string filePath, string documentTool, FilePageState pageState,
            int lastPageIndex, double lastScrollOffset, string? targetFind, List<int> pagesToCache) =>
            new DocumentLoadedState
            {
                documentTool = documentTool, pageState = pageState, lastPageIndex = lastPageIndex,
                lastScrollOffset = lastScrollOffset, targetFind = targetFind, pagesToCache = pagesToCache,
                open = new OpenFileState { filePath = filePath, window = this },
            }.RestoreView();

        /// <summary>从标注库读出全部页的笔迹（新主键先导入 PDF 里嵌着的笔迹）。</summary>
        private Dictionary<int, (StrokeCollection Strokes, int DesignWidth)> LoadAnnotationsFromDatabase(
            AnnotationDatabase db, string key, bool importEmbedded, int pageCount, string filePath) =>
            new AnnotationLoadState { dbForLoad = db, hashForLoad = key, importEmbedded = importEmbedded, pageCountForLoad = pageCount,
                loaded = new DocumentLoadedState { open = new OpenFileState { filePath = filePath, window = this } } }.LoadAnnotations();

        /// <summary>某页笔迹变了：标注待保存。</summary>
        private void OnPageStrokesChanged(string filePath) => MarkAnnotationsDirty();
    }
}
