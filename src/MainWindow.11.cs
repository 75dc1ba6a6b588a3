/*
 * Lets the user drag a box on a rendered page and turns it into a cropped PNG, manages where the
 * learning panel lives, shows a copy button over detected tables, and starts OCR and reports its
 * progress. RegionSelect_Down, Move and Up draw the box and convert it to fractions of the page
 * canvas. Up then hands those fractions either to RunRegionCaptureAsync, which delivers the image
 * to a callback, or to RunRegionAskInlineAsync, which shows the ask button. Both paths render off
 * the UI thread, undo the page rotation in CropBgraByFraction and encode with BgraToPng. The
 * learning panel sits either in grid column 4 of PdfReaderView or inside a LearningWindow, and
 * _isLearningPanelOn stays false while it is popped out.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.Windows.Interop;
using System.Windows.Shapes;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using PdfSharp.Pdf.Annotations;
using PdfAnnotator.Reading;

namespace PdfAnnotator
{
    public partial class MainWindow : Window
    {
        // ── 区域问AI ──────────────────────────────

        private void ShowAiExplainButtonForImage(Canvas canvas, Point pos, byte[] png, string label, int pageIndex = -1, Rect? pdfRect = null)
        {
            // The button is shown with empty selected text, and the screenshot, its label, the
            // PDF-space region and the page are stored in window fields alongside it.
            ShowAiExplainButton(canvas, pos, string.Empty);
            _selAnswerImage = png;
            _selAnswerLabel = label;
            _regionNotePdfRect = pdfRect;
            _regionNotePage = pageIndex;
            // The note part is only revealed when a PDF rectangle is known; nothing here hides it
            // when pdfRect is null.
            if (_aiNotePart != null && pdfRect != null)
            {
                _aiNotePart.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// 隐藏「问 AI」按钮并清除框选截图；keepRegionRect 为 false 时一并移除选区边框。
        /// </summary>
        private void HideAiExplainButton(bool keepRegionRect = false)
        {
            _selAnswerImage = null;
            _regionNotePdfRect = null;
            // By default the kept selection border is removed as well; callers pass true to leave
            // it on the canvas.
            if (!keepRegionRect) RemoveAskRegionRect();
            if (_aiExplainButton != null) _aiExplainButton.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// 停止等待动画并移除保留在画布上的选区边框。
        /// </summary>
        private void RemoveAskRegionRect()
        {
            // The waiting animation is stopped before the null check, so it ends even when no
            // border is present.
            _waitingSweep?.Stop();
            _waitingSweep = null;
            if (_askRegionRect == null) return;
            (_askRegionRect.Parent as Canvas)?.Children.Remove(_askRegionRect);
            _askRegionRect = null;
        }

        /// <summary>
        /// 若面板关闭则自动打开并初始化一次。
        /// </summary>
        private void EnsureLearningVisible()
        {
            // The flag is set only after InitLearningPanel returns, so a failed initialisation is
            // retried on the next call.
            if (!_learningPanelInited)
            {
                InitLearningPanel();
                _learningPanelInited = true;
            }
            // 1) 学习面板本就悬浮在外 → 只把它提到前台
            if (_learningWindow != null)
            {
                // While popped out, _isLearningPanelOn is false, so returning here keeps the
                // toggle below from opening the docked column as well.
                _learningWindow.Activate();
                return;
            }
            // 2) 面板只是折叠着（未弹出）→ 展开
            if (!_isLearningPanelOn)
            {
                // LearningToggle_Click flips the on flag, so it is called only when the panel is
                // off. It also applies the protected-document check before opening.
                LearningToggle_Click(LearningToggleButton, new RoutedEventArgs());
            }
        }

        /// <summary>
        /// 切换悬浮/吸附。
        /// </summary>
        private void ToggleLearningPopOut()
        {
            // Closing the window runs LearningWindow_Closed, which docks the panel back and turns
            // the column on.
            if (_learningWindow != null) { _learningWindow.Close(); return; }
            PopOutLearningPanel();
        }

        /// <summary>
        /// 把学习面板弹出为独立窗口；已弹出则只激活该窗口。
        /// </summary>
        private void PopOutLearningPanel()
        {
            if (_learningWindow != null) { _learningWindow.Activate(); return; }
            // A non-inline region selection is ended before the panel moves; inline selections are
            // left running.
            if (_isRegionSelectMode && !_regionInline) ExitRegionSelectMode();
            // The panel must leave the grid first because a WPF element can have only one parent.
            PdfReaderView.Children.Remove(LearningPanel);
            // MinWidth is cleared before Width is set to zero, because WPF lets MinWidth win over
            // Width and would keep the column open.
            LearningColumn.MinWidth = 0;
            LearningColumn.Width = new GridLength(0);
            LearningSplitter.Visibility = Visibility.Collapsed;
            _isLearningPanelOn = false;
            SetToolbarToggleLit(LearningToggleButton, false);
            // The window opens 420 px left of the main window's right edge and 40 px below its
            // top; for example, Left 100 and width 1200 give a window Left of 880.
            _learningWindow = new PdfAnnotator.Learning.LearningWindow(LearningPanel)
            {
                // 自动定位：初始位置在主窗口右侧偏上，用户可拖动
                WindowStartupLocation = WindowStartupLocation.Manual,
                Left = Left + ActualWidth - 420d,
                Top = Top + 40d,
            };
            _learningWindow.Closed += LearningWindow_Closed;
            LearningPanel.Visibility = Visibility.Visible;
            LearningPanel.SetPoppedOut(true);
            _learningWindow.Show();
        }

        // 弹出式学习窗口关闭时内容回收到主窗口右侧
        private void LearningWindow_Closed(object sender, EventArgs e)
        {
            // The field is cleared before the panel is re-docked so that LearningToggle_Click
            // below actually toggles instead of only activating the closed window.
            var win = _learningWindow;
            _learningWindow = null;
            win?.DetachPanel();
            // During application shutdown the panel is detached but not put back into the main
            // window.
            if (_appClosing)
                return;
            // The Contains check keeps the panel from being added twice, which would fail because
            // it already has a parent.
            if (!PdfReaderView.Children.Contains(LearningPanel))
            {
                Grid.SetColumn(LearningPanel, 4);
                PdfReaderView.Children.Add(LearningPanel);
            }
            LearningPanel.SetPoppedOut(false);
            // The flag is forced to false so the toggle call flips it to true, restoring the
            // column width and reloading chapters, history and notes.
            _isLearningPanelOn = false;
            LearningToggle_Click(LearningToggleButton, new RoutedEventArgs());
        }

        /// <summary>
        /// 鼠标落在某张表格的 Bounds 内，或表格右上角的复制按钮附近 → 显示按钮并把
        /// Tag 指向该表格。离开 Bounds 且离开按钮 → 藏起按钮。
        /// </summary>
        private void UpdateTableCopyButtonHover(Canvas canvas, PdfPageViewModel vm, Point pos)
        {
            // Tables come from the OCR manager per page. When a page has none yet, table detection
            // is requested for it and the button is hidden.
            var tables = _ocrManager?.GetTables(vm.PageNumber);
            if (tables == null || tables.Count == 0)
            {
                _ocrManager?.RequestTablePages(new[] { vm.PageNumber });
                HideTableCopyButton();
                return;
            }
            // A non-positive display scale means the page has no usable geometry, so no hit test
            // is attempted.
            if (PageGeometry.PdfToDisplayScale(vm) <= 0) { HideTableCopyButton(); return; }
            // The mouse is tested in PDF coordinates against each table's bounds; tables with
            // empty bounds are skipped and the first match wins.
            var pagePos = PageGeometry.DisplayPointToPdf(vm, pos);
            OcrTable hitTable = null;
            foreach (var t in tables)
            {
                if (t.Bounds.IsEmpty) continue;
                if (!t.Bounds.Contains(pagePos.X, pagePos.Y)) continue;
                hitTable = t;
                break;
            }
            var btn = EnsureTableCopyButton();
            if (hitTable == null)
            {
                // 没在表格区域 → 要么藏起按钮，要么维持显示（鼠标刚移到按钮上）
                if (btn.Visibility == Visibility.Visible && _tableCopyButtonHost == canvas)
                {
                    double bl = Canvas.GetLeft(btn), bt = Canvas.GetTop(btn);
                    double bw = btn.ActualWidth, bh = btn.ActualHeight;
                    if (pos.X >= bl - 6 && pos.X <= bl + bw + 6 &&
                        pos.Y >= bt - 6 && pos.Y <= bt + bh + 6)
                        return; // 仍在按钮附近，保留显示
                }
                HideTableCopyButton();
                return;
            }
            // 把按钮搬到当前鼠标所在的这份 Canvas 上
            if (_tableCopyButtonHost != canvas)
            {
                (_tableCopyButtonHost as Panel)?.Children.Remove(btn);
                if (!((Panel)canvas).Children.Contains(btn)) ((Panel)canvas).Children.Add(btn);
                _tableCopyButtonHost = canvas;
            }
            else if (!((Panel)canvas).Children.Contains(btn))
            {
                ((Panel)canvas).Children.Add(btn);
            }
            // The hit table is stored in Tag so that the button refers to the table it was shown
            // for.
            btn.Tag = hitTable;
            btn.Visibility = Visibility.Visible;
            System.Windows.Controls.Panel.SetZIndex(btn, 100);
            // Layout is forced so ActualWidth and ActualHeight are measured before placement; 72
            // by 20 is used when they are still zero.
            btn.UpdateLayout();
            // 按钮贴在表格框右上角外侧
            double w = btn.ActualWidth > 0 ? btn.ActualWidth : 72;
            double h = btn.ActualHeight > 0 ? btn.ActualHeight : 20;
            var tr = PageGeometry.PdfRectToDisplay(vm, hitTable.Bounds);
            double pdfRight = tr.Right;             // 表格右侧边
            double pdfTopForCanvas = tr.Top;       // 表格上侧边
            double bx = pdfRight + 4;          // 右外侧留 4px 间隙
            double by = pdfTopForCanvas;       // 上缘对齐表格上方
            // 不超出 Canvas
            if (bx + w > canvas.ActualWidth) bx = pdfRight - w - 2;
            if (by + h > canvas.ActualHeight) by = canvas.ActualHeight - h;
            if (by < 0) by = 0;
            if (bx < 0) bx = 0;
            Canvas.SetLeft(btn, bx);
            Canvas.SetTop(btn, by);
        }

        /// <summary>
        /// 旋转后重启 OCR（翻译开启时也重启翻译），刷新依赖页面图片的覆盖层。
        /// </summary>
        private void RestartBackgroundServicesAfterRotation()
        {
            // Rotation changes the rendered page images, so OCR is restarted, and translation too
            // when it is on.
            if (_pdfDocument == null) return;
            StartOcrForCurrentDocument();
            if (_isTranslationOn)
                StartTranslationForCurrentDocument();
        }

        private void StartOcrForCurrentDocument()
        {
            // No OCR runs without a document or for a protected document.
            if (_pdfDocument == null || IsProtectedDocument) return;
            // The manager is created once, and its events are wired only on creation so later
            // restarts do not subscribe twice.
            if (_ocrManager == null)
            {
                _ocrManager = new OcrManager();
                _ocrManager.ProgressChanged += OcrManager_ProgressChanged;
                _ocrManager.Completed += OcrManager_Completed;
                // Each finished OCR page is forwarded to the translation manager when one exists.
                _ocrManager.PageCompleted += pageIndex =>
                    _translationManager?.NotifyOcrPageReady(pageIndex);
            }
            _ocrManager.FastMode = _settings.OcrFastMode;
            SetOcrOutline(OcrOutlineState.None, 0);
            // 文本变动检测：先在 UI 线程快照需要重做 OCR 的页面
            List<int> changedPages = null;
            try
            {
                if (_annotationDb != null && !string.IsNullOrEmpty(_currentFileHash))
                    changedPages = _annotationDb.GetPageChanges(_currentFileHash)
                        .Where(c => c.NeedsOcr).Select(c => c.PageIndex).ToList();
            }
            catch (Exception ex) { WriteLog($"[OCR] 读取页面变动记录失败: {ex.Message}"); }
            // A delegate is passed instead of a number, so the manager reads the current page
            // index whenever it asks, never below 0.
            _ocrManager.Start(_pdfDocument, _currentFileHash, () =>
                Math.Max(0, _cachedPageIndex), changedPages);
        }

        private void LearningToggle_Click(object sender, RoutedEventArgs e)
        {
            // The protection check applies only when opening the docked panel; closing is always
            // allowed.
            if (!_isLearningPanelOn && _learningWindow == null && BlockIfProtected())
            {
                SetToolbarToggleLit(LearningToggleButton, false);
                return;
            }
            if (!_learningPanelInited)
            {
                InitLearningPanel();
                _learningPanelInited = true;
            }
            // While popped out, a click does not toggle anything; it syncs the button's lit state
            // and brings the window forward.
            if (_learningWindow != null)
            {
                SetToolbarToggleLit(LearningToggleButton, _isLearningPanelOn);
                _learningWindow.Activate();
                return;
            }
            _isLearningPanelOn = !_isLearningPanelOn;
            if (_isLearningPanelOn)
            {
                LearningColumn.MinWidth = LearningMinWidth;
                // The last saved width is restored as a star weight.
                LearningColumn.Width = new GridLength(_learningPanelWidth, GridUnitType.Star);
                LearningPanel.Visibility = Visibility.Visible;
                LearningSplitter.Visibility = Visibility.Visible;
                SetToolbarToggleLit(LearningToggleButton, true);
                // Chapters, history and notes are reloaded every time the panel opens.
                LearningPanel.ReloadChapters();
                LearningPanel.ReloadHistory();
                ReloadNotes();
            }
            else
            {
                if (_isRegionSelectMode && !_regionInline) ExitRegionSelectMode();
                // The width is saved only when the column is actually laid out, so a collapsed
                // column never overwrites it with 0.
                if (LearningColumn.ActualWidth > 0) _learningPanelWidth = LearningColumn.ActualWidth;
                LearningColumn.MinWidth = 0;
                LearningColumn.Width = new GridLength(0);
                LearningPanel.Visibility = Visibility.Collapsed;
                LearningSplitter.Visibility = Visibility.Collapsed;
                SetToolbarToggleLit(LearningToggleButton, false);
            }
        }

        /// <summary>
        /// 初始化学习面板：接上数据库、当前书、页码、书签树与 LLM 配置回调。
        /// </summary>
        private void InitLearningPanel()
        {
            // Runs once, guarded by _learningPanelInited, and wires the panel's providers and
            // events to this window's state.
            LearningPanel.Settings = _settings;
            var db = GetLearningDb();
            LearningPanel.Db = db;
            // 按书归集 LLM 调用日志。
            var exDb = db;
            // OnExchange is set on the LlmClient type, so a later assignment replaces this
            // handler. The book hash is read when each exchange happens, and a failed log write is
            // swallowed so it cannot break the AI call.
            PdfAnnotator.Learning.LlmClient.OnExchange = ex =>
            {
                ex.BookHash = string.IsNullOrEmpty(_currentFileHash) ? null : _currentFileHash;
                try { exDb.AddLlmExchange(ex); } catch { }
            };

            // 当前书快照
            LearningPanel.CurrentBookProvider = () =>
            {
                // With no open book, the provider returns null instead of a partial record.
                if (string.IsNullOrEmpty(_currentFileHash) || string.IsNullOrEmpty(_currentPdfPath))
                    return null;
                return new PdfAnnotator.Learning.BookRecord
                {
                    FileHash = _currentFileHash,
                    Title = System.IO.Path.GetFileNameWithoutExtension(_currentPdfPath),
                    FilePath = _currentPdfPath,
                    PageCount = _pages.Count,
                };
            };

            // 当前页码（0-based）。AI 线程也会读它，故用缓存的 _cachedPageIndex。
            LearningPanel.CurrentPageProvider = () => Math.Max(0, _cachedPageIndex);

            // 当前文档书签树（与侧栏「文档书签」同源；生成后可能变化，需 Func）
            LearningPanel.OutlineProvider = () =>
            {
                if (_pdfDocument == null) return null;
                return DocumentOutlinePanel?.CurrentTree;
            };

            // 首次使用：弹出 LLM 设置；返回是否已配置（用于询问确认）
            LearningPanel.EnsureLlmConfigured = () =>
            {
                // The entitlement is checked first. After that the lambda returns true if an LLM
                // is already configured, and otherwise returns the result of the settings dialog.
                if (!PdfAnnotator.Licensing.Entitlements.Require("ai_byok", this))
                    return false;
                return IsLlmConfigured() || ShowLlmSettingsDialog(true);
            };

            // This check shows no dialogs: it needs both the entitlement and a resolved "mindmap"
            // LLM setting.
            LearningPanel.CanUseLlmSilently = () =>
                PdfAnnotator.Licensing.Entitlements.Has("ai_byok")
                && _settings.ResolveLlm("mindmap") != null;

            // Page text comes from the native text layer first and falls back to OCR. The native
            // extraction runs on the thread pool with the caller's token.
            LearningPanel.PageTextProvider = async (pageIndex, token) =>
            {
                var doc = _pdfDocument;
                if (doc == null) return null;

                var nativeText = await Task.Run(() => ExtractNativeText(doc, pageIndex), token);
                if (!string.IsNullOrWhiteSpace(nativeText)) return nativeText;

                // OCR starts only if no manager exists yet. For a protected document no manager is
                // created, so the loop polls nulls and returns null after about 10 seconds.
                if (_ocrManager == null) StartOcrForCurrentDocument();
                // Polls up to 40 times at 250 ms, about 10 seconds in all. Cancellation ends the
                // wait early and falls through to the final read.
                for (int i = 0; i < 40; i++)
                {
                    var page = _ocrManager?.GetPage(pageIndex);
                    if (page != null && !string.IsNullOrWhiteSpace(page.Text))
                        return page.Text;
                    try { await Task.Delay(250, token); }
                    catch (OperationCanceledException) { break; }
                }
                return _ocrManager?.GetPage(pageIndex)?.Text;
            };

            // 用户点面板 ✕：若侧栏仍开着则先把侧栏收起
            LearningPanel.CloseRequested += (_, __) =>
            {
                // Only a docked, open panel is collapsed here; when popped out, _isLearningPanelOn
                // is false and nothing happens.
                if (_isLearningPanelOn)
                    LearningToggle_Click(LearningToggleButton, new RoutedEventArgs());
            };

            LearningPanel.SettingsRequested += (_, __) => ShowLlmSettingsDialog();

            // 在当前页框选一块区域交回给学习面板（导图配图用，见 CaptureRegionTo）。
            LearningPanel.RegionCaptureProvider = onCaptured => CaptureRegionTo(onCaptured);

            LearningPanel.PopOutRequested += (_, __) => ToggleLearningPopOut();

            LearningPanel.GenerateOutlineRequested += (_, __) =>
                // 复用侧栏「生成书签」按钮的同一条流水线。
                DocumentOutlinePanel_AutoGenerateRequested(this, EventArgs.Empty);

            WirePageChangeHandlers();
            LearningPanel.NavigateToPageRequested = (pageIndex, offset) =>
            {
                // The page is clamped into range and the offset kept below 1. For example, page
                // 120 of 100 becomes 99, and an offset of 1.0 becomes 0.999.
                if (_pdfDocument == null || _pages.Count == 0) return;
                // 按页 + 页内比例偏移跳转
                pageIndex = Math.Clamp(pageIndex, 0, _pages.Count - 1);
                ScrollToPageWithOffset(pageIndex, Math.Clamp(offset, 0.0, 0.999));
            };
        }

        /// <summary>
        /// 提取指定页的原生文字层文本，逐块一行；图片页或无文字时返回空串。
        /// </summary>
        private static string ExtractNativeText(AppPdfDocument doc, int pageIndex)
        {
            try
            {
                // An out-of-range page, an image page, missing blocks or any exception all give an
                // empty string, so the caller falls back to OCR.
                if (pageIndex < 0 || pageIndex >= doc.PageCount) return string.Empty;
                // A separate document instance is opened for this thread and disposed when the
                // method returns.
                using var local = doc.CreateThreadLocalDocument();
                if (local.IsImagePage(pageIndex)) return string.Empty;
                var lines = local.GetTextBlocks(pageIndex);
                if (lines == null || lines.Count == 0) return string.Empty;
                var sb = new System.Text.StringBuilder();
                foreach (var line in lines)
                {
                    // Each block's text (Item2) goes on its own line, and blank blocks are
                    // skipped.
                    if (!string.IsNullOrWhiteSpace(line.Item2))
                        sb.AppendLine(line.Item2);
                }
                return sb.ToString();
            }
            catch (Exception ex)
            {
                Logger.Log($"[AI学习] 取页面文本失败(页 {pageIndex + 1}): {ex.Message}");
                return string.Empty;
            }
        }

        /// <summary>进入区域框选模式。</summary>
        public void EnterRegionSelectMode(bool inline = false)
        {
            // Inline mode may start without a document and does not open the learning panel; the
            // non-inline mode needs both.
            if (_pdfDocument == null && !inline) return;
            if (!inline) EnsureLearningVisible();
            _regionInline = inline;
            _isRegionSelectMode = true;
            // Hit testing on the text selection layers is refreshed after the flag changes so they
            // follow the new mode.
            UpdateAllTextSelectionLayersHitTest();
        }

        public void ExitRegionSelectMode()
        {
            // Exiting twice does nothing the second time.
            if (!_isRegionSelectMode) return;
            // The inline flag is copied because it is reset just below but still decides whether
            // the ask button and border are removed.
            bool inline = _regionInline;
            _isRegionSelectMode = false;
            _regionInline = false;
            _regionSelecting = false;
            // Clearing the callback drops any pending capture request that never received a
            // selection.
            _regionCaptureCallback = null;
            if (_regionRect != null)
            {
                (_regionRect.Parent as Canvas)?.Children.Remove(_regionRect);
                _regionRect = null;
            }
            if (inline) HideAiExplainButton(keepRegionRect: false);
            UpdateAllTextSelectionLayersHitTest();
            // 若框选由「问AI」工具进入，退出框选时切回文字选取工具
            if (RegionAskMode.IsChecked == true && _lastClickedTool == "RegionAsk")
            {
                TextSelectMode.IsChecked = true;
            }
        }

        /// <summary>
        /// 框选当前页的一块区域并把截图交回调用方（学习面板·导图插图）。
        /// </summary>
        public void CaptureRegionTo(Action<byte[]> onCaptured)
        {
            // The callback is set before entering the mode, and that mode is the non-inline one,
            // which opens the learning panel.
            _regionCaptureCallback = onCaptured;
            EnterRegionSelectMode();
        }

        private void RegionSelect_Down(Canvas canvas, MouseButtonEventArgs e)
        {
            if (canvas == null) return;
            // Starting a new drag in inline mode clears the previous ask button and its border.
            if (_regionInline) HideAiExplainButton(keepRegionRect: false);
            _regionStart = e.GetPosition(canvas);
            _regionSelecting = true;
            // Capturing the mouse makes Move and Up arrive on this canvas even when the pointer
            // leaves it.
            canvas.CaptureMouse();
            // The rectangle ignores hit testing so it never takes mouse events from the canvas,
            // and its brushes follow the theme resources.
            _regionRect = new Rectangle
            {
                StrokeThickness = 1.5,
                IsHitTestVisible = false
            };
            _regionRect.SetResourceReference(Shape.StrokeProperty, "SelectionStrokeBrush");
            _regionRect.SetResourceReference(Shape.FillProperty, "SelectionFillBrush");
            Canvas.SetLeft(_regionRect, _regionStart.X);
            Canvas.SetTop(_regionRect, _regionStart.Y);
            canvas.Children.Add(_regionRect);
            e.Handled = true;
        }

        private void RegionSelect_Move(Canvas canvas, MouseEventArgs e)
        {
            if (!_regionSelecting || canvas == null || _regionRect == null) return;
            var pos = e.GetPosition(canvas);
            // Using min and absolute difference lets the user drag in any direction. For example,
            // start (100,100) and pointer (40,160) give left 40, top 100 and a 60 by 60 box.
            double x = Math.Min(pos.X, _regionStart.X);
            double y = Math.Min(pos.Y, _regionStart.Y);
            Canvas.SetLeft(_regionRect, x);
            Canvas.SetTop(_regionRect, y);
            _regionRect.Width = Math.Abs(pos.X - _regionStart.X);
            _regionRect.Height = Math.Abs(pos.Y - _regionStart.Y);
            e.Handled = true;
        }

        private void RegionSelect_Up(Canvas canvas, MouseButtonEventArgs e)
        {
            if (!_regionSelecting || canvas == null) return;
            _regionSelecting = false;
            canvas.ReleaseMouseCapture();
            var pos = e.GetPosition(canvas);
            double x = Math.Min(pos.X, _regionStart.X);
            double y = Math.Min(pos.Y, _regionStart.Y);
            double w = Math.Abs(pos.X - _regionStart.X);
            double h = Math.Abs(pos.Y - _regionStart.Y);
            var rect = _regionRect;
            _regionRect = null;
            e.Handled = true;

            double cw = canvas.ActualWidth, ch = canvas.ActualHeight;
            // Boxes under 8 px on either side, or an unmeasured canvas, are discarded. The mode
            // stays on so the user can drag again.
            if (cw <= 0 || ch <= 0 || w < 8 || h < 8)
            {
                if (rect != null) canvas.Children.Remove(rect);
                return;
            }

            // Only an inline ask keeps the border, now without fill; every other path removes it
            // from the canvas.
            if (_regionInline && _regionCaptureCallback == null)
            {
                // 问AI：保留选区边框，填充改为透明
                _askRegionRect = rect;
                if (rect != null) rect.Fill = Brushes.Transparent;
            }
            else if (rect != null)
            {
                canvas.Children.Remove(rect);
            }

            // The box is stored as fractions of the canvas size. For example, on an 800 by 1000
            // canvas, x 200, y 250, w 400, h 100 give (0.25, 0.25, 0.5, 0.1). X plus width can
            // still exceed 1; the crop clamps it later.
            var frac = new Rect(
                Math.Max(0, x / cw), Math.Max(0, y / ch),
                Math.Min(1, w / cw), Math.Min(1, h / ch));

            var vm = canvas.DataContext as PdfPageViewModel;
            // Without a page view model, the cached current page and rotation 0 are used.
            int pageIndex = vm?.PageNumber ?? Math.Max(0, _cachedPageIndex);
            int rotation = vm?.Rotation ?? 0;

            if (_regionCaptureCallback != null)
            {
                // The callback is copied because ExitRegionSelectMode clears the field. The
                // capture task is not awaited and handles its own errors.
                var deliver = _regionCaptureCallback;
                ExitRegionSelectMode();
                _ = RunRegionCaptureAsync(pageIndex, frac, rotation, deliver);
                return;
            }

            if (_regionInline)
            {
                // The PDF rectangle is built from the two display corners; Rect(Point, Point)
                // orders them, so the direction of the PDF Y axis does not matter. The anchor is
                // the box's bottom-right corner.
                Rect? pdfRect = (vm != null)
                    ? new Rect(PageGeometry.DisplayPointToPdf(vm, new Point(x, y)),
                               PageGeometry.DisplayPointToPdf(vm, new Point(x + w, y + h)))
                    : null;
                _ = RunRegionAskInlineAsync(canvas, pageIndex, frac, rotation,
                    new Point(x + w, y + h), pdfRect);
                return;
            }

            // A non-inline selection with no callback just ends the mode.
            ExitRegionSelectMode();
        }

        /// <summary>
        /// 框选问AI：把当前页的选区截成图片，作为多模态 AI 输入。
        /// 用递增序号丢弃过期任务的结果，陈旧任务不会改动当前选区。
        /// </summary>
        private async Task RunRegionAskInlineAsync(Canvas canvas,
            int pageIndex, Rect frac, int rotation, Point anchor, Rect? pdfRect = null)
        {
            var doc = _pdfDocument;
            if (doc == null) return;
            // Each run takes a new sequence number; a result is applied only if no newer run
            // started and inline mode is still on.
            int seq = ++_regionAskSeq;
            try
            {
                byte[] png = await Task.Run(() =>
                {
                    using var local = doc.CreateThreadLocalDocument();
                // The page is rendered with a render-size argument of 2600, larger than the 1600
                // used by the capture path.
                var (bgra, w, h, _) = local.RenderForOcr(pageIndex, 2600);
                var (crop, cw, ch) = CropBgraByFraction(bgra, w, h, frac, rotation);
                return crop.Length == 0 ? Array.Empty<byte>() : BgraToPng(crop, cw, ch);
                });
                if (seq != _regionAskSeq || !_regionInline) return;
                // An empty crop removes the button and the border together.
                if (png.Length == 0)
                {
                    // 选区截图为空：连边框一起撤掉
                    HideAiExplainButton(keepRegionRect: false);
                    return;
                }
                ShowAiExplainButtonForImage(canvas, anchor, png,
                    PdfAnnotator.Localization.Loc.F("选区 P{0}", pageIndex + 1), pageIndex, pdfRect);
            }
            catch (Exception ex)
            {
                WriteLog($"[框选问AI] 区域截图失败: {ex.Message}");
                // Only the newest run clears the button after a failure, so an old failure cannot
                // undo a newer selection.
                if (seq == _regionAskSeq) HideAiExplainButton(keepRegionRect: false);
            }
        }

        /// <summary>
        /// 框选一块区域 → 截图，经回调交给调用方（学习面板·AI 导图插图用）。
        /// 渲染、裁剪与 PNG 编码都在线程池里完成。
        /// </summary>
        private async Task RunRegionCaptureAsync(int pageIndex, Rect frac, int rotation, Action<byte[]> deliver)
        {
            var doc = _pdfDocument;
            if (doc == null) return;
            try
            {
                byte[] pngBytes = await Task.Run(() =>
                {
                    using var local = doc.CreateThreadLocalDocument();
                    var (bgra, w, h, _) = local.RenderForOcr(pageIndex, 1600);
                    var (crop, cw, ch) = CropBgraByFraction(bgra, w, h, frac, rotation);
                    return crop.Length == 0 ? Array.Empty<byte>() : BgraToPng(crop, cw, ch);
                });
                // The callback receives only a non-empty PNG; otherwise the user is warned that
                // the box was too small.
                if (pngBytes.Length > 0) { deliver(pngBytes); return; }
                Toast.Warning(PdfAnnotator.Localization.Loc.T("框选区域太小"));
            }
            catch (Exception ex)
            {
                WriteLog($"[导图配图] 区域截取失败: {ex.Message}");
            }
        }

        /// <summary>把 BGRA32 字节编成 PNG 字节流（WPF 编码器，UI/线程池都可用）。</summary>
        private static byte[] BgraToPng(byte[] bgra, int width, int height)
        {
            // A missing or short buffer, or a non-positive size, gives an empty array. The stride
            // is width × 4 for BGRA32, and the bitmap is frozen before encoding.
            if (bgra == null || bgra.Length < width * height * 4 || width <= 0 || height <= 0)
                return Array.Empty<byte>();
            var src = BitmapSource.Create(width, height, 96, 96,
                PixelFormats.Bgra32, null, bgra, width * 4);
            src.Freeze();
            var enc = new PngBitmapEncoder();
            enc.Frames.Add(BitmapFrame.Create(src));
            using var ms = new MemoryStream();
            enc.Save(ms);
            return ms.ToArray();
        }

        /// <summary>
        /// 从 BGRA32 位图按归一化比例框 [0,1] 裁剪区域。frac 基于「页面旋转后
        /// 显示位图」的可见坐标，这里先逆变换回未旋转渲染的坐标系，保证
        /// 旋转/多次旋转后选区仍对应正确区域。
        /// </summary>
        private static (byte[] bgra, int width, int height) CropBgraByFraction(byte[] src, int w, int h, Rect frac, int rotation)
        {
            // The origin is floored and the size ceiled, so partly covered pixels are kept. For
            // example, width 1000, X 0.25 and width 0.5005 give fx 250 and fw 501.
            var f = NormalizeFractionForRotation(frac, rotation);
            var fx = (int)Math.Floor(f.X * w);
            var fy = (int)Math.Floor(f.Y * h);
            var fw = (int)Math.Ceiling(f.Width * w);
            var fh = (int)Math.Ceiling(f.Height * h);
            // The origin is clamped inside the image, and the size to at least 1 pixel and no
            // further than the far edge.
            fx = Math.Clamp(fx, 0, Math.Max(0, w - 1));
            fy = Math.Clamp(fy, 0, Math.Max(0, h - 1));
            fw = Math.Clamp(fw, 1, w - fx);
            fh = Math.Clamp(fh, 1, h - fy);
            var cropStride = fw * 4;
            var crop = new byte[fw * fh * 4];
            var srcStride = w * 4;
            // Rows are copied one by one because the source stride (w × 4) differs from the crop
            // stride (fw × 4).
            for (int row = 0; row < fh; row++)
                Buffer.BlockCopy(src, (fy + row) * srcStride + fx * 4, crop, row * cropStride, cropStride);
            return (crop, fw, fh);
        }

        /// <summary>
        /// 把显示位图坐标系下的归一化 frac 变换回 rotation=0 渲染坐标系下的
        /// 归一化框 [0,1]。rotation 为页面旋转角（度，90 的倍数、可大于
        /// 360 或为负）。
        /// </summary>
        private static Rect NormalizeFractionForRotation(Rect f, int rotation)
        {
            // Folds any angle into 0 to 359: -90 becomes 270, and 450 becomes 90. Angles that are
            // not multiples of 90 fall to the default and leave the box unchanged.
            int r = ((rotation % 360) + 360) % 360;
            // At 90 and 270, width and height swap. For example, (0.1, 0.2, 0.3, 0.4) at 90
            // becomes (0.2, 0.6, 0.4, 0.3).
            return r switch
            {
                90  => new Rect(f.Y,           1 - f.X - f.Width, f.Height, f.Width),
                180 => new Rect(1 - f.X - f.Width, 1 - f.Y - f.Height, f.Width, f.Height),
                270 => new Rect(1 - f.Y - f.Height, f.X,         f.Height, f.Width),
                _   => f,
            };
        }

        /// <summary>
        /// OCR 进度回调：切回 UI 线程更新轮廓状态、页码导航提示与学习面板的变动状态。
        /// 总数为 0 时把轮廓恢复为空状态。
        /// </summary>
        private void OcrManager_ProgressChanged(int done, int total)
        {
            // The callback may arrive off the UI thread, so all work is queued to the dispatcher.
            Dispatcher.InvokeAsync(() =>
            {
                // A total of 0 resets the outline and leaves the stored counters untouched.
                if (total <= 0)
                {
                    SetOcrOutline(OcrOutlineState.None, 0);
                    return;
                }
                _ocrProgressDone  = done;
                _ocrProgressTotal = total;
                // The fraction is done / total; for example, 3 of 12 gives 0.25. IsOcrIdle chooses
                // between the idle and busy outline.
                SetOcrOutline(IsOcrIdle ? OcrOutlineState.Idle : OcrOutlineState.Busy,
                              (double)done / total);
                UpdatePageNavToolTip();
                // The learning panel is refreshed only after it has been initialised.
                if (_learningPanelInited)
                    LearningPanel.RefreshChangeState();
            });
        }
    }
}
