using Microsoft.Win32;
using PdfAnnotator.Engine;
using PdfAnnotator.Learning;
using PdfAnnotator.Licensing;
using PdfAnnotator.Localization;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;
using Path = System.IO.Path;
using Point = System.Windows.Point;
using Vector = System.Windows.Vector;

namespace PdfAnnotator;

public partial class MainWindow : Window
{
	private async void UserMenuAccount_Click(object sender, RoutedEventArgs e)
	{
		if (!Account.IsLoggedIn)
		{
			if (LoginWindow.ShowLogin(this, null) == true)
			{
				Toast.Success(Loc.F("已登录 {0}", Account.Email));
			}
			return;
		}
		if (ThemedMessageBox.Show(this, Loc.F("退出登录 {0}？\n\n退出后会员功能和 AI 要重新登录才能用，标记和笔记不受影响。", Account.Email), Loc.T("退出登录"), MessageBoxButton.OKCancel, MessageBoxImage.Question) == MessageBoxResult.OK)
		{
			await Account.LogoutAsync();
		}
	}

#if REPEAT // UserMenu_Opened(object,RoutedEventArgs): built from MainWindow.Startup.cs
	private void UserMenu_Opened(object sender, RoutedEventArgs e)
	{
		UpdatePlanItem();
		// Fire-and-forget: the plan item shows the cached state now and is not awaited against the
		// refresh.
		_ = Entitlements.RefreshAsync();
		UpdateLanguageMenuItems();
		// Keeps the popup at least as wide as the button it drops from.
		UserMenu.MinWidth = UserMenuButton.ActualWidth;
	}
#endif

	private void UpdateLanguageMenuItems()
	{
		UserMenuLanguageItem.Items.Clear();
		// The empty code stands for following the system language. It is compared against a null
		// setting turned into an empty string, so an unset language checks this item.
		List<(string code, string name)> options = new List<(string, string)> { ("", Loc.T("跟随系统")) };
		options.AddRange(TranslationSource.SupportedLanguages);
		string setting = _settings.Language ?? "";
		foreach (var (optionCode, optionName) in options)
		{
			// The loop values are copied into locals so that each Click handler captures its own
			// language code.
			string code = optionCode;
			string name = optionName;
			MenuItem item = new MenuItem();
			item.Header = name;
			item.IsCheckable = true;
			item.IsChecked = code == setting;
			MenuItem select = item;
			select.Click += delegate
			{
				SetLanguage(code);
			};
			UserMenuLanguageItem.Items.Add(select);
		}
	}

#if REPEAT // SetLanguage(string): built from MainWindow.Startup.cs
	private void SetLanguage(string setting)
	{
		if (_settings.Language == setting)
		{
			return;
		}
		_settings.Language = setting;
		SettingsManager.Save();
		string code = TranslationSource.Resolve(setting);
		// The setting can change while the resolved language stays the same, for example "follow
		// system" resolving to the language already in use. In that case there is no switch and no
		// restart prompt.
		if (!(code == TranslationSource.Instance.CurrentLanguage))
		{
			TranslationSource.Instance.CurrentLanguage = code;
			if (ThemedMessageBox.Show(this, Loc.T("界面语言已切换，部分文字需要重启 OrchidNote 后才会更新。现在重启吗？"), Loc.T("切换语言"), MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
			{
				// Setting the restart file before Close lets shutdown reopen the current document.
				// An empty string means restart with no file.
				App.RestartWithFile = _currentPdfPath ?? "";
				bool closed = false;
				// The flag stays false when a Closing handler cancels the close. Then the restart
				// request is withdrawn and the app keeps running, rather than shutting down with
				// the window still open.
				Closed += delegate
				{
					closed = true;
				};
				Close();
				if (!closed)
				{
					App.RestartWithFile = null;
				}
				else
				{
					((Application)Application.Current).Shutdown();
				}
			}
		}
	}
#endif

#if REPEAT // ChooseThemeMode(string): built from MainWindow.Startup.cs
	private void ChooseThemeMode(string mode)
	{
		SetThemeMode(mode);
	}
#endif

#if REPEAT // _annotationDb: built from MainWindow.Startup.cs
	private AnnotationDatabase? _annotationDb
	{
		get
		{
			Task task;
			// The init task is taken and cleared under the lock, so only one caller waits on it;
			// later callers see null and read the instance directly.
			lock (_annotationDbGate)
			{
				task = _annotationDbInitTask;
				_annotationDbInitTask = null;
			}
			if (task != null)
			{
				try
				{
					// Blocks the calling thread, often the UI thread, until the background open
					// finishes. A failure is only logged, and the getter then returns whatever
					// instance was set, which may be null.
					task.Wait();
				}
				catch (Exception ex)
				{
					WriteLog("等待标注数据库初始化失败: " + ex.Message);
				}
			}
			return _annotationDbInstance;
		}
		set
		{
			lock (_annotationDbGate)
			{
				// Clearing the pending task keeps a later get from waiting on an init that this
				// assignment has replaced.
				_annotationDbInitTask = null;
			}
			_annotationDbInstance = value;
		}
	}
#endif

	private LearningDatabase GetLearningDb()
	{
		lock (_learningDbLock)
		{
			// Created lazily under the lock, so the warm-up in the constructor and callers on the
			// UI thread end up with a single shared instance.
			return _learningDb ?? (_learningDb = new LearningDatabase());
		}
	}

	private static Color ParseHighlighterColor(string colorString)
	{
		Color color = (Color)ColorConverter.ConvertFromString(colorString);
		// Alpha is forced to opaque, so a translucent colour string still gives a solid colour.
		// Any see-through look must come from elsewhere.
		color.A = byte.MaxValue;
		return color;
	}

	public static bool IsDarkTheme
	{
		get
		{
			return ThemeManager.Instance.IsDarkTheme;
		}
	}

	private readonly Dictionary<int, IReadOnlyList<PdfLink>?> _linkCache = new();

	private readonly List<(int page, double offset)> _linkBackStack = new();

	private List<PdfAnnotator.Learning.ReadingNote> _notes = new List<PdfAnnotator.Learning.ReadingNote>();

	private Dictionary<int, List<PdfAnnotator.Learning.ReadingNote>> _notesByPage = new Dictionary<int, List<PdfAnnotator.Learning.ReadingNote>>();

#if REPEAT // _regionNotePage: built from MainWindow.Startup.cs
	private int _regionNotePage = -1;
#endif

#if REPEAT // _lastUserInput: built from MainWindow.Startup.cs
	private DateTime _lastUserInput = DateTime.MinValue;
#endif

	private readonly HashSet<string> _pageChangePrompted = new HashSet<string>();

	private readonly HashSet<string> _rotationWriteSkipped = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

	private readonly HashSet<string> _rotationNoticeShown = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

	private readonly PdfAnnotator.Reading.TextSelectionController _selection = new PdfAnnotator.Reading.TextSelectionController();

	private readonly object _selectionTranslatorLock = new object();

	private readonly HashSet<string> _signedRewriteAllowed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

	private List<ToolbarFeature> _toolbarFeatures = new List<MainWindow.ToolbarFeature>();

	private readonly HashSet<string> _toolbarOverflow = new HashSet<string>();

	private readonly List<PdfPageViewModel> _undoOrder = new List<PdfPageViewModel>();

	private readonly List<PdfPageViewModel> _redoOrder = new List<PdfPageViewModel>();

	private ObservableCollection<PdfPageViewModel> _pages = new ObservableCollection<PdfPageViewModel>();

#if REPEAT // _annotationDbGate: built from MainWindow.Startup.cs
	private readonly object _annotationDbGate = new object();
#endif

#if REPEAT // _learningDbLock: built from MainWindow.Startup.cs
	private readonly object _learningDbLock = new object();
#endif

#if REPEAT // _learningPanelWidth: built from MainWindow.Startup.cs
	private double _learningPanelWidth = 380.0 * UiScale.Value;
#endif

#if REPEAT // _selAnswerLabel: built from MainWindow.Startup.cs
	private string _selAnswerLabel = string.Empty;
#endif

	private List<SearchMatch> _searchMatches = new List<MainWindow.SearchMatch>();

#if REPEAT // _searchCurrentIndex: built from MainWindow.Startup.cs
	private int _searchCurrentIndex = -1;
#endif

#if REPEAT // _searchPulsedIndex: built from MainWindow.Startup.cs
	private int _searchPulsedIndex = -1;
#endif

#if REPEAT // _searchQuery: built from MainWindow.Startup.cs
	private string _searchQuery = string.Empty;
#endif

	private readonly List<(Canvas pane, Rectangle rect)> _searchHighlightRects = new List<ValueTuple<System.Windows.Controls.Canvas, System.Windows.Shapes.Rectangle>>();

#if REPEAT // _currentColor: built from MainWindow.Startup.cs
	private Color _currentColor = Colors.Black;
#endif

#if REPEAT // _currentThickness: built from MainWindow.Startup.cs
	private double _currentThickness = 2.0;
#endif

#if REPEAT // _currentZoom: built from MainWindow.Startup.cs
	private double _currentZoom = 1.0;
#endif

#if REPEAT // _baseRenderDpi: built from MainWindow.Startup.cs
	private int _baseRenderDpi = 96;
#endif

	private readonly SemaphoreSlim _renderLock = new SemaphoreSlim(1, 1);

#if REPEAT // _highlighterColor: built from MainWindow.Startup.cs
	private Color _highlighterColor = Colors.Yellow;
#endif

#if REPEAT // _lastOrientationChange: built from MainWindow.Startup.cs
	private DateTime _lastOrientationChange = DateTime.MinValue;
#endif

#if REPEAT // _highlighterThickness: built from MainWindow.Startup.cs
	private double _highlighterThickness = 20.0;
#endif

#if REPEAT // _penColor: built from MainWindow.Startup.cs
	private Color _penColor = Colors.Black;
#endif

#if REPEAT // _penThickness: built from MainWindow.Startup.cs
	private double _penThickness = 2.0;
#endif

#if REPEAT // _rectColor: built from MainWindow.Startup.cs
	private Color _rectColor = Colors.Red;
#endif

#if REPEAT // _rectThickness: built from MainWindow.Startup.cs
	private double _rectThickness = 2.0;
#endif

#if REPEAT // _settings: built from MainWindow.Startup.cs
	private AppSettings _settings = new AppSettings();
#endif

#if REPEAT // _autoFitToWidth: built from MainWindow.Startup.cs
	private bool _autoFitToWidth = true;
#endif

#if REPEAT // _pageStateManager: built from MainWindow.Startup.cs
	private FilePageStateManager _pageStateManager = new FilePageStateManager();
#endif

	private readonly LinkedList<int> _cacheOrder = new LinkedList<int>();

	private readonly Dictionary<int, LinkedListNode<int>> _cacheNodes = new Dictionary<int, LinkedListNode<int>>();

#if REPEAT // _lastVelocityScrollOffset: built from MainWindow.Startup.cs
	private double _lastVelocityScrollOffset = double.NaN;
#endif

#if REPEAT // _lastVelocityCheckTime: built from MainWindow.Startup.cs
	private DateTime _lastVelocityCheckTime = DateTime.MinValue;
#endif

#if REPEAT // _lastSavedPageIndex: built from MainWindow.Startup.cs
	private int _lastSavedPageIndex = -1;
#endif

#if REPEAT // _lastSavedScrollOffset: built from MainWindow.Startup.cs
	private double _lastSavedScrollOffset = -1.0;
#endif

#if REPEAT // _lastPageStateSaveTime: built from MainWindow.Startup.cs
	private DateTime _lastPageStateSaveTime = DateTime.MinValue;
#endif

#if REPEAT // _cachedPageIndex: built from MainWindow.Startup.cs
	private int _cachedPageIndex = -1;
#endif

#if REPEAT // _restoreTargetPage: built from MainWindow.Startup.cs
	private int _restoreTargetPage = -1;
#endif

#if REPEAT // _restoreTargetSetAt: built from MainWindow.Startup.cs
	private DateTime _restoreTargetSetAt = DateTime.MinValue;
#endif

#if REPEAT // .ctor(): built from MainWindow.Startup.cs
	public MainWindow()
	{
		InitializeComponent();
		InitTitleBar();
		WindowChromeHelper.Attach(this, () => ThemeManager.Instance?.TitleBarColor);
		LoadSettings();
		InitThemeAuto();
		InitEntitlements();
		InitUpdates();
		InitDefaultPdfCheck();
		InitModels();
		InitFirstPageWatch();
		PagesContainer.ItemsSource = _pages;
		InitLinkNavigation();
		DocumentOutlinePanel.InsertContextProvider = GetOutlineInsertContext;
		DocumentOutlinePanel.OutlineEdited += DocumentOutlinePanel_OutlineEdited;
		DocumentOutlinePanel.RestoreOriginalRequested += DocumentOutlinePanel_RestoreOriginalRequested;
		DocumentOutlinePanel.AutoGenerateRequested += DocumentOutlinePanel_AutoGenerateRequested;
		try
		{
			_globalInputHook = new GlobalInputHook();
			_globalInputHook.InputMoved += GlobalInputHook_InputMoved;
			_globalInputHook.InputDown += GlobalInputHook_InputDown;
			_globalInputHook.InputUp += GlobalInputHook_InputUp;
			_globalInputHook.Install();
			WriteLog("✓ 全局输入钩子已安装，可以识别鼠标/触摸/手写笔");
		}
		catch (Exception ex)
		{
			WriteLog("✗ 安装全局输入钩子失败: " + ex.Message);
		}
		CheckAndRegisterFileAssociation();
		DpiScale dpi = VisualTreeHelper.GetDpi(this);
		WriteLog($"屏幕 DPI: {dpi.PixelsPerInchX:F1} × {dpi.PixelsPerInchY:F1}");
		WriteLog($"DPI 缩放: {dpi.DpiScaleX:F3} × {dpi.DpiScaleY:F3}");
		WriteLog("GPU 着色器状态: " + (InvertWithOffsetEffect.IsShaderAvailable ? "✓ 已启用" : "✗ 未启用 (使用 CPU 处理)"));
		// The database opens off the UI thread. Any read of _annotationDb waits for this task, so
		// the constructor does not block. On failure the warning is sent back to the dispatcher,
		// because a message box cannot be shown from a pool thread.
		_annotationDbInitTask = Task.Run(delegate
		{
			try
			{
				_annotationDbInstance = new AnnotationDatabase();
				WriteLog("标注数据库初始化成功");
			}
			catch (Exception ex3)
			{
				WriteLog("标注数据库初始化失败: " + ex3.Message);
				base.Dispatcher.BeginInvoke(new Action(delegate
				{
					ThemedMessageBox.Show(Loc.F("标记数据库初始化失败: {0}\n将使用旧的文件存储方式", ex3.Message), Loc.T("警告"), MessageBoxButton.OK, MessageBoxImage.Warning);
				}));
			}
		});
		// Warms up the learning database in the background. GetLearningDb locks, so a UI call that
		// comes in during warm-up waits and reuses the same instance instead of creating a second
		// one.
		Task.Run(delegate
		{
			try
			{
				GetLearningDb();
			}
			catch (Exception ex2)
			{
				Logger.Log("[学习库] 后台预热失败：" + ex2.Message);
			}
		});
		_autoSaveTimer = new DispatcherTimer();
		_autoSaveTimer.Interval = TimeSpan.FromSeconds(10);
		_autoSaveTimer.Tick += AutoSave_Tick;
		_autoSaveTimer.Start();
		_scrollDebounceTimer = new DispatcherTimer();
		_scrollDebounceTimer.Interval = TimeSpan.FromMilliseconds(150.0);
		_scrollDebounceTimer.Tick += ScrollDebounce_Tick;
		InitUiScale();
		_settingsSaveTimer = new DispatcherTimer();
		_settingsSaveTimer.Interval = TimeSpan.FromSeconds(1.0);
		_settingsSaveTimer.Tick += SettingsSaveTimer_Tick;
		base.KeyDown += MainWindow_KeyDown;
		base.PreviewKeyDown += MainWindow_PreviewAskAiKey;
		InitPageManager();
		FileBrowserPanel.ItemRenamed += delegate(string oldPath, string newPath, bool isDir)
		{
			_pageStateManager.RenamePath(oldPath, newPath, isDir);
		};
		WordConvertCard wordCard = new WordConvertCard(WordConvertQueue.Shared)
		{
			Margin = new Thickness(0.0, 6.0, 0.0, 0.0)
		};
		wordCard.OpenRequested += delegate(string pdf)
		{
			FileBrowserPanel_FileOpened(this, pdf);
		};
		ToastHostPanel.SetPinned(wordCard);
		AskComposer.PanelProvider = ProvideAskPanel;
		AskComposer.PageImageProvider = async delegate(int pageIndex)
		{
			AppPdfDocument doc = _pdfDocument;
			if (doc == null)
			{
				return null;
			}
			return await Task.Run<byte[]>(delegate
			{
				using AppPdfDocument.ThreadLocalDocument threadLocalDocument = doc.CreateThreadLocalDocument();
				// Pages are rendered on a per-thread document copy, so this background render does
				// not share the UI thread's document. An empty PNG is returned as null.
				var (bytes, width, height, _) = threadLocalDocument.RenderForOcr(pageIndex, 1800, 250.0);
				byte[] array = BgraToPng(bytes, width, height);
				return (array.Length == 0) ? null : array;
			});
		};
		AskComposer.Closed += AskComposer_Closed;
		AskComposer.MaximizedChanged += AskComposer_MaximizedChanged;
		AskComposer.WaitingChanged += AskComposer_WaitingChanged;
		MarkdownRenderer.PageCiteClicked = JumpToCitedPage;
		MarkdownRenderer.AppLinkClicked = HandleAppLink;
		base.SizeChanged += MainWindow_SizeChanged;
		_visibilityCheckTimer = new DispatcherTimer();
		_visibilityCheckTimer.Interval = TimeSpan.FromMilliseconds(500.0);
		_visibilityCheckTimer.Tick += VisibilityCheck_Tick;
		_visibilityCheckTimer.Start();
		base.Closing += MainWindow_Closing;
		base.Loaded += MainWindow_Loaded;
		base.Loaded += delegate
		{
			base.Dispatcher.InvokeAsync(delegate
			{
				UpdateToolColorIndicators();
			}, DispatcherPriority.Loaded);
		};
		base.Loaded += MainWindow_StartupLogic;
	}
#endif

#if REPEAT // MainWindow_StartupLogic(object,RoutedEventArgs): built from MainWindow.Startup.cs
	private void MainWindow_StartupLogic(object sender, RoutedEventArgs e)
	{
		// Runs at ApplicationIdle, after loading and command-line handling have been queued, so
		// the _hasCommandLineFile check sees their result.
		base.Dispatcher.InvokeAsync(delegate
		{
			try
			{
				// A file passed on the command line wins over the recent list. If arguments exist
				// but have not been processed yet, nothing is opened here, so the recent file
				// cannot race the command-line file.
				if (_hasCommandLineFile)
				{
					WriteLog("已通过命令行参数打开文件，跳过启动逻辑");
				}
				else if (Environment.GetCommandLineArgs().Length > 1)
				{
					WriteLog("通过命令行参数启动，等待 ProcessCommandLineFile 处理");
				}
				else
				{
					WriteLog("直接启动程序，检查最近文件列表");
					AppSettings settings = SettingsManager.Instance;
					if (settings.RecentFiles != null && settings.RecentFiles.Count > 0)
					{
						string firstValidFile = null;
						foreach (string file in settings.RecentFiles)
						{
							// Only the first entry that still exists and ends in .pdf (in any
							// case) is opened. Missing or non-PDF entries are skipped, and if none
							// remain the home view is shown.
							if (File.Exists(file) && Path.GetExtension(file).ToLower() == ".pdf")
							{
								firstValidFile = file;
								break;
							}
						}
						if (!string.IsNullOrEmpty(firstValidFile))
						{
							WriteLog("自动打开最近文件: " + Path.GetFileName(firstValidFile));
							LoadPdf(firstValidFile);
						}
						else
						{
							WriteLog("没有有效的最近文件，显示文件管理界面");
							ShowHome();
						}
					}
					else
					{
						WriteLog("没有有效的最近文件，显示文件管理界面");
						ShowHome();
					}
				}
			}
			catch (Exception ex)
			{
				WriteLog("启动逻辑执行失败: " + ex.Message);
				ShowHome();
			}
		}, DispatcherPriority.ApplicationIdle);
	}
#endif

#if REPEAT // ProcessCommandLineFile(string): built from MainWindow.Startup.cs (with its OpenTarget)
	public void ProcessCommandLineFile(string filePath)
	{
		try
		{
			WriteLog("接收到命令行文件参数: " + Path.GetFileName(filePath));
			// The flag is set before the load is queued, so the startup logic skips the recent
			// file even if the load later fails.
			_hasCommandLineFile = true;
			if (File.Exists(filePath) && Path.GetExtension(filePath).ToLower() == ".pdf")
			{
				WriteLog("通过命令行参数打开PDF: " + Path.GetFileName(filePath));
				base.Dispatcher.InvokeAsync(delegate
				{
					try
					{
						LoadPdf(filePath);
						WriteLog("命令行PDF加载成功，已显示PDF阅读界面");
					}
					catch (Exception ex)
					{
						WriteLog("命令行打开PDF失败: " + ex.Message);
						string message = Loc.T("打开PDF文件失败: ") + ex.Message;
						// Native-library load failures get extra troubleshooting text, matched
						// only on the exception message.
						if (ex.Message.Contains("pdfium.dll") || ex.Message.Contains("Unable to load"))
						{
							message += Loc.T("\n\n解决方案：\n") + Loc.T("1. 确保 pdfium.dll 存在于程序目录\n") + Loc.T("2. 重新安装 OrchidNote\n") + Loc.T("3. 检查防病毒软件是否阻止了文件");
						}
						ThemedMessageBox.Show(message, Loc.T("PDF打开失败"), MessageBoxButton.OK, MessageBoxImage.Error);
						ShowHome();
					}
				}, DispatcherPriority.Loaded);
			}
			else
			{
				WriteLog("无效的PDF文件路径: " + Path.GetFileName(filePath));
				ThemedMessageBox.Show(Loc.F("无效的PDF文件: {0}", filePath), Loc.T("错误"), MessageBoxButton.OK, MessageBoxImage.Warning);
			}
		}
		catch (Exception ex2)
		{
			WriteLog("处理命令行文件参数失败: " + ex2.Message);
			ThemedMessageBox.Show(Loc.F("处理文件参数失败: {0}", ex2.Message), Loc.T("错误"), MessageBoxButton.OK, MessageBoxImage.Error);
		}
	}
#endif

#if REPEAT // IsSamePath(string,string): built from MainWindow.Startup.cs
	private static bool IsSamePath(string first, string second)
	{
		try
		{
			// Comparison ignores case and uses normalised full paths. If a path cannot be
			// resolved, the raw strings are compared, also ignoring case.
			return string.Equals(Path.GetFullPath(first), Path.GetFullPath(second), StringComparison.OrdinalIgnoreCase);
		}
		catch
		{
			return string.Equals(first, second, StringComparison.OrdinalIgnoreCase);
		}
	}
#endif

	public void ActivateFromExternalRequest()
	{
		try
		{
			if (base.WindowState == WindowState.Minimized)
			{
				base.WindowState = WindowState.Normal;
			}
			Show();
			Activate();
			// Switching Topmost on and then off brings the window to the front without leaving it
			// always on top.
			base.Topmost = true;
			base.Topmost = false;
			Focus();
			WriteLog("[文件去重] 收到激活请求，切换到阅读界面: " + Path.GetFileName(_currentPdfPath));
		}
		catch (Exception ex)
		{
			WriteLog("[文件去重] 处理激活请求失败: " + ex.Message);
		}
	}

#if REPEAT // ProcessCommandLineArgs(): built from MainWindow.ScrollAndKeys.cs
	private void ProcessCommandLineArgs()
	{
		try
		{
			string[] args = Environment.GetCommandLineArgs();
			WriteLog("命令行参数: " + string.Join(" ", args));
			if (args.Length > 1)
			{
				string filePath = args[1];
				if (File.Exists(filePath) && Path.GetExtension(filePath).ToLower() == ".pdf")
				{
					WriteLog("通过命令行参数打开PDF: " + Path.GetFileName(filePath));
					base.Dispatcher.InvokeAsync(delegate
					{
						try
						{
							LoadPdf(filePath);
						}
						catch (Exception ex)
						{
							WriteLog("命令行打开PDF失败: " + ex.Message);
							ThemedMessageBox.Show(Loc.F("打开PDF文件失败: {0}", ex.Message), Loc.T("错误"), MessageBoxButton.OK, MessageBoxImage.Error);
						}
					}, DispatcherPriority.ApplicationIdle);
				}
				else
				{
					WriteLog("无效的PDF文件路径: " + Path.GetFileName(filePath));
				}
			}
		}
		catch (Exception ex2)
		{
			WriteLog("处理命令行参数失败: " + ex2.Message);
		}
	}
#endif

#if REPEAT // CheckAndRegisterFileAssociation(): built from MainWindow.ScrollAndKeys.cs
	private void CheckAndRegisterFileAssociation()
	{
		WriteLog("跳过自动文件关联注册");
	}
#endif

	private void MainWindow_Loaded(object sender, RoutedEventArgs e)
	{
		LoadToolbarPosition();
		InitToolbarDim();
		InitNotes();
		InitTextBoxes();
		InitUndoHistory();
		InitObjectEdit();
	}

	private void MergeSplit_Click(object sender, RoutedEventArgs e)
	{
		EnterPageManager();
	}

#if REPEAT // UpdateToolColorIndicators(): built from MainWindow.ScrollAndKeys.cs
	private void UpdateToolColorIndicators()
	{
		try
		{
			UpdateToolColorIndicator(PenMode, _penColor);
			UpdateToolColorIndicator(HighlighterMode, _highlighterColor);
			UpdateToolColorIndicator(RectMode, _rectColor);
		}
		catch (Exception)
		{
		}
	}
#endif

#if REPEAT // UpdateToolColorIndicator(RadioButton,Color): built from MainWindow.ScrollAndKeys.cs
	private void UpdateToolColorIndicator(System.Windows.Controls.RadioButton toolButton, System.Windows.Media.Color color)
	{
		try
		{
			toolButton.ApplyTemplate();
			ControlTemplate template = toolButton.Template;
			if (template != null)
			{
				if (template.FindName("colorIndicator", toolButton) is Ellipse ellipse)
				{
					ellipse.Fill = new SolidColorBrush(color);
				}
				else
				{
					base.Dispatcher.InvokeAsync(delegate
					{
						Ellipse foundEllipse = template.FindName("colorIndicator", toolButton) as Ellipse;
						if (foundEllipse != null)
						{
							foundEllipse.Fill = new SolidColorBrush(color);
						}
					}, DispatcherPriority.Render);
				}
			}
		}
		catch (Exception)
		{
		}
	}
#endif

	private void ToggleFileBrowser_Click(object sender, RoutedEventArgs e)
	{
		try
		{
			if (IsSidebarOpen)
			{
				SidebarContainer.Visibility = Visibility.Collapsed;
				FileBrowserSplitter.Visibility = Visibility.Collapsed;
				// Collapsing alone would leave the column's width and minimum reserved, so both
				// are set to zero. Showing the sidebar restores them from the sidebar settings.
				FileBrowserColumn.Width = new GridLength(0.0);
				FileBrowserColumn.MinWidth = 0.0;
				UpdateSidebarButtons(false);
				WriteLog("文件浏览器已隐藏");
			}
			else
			{
				SidebarContainer.Visibility = Visibility.Visible;
				FileBrowserSplitter.Visibility = Visibility.Visible;
				FileBrowserColumn.Width = new GridLength(SidebarWidth);
				FileBrowserColumn.MinWidth = SidebarMinWidth;
				UpdateSidebarButtons(true);
				WriteLog("文件浏览器已显示");
			}
			SaveSettingsDelayed();
		}
		catch (Exception ex)
		{
			WriteLog("切换文件浏览器失败: " + ex.Message);
		}
	}

#if REPEAT // ScrollViewer_Loaded(object,RoutedEventArgs): built from MainWindow.ScrollAndKeys.cs
	private void ScrollViewer_Loaded(object sender, RoutedEventArgs e)
	{
		MainScrollViewer = sender as System.Windows.Controls.ScrollViewer;
		if (MainScrollViewer != null)
		{
			MainScrollViewer.PreviewMouseWheel += ScrollViewer_PreviewMouseWheel;
			MainScrollViewer.ScrollChanged += ScrollViewer_ScrollChanged;
			MainScrollViewer.SizeChanged += ReadingArea_SizeChanged;
			MainScrollViewer.AddHandler(Thumb.DragStartedEvent, new DragStartedEventHandler(ScrollBarThumb_DragStarted));
			MainScrollViewer.AddHandler(Thumb.DragDeltaEvent, new DragDeltaEventHandler(ScrollBarThumb_DragDelta));
			MainScrollViewer.AddHandler(Thumb.DragCompletedEvent, new DragCompletedEventHandler(ScrollBarThumb_DragCompleted));
			WriteLog("MainScrollViewer 已加载");
			// Fit mode sizes the pages to the viewport as soon as it exists. Otherwise the saved
			// manual zoom is applied through the slider.
			if (IsFitMode)
			{
				WriteLog("执行自动适应宽度");
				FitToWidthNow();
				return;
			}
			WriteLog($"使用固定缩放比例: {_settings.ManualZoomLevel:F2}");
			ZoomSlider.Value = _settings.ManualZoomLevel;
		}
	}
#endif

	private void ScrollViewer_ScrollChanged(object sender, ScrollChangedEventArgs e)
	{
		SyncTocSelection();
		if (e.VerticalChange != 0.0)
		{
			Logger.Verbose($"[滚动调试] ScrollChanged 事件: 垂直变化 {e.VerticalChange:F0}, 新位置 {e.VerticalOffset:F0}");
			// While a stroke is being drawn, visibility updates and deferred rendering are held
			// back.
			if (!_isDrawing && _currentDrawingCanvas == null)
			{
				UpdateVisibilityStateOnly();
				// During a thumb drag the debounce timer is not restarted. Stopping and then
				// starting it resets the 150 ms wait, so the full check runs only after scrolling
				// pauses.
				if (!_isScrollBarDragging)
				{
					_scrollDebounceTimer?.Stop();
					_scrollDebounceTimer?.Start();
				}
			}
		}
	}

	/// <summary>
	/// Cheap pass that only updates the visible set on each scroll event. The full check runs from
	/// the debounce or the 500 ms timer.
	/// </summary>
#if REPEAT // UpdateVisibilityStateOnly(): built from MainWindow.ScrollAndKeys.cs
	private void UpdateVisibilityStateOnly()
	{
		if (MainScrollViewer == null || _pages.Count == 0)
		{
			return;
		}
		double scrollOffset = MainScrollViewer.VerticalOffset;
		double viewportHeight = MainScrollViewer.ViewportHeight;
		// The band spans one viewport above to two viewports below the current offset, so pages
		// just off screen are already counted as visible. Example: offset 1000 and viewport 800
		// give the band 200 to 2600.
		double visibleTop = Math.Max(0.0, scrollOffset - viewportHeight);
		double visibleBottom = scrollOffset + viewportHeight * 2.0;
		HashSet<int> newVisiblePages = new HashSet<int>();
		double accumulatedHeight = 0.0;
		for (int i = 0; i < _pages.Count; i++)
		{
			// Each page's height plus a fixed 3.0 is summed as a running top edge, so this must
			// stay equal to the gap the layout puts between pages, or the band drifts further off
			// with every page.
			double pageHeight = _pages[i].PageHeight + 3.0;
			if (accumulatedHeight + pageHeight > visibleTop && accumulatedHeight < visibleBottom)
			{
				newVisiblePages.Add(i);
			}
			accumulatedHeight += pageHeight;
			// Pages are stacked in order, so once the running top passes the band's bottom no
			// later page can fall inside it.
			if (accumulatedHeight > visibleBottom)
			{
				break;
			}
		}
		PdfPageViewModel.UpdateVisiblePages(newVisiblePages);
		Logger.Log("[可见性优化] 立即更新可见页面列表: [" + string.Join(", ", newVisiblePages.Select((int p) => p + 1)) + "]");
	}
#endif

	/// <summary>
	/// The timer is stopped first so it fires once per pause, then the same routine as the periodic
	/// visibility timer runs.
	/// </summary>
#if REPEAT // ScrollDebounce_Tick(object,EventArgs): built from MainWindow.ScrollAndKeys.cs
	private void ScrollDebounce_Tick(object sender, EventArgs e)
	{
		_scrollDebounceTimer?.Stop();
		Logger.Verbose("[滚动调试] 防抖定时器触发，执行可见性检测");
		VisibilityCheck_Tick(null, EventArgs.Empty);
	}
#endif
	
}
