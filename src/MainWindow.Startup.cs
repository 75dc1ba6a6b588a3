using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using PdfAnnotator.Engine;
using PdfAnnotator.Learning;
using PdfAnnotator.Licensing;
using PdfAnnotator.Localization;

namespace PdfAnnotator
{
    public partial class MainWindow : Window
    {
        // 文字选择控制器
#if REPEAT // _selection: built from MainWindow.Fields.cs
        private readonly Reading.TextSelectionController _selection = new();
#endif
        private string _selAnswerLabel = string.Empty;
#if REPEAT // _selectionTranslatorLock: built from MainWindow.Fields.cs
        private readonly object _selectionTranslatorLock = new();
#endif
        // 标注存储
        private AnnotationDatabase? _annotationDb  // 异步初始化：get 侧等初始化完成再取，set 侧清掉挂起的任务
        {
            get
            {
                Task? init;
                // The pending task is taken and cleared under the gate, so only the first reader
                // waits on it and later reads return the instance directly. If construction
                // failed, the instance stays null and every reader gets null.
                lock (_annotationDbGate) { init = _annotationDbInitTask; _annotationDbInitTask = null; }
                if (init != null)
                {
                    // This blocks the calling thread, which may be the UI thread, until the
                    // background construction finishes. The task catches its own exceptions, so
                    // this catch only covers a wait that throws anyway.
                    try { init.Wait(); }
                    catch (Exception ex) { WriteLog("等待标注数据库初始化失败: " + ex.Message); }
                }
                return _annotationDbInstance;
            }
            set { lock (_annotationDbGate) { _annotationDbInitTask = null; } _annotationDbInstance = value; }
        }
#if REPEAT // GetLearningDb(): built from MainWindow.Fields.cs
        private LearningDatabase GetLearningDb()
        {
            // Creates a single LearningDatabase lazily. The lock stops the background warm-up and
            // a UI call from constructing two.
            lock (_learningDbLock) return _learningDb ??= new LearningDatabase();
        }
#endif
        private string _shapeKind = "rect"; // 当前图形类型 (rect, circle)

        // ------------------- 工具栏项 -------------------
#if REPEAT // _toolbarFeatures: built from MainWindow.Fields.cs
        private List<ToolbarFeature> _toolbarFeatures = new();
#endif

        // ------------------- 工具栏溢出 -------------------
#if REPEAT // _toolbarOverflow: built from MainWindow.Fields.cs
        private readonly HashSet<string> _toolbarOverflow = new();
#endif

        // ------------------- 页面管理 -------------------
#if REPEAT // _undoOrder: built from MainWindow.Fields.cs
        private readonly List<PdfPageViewModel> _undoOrder = new();
#endif
#if REPEAT // _redoOrder: built from MainWindow.Fields.cs
        private readonly List<PdfPageViewModel> _redoOrder = new();
#endif

#if REPEAT // _pages: built from MainWindow.Fields.cs
        private ObservableCollection<PdfPageViewModel> _pages = new();
#endif
#if REPEAT // _notes: built from MainWindow.Fields.cs
        private List<ReadingNote> _notes = new();
#endif
#if REPEAT // _notesByPage: built from MainWindow.Fields.cs
        private Dictionary<int, List<ReadingNote>> _notesByPage = new();
#endif
        private int _regionNotePage = -1;
        private DateTime _lastUserInput = DateTime.MinValue;  // 最近一次用户输入（决定是否允许锚到未渲染页）
#if REPEAT // _pageChangePrompted: built from MainWindow.Fields.cs
        private readonly HashSet<string> _pageChangePrompted = new();  // 本次会话内已提过的文件
#endif
        private double _pageKeyTarget = double.NaN;  // 翻页键目标偏移：连按时沿它逐页累加
        /// <summary>
        /// OrdinalIgnoreCase makes "C:\A.pdf" and "c:\a.pdf" share one entry in these per-file
        /// sets.
        /// </summary>
#if REPEAT // _rotationWriteSkipped: built from MainWindow.Fields.cs
        private readonly HashSet<string> _rotationWriteSkipped = new(StringComparer.OrdinalIgnoreCase);
#endif
#if REPEAT // _rotationNoticeShown: built from MainWindow.Fields.cs
        private readonly HashSet<string> _rotationNoticeShown = new(StringComparer.OrdinalIgnoreCase);
#endif
#if REPEAT // _signedRewriteAllowed: built from MainWindow.Fields.cs
        private readonly HashSet<string> _signedRewriteAllowed = new(StringComparer.OrdinalIgnoreCase);
#endif
        private readonly HashSet<string> _marksWriteNoticeShown = new(StringComparer.OrdinalIgnoreCase);
        private readonly object _annotationDbGate = new object();  // 标注数据库的初始化闩锁/消费闩锁
        private readonly object _learningDbLock = new object();

        // 链接预览缓存：(doc, page, w, dark, dpi) → BitmapSource
        private readonly List<(AppPdfDocument Doc, int Page, int Rotation, bool Invert, int Width, BitmapSource Bitmap)> _linkPreviewCache = new();
#if REPEAT // _linkCache: built from MainWindow.Fields.cs
        private readonly Dictionary<int, IReadOnlyList<PdfLink>> _linkCache = new();
#endif
#if REPEAT // _linkBackStack: built from MainWindow.Fields.cs
        private readonly List<(int, double)> _linkBackStack = new();
#endif

        /// <summary>
        /// Scaled once at construction from the UI scale in effect then.
        /// </summary>
        private double _learningPanelWidth = 380d * UiScale.Value;
        private string _searchQuery = string.Empty;
#if REPEAT // _searchMatches: built from MainWindow.Fields.cs
        private List<SearchMatch> _searchMatches = new();
#endif
        private int _searchCurrentIndex = -1;
        private int _searchPulsedIndex = -1;  // 搜索窗口中高亮的条目索引
        private readonly Dictionary<int, List<int>> _searchMatchesByPage = new();
        private readonly HashSet<Canvas> _searchLayers = new();
        private int _searchJumpOnlyPage = -1;

        // ------------------- 注释/绘图参数 -------------------
        private Color _currentColor = Colors.Black;
        private double _currentThickness = 2.0;
        private Color _rectColor = Colors.Red;
        private double _rectThickness = 2.0;
        private Color _penColor = Colors.Black;
        private double _penThickness = 2.0;
        private Color _highlighterColor = Colors.Yellow;  // 默认高亮笔为黄色
        private double _highlighterThickness = 20.0;  // 默认高亮笔为20px粗细
        private DateTime _lastOrientationChange = DateTime.MinValue;

        private AppSettings _settings = new AppSettings();

        // 默认自动适应宽度
        private bool _autoFitToWidth = true;

        private FilePageStateManager _pageStateManager = new FilePageStateManager();

        // ------------------- 渲染缩放参数 -------------------
        private double _currentZoom = 1.0;          // 当前缩放比例
        private int _baseRenderDpi = 96;
        /// <summary>
        /// Allows one render at a time.
        /// </summary>
#if REPEAT // _renderLock: built from MainWindow.Fields.cs
        private readonly SemaphoreSlim _renderLock = new(1, 1);
#endif

        // ------------------- 页面缓存与位置记录 -------------------
#if REPEAT // _cacheOrder: built from MainWindow.Fields.cs
        private readonly LinkedList<int> _cacheOrder = new();
#endif
        /// <summary>
        /// Maps a page index to its node in _cacheOrder. Add and remove entries in both collections
        /// together.
        /// </summary>
#if REPEAT // _cacheNodes: built from MainWindow.Fields.cs
        private readonly Dictionary<int, LinkedListNode<int>> _cacheNodes = new();
#endif
        private double _lastVelocityScrollOffset = double.NaN;
        private DateTime _lastVelocityCheckTime = DateTime.MinValue;
        private int _lastSavedPageIndex = -1;
        private double _lastSavedScrollOffset = -1.0;
        private DateTime _lastPageStateSaveTime = DateTime.MinValue;
        private int _cachedPageIndex = -1;
        private int _restoreTargetPage = -1;
        private DateTime _restoreTargetSetAt = DateTime.MinValue;
        private double _docRefWidthPt = A4WidthPt;

#if REPEAT // IsDarkTheme: built from MainWindow.Fields.cs
        public static bool IsDarkTheme => ThemeManager.Instance.IsDarkTheme;
#endif
        public static bool InvertPages => ThemeManager.Instance.InvertPages;

        /// <summary>
        /// Settings must load before InitWindowPlacement, because the SourceInitialized handler it
        /// registers reads the saved placement.
        /// </summary>
        public MainWindow() { InitializeComponent(); InitTitleBar(); WindowChromeHelper.Attach(this, () => CaptionColor, selectionOnly: true); LoadSettings(); InitWindowPlacement(); InitThemeAuto(); InitEntitlements(); InitUpdates(); InitDefaultPdfCheck(); InitModels(); InitDocumentTool(); InitFirstPageWatch();
            // The binding holds this collection instance. Replacing _pages later would leave the
            // view bound to the old collection.
            PagesContainer.ItemsSource = _pages;
            InitLinkNavigation(); InitPageKeys(); InitFormFill(); DocumentOutlinePanel.InsertContextProvider = GetOutlineInsertContext; DocumentOutlinePanel.OutlineEdited += DocumentOutlinePanel_OutlineEdited; DocumentOutlinePanel.RestoreOriginalRequested += DocumentOutlinePanel_RestoreOriginalRequested; DocumentOutlinePanel.AutoGenerateRequested += DocumentOutlinePanel_AutoGenerateRequested;
            // If the hook fails to install, the failure is logged and startup continues without
            // it.
            try { _globalInputHook = new GlobalInputHook();
                _globalInputHook.InputMoved += GlobalInputHook_InputMoved;
                _globalInputHook.InputDown += GlobalInputHook_InputDown;
                _globalInputHook.InputUp += GlobalInputHook_InputUp;
                _globalInputHook.Install();
                WriteLog("✓ 全局输入钩子已安装，可以识别鼠标/触摸/手写笔"); }
            catch (Exception ex) { WriteLog($"✗ 安装全局输入钩子失败: {ex.Message}"); }

            // 检查并注册文件关联
            CheckAndRegisterFileAssociation();

            var dpi = VisualTreeHelper.GetDpi(this);
            WriteLog($"屏幕 DPI: {dpi.PixelsPerInchX:F1} × {dpi.PixelsPerInchY:F1}");
            WriteLog($"DPI 缩放: {dpi.DpiScaleX:F3} × {dpi.DpiScaleY:F3}");
            WriteLog($"GPU 着色器状态: {(InvertWithOffsetEffect.IsShaderAvailable ? "✓ 已启用" : "✗ 未启用 (使用 CPU 处理)")}");

            // 异步初始化标注数据库（避免阻塞UI启动）
            _annotationDbInitTask = Task.Run(() =>
            {
                try { _annotationDbInstance = new AnnotationDatabase();
                    WriteLog("标注数据库初始化成功"); }
                catch (Exception ex)
                {
                    WriteLog($"标注数据库初始化失败: {ex.Message}");
                    // The message box must run on the UI thread, so it is posted from the pool
                    // thread.
                    Dispatcher.BeginInvoke(new Action(() =>
                        ThemedMessageBox.Show(Loc.F("标记数据库初始化失败: {0}\n将使用旧的文件存储方式", ex.Message), Loc.T("警告"), MessageBoxButton.OK, MessageBoxImage.Warning)));
                }
            });
            // 学习库后台预热
            _ = Task.Run(() => { try { GetLearningDb(); } catch (Exception ex) { Logger.Log("[学习库] 后台预热失败：" + ex.Message); } });

            _autoSaveTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(10)
            };
            _autoSaveTimer.Tick += AutoSave_Tick;
            _autoSaveTimer.Start();

            // Not started here; the 150 ms interval only takes effect once a scroll handler starts
            // it.
            _scrollDebounceTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(150)
            };
            _scrollDebounceTimer.Tick += ScrollDebounce_Tick;

            InitUiScale();

            // 设置保存防抖
            _settingsSaveTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(1)
            };
            _settingsSaveTimer.Tick += SettingsSaveTimer_Tick;

            KeyDown += MainWindow_KeyDown;
            PreviewKeyDown += MainWindow_PreviewAskAiKey;

            InitPageManager();
            // 文件浏览器里改名（文件或文件夹）时同步页面状态记录
            FileBrowserPanel.ItemRenamed += (oldPath, newPath, isDir) => _pageStateManager.RenamePath(oldPath, newPath, isDir);
            InitOpenFileOps();
            // 常驻的网页转 PDF 卡片
            var wordCard = new WordConvertCard(WordConvertQueue.Shared)
            {
                Margin = new Thickness(0, 6, 0, 0)
            };
            wordCard.OpenRequested += pdf => FileBrowserPanel_FileOpened(this, pdf);
            ToastHostPanel.SetPinned(wordCard);
            // 续问区：界面借住文档区的容器
            _askComposerHome = AskComposer.Parent as Panel;
            AskComposer.PanelProvider = ProvideAskPanel;
            AskComposer.PageImageProvider = async pageIndex =>
            {
                // The document is captured once, so switching files during the await does not
                // change which document gets rendered. A null document or an empty PNG yields
                // null.
                var doc = _pdfDocument;
                if (doc == null) return null;
                return await Task.Run(() =>
                {
                    // The page is rendered on a pool thread through a per-thread copy of the
                    // document, which is disposed after the render.
                    using var cap = doc.CreateThreadLocalDocument();
                    var (pixels, w, h, _) = cap.RenderForOcr(pageIndex, 1800, 250);
                    var png = BgraToPng(pixels, w, h);
                    return png.Length > 0 ? png : null;
                });
            };
            AskComposer.Closed += AskComposer_Closed;
            AskComposer.DockedChanged += AskComposer_DockedChanged;
            AskComposer.ShowDockRequested += ShowDockedAsk;
            // Docking is deferred to Background priority so it runs after the window has finished
            // loading.
            if (_settings.AskAiDocked)
                Dispatcher.BeginInvoke(() =>
                {
                    AskComposer.SetDocked(docked: true, remember: false, reveal: false);
                    AskComposer.OnDocumentChanged(_currentFileHash, true);
                }, System.Windows.Threading.DispatcherPriority.Background);
            AskComposer.PageAsksRequested += () =>
            {
                if (BlockIfProtected()) return;
                // A detached learning window is activated; otherwise the panel is opened only if
                // it is off. Page questions are shown in either case.
                if (_learningWindow != null) _learningWindow.Activate();
                else if (!_isLearningPanelOn) LearningToggle_Click(LearningToggleButton, new RoutedEventArgs());
                LearningPanel.ShowPageAsks();
            };
            AskComposer.MaximizedChanged += AskComposer_MaximizedChanged;
            AskComposer.WaitingChanged += AskComposer_WaitingChanged;
            MarkdownRenderer.PageCiteClicked = JumpToCitedPage;
            MarkdownRenderer.AppLinkClicked = HandleAppLink;
            SizeChanged += MainWindow_SizeChanged;
            // 周期性可见性检查
            _visibilityCheckTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(LinkPreviewWidth)
            };
            _visibilityCheckTimer.Tick += VisibilityCheck_Tick;
            _visibilityCheckTimer.Start();
            Closing += MainWindow_Closing;
            Loaded += MainWindow_Loaded;
            Loaded += (_, _) => Dispatcher.InvokeAsync(UpdateToolColorIndicators, System.Windows.Threading.DispatcherPriority.Loaded);
            // Each ThemeApplied subscription is removed on Closed so the app-level event holds no
            // reference to a closed window.
            ApplyBars(); App.ThemeApplied += ApplyBars; Closed += (_, _) => App.ThemeApplied -= ApplyBars;
            App.ThemeApplied += UpdateToolColorIndicators; Closed += (_, _) => App.ThemeApplied -= UpdateToolColorIndicators;  // 切深浅时重染工具颜色
            App.ThemeApplied += RefreshFadedToolbarBrushes; Closed += (_, _) => App.ThemeApplied -= RefreshFadedToolbarBrushes;  // 淡出工具栏的图标要染当前前景色
            // 窗口首屏加载完成后再检查启动逻辑，确保没有命令行参数时按优化后的逻辑（最近文件或文件管理界面）启动
            Loaded += MainWindow_StartupLogic;
        }

        // 启动内核：有命令行文件则等 ProcessCommandLineFile，否则打开最近文件或首页。

        private void MainWindow_StartupLogic(object? sender, RoutedEventArgs e)
        {
            // ApplicationIdle runs after work posted at higher priority, including the
            // Loaded-priority load posted by ProcessCommandLineFile. That is why checking
            // _hasCommandLineFile here sees a command-line open that arrived in time.
            Dispatcher.InvokeAsync(() =>
            {
                try {
                if (_hasCommandLineFile)
                {
                    WriteLog("已通过命令行参数打开文件，跳过启动逻辑");
                    return;
                }
                var args = System.Environment.GetCommandLineArgs();
                // The first argument is the executable path. A file argument means a
                // command-line open is still pending, even if the flag has not been set yet, so
                // this startup path must not also open a recent file; a --switch that reaches the
                // window (--ask-image) opens nothing and takes the plain start.
                if (args.Length > 1 && !args[1].StartsWith("--"))
                {
                    WriteLog("通过命令行参数启动，等待 ProcessCommandLineFile 处理");
                    return;
                }
                WriteLog("直接启动程序，检查最近文件列表");

                var settings = SettingsManager.Instance;
                if (settings.RecentFiles != null && settings.RecentFiles.Count > 0)
                {
                    string? firstAvailableFile = null;
                    // This takes the first existing .pdf in list order. Missing files are skipped
                    // but stay in the list.
                    foreach (var recentFile in settings.RecentFiles)
                    {
                        if (File.Exists(recentFile) && Path.GetExtension(recentFile).ToLower() == ".pdf")
                        {
                            firstAvailableFile = recentFile;
                            break;
                        }
                    }

                    if (!string.IsNullOrEmpty(firstAvailableFile))
                    {
                        WriteLog("自动打开最近文件: " + Path.GetFileName(firstAvailableFile));
                        LoadPdf(firstAvailableFile);
                        return;
                    }
                }

                WriteLog("没有有效的最近文件，显示文件管理界面");
                ShowHome();
                }
                catch (Exception ex) { WriteLog("启动逻辑执行失败: " + ex.Message); ShowHome(); }
            }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
        }

        public void ProcessCommandLineFile(string filePath, OpenTarget? target = null)
        {
            try
            {
                WriteLog("接收到命令行文件参数: " + Path.GetFileName(filePath));
                // The target and the flag are set before the path is checked, so the startup logic
                // stands down for any command-line request.
                _pendingOpenTarget = target;
                _hasCommandLineFile = true;
                if (File.Exists(filePath) && Path.GetExtension(filePath).ToLower() == ".pdf")
                {
                    WriteLog("通过命令行参数打开PDF: " + Path.GetFileName(filePath));
                    Dispatcher.InvokeAsync(() =>
                    {
                        try { LoadPdf(filePath); WriteLog("命令行PDF加载成功，已显示PDF阅读界面"); }
                        catch (Exception ex)
                        {
                            WriteLog("命令行打开PDF失败: " + ex.Message);
                            var message = Loc.F("无法打开 PDF 文件：{0}", ex.Message);
                            // A failure that names pdfium.dll or "Unable to load" points to a
                            // native library that could not load, so reinstall hints are added.
                            if (ex.Message.Contains("pdfium.dll") || ex.Message.Contains("Unable to load"))
                            {
                                message += "\n\n" + Loc.T("请尝试：\n1. 重新安装 SyreVo\n2. 检查防病毒软件是否拦截了 SyreVo");
                            }
                            ThemedMessageBox.Show(
                               message,
                                Loc.T("无法打开 PDF"),
                                MessageBoxButton.OK,
                                MessageBoxImage.Error
                            );
                            ShowHome();
                        }
                    }, DispatcherPriority.Loaded);
                }
                else
                {
                    WriteLog("无效的PDF文件路径: " + Path.GetFileName(filePath));
                    ThemedMessageBox.Show(
                        Loc.F("无效的PDF文件: {0}", filePath),
                        Loc.T("错误"),
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning
                    );
                    ShowHome();
                }
            }
            catch (Exception ex) { WriteLog("处理命令行文件参数失败: " + ex.Message);
                ThemedMessageBox.Show(
                    Loc.F("处理文件参数失败: {0}", ex.Message),
                    Loc.T("错误"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Error
                );
            }
        }

        /// <summary>
        /// Compares full paths case-insensitively, so "C:\a\..\b.pdf" and "c:\B.PDF" count as
        /// equal. If GetFullPath throws on a malformed path, the raw strings are compared instead.
        /// </summary>
        private static bool IsSamePath(string a, string b)
        {
            try
            {
                return string.Equals(Path.GetFullPath(a), Path.GetFullPath(b), StringComparison.OrdinalIgnoreCase);
            }
            catch { return string.Equals(a, b, StringComparison.OrdinalIgnoreCase); }
        }

        public void GoToTargetFromExternal(int? page, string? find)
        {
            ActivateFromExternalRequest();
            if (_pdfDocument == null || _pages.Count == 0) return;
            // The page number is 1-based and clamped. Page 0 opens the first page, and 500 in a
            // 120-page document opens index 119. No page gives -1, which keeps the current
            // position.
            var idx = page.HasValue ? Math.Clamp(page.Value - 1, 0, _pages.Count - 1) : -1;
            if (idx >= 0) ScrollToPageWithOffset(idx, 0);
            WriteLog($"[链接] 翻到第 {(idx >= 0 ? idx + 1 : _cachedPageIndex + 1)} 页{(find != null ? "，高亮文字" : "")}");
            // Highlights on the requested page, or else on the current page, using 0 when the
            // current page is still unknown.
            if (!string.IsNullOrEmpty(find)) HighlightOnPage(find, idx >= 0 ? idx : Math.Max(0, _cachedPageIndex));
        }

        private void HighlightOnPage(string find, int pageIndex)
        {
            OpenSearchPanel();
            StartSearch(find, jumpOnlyPage: pageIndex);
        }

        // ------------------- 用户菜单 -------------------
        private async void UserMenuManage_Click(object sender, RoutedEventArgs e)
        {
            // A store-billed Pro plan without an online subscription is managed through the store,
            // not the web portal.
            if (StoreBilling.IsProActive && !Entitlements.Current.OnlineSubscription)
            {
                StoreBilling.OpenManage();
                return;
            }
            var result = await Billing.OpenPortalAsync();
            if (!result.Ok)
            {
                var message = Billing.IsNoOnlineSubscription(result)
                    ? Loc.T("当前订阅为人工开通，如需调整请联系 support@notes-app.example。")
                    : result.Message ?? Loc.T("打开失败");
                ThemedMessageBox.Show(this, message, Loc.T("管理订阅"), MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

#if REPEAT // UserMenuPassword_Click(object,RoutedEventArgs): built from MainWindow.Updates.cs
        private async void UserMenuPassword_Click(object sender, RoutedEventArgs e)
        {
            await SetPasswordWindow.ShowAsync(this);
        }
#endif

#if REPEAT // UserMenuAccount_Click(object,RoutedEventArgs): built from MainWindow.Fields.cs
        private async void UserMenuAccount_Click(object sender, RoutedEventArgs e)
        {
            if (!Account.IsLoggedIn)
            {
                LoginWindow.ShowLogin(this, null, null, null);
                return;
            }
            await SignOutAsync();
        }
#endif

        private async Task<bool> SignOutAsync()
        {
            if (ThemedMessageBox.Show(this,
                    Loc.F("退出登录 {0}？\n\n退出后需重新登录才能使用 Pro 版功能和官方 AI，标记和笔记不受影响。", Account.Email),
                    Loc.T("退出登录"),
                    MessageBoxButton.OKCancel,
                    MessageBoxImage.Question) != MessageBoxResult.OK)
                return false;
            await Account.LogoutAsync();
            return true;
        }

        private void UserMenu_Opened(object sender, RoutedEventArgs e)
        {
            UpdatePlanItem();
            UpdateUserStrip();
            _ = Entitlements.RefreshAsync(false, default);
            UpdateLanguageMenuItems();
            UserMenu.MinWidth = UserMenuButton.ActualWidth;
        }

#if REPEAT // UpdateLanguageMenuItems(): built from MainWindow.Fields.cs
        private void UpdateLanguageMenuItems()
        {
            // The items are rebuilt each time the menu opens, so labels and the check mark follow
            // the current language and setting.
            UserMenuLanguageItem.Items.Clear();
            // An empty code means follow the system. A null Language setting is treated as empty,
            // so that entry is checked.
            var languages = new List<(string Code, string Name)> { ("", Loc.T("跟随系统")) };
            languages.AddRange(TranslationSource.SupportedLanguages);
            var current = _settings.Language ?? "";
            foreach (var (code, name) in languages)
            {
                var item = new MenuItem
                {
                    Header = name,
                    IsCheckable = true,
                    IsChecked = code == current
                };
                item.Click += (_, _) => SetLanguage(code);
                UserMenuLanguageItem.Items.Add(item);
            }
        }
#endif

        private void SetLanguage(string setting)
        {
            // An unchanged setting returns without saving or prompting.
            if (_settings.Language == setting) return;
            _settings.Language = setting;
            // The setting is saved before the resolve check, so switching to "follow system" is
            // stored even when it resolves to the language already in use.
            SettingsManager.Save();
            var resolved = TranslationSource.Resolve(setting);
            if (resolved == TranslationSource.Instance.CurrentLanguage) return;
            // The translation target is resolved before and after the interface language changes,
            // because it may resolve differently under the new language. Translation restarts only
            // when the resolved target actually differs.
            var previousTarget = TranslationLanguages.Resolve(_settings.TranslateTo);
            TranslationSource.Instance.CurrentLanguage = resolved;
            if (TranslationLanguages.Resolve(_settings.TranslateTo) != previousTarget)
                RestartTranslationForNewTarget();
            if (ThemedMessageBox.Show(this,
                    Loc.T("界面语言已切换，部分内容将在重启 SyreVo 后更新。是否立即重启？"),
                    Loc.T("切换语言"),
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;
            App.RestartWithFile = _currentPdfPath ?? "";
            // The flag is set only if Close actually completes, because a Closing handler can
            // cancel it. Close returns after the handlers have run, so the flag is valid on the
            // next line.
            bool closed = false;
            Closed += (_, _) => closed = true;
            Close();
            if (!closed)
            {
                // 关闭被取消：不再重启
                App.RestartWithFile = null;
                return;
            }
            // Shutdown runs only after the window has closed. RestartWithFile carries the open
            // path, or an empty string when no document is open.
            Application.Current.Shutdown();
        }

        private void ChooseThemeMode(string mode)
        {
            SetThemeMode(mode);
        }

        // ------------------- 窗口位置 -------------------
        private void InitWindowPlacement()
        {
            SourceInitialized += (_, _) => RestoreWindowPlacement();
        }

        private void RestoreWindowPlacement()
        {
            var saved = _settings.WindowNormalRect;
            // Expects left, top, right, bottom. A missing, malformed or too-small saved rectangle
            // leaves the default placement.
            if (saved == null || saved.Length != 4 || saved[2] - saved[0] < 200 || saved[3] - saved[1] < 150)
                return;
            // At SourceInitialized the handle exists but the window is not shown yet, so the
            // placement applies before the first paint.
            nint handle = new System.Windows.Interop.WindowInteropHelper(this).Handle;
            if (handle == IntPtr.Zero) return;
            try
            {
                var rect = new PlacementRect { Left = saved[0], Top = saved[1], Right = saved[2], Bottom = saved[3] };
                if (!_settings.WindowMaximized)
                    rect = CascadeAwayFromOtherWindows(handle, rect);
                var placement = NewPlacement();
                // The normal rectangle is set even when maximized, so un-maximizing returns to the
                // saved size.
                placement.rcNormalPosition = rect;
                placement.showCmd = _settings.WindowMaximized ? 3 : 1;  // SW_SHOWMAXIMIZED : SW_SHOWNORMAL
                SetWindowPlacement(handle, ref placement);
            }
            catch (Exception ex)
            {
                WriteLog("[窗口位置] 恢复失败: " + ex.Message);
            }
        }

        private void SaveWindowPlacement()
        {
            nint handle = new System.Windows.Interop.WindowInteropHelper(this).Handle;
            if (handle == IntPtr.Zero) return;
            try
            {
                var placement = NewPlacement();
                if (!GetWindowPlacement(handle, ref placement)) return;
                var rect = placement.rcNormalPosition;
                if (rect.Right - rect.Left < 200 || rect.Bottom - rect.Top < 150) return;
                // 最大化，或最小化但还原时回到最大化（WPF_RESTORETOMAXIMIZED）
                bool maximized = _isFullscreen
                    ? _fsWindowState == WindowState.Maximized
                    : placement.showCmd == 3 || (placement.showCmd == 2 && (placement.flags & 2) != 0);
                // Only updates the in-memory settings; writing them to disk happens elsewhere.
                _settings.WindowNormalRect = new[] { rect.Left, rect.Top, rect.Right, rect.Bottom };
                _settings.WindowMaximized = maximized;
            }
            catch (Exception ex)
            {
                WriteLog("[窗口位置] 记录失败: " + ex.Message);
            }
        }

        // 与本程序其他实例的窗口重叠时错开
        private static PlacementRect CascadeAwayFromOtherWindows(nint self, PlacementRect rect)
        {
            var others = new List<PlacementRect>();
            using var current = Process.GetCurrentProcess();
            // Only visible main windows of processes with the same name, in the normal show state,
            // are counted.
            foreach (var process in Process.GetProcessesByName(current.ProcessName))
            {
                using (process)
                {
                    if (process.Id == current.Id) continue;
                    nint handle;
                    try { handle = process.MainWindowHandle; }
                    catch { continue; }
                    if (handle == IntPtr.Zero || handle == self || !IsWindowVisible(handle)) continue;
                    var placement = NewPlacement();
                    if (GetWindowPlacement(handle, ref placement) && placement.showCmd == 1)
                        others.Add(placement.rcNormalPosition);
                }
            }
            // Shifts while any other window's top-left corner is within 8 px of ours, for at most
            // 10 steps.
            for (int i = 0; i < 10 && others.Exists(o => Math.Abs(o.Left - rect.Left) < 8 && Math.Abs(o.Top - rect.Top) < 8); i++)
            {
                rect.Left += CascadeOffset;
                rect.Right += CascadeOffset;
                rect.Top += CascadeOffset;
                rect.Bottom += CascadeOffset;
            }
            return rect;
        }

        private static WINDOWPLACEMENT NewPlacement()
        {
            // GetWindowPlacement and SetWindowPlacement require length to hold the structure size.
            return new WINDOWPLACEMENT { length = Marshal.SizeOf<WINDOWPLACEMENT>() };
        }

        /// <summary>
        /// Alpha is forced to 255, so "#80FFFF00" becomes opaque yellow. A string that cannot be
        /// parsed throws.
        /// </summary>
#if REPEAT // ParseHighlighterColor(string): built from MainWindow.Fields.cs
        private static Color ParseHighlighterColor(string colorString)
        {
            var color = (Color)ColorConverter.ConvertFromString(colorString);
            color.A = 255;
            return color;
        }
#endif
    }
}
