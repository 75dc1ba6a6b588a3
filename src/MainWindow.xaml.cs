using PdfAnnotator.AdClean;
using PdfAnnotator.Annotations;
using PdfAnnotator.Engine;
using Microsoft.VisualBasic;
using Microsoft.Win32;
using PdfAnnotator.Learning;
using PdfAnnotator.Licensing;
using PdfAnnotator.Localization;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Interop;
using System.Windows.Shapes;
using System.Windows.Threading;
using WinForms = System.Windows.Forms;

namespace PdfAnnotator
{
    public partial class MainWindow
    {
        private bool _adCleanRunning;
        private CommandPalette _commandPalette;
        private bool _applyingDocumentTool;
        private PdfAnnotator.Forms.FormFillSession _formSession;
        private const double ToolbarIdleOpacity = 0.4;
        private DispatcherTimer _toolbarIdleTimer;
        private bool _toolbarIdle;
        private bool _isFullscreen;
        private WindowState _fsWindowState;
        private WindowStyle _fsWindowStyle;
        private ResizeMode _fsResizeMode;
        private const int HomeMaxBooks = 12;
        private const double HomeProgressWidth = 184;
        private const double LinkPreviewWidth = 500;
        private const double LinkPreviewMaxHeight = 280;
        private const int LinkPreviewDelayMs = 300;
        private const int LinkPreviewCacheSize = 4;
        private DispatcherTimer _linkPreviewTimer;
        private PdfLink _linkPreviewPending;
        private int _linkPreviewGeneration;
        private const double LinkClickSlop = 4;
        private const int LinkBackStackLimit = 50;
        private AppPdfDocument _linkCacheDoc;
        private PdfLink _hoverLink;
        private bool _linkCursorSet;
        private ToolTip _linkToolTip;
        private (PdfLink, Point)? _linkPress;
        private bool _marksPdfDirty;
        private bool _marksWriteRunning;
        private bool _closeAfterMarksWrite;
        private const int ReadingTickSeconds = 15;
        private StackPanel _aiNotePart;
        private Rect? _regionNotePdfRect;
        private DispatcherTimer _readingTimer;
        private Point? _lastInputMousePos;
        private string _toolBeforeObjectEdit;
        private bool _objectEditSaving;
        private bool _objectEditEnding;
        private bool _deleteSameRunning;
        private DateTime _pageKeyTargetAt;
        private bool _pageEditRunning;
        private bool _externalMergeAsking;
        private bool _pageSaveRunning;
        private bool _closeAfterPageChanges;
        private double? _zoomBeforePanel;
        private bool _settingPanelZoom;
        private PenOverride _penOverride;
        private bool _penDirectInk;
        private bool _protectedQuiet;
        private PdfAnnotator.Reading.SelectionToolbar _selectionToolbar;
        private bool _selectionToolbarWanted;
        private CancellationTokenSource _selectionTranslateCts;
        private ITranslationEngine _selectionTranslator;
        private string _selectionTranslatorKey;
        private PdfAnnotator.Settings.SettingsWindow _settingsWindow;
        private System.Windows.Controls.Primitives.Popup _signPopup;
        private List<PdfSignatureInfo> _signatures;
        private string _signaturesPath;
        private CancellationTokenSource _signatureCts;
        private (string, Action)? _afterLoad;
        private bool _stampRunning;
        private Action _afterFirstPage;
        private bool _firstPageShown;
        private bool _anyPageImageShown;
        private bool _windowClosed;
        private DispatcherTimer _firstPageFallback;
#if REPEAT // _themeTimer: built from MainWindow.Theme.cs
        private DispatcherTimer _themeTimer;
#endif
        private DateTime? _themeOverrideUntil;
        private bool? _themeOverrideSystemLight;
        private const double TitleBarHeight = 28;
        private const string TitleSuffix = " - OrchidNote";
        private const double TitleTextGap = 12;
        private System.Windows.Shell.WindowChrome _chrome;
        private const int WM_NCHITTEST = 0x0084;
        private const int WM_NCMOUSEMOVE = 0x00A0;
        private const int WM_NCLBUTTONDOWN = 0x00A1;
        private const int WM_NCLBUTTONUP = 0x00A2;
        private const int WM_NCLBUTTONDBLCLK = 0x00A3;
        private const int WM_NCMOUSELEAVE = 0x02A2;
        private const int HTMAXBUTTON = 9;
        private const uint TME_LEAVE = 0x00000002;
        private const uint TME_NONCLIENT = 0x00000010;
        private bool _maxHot;
        private bool _maxPressed;
        private bool _maxShownPressed;
        private const double ToolbarGripThickness = 8;
        private const double GripDotsBox = 18;
        private const double ToolbarDefaultTop = 10;
        private const double ToolbarDefaultLeft = 12;
        private const double ToolbarFadedOpacity = 0.35;
        private const double ToolbarLitFadedOpacity = 0.6;
        private const double ToolbarWakeDistance = 56;
        private DispatcherTimer _toolbarFadeTimer;
        private bool _toolbarFaded;
        private PdfAnnotator.Settings.SettingsWindow _toolbarWindow;
        private const int UndoDepthPerPage = 50;
        private const int UndoOrderLimit = 300;
        private DispatcherTimer _updateTimer;
        private string _updateNotifiedVersion;
        private bool _updateChecking;
        private const int SW_SHOWNORMAL = 1;
        private const int SW_SHOWMINIMIZED = 2;
        private const int SW_SHOWMAXIMIZED = 3;
        private const int WPF_RESTORETOMAXIMIZED = 2;
        private const int CascadeOffset = 32;
        private AppPdfDocument _pdfDocument;
        private string _currentPdfPath;
        private string _currentFileHash;
        private AnnotationDatabase _annotationDbInstance;
        private Task _annotationDbInitTask;
        private OcrManager _ocrManager;
        private LayoutAnalysisService _layoutService;
        private bool _layoutDebugOn;
        private TableStructureService _tableService;
        private bool _tableDebugOn;
        private bool _exporting;
        private TranslationManager _translationManager;
        private bool _isTranslationOn;
        private bool _translationFailureShown;
        private LearningDatabase _learningDb;
        private bool _isLearningPanelOn;
        private bool _learningPanelInited;
        private bool _isRegionSelectMode;
        private bool _regionSelecting;
        private Point _regionStart;
        private Rectangle _regionRect;
        private bool _regionInline;
        private Rectangle _askRegionRect;
        private int _regionAskSeq;
        private byte[] _selAnswerImage;
        private Button _aiExplainButton;
        private Canvas _aiExplainButtonHost;
        private LearningWindow _learningWindow;
        private bool _appClosing;
        private bool _translationStartedForThisDoc;
        private CancellationTokenSource _searchCts;
        private int _restoreGeneration;
        private bool _sidebarHiddenBeforeSearch;
        private RadioButton _sidebarTabBeforeSearch;
        private bool _searchCapped;
        private bool _searchOcrIncomplete;
        private bool _searchJumped;
        private const int MaxSearchResults = 2000;
        private DispatcherTimer _autoSaveTimer;
        private bool _annotationsDirty;
        private bool _suppressAnnotationDirty;
        private bool _autoSaveInFlight;
        private Task _autoSaveTask;
        private const int ServiceStopWaitMs = 3000;
        private bool _isHighlighter;
        private bool _isEraserMode;
        private bool _isMoveMode;
        private ScrollViewer MainScrollViewer;
        private bool _isDrawing;
        private InkCanvas _currentDrawingCanvas;
        private DispatcherTimer _scrollDebounceTimer;
        private bool _isTextSelectionMode;
        private Button _tableCopyButton;
        private TextBlock _tableCopyLabel;
        private Canvas _tableCopyButtonHost;
        private bool _isDraggingToolbar;
        private Point _toolbarDragStartPoint;
        private double _toolbarDragDistance;
        private bool _toolbarPressOnGrip;
        private bool _toolbarCollapsed;
        private double _toolbarExpandedWidth;
        private double _toolbarExpandedHeight;
        private const double ToolbarCollapsedSize = 34;
        private const double EdgeThreshold = 100;
        private const int OrientationChangeDebounceMs = 200;
        private bool _penUniform;
        private bool _isRectMode;
        private bool _penStraightLineMode;
        private bool _highlighterStraightLineMode;
        private Point? _shapeStartPoint;
        private System.Windows.Ink.Stroke _currentShapeStroke;
        private const double AngleSnapThreshold = 15;
        private Point? _lastMouseScreenPosition;
        private Point? _savedMousePositionBeforeStylus;
        private bool _isStylusOrTouchActive;
        private int _mouseMovementCount;
        private GlobalInputHook _globalInputHook;
        private string _lastClickedTool;
        private bool _justSwitchedTool;
        private string _toolBeforeEraser;
        private const double VerticalScrollBarThickness = 12;
        private DispatcherTimer _settingsSaveTimer;
        private DispatcherTimer _visibilityCheckTimer;
        private bool _isScrollBarDragging;
        private DispatcherTimer _dragThrottleTimer;
        private double _cachedIntraFraction;
        private bool _isRestoringPage;
        private const double RestoreOffsetTolerance = 2;
        private double _restoreTargetFraction;
        private bool _restoreTargetActive;
        private bool _hasCommandLineFile;
        private OpenTarget _pendingOpenTarget;
        private PageStackPanel _pagesPanel;
        private bool _fitPage;
        private const double A4WidthPt = 595;
        private const double A4LongEdgeLogical = 1122.6666666666667;
        private TextBlock _aiExplainLabel;
        private bool _askPillTailRight;
        private bool _askPillTailBottom;
        private Panel _askComposerHome;
        private RegionSweep _waitingSweep;
        private Action<byte[]> _regionCaptureCallback;
        private int _ocrProgressDone;
        private int _ocrProgressTotal;
        private OcrOutlineState _ocrOutlineState;
        private double _ocrOutlineFraction;
        private const long ImageCacheMemoryBudgetBytes = 200L * 1024 * 1024;
        private const int SmallDocumentPageThreshold = 20;
        private bool _batchExporting;

        [DllImport("user32.dll")]
        private static extern bool TrackMouseEvent(ref TRACKMOUSEEVENT e);

        [DllImport("user32.dll")]
        private static extern bool GetWindowPlacement(nint hwnd, ref WINDOWPLACEMENT placement);

        [DllImport("user32.dll")]
        private static extern bool SetWindowPlacement(nint hwnd, ref WINDOWPLACEMENT placement);

        [DllImport("user32.dll")]
        private static extern bool IsWindowVisible(nint hwnd);

        private async void AdCleanButton_Click(object sender, RoutedEventArgs e)
        {
            // Refuses while a clean or a page edit is in progress.
            if (_adCleanRunning || _pageEditRunning) return;
            // A loaded document, a path and a file hash are all required. If any is missing,
            // nothing is written.
            if (_pdfDocument == null || string.IsNullOrEmpty(_currentPdfPath) || string.IsNullOrEmpty(_currentFileHash))
            {
                ToastNeedDocument();
                return;
            }
            if (BlockIfProtected()) return;

            // Commit runs before SaveAnnotations so that whatever it commits is part of that save.
            // Both happen before the file on disk is touched.
            PdfAnnotator.Annotations.TextBoxLayer.CommitAll();
            SaveAnnotations();

            string originalPath = _currentPdfPath;
            // The temp file sits in the same directory as the original, so the later File.Move
            // stays on the same volume.
            string tempOutputPath = originalPath + ".adclean.tmp";

            var win = new AdClean.AdCleanWindow(originalPath, tempOutputPath, _settings.AdCleanKeywords)
            {
                Owner = this
            };
            // For a signature-protected document the dialog is forced into save-as, with the hint
            // text from SignedSaveAsHint.
            if (IsSignatureProtected) win.ForceSaveAs(SignedSaveAsHint());
            // Success needs both a true dialog result and a non-null ResultPath.
            bool ok = win.ShowDialog() == true && win.ResultPath != null;

            // Keyword edits are kept even when the dialog is cancelled or fails, because this runs
            // before the ok check. SequenceEqual is order-sensitive, so only reordering the list
            // still counts as a change and is saved.
            if (!win.Keywords.SequenceEqual(_settings.AdCleanKeywords))
            {
                _settings.AdCleanKeywords = win.Keywords.ToList();
                SaveSettingsDelayed();
            }

            if (!ok) return;

            // The gate is asked only after the dialog has produced output. On Cancel the temp file
            // is removed so no .adclean.tmp is left next to the PDF. A failed delete is ignored.
            SaveGate.Mode gate = SaveGate.Ask("ad_clean", this);
            if (gate == SaveGate.Mode.Cancel)
            {
                try { File.Delete(tempOutputPath); } catch { }
                return;
            }

            // The flag is set only once saving is certain, so the early returns above never need
            // to reset it. The finally below clears it on every path, including the error return
            // and exceptions from the replace.
            _adCleanRunning = true;
            try
            {
                try
                {
                    // Finish runs on a worker thread so the UI stays responsive while the gate
                    // completes the save of the temp output.
                    await Task.Run(() => SaveGate.Finish(tempOutputPath, gate));
                }
                catch (Exception ex)
                {
                    // On failure the cleaned output is discarded and the open document is left as
                    // it was.
                    try { File.Delete(tempOutputPath); } catch { }
                    ThemedMessageBox.Show(this, Loc.F("保存失败：{0}", ex.Message),
                                          Loc.T("清除广告"), MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                // Save-as keeps the original file untouched and opens the copy. Otherwise the
                // current file is replaced.
                if (win.SaveAsNew) SaveCleanedCopy(originalPath, tempOutputPath, win);
                else await ReplaceWithCleanedAsync(originalPath, tempOutputPath, win);
            }
            finally
            {
                _adCleanRunning = false;
            }
        }

        // 跳页区提示——不猜没清干净原因，只报数量与没动的页
        private string CleanSummary(AdClean.AdCleanWindow win)
        {
            string s = Loc.F("已清除 {0} 处广告 / 水印", win.RemovedCount);
            if (win.SkippedPages.Count > 0)
            {
                // SkippedPages holds zero-based indexes and the log shows them one-based, so {0,
                // 4} is logged as "1,5". The user sees only the count.
                Logger.Log("[清除广告] 排版复杂保持原样的页: " +
                           string.Join(",", win.SkippedPages.Select(p => p + 1)));
                s += Loc.F("，{0} 页排版复杂未处理", win.SkippedPages.Count);
            }
            return s;
        }

        // 另存为副本：同目录自动编号（xx（去广告）.pdf / xx（去广告 2）.pdf …）
        private void SaveCleanedCopy(string originalPath, string tempOutputPath, AdClean.AdCleanWindow win)
        {
            // GetDirectoryName returns null for a root path, so the current directory is used
            // instead.
            string dir = System.IO.Path.GetDirectoryName(originalPath) ?? ".";
            string baseName = System.IO.Path.GetFileNameWithoutExtension(originalPath);
            string target = System.IO.Path.Combine(dir, Loc.F("{0}（去广告）.pdf", baseName));
            int n = 2;
            while (File.Exists(target))
            {
                target = System.IO.Path.Combine(dir, Loc.F("{0}（去广告 {1}）.pdf", baseName, n));
                n++;
            }
            try
            {
                // This File.Move overload never overwrites. If the target appears after the
                // existence check, it throws and the catch below discards the temp file.
                File.Move(tempOutputPath, target);
            }
            catch (Exception ex)
            {
                try { File.Delete(tempOutputPath); } catch { }
                ThemedMessageBox.Show(this, Loc.F("保存失败：{0}", ex.Message),
                                      Loc.T("清除广告"), MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            WriteLog("[清除广告] 另存为 " + target);
            // The copy becomes the open document, so any further editing applies to it, not to the
            // original.
            LoadPdf(target);
            Toast.Success(CleanSummary(win) + Loc.T("，已另存为副本"));
        }

        /// <summary>
        /// Passes the pages the cleaner changed, along with the localized labels, to the shared
        /// replace routine.
        /// </summary>
        private Task ReplaceWithCleanedAsync(string originalPath, string tempOutputPath, AdClean.AdCleanWindow win)
        {
            return ReplaceCurrentFileAsync(originalPath, tempOutputPath, win.ModifiedPages,
                                           Loc.T("去广告前"), Loc.T("清除广告"), CleanSummary(win));
        }

        /// <summary>
        /// Because this is async void, every exception must be caught here or it would escape to
        /// the dispatcher.
        /// </summary>
        private async void BackupNow()
        {
            string path;
            try
            {
                // Create runs on a worker thread. A null result is treated as another window
                // already running a backup, not as an error.
                path = await Task.Run(() => LocalBackup.Create());
                if (path == null) { Toast.Show(Loc.T("另一窗口正在备份，请稍后再试")); return; }

                // The toast action selects the new backup file in Explorer.
                Toast.Success(Loc.T("已备份"), Loc.T("打开文件夹"), () => RevealInExplorer(path));
            }
            catch (Exception ex)
            {
                Logger.LogError("手动备份失败", ex);
                Toast.Warning(Loc.T("备份失败"));
            }
        }

        private void OpenBackupFolder()
        {
            try
            {
                // Creating the folder first lets Explorer open it even before any backup exists.
                // If the folder already exists, this does nothing.
                Directory.CreateDirectory(LocalBackup.Directory);
                // The path is quoted so directories containing spaces are passed as a single
                // argument.
                System.Diagnostics.Process.Start("explorer.exe", "\"" + LocalBackup.Directory + "\"");
            }
            catch (Exception ex)
            {
                Logger.Log("[备份] 打开备份文件夹失败: " + ex.Message);
                Toast.Warning(Loc.T("打不开备份文件夹"));
            }
        }

        private static void RevealInExplorer(string path)
        {
            // "/select," opens the containing folder with the file highlighted. Any failure is
            // ignored, since this is only a convenience action.
            try { System.Diagnostics.Process.Start("explorer.exe", "/select,\"" + path + "\""); }
            catch { }
        }
    }
}
