using PdfSharp.Pdf;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;
using System.Collections.Concurrent;
using System.IO.Pipes;
using System.Reflection.Metadata.Ecma335;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using PdfAnnotator.Licensing;
using PdfAnnotator.Localization;
using PdfAnnotator.Models;
using PdfAnnotator.Learning;
using WpfColor = System.Windows.Media.Color;
using WpfColorConverter = System.Windows.Media.ColorConverter;
using WpfContextMenu = System.Windows.Controls.ContextMenu;
using WpfMenuItem = System.Windows.Controls.MenuItem;
using WpfOrientation = System.Windows.Controls.Orientation;
using WpfRadioButton = System.Windows.Controls.RadioButton;
using WpfSeparator = System.Windows.Controls.Separator;
using WpfTextBox = System.Windows.Controls.TextBox;

namespace PdfAnnotator
{
    public partial class MainWindow : Window
    {
        // OCR 状态外框（环绕着居中页码胶囊）：
        //   None    不可见；Running 强调色描边；
        //   Paused  灰色描边（手动暂停 / 快速模式暂缓高精度 / 等待空闲）。
#if REPEAT // OcrOutlineState: built from MainWindow.Marks.cs
        private enum OcrOutlineState { None, Running, Paused }
#endif

#if REPEAT // OcrPauseMenuItem: built from MainWindow.Layout.cs
        internal WpfMenuItem OcrPauseMenuItem = null!;            // 「暂停识别 / 继续识别」项
#endif

#if REPEAT // IsOcrFast: built from MainWindow.RegionAsk.cs
        private bool IsOcrFast => _ocrManager != null && (_ocrManager.FastMode || _ocrManager.IsFastPhase);
#endif
        /// <summary>
        /// Idle covers manual pause, fast mode after the fast pass has finished (accurate work held
        /// back), and waiting for idle. With no manager, both this and IsOcrFast are false.
        /// </summary>
        private bool IsOcrIdle => _ocrManager != null && (_ocrManager.IsPaused || (_ocrManager.FastMode && !_ocrManager.IsFastPhase) || _ocrManager.IsWaitingForIdle);

        // ---------------- 页码胶囊外环 ----------------

#if REPEAT // SetOcrOutline(OcrOutlineState,double): built from MainWindow.RegionAsk.cs
        private void SetOcrOutline(OcrOutlineState state, double fraction)
        {
            _ocrOutlineState = state;
            // Clamp to 0..1 so the dash length can never exceed the perimeter or go negative.
            _ocrOutlineFraction = Math.Max(0, Math.Min(1, fraction));
            switch (state)
            {
                case OcrOutlineState.None:
                    OcrOutlinePath.Visibility = Visibility.Collapsed;
                    // Return instead of break, so a hidden ring is not rebuilt. The stored
                    // fraction is still updated.
                    return;
                case OcrOutlineState.Running:
                    OcrOutlinePath.SetResourceReference(System.Windows.Shapes.Shape.StrokeProperty, "AccentColor");
                    OcrOutlinePath.Opacity = 1.0;
                    break;
                case OcrOutlineState.Paused:
                    OcrOutlinePath.SetResourceReference(System.Windows.Shapes.Shape.StrokeProperty, "SecondaryTextColor");
                    OcrOutlinePath.Opacity = 1.0;
                    break;
            }
            OcrOutlinePath.Visibility = Visibility.Visible;
            UpdateOcrOutline();
        }
#endif

#if REPEAT // PageNavPill_SizeChanged(object,SizeChangedEventArgs): built from MainWindow.RegionAsk.cs
        private void PageNavPill_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // A hidden ring is not rebuilt on resize. SetOcrOutline rebuilds it when it becomes
            // visible again.
            if (_ocrOutlineState != OcrOutlineState.None) UpdateOcrOutline();
        }
#endif

        /// <summary>按胶囊尺寸（跟随显示 / 缩放变化）重建外框路径与弧长进度。</summary>
#if REPEAT // UpdateOcrOutline(): built from MainWindow.RegionAsk.cs
        private void UpdateOcrOutline()
        {
            double w = PageNavPill.ActualWidth, h = PageNavPill.ActualHeight;
            // Before the first layout the size is 0. Skip the rebuild here;
            // PageNavPill_SizeChanged calls back once a real size exists.
            if (w <= 0 || h <= 0) return;
            // Cap the radius at half the height, so a CornerRadius larger than the pill still
            // draws a stadium shape and the arcs never overlap.
            var radius = Math.Min(PageNavPill.CornerRadius.TopLeft, h / 2);
            double stroke = OcrOutlinePath.StrokeThickness;
            // 与胶囊描边（在 CornerRadius.TopLeft 边缘内侧描边）同心同半径，两圈严丝合缝
            var inset = PageNavPill.BorderThickness.Left / 2;
            // Pull every edge in by half the border thickness. rr shrinks by the same amount and
            // is floored at 0, so a border thicker than the radius gives square corners instead of
            // negative arcs.
            var l = inset; var t = inset; var r = w - inset; var b = h - inset;
            var rr = Math.Max(0, radius - inset);

            // 从顶边中点顺时针绕一周
            var figure = new PathFigure { StartPoint = new Point((l + r) / 2, t), IsClosed = false };
            var arcSize = new System.Windows.Size(rr, rr);
            figure.Segments.Add(new LineSegment(new Point(r - rr, t), true));                                // 顶边→右上角
            figure.Segments.Add(new ArcSegment(new Point(r, t + rr), arcSize, 0, false, SweepDirection.Clockwise, true)); // 右上角
            figure.Segments.Add(new LineSegment(new Point(r, b - rr), true));                                // 右边
            figure.Segments.Add(new ArcSegment(new Point(r - rr, b), arcSize, 0, false, SweepDirection.Clockwise, true)); // 右下角
            figure.Segments.Add(new LineSegment(new Point(l + rr, b), true));                                // 底边
            figure.Segments.Add(new ArcSegment(new Point(l, b - rr), arcSize, 0, false, SweepDirection.Clockwise, true)); // 左下角
            figure.Segments.Add(new LineSegment(new Point(l, t + rr), true));                                // 左边
            figure.Segments.Add(new ArcSegment(new Point(l + rr, t), arcSize, 0, false, SweepDirection.Clockwise, true)); // 左上角
            figure.Segments.Add(new LineSegment(new Point((l + r) / 2, t), true));                           // 顶边→顶边中点

            var geo = new PathGeometry();
            geo.Figures.Add(figure);
            OcrOutlinePath.Data = geo;
            OcrOutlinePath.Width = w;
            OcrOutlinePath.Height = h;

            // 弧长进度
            double perimeter = 2 * (r - l - 2 * rr) + 2 * (b - t - 2 * rr) + 2 * Math.PI * rr;
            // Treat anything within rounding of 1 as complete. A solid, undashed stroke closes the
            // ring with no seam at the start point.
            if (_ocrOutlineFraction >= 0.9999)
            {
                OcrOutlinePath.StrokeDashArray = null; // 完成时闭合实线
            }
            else
            {
                // WPF measures StrokeDashArray in multiples of StrokeThickness, so the arc length
                // is divided by the stroke. The gap is longer than the whole perimeter, so only
                // one dash shows per loop. For example, a 120×32 pill with a 1 px border and a
                // corner radius of 16 gives rr = 15.5 and a perimeter of about 176 + 0 + 97.4 =
                // 273.4. With stroke 2 and fraction 0.5, the dash is 68.35 - 1 = 67.35 units and
                // the gap is 138.7.
                double dasharray = perimeter * _ocrOutlineFraction / stroke;
                OcrOutlinePath.StrokeDashArray = new DoubleCollection { Math.Max(0, dasharray - 1), perimeter / stroke + 2 };
                OcrOutlinePath.StrokeDashOffset = -0.5;
            }
        }
#endif

        /// <summary>页码胶囊提示：文件路径，识别进行中 / 暂停时另起一行附上 OCR 状态。</summary>
        private void UpdatePageNavToolTip()
        {
            string status = _ocrOutlineState switch
            {
                OcrOutlineState.Running => Loc.F("正在识别文字 {0}/{1} · {2}", _ocrProgressDone, _ocrProgressTotal,
                    IsOcrFast ? Loc.T("快速模式") : Loc.T("高精度模式")),
                OcrOutlineState.Paused => _ocrManager?.IsPaused == true
                    ? Loc.F("文字识别已暂停 {0}/{1}", _ocrProgressDone, _ocrProgressTotal)
                    : _ocrManager?.FastMode == true
                        ? Loc.F("快速识别已完成，高精度识别已暂停 {0}/{1}（切换至高精度模式可继续）", _ocrProgressDone, _ocrProgressTotal)
                        : Loc.F("附近页面已完成高精度识别，其余页面将在空闲时继续 {0}/{1}", _ocrProgressDone, _ocrProgressTotal),
                _ => ""
            };
            PageNavPill.ToolTip = string.IsNullOrEmpty(status) ? _currentPdfPath : _currentPdfPath + "\n" + status;
        }

        /// <summary>页码胶囊右键：OCR 菜单（快速与高精度识别 / 暂停），在 OcrMenu_Opened 同步可选项。</summary>
#if REPEAT // PageNavPillHost_PreviewMouseRightButtonUp(object,MouseButtonEventArgs): built from MainWindow.RegionAsk.cs
        private void PageNavPillHost_PreviewMouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Marked handled even when no menu opens, so the right-click goes no further than the
            // pill.
            e.Handled = true;
            if (_ocrManager == null || _ocrOutlineState == OcrOutlineState.None) return;
            OcrMenu.PlacementTarget = PageNavPill;
            OcrMenu.IsOpen = true;
        }
#endif

        private void OcrMenu_Opened(object sender, RoutedEventArgs e)
        {
            var mgr = _ocrManager;
            if (mgr != null)
            {
                OcrFastStatusItem.IsChecked = mgr.FastCompleted;
                OcrFastStatusItem.Header = mgr.FastCompleted ? Loc.T("快速识别 已完成") : Loc.F("快速识别 {0}/{1}", mgr.FastDone, mgr.FastTotal);
                string accurateDetail = mgr.IsPaused ? Loc.F("{0}/{1} 已暂停", mgr.AccurateDone, mgr.AccurateTotal)
                    : mgr.FastMode ? Loc.F("{0}/{1} 已暂缓", mgr.AccurateDone, mgr.AccurateTotal)
                    : mgr.IsWaitingForIdle ? Loc.F("{0}/{1} 空闲时继续", mgr.AccurateDone, mgr.AccurateTotal)
                    : $"{mgr.AccurateDone}/{mgr.AccurateTotal}";
                OcrAccurateStatusItem.IsChecked = mgr.IsAccurateComplete;
                OcrAccurateStatusItem.Header = mgr.IsAccurateComplete ? Loc.T("高精度识别 已完成") : Loc.T("高精度识别 ") + accurateDetail;
            }
            // Read outside the null check above. With no manager, "accurate" shows as selected.
            bool fast = _ocrManager?.FastMode == true;
            OcrFastMenuItem.IsChecked = fast;
            OcrAccurateMenuItem.IsChecked = !fast;
            OcrPauseMenuItem.Header = _ocrManager?.IsPaused == true ? Loc.T("继续识别") : Loc.T("暂停识别");
            // The layout entry and its separator appear only while the layout model is not
            // installed.
            var layoutVisibility = ModelCatalog.Layout.IsInstalled ? Visibility.Collapsed : Visibility.Visible;
            OcrLayoutSeparator.Visibility = layoutVisibility;
            OcrLayoutMenuItem.Visibility = layoutVisibility;
        }

#if REPEAT // OcrFastMode_Click(object,RoutedEventArgs): built from MainWindow.RegionAsk.cs
        private void OcrFastMode_Click(object sender, RoutedEventArgs e) => SetOcrFastMode(true);
#endif
#if REPEAT // OcrAccurateMode_Click(object,RoutedEventArgs): built from MainWindow.RegionAsk.cs
        private void OcrAccurateMode_Click(object sender, RoutedEventArgs e) => SetOcrFastMode(false);
#endif

#if REPEAT // SetOcrFastMode(bool): built from MainWindow.RegionAsk.cs
        private void SetOcrFastMode(bool fast)
        {
            if (_ocrManager == null) return;
            _ocrManager.FastMode = fast;
            _settings.OcrFastMode = fast;
            _settings.Save();
            if (_ocrOutlineState != OcrOutlineState.None)
                SetOcrOutline(IsOcrIdle ? OcrOutlineState.Paused : OcrOutlineState.Running, _ocrOutlineFraction);
            UpdatePageNavToolTip();
        }
#endif

#if REPEAT // OcrPause_Click(object,RoutedEventArgs): built from MainWindow.RegionAsk.cs
        private void OcrPause_Click(object sender, RoutedEventArgs e)
        {
            if (_ocrManager == null) return;
            if (_ocrManager.IsPaused)
                _ocrManager.Resume();
            else
                _ocrManager.Pause();
            // 只改描边色：运行=强调色 / 暂停与等待模式=灰色
            SetOcrOutline(IsOcrIdle ? OcrOutlineState.Paused : OcrOutlineState.Running, _ocrOutlineFraction);
            UpdatePageNavToolTip();
        }
#endif

#if REPEAT // OcrManager_Completed(): built from MainWindow.RegionAsk.cs
        private void OcrManager_Completed()
        {
            // All UI work is done through the dispatcher, because this callback is not assumed to
            // run on the UI thread.
            Dispatcher.InvokeAsync(() =>
            {
                SetOcrOutline(OcrOutlineState.None, 0);
                UpdatePageNavToolTip();
                if (_learningPanelInited) LearningPanel.RefreshChangeState();
                // 搜索进行中、刚才有页面没识别出文字：索引已就绪 → 静默重搜一次，让之后识别出的文字也进结果。
                if (_searchOcrIncomplete && !string.IsNullOrEmpty(_searchQuery))
                {
                    // StartSearch recomputes this flag from the current OCR counters, so a rerun
                    // that still finds OCR incomplete re-arms it.
                    _searchOcrIncomplete = false;
                    WriteLog("[搜索] OCR 完成，自动重新搜索以补全结果");
                    StartSearch(_searchQuery, isOcrRerun: true);
                }
            });
        }
#endif

        // ===================================================================
        // ---------------- 按需打开翻译 ----------------
        //
        // 工具栏「翻译」开关 = 显式启动当前文档的翻译。
        // 关闭开关只隐藏覆盖层。
        // 无可用 LLM → 开翻前弹设置（ShowLlmSettingsDialog：配置已保存则继续）。
        //
        // RetranslatePage/Document：翻译菜单「重新翻译本页 / 整个文件」
#if REPEAT // TranslateToggle_Click(object,RoutedEventArgs): built from MainWindow.RegionAsk.cs
        private void TranslateToggle_Click(object sender, RoutedEventArgs e)
        {
            // The finally keeps the button's lit state equal to _isTranslationOn on every early
            // return or exception inside ToggleTranslation.
            try { ToggleTranslation(); }
            finally { SetToolbarToggleLit(TranslateToggleButton, _isTranslationOn); }
        }
#endif

        /// <summary>工具栏「翻译」开关。开：首次开启时启动本文档翻译；关：仅隐藏当前覆盖层。
        /// 未配 LLM 时先弹设置框。</summary>

        private void ToggleTranslation()
        {
            if (_pdfDocument == null) return;
            if (!_isTranslationOn)
            {
                // Checks run in this order: protection, entitlement, then LLM configuration.
                // _isTranslationOn is set only after all of them pass, so a cancelled settings
                // dialog leaves the toggle off.
                if (BlockIfProtected()) return; // 特供 / 保护文件：LLM 翻译屏蔽
                if (!PdfAnnotator.Licensing.Entitlements.Require("ai_byok", this)) return;
                bool configured = IsLlmConfigured();
                if (!configured && !ShowLlmSettingsDialog(returnToTask: true)) return; // 设置页「保存并返回」路径续开
                _isTranslationOn = true;

                // Translation starts at most once per document through this path. Later toggles
                // only show or hide the overlays.
                if (!_translationStartedForThisDoc)
                    StartTranslationForCurrentDocument();
                // 已启动过的文档：切回开关只恢复显示层，不会重新启动翻译
            }
            else
            {
                _isTranslationOn = false;
            }
            UpdateAllTranslationCanvases();
        }

        /// <summary>启动翻译的唯一入口。</summary>
#if REPEAT // StartTranslationForCurrentDocument(): built from MainWindow.RegionAsk.cs
        private void StartTranslationForCurrentDocument()
        {
            if (_pdfDocument == null) return;
            // 双保险：protected 文档一律不启动翻译
            if (IsProtectedDocument) return;
            // The manager is created once and reused, so the event handlers below are subscribed
            // exactly once.
            if (_translationManager == null)
            {
                _translationManager = new TranslationManager();
                _translationManager.ProgressChanged += TranslationManager_ProgressChanged;
                _translationManager.PageCompleted += TranslationManager_PageCompleted;
                _translationManager.Completed += TranslationManager_Completed;
                _translationManager.EngineFailed += message => Dispatcher.InvokeAsync(() =>
                {
                    TranslationProgressPanel.Visibility = Visibility.Collapsed;
                    ThemedMessageBox.Show(this, message, Loc.T("翻译"),
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                });
                // 有页没翻译成功：只提醒一次，重新启动翻译时重置。
                _translationManager.PageFailed += message => Dispatcher.InvokeAsync(() =>
                {
                    // A failure that arrives while the toggle is off is ignored and does not use
                    // up the single warning.
                    if (_translationFailureShown || !_isTranslationOn) return;
                    _translationFailureShown = true;
                    // 完整诊断写进日志
                    WriteLog($"[翻译] 有页面没翻译成功: {message}");
                    // 提供「重试」入口
                    Toast.Show(Loc.T("部分页面没翻译成功"), ToastKind.Warning, Loc.T("重试"), () => UpdateAllTranslationCanvases(), 10000);
                });
            }
            // Each start re-arms the one-time page-failure warning.
            _translationFailureShown = false;
            _translationStartedForThisDoc = true;
            var resolved = _settings.ResolveLlm("translation");
            // A null resolution passes empty strings, and DisableThinking defaults to true.
            _translationManager.ConfigureLlm(resolved?.BaseUrl ?? "", resolved?.ApiKey ?? "", resolved?.Model ?? "",
                resolved?.DisableThinking ?? true,
                TranslationLanguages.Resolve(_settings.TranslateTo)); // 改 LLM 设置保存后下次翻译生效
            // The lambda reads _cachedPageIndex each time it is called, so the manager always sees
            // the current page. The value is floored at 0 because the index can be -1.
            _translationManager.Start(_pdfDocument!, _currentFileHash, () => Math.Max(0, _cachedPageIndex),
                p => _ocrManager?.GetPage(p));
        }
#endif

        /// <summary>是否已配置了可用于翻译的 LLM（复开翻译时用来判断能否跳过设置框）。</summary>

#if REPEAT // IsLlmConfigured(): built from MainWindow.RegionAsk.cs
        private bool IsLlmConfigured() => _settings.ResolveLlm("translation") != null;
#endif

        /// <summary>弹 LLM API 设置框：开翻译不能静默失败 —— 弹框返回「取消」（没配好）则停在原处不开翻译。
        /// returnToTask：设置页「保存并返回」按钮（翻译入口路径）。
        /// 返回：改了 LLM 设置并保存 = true。</summary>
        private bool ShowLlmSettingsDialog(bool returnToTask = false, bool openOnRouting = false)
        {
            var win = new LlmSettingsWindow(_settings) { Owner = this, ReturnToTask = returnToTask, OpenOnRouting = openOnRouting };
            win.ShowDialog();
            // The composer's model is refreshed whether or not the dialog saved anything.
            AskComposer.RefreshModel();
            return win.ConfigSaved;
        }

        // ---------------- 翻译菜单（菜单旁的下拉）：重新翻译本页 / 整个文件 ----------------

        /// <summary>菜单打开前按当前状态定「重新翻译本页 / 整个文件」的可用态：已启动且有文档 = 手动重翻可用。</summary>

        private void TranslationMenu_Opened(object sender, RoutedEventArgs e)
        {
            bool available = _isTranslationOn && _translationStartedForThisDoc && _pdfDocument != null && _translationManager != null;
            RetranslatePageMenuItem.IsEnabled = available;
            RetranslateDocumentMenuItem.IsEnabled = available;
        }

#if REPEAT // RetranslatePage_Click(object,RoutedEventArgs): built from MainWindow.RegionAsk.cs
        private void RetranslatePage_Click(object sender, RoutedEventArgs e)
        {
            if (_translationManager == null || _pdfDocument == null) return;
            int pageIndex = Math.Max(0, _cachedPageIndex);
            Logger.Log($"[翻译] 重新翻译第 {pageIndex + 1} 页");
            // Once the page is forgotten, GetPage returns null for it.
            // UpdateAllTranslationCanvases then asks for the page again if its container is
            // realized.
            _translationManager.ForgetPage(pageIndex);
            UpdateAllTranslationCanvases(); // 仍开则 Worker 重新翻译该页（PageCompleted 回调更新覆盖层），关则只灭
        }
#endif

#if REPEAT // RetranslateDocument_Click(object,RoutedEventArgs): built from MainWindow.RegionAsk.cs
        private void RetranslateDocument_Click(object sender, RoutedEventArgs e)
        {
            if (_translationManager == null || _pdfDocument == null) return;
            Logger.Log("[翻译] 重新翻译整个文件");
            // The whole cache is cleared before restarting, so every page is requested again.
            _translationManager.ForgetDocument();
            StartTranslationForCurrentDocument();
            UpdateAllTranslationCanvases();
        }
#endif

        /// <summary>主菜单「LLM API 设置」项。</summary>
#if REPEAT // LlmApiSettings_Click(object,RoutedEventArgs): built from MainWindow.RegionAsk.cs
        private void LlmApiSettings_Click(object sender, RoutedEventArgs e) => OpenLlmSettings();
#endif

        /// <summary>保存目标语言；解析后的目标语言变了才重启翻译。</summary>
        private void SetTranslateTo(string setting)
        {
            // Capture the old resolved target before overwriting the setting. Settings that
            // resolve to the same language do not restart translation.
            string oldResolved = TranslationLanguages.Resolve(_settings.TranslateTo);
            _settings.TranslateTo = setting;
            SettingsManager.Save();
            // 只有「目标语言」真的变了才重翻
            if (TranslationLanguages.Resolve(setting) != oldResolved)
                RestartTranslationForNewTarget();
        }

        /// <summary>当前文档已启动过翻译 → 换了目标语言要重启翻译才生效。</summary>

        private void RestartTranslationForNewTarget()
        {
            if (!_translationStartedForThisDoc || _pdfDocument == null) return;
            StartTranslationForCurrentDocument();
            UpdateAllTranslationCanvases();
        }

        private void OpenLlmSettings(bool routing = false)
        {
            if (ShowLlmSettingsDialog(openOnRouting: routing)
                && _translationStartedForThisDoc && _pdfDocument != null)
            {
                StartTranslationForCurrentDocument(); // 改了 LLM 设置 = 重启翻译生效
                UpdateAllTranslationCanvases();
            }
        }

        // === 翻译进度回调（TranslationManager，后台线程） ===
#if REPEAT // TranslationManager_ProgressChanged(int,int): built from MainWindow.RegionAsk.cs
        private void TranslationManager_ProgressChanged(int done, int total)
        {
            Dispatcher.InvokeAsync(() =>
            {
                // A zero total or a finished run hides the panel, so the bar is never shown at
                // 100% or divided by zero.
                if (total <= 0 || done >= total)
                {
                    TranslationProgressPanel.Visibility = Visibility.Collapsed;
                    return;
                }
                TranslationProgressPanel.Visibility = Visibility.Visible;
                TranslationProgressText.Text = Loc.F("正在翻译 {0}/{1}", done, total); // 多页翻译进度
                // Percent of pages done, e.g. 3 of 12 gives 25.
                TranslationProgressBar.Value = done * 100.0 / total;
            });
        }
#endif

        private void TranslationManager_PageCompleted(int pageIndex)
        {
            Dispatcher.InvokeAsync(() =>
            {
                if (!_isTranslationOn) return; // 关开关后翻译覆盖层不再涌入
                // Pages that are out of range or whose containers are virtualized are skipped.
                // TranslationCanvas_Loaded fills them in when they are realized.
                if (pageIndex < 0 || pageIndex >= _pages.Count) return;
                if (PagesContainer.ItemContainerGenerator.ContainerFromIndex(pageIndex) is not FrameworkElement container) return;
                var canvas = FindVisualChild<Canvas>(container, "TranslationLayer");
                if (canvas != null)
                {
                    UpdateTranslationCanvas(canvas, _pages[pageIndex]);
                }
            });
        }

#if REPEAT // TranslationManager_Completed(): built from MainWindow.TranslationCanvas.cs
        private void TranslationManager_Completed()
        {
            Dispatcher.InvokeAsync(() => TranslationProgressPanel.Visibility = Visibility.Collapsed);
        }
#endif

#if REPEAT // TranslationCanvas_Loaded(object,RoutedEventArgs): built from MainWindow.TranslationCanvas.cs
        private void TranslationCanvas_Loaded(object sender, RoutedEventArgs e)
        {
            if (sender is not Canvas canvas) return;
            // A freshly loaded canvas picks up the current zoom. The scale is expected as the
            // second child of its TransformGroup.
            if (canvas.LayoutTransform is TransformGroup tg1 && tg1.Children.Count >= 2 && tg1.Children[1] is ScaleTransform st1) { st1.ScaleX = _currentZoom; st1.ScaleY = _currentZoom; }
            // Setting Tag to a fresh marker forces the next populate to rebuild, since a reused
            // canvas may still hold an older page's overlay.
            canvas.Tag = new object();
            if (canvas.DataContext is PdfPageViewModel vm)
            {
                UpdateTranslationCanvas(canvas, vm);
            }
        }
#endif

        /// <summary>刷新所有页的覆盖层可见性（开关时调用）。</summary>

#if REPEAT // UpdateAllTranslationCanvases(): built from MainWindow.TranslationCanvas.cs
        private void UpdateAllTranslationCanvases()
        {
            for (int i = 0; i < _pages.Count; i++)
            {
                if (PagesContainer.ItemContainerGenerator.ContainerFromIndex(i) is FrameworkElement container)
                {
                    var c = FindVisualChild<Canvas>(container, "TranslationLayer");
                    if (c != null) UpdateTranslationCanvas(c, _pages[i]);
                }
            }
        }
#endif

#if REPEAT // UpdateTranslationCanvas(Canvas,PdfPageViewModel): built from MainWindow.TranslationCanvas.cs
        private void UpdateTranslationCanvas(Canvas canvas, PdfPageViewModel vm)
        {
            // Turning off only collapses the canvas. Tag is kept, so turning on again with the
            // same blocks skips the rebuild.
            if (!_isTranslationOn)
            {
                canvas.Visibility = Visibility.Collapsed;
                return;
            }

            canvas.Visibility = Visibility.Visible;
            var blocks = _translationManager?.GetPage(vm.PageNumber);
            // 已启动翻译却无结果（译中 / OCR 等待）= 请求本页
            if (blocks == null && _translationStartedForThisDoc)
                _translationManager?.RequestPages(new[] { vm.PageNumber });
            PopulateTranslationCanvas(canvas, blocks);
        }
#endif

        private void PopulateTranslationCanvas(Canvas canvas, List<TranslatedBlock>? blocks)
        {
            // Rebuilds happen only when the blocks reference changes. A null Tag with null blocks
            // counts as equal, so a cleared canvas with no result is left alone.
            if (ReferenceEquals(canvas.Tag, blocks)) return; // 同一 blocks 引用已装过：跳过
            canvas.Tag = blocks; // 记住本次装事用的 blocks 引用；下次传不同引用（翻译刚出 / 翻译收回）才擦除 + 重建
            TranslationOverlay.Populate(canvas, blocks, ThemeManager.Instance.InvertPages, VisualTreeHelper.GetDpi(this).PixelsPerDip, TranslationLanguages.Resolve(_settings.TranslateTo));
        }

        // 打开侧边栏搜索面板
        private void OpenSearchPanel()
        {
            if (SearchResultsPanel == null) return;

            // The previous sidebar state is recorded only when the search tab is not already
            // active. Reopening search therefore never records the search tab itself as the tab to
            // return to. Any tab other than Outline falls back to Files.
            if (!(SidebarSearchTab.IsChecked ?? false))
            {
                _sidebarHiddenBeforeSearch = !IsSidebarOpen;
                _sidebarTabBeforeSearch = (SidebarOutlineTab.IsChecked ?? false) ? SidebarOutlineTab : SidebarFilesTab;
            }

            // 先确保侧边栏可见
            if (!IsSidebarOpen)
            {
                ToggleFileBrowser_Click(this, new RoutedEventArgs());
            }

            SidebarSearchTab.IsChecked = true;
            SearchResultsPanel.FocusInput();
        }

        private void CloseSearchPanel()
        {
            _searchCts?.Cancel();
            _searchMatches.Clear();
            _searchCurrentIndex = -1;
            _searchPulsedIndex = -1;
            _searchQuery = string.Empty;
            _searchOcrIncomplete = false;
            _searchJumped = false;
            _searchJumpOnlyPage = -1;
            SearchResultsPanel?.ClearAll();

            ClearSearchHighlights();

            // Restore the tab first, then hide the sidebar only if search was the thing that
            // opened it.
            if (_sidebarTabBeforeSearch != null)
            {
                _sidebarTabBeforeSearch.IsChecked = true;
                _sidebarTabBeforeSearch = null;
            }

            if (_sidebarHiddenBeforeSearch && IsSidebarOpen)
            {
                ToggleFileBrowser_Click(this, new RoutedEventArgs());
            }
            _sidebarHiddenBeforeSearch = false;
        }

        // ===================== 搜索：后台按页遍历全文，渐进输出结果 =====================

        private void StartSearch(string query, bool isOcrRerun = false, int jumpOnlyPage = -1)
        {
            // Cancel before the guard, so an empty query or closed document still stops the
            // previous run.
            _searchCts?.Cancel();

            // An OCR rerun keeps the page target of the search it repeats.
            if (!isOcrRerun) _searchJumpOnlyPage = jumpOnlyPage;
            if (_pdfDocument == null || string.IsNullOrEmpty(query) || string.IsNullOrEmpty(_currentPdfPath)) return;

            // OCR 补扫：记下当前浏览的命中位置，供 FinishSearchRun 保留浏览位置。
            (int pageIndex, int matchStart)? keepPosition = null;
            // The count before this run is captured before the list is replaced. FinishSearchRun
            // receives it together with keepPosition.
            int previousCount = _searchMatches.Count;
            if (isOcrRerun && _searchCurrentIndex >= 0 && _searchCurrentIndex < _searchMatches.Count)
            {
                var m = _searchMatches[_searchCurrentIndex];
                keepPosition = (m.PageIndex, m.MatchStart);
            }

            // 取消靠覆盖式 _searchCts（新检索 Cancel 旧 CTS）
            _searchOcrIncomplete = _ocrProgressTotal > 0 && _ocrProgressDone < _ocrProgressTotal;
            _searchQuery = query;
            _searchMatches = new List<SearchMatch>();
            _searchCurrentIndex = -1;
            _searchPulsedIndex = -1;
            _searchCapped = false;
            _searchJumped = isOcrRerun; // 初搜跳转到第一条命中；OCR 补扫不跳（保留浏览位置）
            ClearSearchHighlights(); // 清掉上一轮的搜索高亮
            SearchResultsPanel.BeginSearch(query);

            var cts = new CancellationTokenSource();
            _searchCts = cts;
            var token = cts.Token;
            // Fields are copied into locals so the background task never reads window state.
            string filePath = _currentPdfPath;
            int pageCount = _pages.Count;
            int startPage = Math.Max(0, _cachedPageIndex);
            var ocrManager = _ocrManager;

            Task.Run(() =>
            {
                int total = 0;
                bool capped = false;
                int scanned = 0;
                AppPdfDocument.ThreadLocalDocument? searchDoc = null;
                try
                {
                    // 搜索自己开一份只读实例，别碰主文档句柄
                    searchDoc = new AppPdfDocument.ThreadLocalDocument(filePath);
                    for (int i = 0; i < pageCount; i++)
                    {
                        token.ThrowIfCancellationRequested();
                        scanned = i + 1;
                        // 优先用 OCR 词搜索命中；OCR 没识别出词的页回退到 PDFium 原生字符。
                        var ocrPage = ocrManager?.GetPage(i);
                        // OCR characters are used when the page has any. Otherwise the document's
                        // native characters are used.
                        var chars = ocrPage != null && ocrPage.Characters.Count > 0
                            ? ocrPage.Characters
                            : searchDoc.GetTextCharacters(i);
                        searchDoc.ClearCache(); // 每页跑完立刻丢缓存
                        // 整体最多 MaxSearchResults 条
                        var pageMatches = new List<SearchMatch>();
                        if (chars.Count > 0)
                        {
                            // Only the remaining budget is passed. A false return means the cap
                            // was reached on this page.
                            capped = !FindMatchesInPage(i, chars, query, pageMatches, MaxSearchResults - total);
                            total += pageMatches.Count;
                        }

                        // Results are posted for every page with hits, every 16th page, the last
                        // page, and at the cap, so progress keeps moving on pages without hits.
                        // For example, 100 pages with no hits post at pages 0, 16, 32, 48, 64, 80,
                        // 96 and 99.
                        if (pageMatches.Count > 0 || i % 16 == 0 || i == pageCount - 1 || capped)
                        {
                            // The counter is copied because the closure runs later on the UI
                            // thread.
                            int scannedSnapshot = scanned;
                            // The CTS travels with each batch, so batches from a superseded search
                            // are dropped on arrival.
                            Dispatcher.InvokeAsync(() => AppendSearchResults(cts, pageMatches, scannedSnapshot, pageCount, startPage));
                        }

                        if (capped) break;
                    }
                }
                catch (OperationCanceledException)
                {
                    // 新查询覆盖旧查询，或切换 PDF → 级联取消
                    return;
                }
                catch (Exception ex) { Logger.Log("[搜索] 执行失败: " + ex.Message); }
                finally
                {
                    searchDoc?.Dispose(); // 搜索自己开的一份不随主文档生存：用完随手关
                }

                bool cappedSnapshot = capped;
                int scannedTotal = scanned;
                Dispatcher.InvokeAsync(() => FinishSearchRun(cts, cappedSnapshot, scannedTotal, isOcrRerun, keepPosition, previousCount));
            }, token);
        }

        // ============ 搜索结果输出（UI 线程） ============
        private void AppendSearchResults(CancellationTokenSource cts, List<SearchMatch> pageMatches, int scannedPages, int pageCount, int startPage)
        {
            // Drop output from any run that is not the current one or has been cancelled.
            if (cts != _searchCts || cts.IsCancellationRequested) return;

            if (pageMatches.Count > 0)
            {
                // Global result indices continue after the matches already listed.
                int baseIndex = _searchMatches.Count;
                _searchMatches.AddRange(pageMatches);

                var items = new List<SearchResultItem>(pageMatches.Count);
                var changedPages = new HashSet<int>();
                for (int k = 0; k < pageMatches.Count; k++)
                {
                    var m = pageMatches[k];
                    items.Add(new SearchResultItem(baseIndex + k, m.PageIndex, m.Prefix, m.Hit, m.Suffix));
                    if (!_searchMatchesByPage.TryGetValue(m.PageIndex, out var list))
                        _searchMatchesByPage[m.PageIndex] = list = new List<int>();
                    list.Add(baseIndex + k);
                    changedPages.Add(m.PageIndex);
                }
                SearchResultsPanel.AppendResults(items);
                RedrawSearchLayers(changedPages); // 本批新增命中页重绘

                // 初搜跳到指定页的第一条命中，或活动页及之后的第一条命中；OCR 补扫保持浏览位置不动。
                if (!_searchJumped)
                {
                    // With a target page, jump to its first hit only. Otherwise jump to the first
                    // hit at or after the page that was active when the search started.
                    int idx = _searchJumpOnlyPage >= 0
                        ? _searchMatches.FindIndex(m => m.PageIndex == _searchJumpOnlyPage)
                        : _searchMatches.FindIndex(m => m.PageIndex >= startPage);
                    if (idx >= 0)
                    {
                        _searchJumped = true;
                        GoToSearchMatch(idx);
                    }
                }
            }

            // 指定页已扫完仍无命中：本轮不再跳转
            if (!_searchJumped && _searchJumpOnlyPage >= 0 && scannedPages > _searchJumpOnlyPage)
            {
                // Once the target page has been scanned with no hit, later batches no longer try
                // to jump.
                _searchJumped = true;
            }

            SearchResultsPanel.SetProgress(scannedPages, pageCount, _searchMatches.Count);
        }
    }
}
