using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using Microsoft.Win32;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using PdfSharp.Pdf.Annotations;
using System.Windows.Ink;
using PdfAnnotator.Annotations;
using System.Windows.Documents;
using System.Reflection.Emit;
using System.Windows.Input.StylusPlugIns;
using System.Linq;
using static PdfAnnotator.MainWindow;
using PdfAnnotator.ObjectEdit;
using PdfAnnotator.Localization;

namespace PdfAnnotator
{
    public partial class MainWindow : Window
    {
        private void InkCanvas_PreviewMouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (!(sender is InkCanvas inkCanvas))
                return;

            // 移动手型模式下由平移处理接管，不做绘制
            if (_isMoveMode)
                return;

            // 只处理鼠标输入（不是手写笔或触摸）
            if (e.StylusDevice == null)  // 鼠标输入时StylusDevice为null
            {
                try
                {
                    var mousePos = System.Windows.Forms.Cursor.Position;
                    _lastMouseScreenPosition = new System.Windows.Point(mousePos.X, mousePos.Y);
                    Logger.Verbose($"[鼠标按下] 记录位置: ({mousePos.X}, {mousePos.Y})");
                }
                catch (Exception ex)
                {
                    WriteLog($"记录鼠标位置失败: {ex.Message}");
                }

                // Only one page inks at a time, so the canvas used before is switched off.
                if (_currentDrawingCanvas != null && _currentDrawingCanvas != inkCanvas)
                {
                    _currentDrawingCanvas.EditingMode = InkCanvasEditingMode.None;
                }

                var page = inkCanvas.DataContext as PdfPageViewModel;
                if (page != null)
                {
                    // One undo snapshot is taken for every mouse press, including eraser and shape
                    // drags, before any editing mode changes. Undo therefore returns to the state
                    // before this gesture.
                    PushUndoSnapshot(page);
                }

                _isDrawing = true;
                _currentDrawingCanvas = inkCanvas;

                // 形状拖拽模式（矩形 / 长直线 / 箭头）：起绘时记录起点，移动时
                // 现形、抬起时落笔。矩形在印章类形状（方框/圆圈）下按住即现形
                if (IsShapeDragMode() && !_isEraserMode)
                {
                    _shapeStartPoint = e.GetPosition(inkCanvas);
                    _currentShapeStroke = null;
                    // EditingMode is None so the InkCanvas collects no freehand stroke. The shape
                    // exists only as the preview stroke.
                    inkCanvas.EditingMode = InkCanvasEditingMode.None;
                    // 印章形状矩形模式（方框/圆圈）按下即造预览笔画，
                    // 按住就能看见图形，移动鼠标时只改路径，不会有"落笔后才出现"的迟滞
                    if (_isRectMode && IsStampShape)
                    {
                        // Start and current point are the same here, so the first preview is a
                        // zero-size stamp that then grows as the mouse moves.
                        UpdateShapePreview(inkCanvas, _shapeStartPoint.Value);
                    }
                }
                else
                {
                    _shapeStartPoint = null;
                    if (_isEraserMode)
                    {
                        inkCanvas.EditingMode = InkCanvasEditingMode.EraseByStroke;
                    }
                    else
                    {
                        inkCanvas.EditingMode = InkCanvasEditingMode.Ink;
                    }
                }
            }
            HideAllOptionPanels();
        }

#if REPEAT // GlobalInputHook_InputMoved(object,InputEventArgs): built from MainWindow.InkCanvas.StylusAndMouse.cs
        private void GlobalInputHook_InputMoved(object sender, InputEventArgs e)
        {
            // 只记录鼠标移动位置，不干预
            if (e.DeviceType == InputDeviceType.Mouse && !_isStylusOrTouchActive)
            {
                _lastMouseScreenPosition = e.Position;
                if (Logger.VerboseEnabled)
                {
                    // 限制日志频率：每10次记录一次
                    if (_mouseMovementCount++ % 10 == 0)
                    {
                        Logger.Verbose($"[鼠标移动] 记录位置: ({(int)e.Position.X}, {(int)e.Position.Y})");
                    }
                }
            }
        }
#endif

#if REPEAT // GlobalInputHook_InputDown(object,InputEventArgs): built from MainWindow.InkCanvas.StylusAndMouse.cs
        private void GlobalInputHook_InputDown(object sender, InputEventArgs e)
        {
            string deviceType = e.DeviceType.ToString();
            Logger.Verbose($"[{deviceType}按下] 位置: ({e.Position.X:F0}, {e.Position.Y:F0})");

            // 如果是手写笔或触摸，记录此刻的鼠标位置并标记为正在工作
            if (e.DeviceType == InputDeviceType.Touch || e.DeviceType == InputDeviceType.Pen)
            {
                // Only the first contact takes a snapshot. A second finger or a repeated down does
                // not overwrite the position saved before the pen or touch began.
                if (!_isStylusOrTouchActive)
                {
                    _savedMousePositionBeforeStylus = _lastMouseScreenPosition;
                    _isStylusOrTouchActive = true;

                    if (_lastMouseScreenPosition.HasValue)
                    {
                        // The distance is used only for the log.
                        double distance = Math.Sqrt(
                            Math.Pow(_lastMouseScreenPosition.Value.X - e.Position.X, 2) +
                            Math.Pow(_lastMouseScreenPosition.Value.Y - e.Position.Y, 2)
                        );
                        Logger.Verbose($"[{deviceType}按下] ✓ 保存鼠标快照: ({_lastMouseScreenPosition.Value.X:F0}, {_lastMouseScreenPosition.Value.Y:F0}), 距离: {distance:F0}px");
                    }
                    else
                    {
                        Logger.Verbose($"[{deviceType}按下] 警告：没有记录的鼠标位置");
                    }
                }
            }
        }
#endif

#if REPEAT // GlobalInputHook_InputUp(object,InputEventArgs): built from MainWindow.InkCanvas.StylusAndMouse.cs
        private void GlobalInputHook_InputUp(object sender, InputEventArgs e)
        {
            string deviceType = e.DeviceType.ToString();
            Logger.Verbose($"[{deviceType}抬起] 位置: ({e.Position.X:F0}, {e.Position.Y:F0})");

            // 如果是手写笔或触摸，恢复鼠标位置
            if (e.DeviceType == InputDeviceType.Touch || e.DeviceType == InputDeviceType.Pen)
            {
                // Both this handler and InkCanvas_PreviewStylusUp restore the cursor, and both
                // check this flag. Whichever clears it first does the restore, so the other one
                // skips it.
                if (_isStylusOrTouchActive)
                {
                    if (_savedMousePositionBeforeStylus.HasValue)
                    {
                        try
                        {
                            // The casts truncate toward zero when turning screen coordinates into
                            // whole pixels.
                            int x = (int)_savedMousePositionBeforeStylus.Value.X;
                            int y = (int)_savedMousePositionBeforeStylus.Value.Y;

                            Logger.Verbose($"[{deviceType}抬起] 尝试恢复鼠标到: ({x}, {y})");
                            bool success = NativeMethods.SetCursorPos(x, y);

                            if (success)
                            {
                                var currentPos = System.Windows.Forms.Cursor.Position;
                                Logger.Verbose($"[{deviceType}抬起] ✓ 恢复成功，实际位置: ({currentPos.X}, {currentPos.Y})");

                                // 恢复点击前的位置完全正确，_lastMouseScreenPosition 也应该是这个值
                                _lastMouseScreenPosition = new System.Windows.Point(currentPos.X, currentPos.Y);
                            }
                            else
                            {
                                WriteLog($"[{deviceType}抬起] ✗ SetCursorPos 返回失败");
                            }
                        }
                        catch (Exception ex)
                        {
                            WriteLog($"[{deviceType}抬起] ✗ 恢复鼠标位置失败: {ex.Message}");
                        }
                    }

                    _savedMousePositionBeforeStylus = null;
                    _isStylusOrTouchActive = false;
                }
            }
        }
#endif

#if REPEAT // InkCanvas_PreviewMouseMove(object,MouseEventArgs): built from MainWindow.InkCanvas.StylusAndMouse.cs
        private void InkCanvas_PreviewMouseMove(object sender, System.Windows.Input.MouseEventArgs e)
        {
            var inkCanvas = sender as InkCanvas;
            // 只处理正在绘制的画布
            if (!_isDrawing || _currentDrawingCanvas == null)
                return;

            // If the move arrives on another page, drawing is cancelled, so the next press has to
            // start a fresh gesture.
            if (inkCanvas != _currentDrawingCanvas)
            {
                _currentDrawingCanvas.EditingMode = InkCanvasEditingMode.None;
                _isDrawing = false;
                _currentDrawingCanvas = null;
                _shapeStartPoint = null;
                _currentShapeStroke = null;
                return;
            }

            // 更新形状预览
            if (_shapeStartPoint.HasValue && e.LeftButton == MouseButtonState.Pressed)
            {
                System.Windows.Point currentPoint = e.GetPosition(inkCanvas);
                UpdateShapePreview(inkCanvas, currentPoint);
            }
        }
#endif

#if REPEAT // InkCanvas_PreviewMouseLeftButtonUp(object,MouseButtonEventArgs): built from MainWindow.InkCanvas.StylusAndMouse.cs
        private void InkCanvas_PreviewMouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // 形状拖拽落笔：预览笔画本身就是最终静止形状，直接沿用
            _shapeStartPoint = null;
            _currentShapeStroke = null;
            _isDrawing = false;
            _currentDrawingCanvas = null;
        }
#endif

        /// <summary>
        /// 是否处于形状拖拽模式（矩形 / 钢笔长直线 / 荧光笔长直线）
        /// </summary>
#if REPEAT // IsShapeDragMode(): built from MainWindow.InkCanvas.StylusAndMouse.cs
        private bool IsShapeDragMode()
        {
            // Rectangle mode wins regardless of tool. Otherwise the straight-line flag of the
            // current tool, highlighter or pen, decides.
            if (_isRectMode) return true;
            return (_isHighlighter && _highlighterStraightLineMode)
                || (!_isHighlighter && _penStraightLineMode);
        }
#endif

        /// <summary>
        /// 拖拽形状预览：矩形纯拖长不吸附，长直线在 15° 阈值内吸附水平/垂直
        /// </summary>
        private void UpdateShapePreview(InkCanvas inkCanvas, System.Windows.Point currentPoint)
        {
            if (!_shapeStartPoint.HasValue)
                return;

            System.Windows.Point startPoint = _shapeStartPoint.Value;

            // 移除之前的预览笔画
            if (_currentShapeStroke != null)
            {
                // Removing the old preview keeps a single stroke per drag while the shape is being
                // resized.
                inkCanvas.Strokes.Remove(_currentShapeStroke);
            }

            StylusPointCollection shapePoints = new StylusPointCollection();
            // Thickness is scaled so strokes look the same at any page scale. For example,
            // thickness 2 at scale 1.5 gives width 3.
            double pageScale = GetPageInkScale(inkCanvas);

            if (_isRectMode)
            {
                foreach (var point in BuildShapePoints(startPoint, currentPoint, pageScale))
                {
                    shapePoints.Add(new StylusPoint(point.X, point.Y));
                }
            }
            else
            {
                // Rectangles follow the pointer freely; only lines snap.
                System.Windows.Point snappedEndPoint = SnapToAngle(startPoint, currentPoint);
                shapePoints.Add(new StylusPoint(startPoint.X, startPoint.Y));
                shapePoints.Add(new StylusPoint(snappedEndPoint.X, snappedEndPoint.Y));
            }

            double scaledThickness = _currentThickness * pageScale;
            DrawingAttributes shapeAttributes = new DrawingAttributes
            {
                Color = _currentColor,
                Width = scaledThickness,
                Height = scaledThickness,
                IsHighlighter = _isHighlighter,
                FitToCurve = false,
                IgnorePressure = true
            };

            _currentShapeStroke = new Stroke(shapePoints, shapeAttributes);
            if (_isRectMode)
            {
                // Only rectangles carry the shape kind. Straight lines are plain two-point
                // strokes.
                _currentShapeStroke.AddPropertyData(ShapeKindProperty, _shapeKind);
            }
            inkCanvas.Strokes.Add(_currentShapeStroke);
        }


        /// <summary>
        /// 将终点吸附到水平或垂直方向（在15度阈值内）
        /// </summary>
#if REPEAT // SnapToAngle(Point,Point): built from MainWindow.InkCanvas.StylusAndMouse.cs
        private System.Windows.Point SnapToAngle(System.Windows.Point start, System.Windows.Point end)
        {
            double dx = end.X - start.X;
            double dy = end.Y - start.Y;

            // 计算角度（度）
            double angle = Math.Atan2(dy, dx) * 180.0 / Math.PI;

            // 规范化到 -180 到 180
            while (angle > 180) angle -= 360;
            while (angle < -180) angle += 360;

            double absAngle = Math.Abs(angle);

            // 水平检测：角度接近0度或180度
            if (absAngle < AngleSnapThreshold || absAngle > (180 - AngleSnapThreshold))
            {
                return new System.Windows.Point(end.X, start.Y);  // 保持X不变，Y等于起点
            }

            // 垂直检测：角度接近90度或-90度
            if (Math.Abs(absAngle - 90) < AngleSnapThreshold)
            {
                return new System.Windows.Point(start.X, end.Y);  // X等于起点，保持Y不变
            }

            // 不吸附，返回原始坐标（斜线自由）
            return end;
        }
#endif

#if REPEAT // InkCanvas_PreviewStylusMove(object,StylusEventArgs): built from MainWindow.InkCanvas.StylusAndMouse.cs
        private void InkCanvas_PreviewStylusMove(object sender, System.Windows.Input.StylusEventArgs e)
        {
            if (!_isDrawing || _currentDrawingCanvas == null)
                return;

            var inkCanvas = sender as InkCanvas;
            if (inkCanvas != _currentDrawingCanvas)
            {
                _currentDrawingCanvas.EditingMode = InkCanvasEditingMode.None;
                _isDrawing = false;
                _currentDrawingCanvas = null;
                _shapeStartPoint = null;
                _currentShapeStroke = null;
                return;
            }

            // 只记录手写笔位置，不干预
            // 让Windows系统自然处理手写笔和光标的关系
            if (Logger.VerboseEnabled)
            {
                // 限制日志频率：每10次记录一次
                if (_mouseMovementCount++ % 10 == 0)
                {
                    var canvasPos = e.GetPosition(inkCanvas);
                    var screenPos = PointToScreen(e.GetPosition(this));
                    Logger.Verbose($"[手写笔移动] Canvas: ({canvasPos.X:F0}, {canvasPos.Y:F0}), Screen: ({screenPos.X:F0}, {screenPos.Y:F0})");
                }
            }

            // 更新形状预览
            if (_shapeStartPoint.HasValue)
            {
                System.Windows.Point currentPoint = e.GetPosition(inkCanvas);
                UpdateShapePreview(inkCanvas, currentPoint);
            }
        }
#endif

#if REPEAT // InkCanvas_PreviewStylusUp(object,StylusEventArgs): built from MainWindow.InkCanvas.StylusAndMouse.cs
        private void InkCanvas_PreviewStylusUp(object sender, System.Windows.Input.StylusEventArgs e)
        {
            var inkCanvas = sender as InkCanvas;
            if (inkCanvas != null)
            {
                var stylusPos = e.GetPosition(inkCanvas);
                var controlPos = e.GetPosition(this);
                var screenPos = PointToScreen(controlPos);
                Logger.Verbose($"[手写笔抬起] 手写笔位置 - Canvas: ({stylusPos.X:F0}, {stylusPos.Y:F0}), Screen: ({screenPos.X:F0}, {screenPos.Y:F0})");
            }

            // 形状拖拽落笔：预览笔画本身就是最终静止形状，直接沿用
            _shapeStartPoint = null;
            _currentShapeStroke = null;
            _isDrawing = false;
            _currentDrawingCanvas = null;

            // 手写笔 Down 时已经保存了当前鼠标位置
            // 在手写笔 Up 时直接恢复到保存的位置，防止Windows根据手写笔位置移动鼠标
            if (_isStylusOrTouchActive && _savedMousePositionBeforeStylus.HasValue)
            {
                try
                {
                    // 直接恢复到手写笔开始时保存的鼠标位置
                    int targetX = (int)_savedMousePositionBeforeStylus.Value.X;
                    int targetY = (int)_savedMousePositionBeforeStylus.Value.Y;

                    // 获取虚拟屏幕范围，用于诊断
                    int minX = System.Windows.Forms.SystemInformation.VirtualScreen.Left;
                    int minY = System.Windows.Forms.SystemInformation.VirtualScreen.Top;
                    int maxX = minX + System.Windows.Forms.SystemInformation.VirtualScreen.Width;
                    int maxY = minY + System.Windows.Forms.SystemInformation.VirtualScreen.Height;
                    Logger.Verbose($"[手写笔抬起] 虚拟屏幕范围: ({minX}, {minY}) - ({maxX}, {maxY})");

                    Logger.Verbose($"[手写笔抬起] 尝试恢复鼠标到: ({targetX}, {targetY})");
                    bool success = NativeMethods.SetCursorPos(targetX, targetY);

                    if (success)
                    {
                        var currentPos = System.Windows.Forms.Cursor.Position;
                        Logger.Verbose($"[手写笔抬起] 恢复成功，实际位置: ({currentPos.X}, {currentPos.Y})");

                        // 检查是否成功恢复到目标位置
                        if (Math.Abs(currentPos.X - targetX) > 5 || Math.Abs(currentPos.Y - targetY) > 5)
                        {
                            Logger.Verbose($"[手写笔抬起] 警告：实际位置与目标位置偏差较大");
                        }

                        _lastMouseScreenPosition = new System.Windows.Point(currentPos.X, currentPos.Y);
                        Logger.Verbose($"[手写笔抬起] 已更新 _lastMouseScreenPosition 为: ({currentPos.X}, {currentPos.Y})");
                    }
                    else
                    {
                        // Even when SetCursorPos fails, the last mouse position is resynced to
                        // where the cursor really is, so the next snapshot is not stale.
                        WriteLog($"[手写笔抬起] SetCursorPos 返回失败");
                        // SetCursorPos失败时，使用当前实际鼠标位置更新_lastMouseScreenPosition
                        var currentPos = System.Windows.Forms.Cursor.Position;
                        _lastMouseScreenPosition = new System.Windows.Point(currentPos.X, currentPos.Y);
                        WriteLog($"[手写笔抬起] SetCursorPos失败，使用当前位置: ({currentPos.X}, {currentPos.Y})");
                    }
                }
                catch (Exception ex)
                {
                    WriteLog($"恢复鼠标位置失败: {ex.Message}");
                    // 异常情况下，也要更新_lastMouseScreenPosition为当前实际位置
                    try
                    {
                        var currentPos = System.Windows.Forms.Cursor.Position;
                        _lastMouseScreenPosition = new System.Windows.Point(currentPos.X, currentPos.Y);
                        Logger.Verbose($"[手写笔抬起] 异常恢复，使用当前位置: ({currentPos.X}, {currentPos.Y})");
                    }
                    catch { }
                }

                _savedMousePositionBeforeStylus = null;
            }
            else if (_isStylusOrTouchActive)
            {
                // 即使没有保存的鼠标位置，也要更新_lastMouseScreenPosition为当前实际位置
                try
                {
                    var currentPos = System.Windows.Forms.Cursor.Position;
                    _lastMouseScreenPosition = new System.Windows.Point(currentPos.X, currentPos.Y);
                    Logger.Verbose($"[手写笔抬起] 无快照，使用当前鼠标位置: ({currentPos.X}, {currentPos.Y})");
                }
                catch (Exception ex)
                {
                    WriteLog($"[手写笔抬起] 读取当前鼠标位置失败: {ex.Message}");
                }
            }

            // This is cleared on every path, so the next pen or touch down takes a new snapshot.
            _isStylusOrTouchActive = false;
        }
#endif

#if REPEAT // InkCanvas_StrokeErasing(object,InkCanvasStrokeErasingEventArgs): built from MainWindow.InkCanvas.StylusAndMouse.cs
        private void InkCanvas_StrokeErasing(object sender, InkCanvasStrokeErasingEventArgs e)
        {
            // 文本高亮不允许被橡皮擦除
            if (TextHighlight.IsHighlight(e.Stroke))
            {
                // Cancelling here keeps text highlights on the page when the eraser touches them.
                e.Cancel = true;
            }
        }
#endif

#if REPEAT // InkCanvas_StrokeCollected(object,InkCanvasStrokeCollectedEventArgs): built from MainWindow.InkCanvas.StylusAndMouse.cs
        private void InkCanvas_StrokeCollected(object sender, InkCanvasStrokeCollectedEventArgs e)
        {
            var inkCanvas = sender as InkCanvas;
            if (inkCanvas == null)
                return;

            WriteLog($"笔画收集事件: 新增笔画，当前总数: {inkCanvas.Strokes.Count}");
            // Background priority defers the reset until the InkCanvas has finished with the
            // current input. Each stroke ends inking, and the next press turns it on again.
            Dispatcher.InvokeAsync(() =>
            {
                _isDrawing = false;
                inkCanvas.EditingMode = InkCanvasEditingMode.None;
            }, DispatcherPriority.Background);
            // A new or erased stroke makes the redo history invalid.
            ClearRedo();
            UpdateUndoRedoButtons();
        }
#endif

#if REPEAT // InkCanvas_StrokeErased(object,RoutedEventArgs): built from MainWindow.InkCanvas.StylusAndMouse.cs
        private void InkCanvas_StrokeErased(object sender, RoutedEventArgs e)
        {
            var inkCanvas = sender as InkCanvas;
            if (inkCanvas == null)
                return;

            WriteLog($"笔画擦除事件: 当前笔画数: {inkCanvas.Strokes.Count}");
            Dispatcher.InvokeAsync(() =>
            {
                _isDrawing = false;
                inkCanvas.EditingMode = InkCanvasEditingMode.None;
            }, DispatcherPriority.Background);
            ClearRedo();
            UpdateUndoRedoButtons();
        }
#endif

        /// <summary>
        /// 比较两组笔画：数量、首尾点、颜色、粗细以及文本框/高亮数据
        /// </summary>
#if REPEAT // AreStrokesEqual(StrokeCollection,StrokeCollection): built from MainWindow.AnnotationSave.cs
        private bool AreStrokesEqual(StrokeCollection first, StrokeCollection second)
        {
            if (first.Count != second.Count)
                return false;
            if (first.Count == 0)
                return true;

            for (int i = 0; i < first.Count; i++)
            {
                Stroke left = first[i];
                Stroke right = second[i];
                StylusPointCollection leftPoints = left.StylusPoints;
                StylusPointCollection rightPoints = right.StylusPoints;
                if (leftPoints.Count != rightPoints.Count)
                    return false;

                if (leftPoints.Count > 0)
                {
                    if (leftPoints[0].ToPoint() != rightPoints[0].ToPoint()
                        || leftPoints[leftPoints.Count - 1].ToPoint() != rightPoints[rightPoints.Count - 1].ToPoint())
                        return false;
                }

                if (!left.DrawingAttributes.Color.Equals(right.DrawingAttributes.Color)
                    || Math.Abs(left.DrawingAttributes.Width - right.DrawingAttributes.Width) > 0.1)
                    return false;

                if (!TextBoxAnnotation.SameData(left, right) || !TextHighlight.SameData(left, right))
                    return false;
            }
            return true;
        }
#endif

#if REPEAT // Undo_Click(object,RoutedEventArgs): built from MainWindow.AnnotationSave.cs
        private void Undo_Click(object sender, RoutedEventArgs e)
        {
            // While the object edit tool is active, undo and redo act on its own history instead
            // of the ink marks.
            if (ObjectEditSession.ToolActive)
            {
                EditUndo();
                return;
            }
            UndoMarks();
        }
#endif

#if REPEAT // Redo_Click(object,RoutedEventArgs): built from MainWindow.AnnotationSave.cs
        private void Redo_Click(object sender, RoutedEventArgs e)
        {
            if (ObjectEditSession.ToolActive)
            {
                EditRedo();
                return;
            }
            RedoMarks();
        }
#endif

#if REPEAT // GetCurrentPageViewModel(): built from MainWindow.AnnotationSave.cs
        private PdfPageViewModel GetCurrentPageViewModel()
        {
            if (MainScrollViewer == null || _pages.Count == 0)
                return null;

            int index = GetCurrentPageIndexByRealPosition();
            if (index >= 0 && index < _pages.Count)
                return _pages[index];
            // If the position gives no valid index, the first page is used.
            return _pages[0];
        }
#endif

#if REPEAT // GetCurrentInkCanvas(): built from MainWindow.AnnotationSave.cs
        private InkCanvas GetCurrentInkCanvas()
        {
            PdfPageViewModel page = GetCurrentPageViewModel();
            if (page == null)
                return null;

            if (PagesContainer.ItemContainerGenerator != null)
            {
                // ContainerFromItem returns null for pages whose container has not been generated,
                // and then there is no canvas.
                var container = PagesContainer.ItemContainerGenerator.ContainerFromItem(page) as FrameworkElement;
                if (container != null)
                    return FindVisualChild<InkCanvas>(container);
            }
            return null;
        }
#endif

        /// <summary>
        /// The search is depth-first and returns the first match. The parent itself is never
        /// tested.
        /// </summary>
#if REPEAT // FindVisualChild: built from MainWindow.PdfExport.cs
        private T FindVisualChild<T>(DependencyObject parent) where T : DependencyObject
        {
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(parent, i);
                if (child is T found)
                    return found;

                T descendant = FindVisualChild<T>(child);
                if (descendant != null)
                    return descendant;
            }
            return null;
        }
#endif

#if REPEAT // FindInkCanvas(PdfPageViewModel): built from MainWindow.AnnotationSave.cs
        private InkCanvas FindInkCanvas(PdfPageViewModel page)
        {
            // Only a ContentPresenter container is accepted. Any other container type returns
            // null.
            var presenter = PagesContainer.ItemContainerGenerator.ContainerFromItem(page) as ContentPresenter;
            if (presenter == null)
                return null;
            return FindVisualChild<InkCanvas>(presenter);
        }
#endif

#if REPEAT // SaveAnnotations_Click(object,RoutedEventArgs): built from MainWindow.AnnotationSave.cs
        private void SaveAnnotations_Click(object sender, RoutedEventArgs e)
        {
            SaveMarksCommand();
        }
#endif

        private void MarkAnnotationsDirty()
        {
            // While suppression is on, changes are not counted as unsaved.
            if (_suppressAnnotationDirty)
                return;
            _annotationsDirty = true;
            _marksPdfDirty = true;
        }

        /// <summary>
        /// 异常兜底时保存标注；返回保存后是否已无未保存的改动
        /// </summary>
#if REPEAT // SaveAnnotationsForProblem(): built from MainWindow.AnnotationSave.cs
        internal bool SaveAnnotationsForProblem()
        {
            try
            {
                if (_annotationsDirty)
                    SaveAnnotations(showMessage: false, inBackground: false);
            }
            catch (Exception ex)
            {
                WriteLog("异常兜底时保存标注失败: " + ex.Message);
            }
            // Returns true only if nothing is left unsaved. A save that throws, or a path that is
            // empty, leaves the flag set.
            return !_annotationsDirty;
        }
#endif

#if REPEAT // SaveAnnotations(bool,bool): built from MainWindow.AnnotationSave.cs
        private void SaveAnnotations(bool showMessage = false, bool inBackground = false)
        {
            // 后台自动保存时不提交文本框
            if (!inBackground)
                TextBoxLayer.CommitAll();

            // Returning here leaves _annotationsDirty unchanged, so the changes still count as
            // unsaved.
            if (string.IsNullOrEmpty(_currentPdfPath))
            {
                WriteLog("SaveAnnotations: _currentPdfPath 为空，跳过保存");
                return;
            }

            try
            {
                WriteLog($"SaveAnnotations: 开始保存标注到 {System.IO.Path.GetFileName(_currentPdfPath)}");

                // 优先使用数据库存储；仅在数据库/哈希不可用时降级到 .annotations 文件夹
                if (_annotationDb != null && !string.IsNullOrEmpty(_currentFileHash))
                {
                    SaveAnnotationsToDatabase(showMessage, inBackground);
                }
                else
                {
                    WriteLog("SaveAnnotations: 数据库不可用（" +
                                    (_annotationDb == null ? "数据库未初始化" : "文件哈希计算失败") + "），降级为 .annotations 文件夹存储");
                    SaveAnnotationsToLegacyFolder(showMessage);
                }

                _annotationsDirty = false;
            }
            catch (Exception ex)
            {
                WriteLog($"SaveAnnotations: 保存失败 - {ex.Message}\n{ex.StackTrace}");
                if (showMessage)
                {
                    ThemedMessageBox.Show(Loc.F("保存标记失败: {0}", ex.Message), Loc.T("错误"),
                                    MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }
#endif

        // 将标注保存到统一数据库
#if REPEAT // SaveAnnotationsToDatabase(bool,bool): built from MainWindow.AnnotationSave.cs
        private void SaveAnnotationsToDatabase(bool showMessage, bool inBackground = false)
        {
            if (_annotationDb == null || string.IsNullOrEmpty(_currentFileHash) || string.IsNullOrEmpty(_currentPdfPath))
                return;

            // Strokes are serialized here on the calling thread, so the background task only sees
            // byte arrays. Edits made after this point are not part of this save.
            var pagesToSave = new List<(int PageIndex, byte[] StrokesData, int Rotation)>();
            for (int p = 0; p < _pages.Count; p++)
            {
                var page = _pages[p];
                // Pages with no strokes and no rotation are not written. A page that is only
                // rotated is saved with null stroke data.
                if (page.Strokes.Count == 0 && page.Rotation == 0)
                    continue;

                byte[] data = null;
                if (page.Strokes.Count > 0)
                {
                    using var ms = new MemoryStream();
                    page.Strokes.Save(ms);
                    data = ms.ToArray();
                }
                pagesToSave.Add((p, data, page.Rotation));
            }

            // These fields are copied into locals before Task.Run so the background write uses the
            // document that was open when the save began, even if the fields change afterwards.
            AnnotationDatabase db = _annotationDb;
            string fileHash = _currentFileHash;
            string filePath = _currentPdfPath;
            int pageCount = _pages.Count;

            if (inBackground)
            {
                _autoSaveInFlight = true;
                _autoSaveTask = Task.Run(() =>
                {
                    try
                    {
                        db.SaveDocumentAndAnnotations(fileHash, filePath, pageCount, pagesToSave);
                        Logger.Log($"SaveAnnotations: 后台保存到数据库完成，共保存 {pagesToSave.Count} 个页面");
                    }
                    catch (Exception ex)
                    {
                        Logger.Log($"SaveAnnotations: 后台保存失败 - {ex.Message}");
                        Dispatcher.BeginInvoke((Func<bool>)(() => _annotationsDirty = true));
                    }
                    finally
                    {
                        Dispatcher.BeginInvoke((Func<bool>)(() => _autoSaveInFlight = false));
                    }
                });
            }
            else
            {
                // A foreground save waits for any background save still running, so that an older
                // snapshot cannot finish after this one and overwrite it. The background task
                // posts its flag updates with BeginInvoke rather than Invoke, so blocking the UI
                // thread here cannot deadlock against them.
                var inFlight = _autoSaveTask;
                if (inFlight != null && !inFlight.IsCompleted)
                {
                    try { inFlight.Wait(); }
                    catch (Exception waitEx) { WriteLog($"SaveAnnotations: 等待后台保存结束时出错 - {waitEx.Message}"); }
                }
                db.SaveDocumentAndAnnotations(fileHash, filePath, pageCount, pagesToSave);
                WriteLog($"SaveAnnotations: 保存到数据库完成，共保存 {pagesToSave.Count} 个页面");
            }
        }
#endif
    }
}
