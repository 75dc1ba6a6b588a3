using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Input;
using PdfAnnotator.Annotations;

namespace PdfAnnotator;

public partial class MainWindow
{
    // ArcGIS、ERDAS 等 GIS 软件调用 SetCursorPos 会将 Windows 主光标重定向为其内部独立
    // 光标，导致 Windows Ink 直接挂接在系统指针上时无法正常工作。
    // 修复方案：手写笔/触摸按下时，InkCanvas 自身的 MouseDown 隐式 Capture 已足以接收
    // 后续事件，并不需要通过外部 P/Invoke（SetInkOverrideCursor / ForceCursor）强行切换系统光标。
    // 因此仅在按下时记录快照位置，抬起后通过 SetCursorPos 恢复鼠标显示。
    
    private void InkCanvas_PreviewTouchDown(object sender, TouchEventArgs e)
    {
        // Take the snapshot before setting the flag. While the flag is set, the global hook stops
        // updating the last mouse position.
        var oldStylusState = _lastMouseScreenPosition;
        var wasActive = _isStylusOrTouchActive;
        _isStylusOrTouchActive = true;
        // Put the flag back when the sender is not an InkCanvas, so an unrelated touch does not
        // leave mouse tracking switched off.
        if (sender is not InkCanvas inkCanvas) { _isStylusOrTouchActive = wasActive; return; }
        var touchPoint = e.GetTouchPoint(inkCanvas);
        var position = touchPoint.Position;
        
        System.Windows.Point screenPos;
        {
            var p = e.GetTouchPoint(this).Position;
            screenPos = PointToScreen(p);
        }
        Logger.Verbose(
            $"[触摸按下] 触摸位置 - Canvas: ({position.X:F0}, {position.Y:F0}), Screen: ({screenPos.X:F0}, {screenPos.Y:F0})");

        // Only the first contact of a gesture saves the snapshot. If a second finger lands while
        // the first is still down, the stored position is not overwritten.
        if (!wasActive && oldStylusState.HasValue)
        {
            _savedMousePositionBeforeStylus = oldStylusState!;
            Logger.Verbose($"[触摸按下] ✓ 保存鼠标快照: ({(int)oldStylusState!.Value.X}, {(int)oldStylusState!.Value.Y})");
        }

        Logger.Verbose("[触摸按下] 准备设置 EditingMode");
        // Touch never draws directly. Strokes start only from the mouse-left-down path, which
        // picks Ink, EraseByStroke or the shape flow.
        inkCanvas.EditingMode = InkCanvasEditingMode.None;
        Logger.Verbose($"[触摸按下] EditingMode 设置完成");
    }

    private void InkCanvas_PreviewTouchUp(object sender, TouchEventArgs e)
    {
        if (sender is InkCanvas inkCanvas)
        {
            var position = e.GetTouchPoint(inkCanvas).Position;
            
            System.Windows.Point screenPos;
            {
                var p = e.GetTouchPoint(this).Position;
                screenPos = PointToScreen(p);
            }
            Logger.Verbose(
                $"[触摸抬起] 触摸位置 - Canvas: ({position.X:F0}, {position.Y:F0}), Screen: ({screenPos.X:F0}, {screenPos.Y:F0})");
        }

        // Restore only when this gesture saved a snapshot, either here or in the global hook.
        if (_isStylusOrTouchActive && _savedMousePositionBeforeStylus.HasValue)
        {
            try
            {
                // The cast truncates toward zero, so a snapshot of (100.7, -3.6) restores to (100,
                // -3).
                int targetX = (int)_savedMousePositionBeforeStylus.Value.X;
                int targetY = (int)_savedMousePositionBeforeStylus.Value.Y;
                
                // 验证位置是否在虚拟屏幕范围内
                var virtualLeft = System.Windows.Forms.SystemInformation.VirtualScreen.Left;
                var virtualTop = System.Windows.Forms.SystemInformation.VirtualScreen.Top;
                var virtualWidth = System.Windows.Forms.SystemInformation.VirtualScreen.Width;
                var virtualHeight = System.Windows.Forms.SystemInformation.VirtualScreen.Height;
                Logger.Verbose($"[触摸抬起] 虚拟屏幕范围: ({virtualLeft}, {virtualTop}) - ({virtualLeft + virtualWidth}, {virtualTop + virtualHeight})");
                
                Logger.Verbose($"[触摸抬起] 尝试恢复鼠标到: ({targetX}, {targetY})");
                
                // 避免使用 OpenInputDesktop，进一步减少对其他外挂插件（如 ArcGIS）的干扰
                bool setCursorResult = NativeMethods.SetCursorPos(targetX, targetY);
                if (setCursorResult)
                {
                    var actualPos = System.Windows.Forms.Cursor.Position;
                    Logger.Verbose($"[触摸抬起] 恢复成功，实际位置: ({actualPos.X}, {actualPos.Y})");
                    
                    // A gap of more than 5 px between the target and the actual cursor position is
                    // only logged; the actual position is what gets kept.
                    if (Math.Abs(actualPos.X - targetX) > 5 || Math.Abs(actualPos.Y - targetY) > 5)
                    {
                        Logger.Verbose($"[触摸抬起] 警告：实际位置与目标位置偏差较大");
                    }
                    
                    // Keep the position actually reached, not the target, so the next snapshot
                    // starts from where the cursor really is.
                    _lastMouseScreenPosition = new System.Windows.Point(actualPos.X, actualPos.Y);
                    Logger.Verbose($"[触摸抬起] 已更新 _lastMouseScreenPosition 为: ({actualPos.X}, {actualPos.Y})");
                }
                else
                {
                    // SetCursorPos 失败
                    WriteLog($"[触摸抬起] SetCursorPos 返回失败");
                    
                    // 降级：读取当前位置记录到 _lastMouseScreenPosition
                    var currentPos = System.Windows.Forms.Cursor.Position;
                    // Even on failure, use the live cursor position as the baseline so the old
                    // snapshot is not reused.
                    _lastMouseScreenPosition = new System.Windows.Point(currentPos.X, currentPos.Y);
                    WriteLog($"[触摸抬起] SetCursorPos失败，使用当前位置: ({currentPos.X}, {currentPos.Y})");
                }
            }
            catch (Exception ex)
            {
                WriteLog($"恢复鼠标位置失败: {ex.Message}");
                // 即使恢复失败，也更新 _lastMouseScreenPosition 为当前位置
                try
                {
                    var currentPos = System.Windows.Forms.Cursor.Position;
                    _lastMouseScreenPosition = new System.Windows.Point(currentPos.X, currentPos.Y);
                    Logger.Verbose($"[触摸抬起] 异常恢复，使用当前位置: ({currentPos.X}, {currentPos.Y})");
                }
                catch { /* 忽略读取位置的错误 */ }
            }
            
            // Clear the snapshot so the next contact has to take a fresh one.
            _savedMousePositionBeforeStylus = null;
        }
        else if (_isStylusOrTouchActive)
        {
            // 没有快照位置，使用当前光标位置作为参考点
            try
            {
                var currentPos = System.Windows.Forms.Cursor.Position;
                // With no snapshot, the current cursor position becomes the baseline instead of a
                // stale earlier value.
                _lastMouseScreenPosition = new System.Windows.Point(currentPos.X, currentPos.Y);
                Logger.Verbose($"[触摸抬起] 无快照，使用当前鼠标位置: ({currentPos.X}, {currentPos.Y})");
            }
            catch (Exception ex)
            {
                WriteLog($"[触摸抬起] 读取当前鼠标位置失败: {ex.Message}");
            }
        }

        // The flag is cleared last, so the whole restore above runs while the global hook is still
        // ignoring mouse moves.
        _isStylusOrTouchActive = false;
    }

#if REPEAT // InkCanvas_PreviewMouseLeftButtonDown(object,MouseButtonEventArgs): built from MainWindow.ShapeDrawing.cs
    private void InkCanvas_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Move mode never starts drawing, and it also skips the option-panel hiding below.
        if (sender is not InkCanvas inkCanvas || _isMoveMode) return;

        // 保存鼠标位置（在快速切换设备之前）；跳过手写笔设备（由 PreviewStylusDown 处理）
        if (e.StylusDevice == null)
        {
            // Only real mouse presses record a position here. Stylus-promoted presses are excluded
            // so the pen location does not replace the saved mouse location.
            try
            {
                var currentPos = System.Windows.Forms.Cursor.Position;
                _lastMouseScreenPosition = new System.Windows.Point(currentPos.X, currentPos.Y);
                Logger.Verbose($"[鼠标按下] 记录位置: ({currentPos.X}, {currentPos.Y})");
            }
            catch (Exception ex)
            {
                WriteLog($"记录鼠标位置失败: {ex.Message}");
            }

            // A canvas from an earlier stroke is switched back to None, so only one page accepts
            // ink at a time.
            if (_currentDrawingCanvas != null && _currentDrawingCanvas != inkCanvas)
                _currentDrawingCanvas.EditingMode = InkCanvasEditingMode.None;

            // 在每笔开始时记撤销快照
            if (inkCanvas.DataContext is PdfPageViewModel vm)
                PushUndoSnapshot(vm);

            // Shape mode and ink mode both start by marking this canvas as the active drawing
            // canvas; the move handlers compare against it.
            _isDrawing = true;
            _currentDrawingCanvas = inkCanvas;
            // The eraser takes precedence over shape modes. With the eraser on, a drag erases
            // instead of drawing a rectangle or line.
            if (IsShapeDragMode() && !_isEraserMode)
            {
                // 选框 / 标准线段 / 标准矩形模式：按下后自行跟踪 MouseMove 生成预览形状，
                // 不交给 InkCanvas 处理，避免 mouse-capture 在按住状态下松开的问题。
                _shapeStartPoint = e.GetPosition(inkCanvas);
                _currentShapeStroke = null;
                inkCanvas.EditingMode = InkCanvasEditingMode.None;
            }
            else
            {
                _shapeStartPoint = null;
                // EraseByStroke removes whole strokes. Highlights are protected separately in
                // StrokeErasing.
                inkCanvas.EditingMode = _isEraserMode ? InkCanvasEditingMode.EraseByStroke : InkCanvasEditingMode.Ink;
            }
        }
        HideAllOptionPanels();
    }
#endif
    
    /// <summary>
    /// 全局输入钩子鼠标移动事件
    /// 用于跟踪鼠标位置，确保手写笔抬起后能准确恢复
    /// </summary>
    private void GlobalInputHook_InputMoved(object? sender, InputEventArgs e)
    {
        if (e.DeviceType != InputDeviceType.Mouse)
            return;
        
        // 🔑 关键检查：如果手写笔/触摸激活，直接跳过，完全禁止读取鼠标位置
        if (_isStylusOrTouchActive)
            return;
        
        // 立即记录鼠标位置
        _lastMouseScreenPosition = e.Position;
        
        // The counter is only advanced when verbose logging is on, so every tenth move is logged.
        if (Logger.VerboseEnabled)
        {
            // 避免日志过多，只记录关键位置
            if (_mouseMovementCount++ % 10 == 0)
            {
                Logger.Verbose($"[鼠标移动] 记录位置: ({(int)e.Position.X}, {(int)e.Position.Y})");
            }
        }
    }
    
    /// <summary>
    /// 全局输入钩子手写笔/触摸按下事件
    /// </summary>
    private void GlobalInputHook_InputDown(object? sender, InputEventArgs e)
    {
        var deviceType = e.DeviceType.ToString();
        Logger.Verbose($"[{deviceType}按下] 位置: ({e.Position.X:F0}, {e.Position.Y:F0})");
        
        // Mouse presses do not activate stylus/touch state. Only pen and touch contacts do.
        if (e.DeviceType == InputDeviceType.Touch || e.DeviceType == InputDeviceType.Pen)
        {
            // 只在第一次激活时执行（防止重复处理）
            if (!_isStylusOrTouchActive)
            {
                // 在激活前保存鼠标的位置快照
                _savedMousePositionBeforeStylus = _lastMouseScreenPosition;
                // From here on, InputMoved ignores mouse events until the matching pen or touch up
                // clears the flag.
                _isStylusOrTouchActive = true;
                
                if (_lastMouseScreenPosition.HasValue)
                {
                    // The distance is used only for logging. For example, a saved cursor at (100,
                    // 100) and a contact at (103, 104) give a distance of 5 px.
                    var distance = Math.Sqrt(
                        Math.Pow(_lastMouseScreenPosition!.Value.X - e.Position.X, 2) + 
                        Math.Pow(_lastMouseScreenPosition!.Value.Y - e.Position.Y, 2)
                    );
                    Logger.Verbose($"[{deviceType}按下] ✓ 保存鼠标快照: ({_lastMouseScreenPosition!.Value.X:F0}, {_lastMouseScreenPosition!.Value.Y:F0}), 距离: {distance:F0}px");
                }
                else
                {
                    Logger.Verbose($"[{deviceType}按下] 警告：没有记录的鼠标位置");
                }
            }
        }
    }
    
    /// <summary>
    /// 全局输入钩子手写笔/触摸抬起事件
    /// </summary>
    private void GlobalInputHook_InputUp(object? sender, InputEventArgs e)
    {
        var deviceType = e.DeviceType.ToString();
        Logger.Verbose($"[{deviceType}抬起] 位置: ({e.Position.X:F0}, {e.Position.Y:F0})");
        
        if (e.DeviceType == InputDeviceType.Touch || e.DeviceType == InputDeviceType.Pen)
        {
            if (_isStylusOrTouchActive)
            {
                if (_savedMousePositionBeforeStylus.HasValue)
                {
                    try
                    {
                        int targetX = (int)_savedMousePositionBeforeStylus!.Value.X;
                        int targetY = (int)_savedMousePositionBeforeStylus!.Value.Y;
                        
                        Logger.Verbose($"[{deviceType}抬起] 尝试恢复鼠标到: ({targetX}, {targetY})");
                        
                        if (NativeMethods.SetCursorPos(targetX, targetY))
                        {
                            var actualPos = System.Windows.Forms.Cursor.Position;
                            Logger.Verbose($"[{deviceType}抬起] ✓ 恢复成功，实际位置: ({actualPos.X}, {actualPos.Y})");
                            
                            // 更新记录的位置，使用实际恢复后的位置
                            _lastMouseScreenPosition = new System.Windows.Point(actualPos.X, actualPos.Y);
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
                
                // Reset even when there was no snapshot, so the next pen or touch down is treated
                // as a new first activation.
                _savedMousePositionBeforeStylus = null;
                _isStylusOrTouchActive = false;
            }
        }
    }

    private void InkCanvas_PreviewMouseMove(object sender, MouseEventArgs e)
    {
        var inkCanvas = sender as InkCanvas;

        if (!_isDrawing || _currentDrawingCanvas == null) return;

        // 如果移动到了其他画布，清除当前绘制状态
        if (inkCanvas != _currentDrawingCanvas)
        {
            // The pointer has crossed to another page. Drawing on the old page stops, and the
            // preview stroke already added there stays as drawn.
            _currentDrawingCanvas.EditingMode = InkCanvasEditingMode.None;
            _isDrawing = false;
            _currentDrawingCanvas = null;
            _shapeStartPoint = null;
            _currentShapeStroke = null;
            return;
        }

        // Without the left button held, the pointer is only hovering and no preview is drawn.
        if (_shapeStartPoint.HasValue && e.LeftButton == MouseButtonState.Pressed)
            UpdateShapePreview(inkCanvas, e.GetPosition(inkCanvas));
    }

    private void InkCanvas_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        // Release only ends tracking. The last preview stroke stays in the canvas collection as
        // the finished shape.
        _shapeStartPoint = null;
        _currentShapeStroke = null;
        _isDrawing = false;
        _currentDrawingCanvas = null;
    }

    /// <summary>选框模式（矩形 / 标准线段）走自绘形状流程，不依赖 InkCanvas 自身的拖拽绘制。</summary>
    private bool IsShapeDragMode() =>
        _isRectMode || (_isHighlighter && _highlighterStraightLineMode) || (!_isHighlighter && _penStraightLineMode);

    // ==================== 选框绘制（矩形 / 标准线段） ====================

#if REPEAT // UpdateShapePreview(InkCanvas,Point): built from MainWindow.ShapeDrawing.cs
    private void UpdateShapePreview(InkCanvas inkCanvas, System.Windows.Point currentPoint)
    {
        if (!_shapeStartPoint.HasValue) return;
        var start = _shapeStartPoint.Value;

        // The previous preview is removed before a new one is added, so a drag leaves exactly one
        // shape stroke.
        if (_currentShapeStroke != null)
            inkCanvas.Strokes.Remove(_currentShapeStroke);

        var stylusPoints = new StylusPointCollection();
        if (_isRectMode)
        {
            var end = currentPoint;
            if ((Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift)
            {
                // Shift makes a square using the larger side and keeps the drag direction. Start
                // (0, 0) with current (30, -10) gives size 30 and end (30, -30).
                var size = Math.Max(Math.Abs(end.X - start.X), Math.Abs(end.Y - start.Y));
                end = new System.Windows.Point(start.X + Math.Sign(end.X - start.X) * size, start.Y + Math.Sign(end.Y - start.Y) * size);
            }
            stylusPoints.Add(new StylusPoint(start.X, start.Y));
            stylusPoints.Add(new StylusPoint(end.X, start.Y));
            stylusPoints.Add(new StylusPoint(end.X, end.Y));
            stylusPoints.Add(new StylusPoint(start.X, end.Y));
            // The fifth point repeats the start so the outline closes.
            stylusPoints.Add(new StylusPoint(start.X, start.Y)); // 回到起点闭合，保持矩形效果
        }
        else
        {
            // 标准线段：从起点到吸附后的终点
            var end = SnapToAngle(start, currentPoint);
            // A straight line is just two points, from the start to the possibly snapped end.
            stylusPoints.Add(new StylusPoint(start.X, start.Y));
            stylusPoints.Add(new StylusPoint(end.X, end.Y));
        }

        // Width is scaled by the page's ink scale, so the same thickness setting looks the same at
        // any zoom.
        var width = _currentThickness * GetPageInkScale(inkCanvas);
        var attributes = new DrawingAttributes
        {
            Color = _currentColor,
            Width = width,
            Height = width,
            IsHighlighter = _isHighlighter,
            FitToCurve = false,
            // 标准线段/矩形不接受压感，避免与直通笔画不一致
            IgnorePressure = true
        };
        _currentShapeStroke = new Stroke(stylusPoints, attributes);
        // The rect tag marks this stroke as a rectangle shape; straight lines are not tagged.
        if (_isRectMode) _currentShapeStroke.AddPropertyData(ShapeKindProperty, "rect");
        
        inkCanvas.Strokes.Add(_currentShapeStroke);
    }
#endif

    private System.Windows.Point SnapToAngle(System.Windows.Point start, System.Windows.Point end)
    {
        double dx = end.X - start.X;
        double dy = end.Y - start.Y;

        // Atan2 already returns values in (-180, 180], so the normalising loops are only a guard.
        double angle = Math.Atan2(dy, dx) * 180 / Math.PI;
        while (angle > 180) angle -= 360;
        while (angle < -180) angle += 360;

        double absAngle = Math.Abs(angle);

        // Angles within the threshold of 0° or 180° snap to horizontal by keeping the start Y.
        if (absAngle < AngleSnapThreshold || absAngle > 180 - AngleSnapThreshold)
            return new System.Windows.Point(end.X, start.Y);
        // Angles within the threshold of ±90° snap to vertical by keeping the start X.
        if (Math.Abs(absAngle - 90) < AngleSnapThreshold)
            return new System.Windows.Point(start.X, end.Y);

        // Any other direction keeps the free end point unchanged.
        return end;
    }
    
    /// <summary>
    /// 预览 Stylus 移动（手写笔移动处理）
    /// 注意：保存和恢复鼠标位置的逻辑已在 PreviewTouchDown/PreviewTouchUp 和全局输入钩子中完成
    /// </summary>
    private void InkCanvas_PreviewStylusMove(object sender, StylusEventArgs e)
    {
        // Stylus moves arrive separately from mouse moves, so the same cross-canvas reset and
        // preview update are repeated here.
        if (!_isDrawing || _currentDrawingCanvas == null) return;
        var inkCanvas = sender as InkCanvas;

        // 如果移动到了其他画布，清除当前绘制状态
        if (inkCanvas != _currentDrawingCanvas)
        {
            _currentDrawingCanvas.EditingMode = InkCanvasEditingMode.None;
            _isDrawing = false;
            _currentDrawingCanvas = null;
            _shapeStartPoint = null;
            _currentShapeStroke = null;
            return;
        }
        
        // 每 10 次移动记录一次日志，避免过多
        if (Logger.VerboseEnabled)
        {
            if (_mouseMovementCount++ % 10 == 0)
            {
                var localPos = e.GetPosition(inkCanvas);
                var screenPos = PointToScreen(e.GetPosition(this));
                Logger.Verbose($"[手写笔移动] Canvas: ({localPos.X:F0}, {localPos.Y:F0}), Screen: ({screenPos.X:F0}, {screenPos.Y:F0})");
            }
        }

        // Shape previews follow the pen without a button check; contact itself counts as pressed.
        if (_shapeStartPoint.HasValue)
            UpdateShapePreview(inkCanvas, e.GetPosition(inkCanvas));
    }

    /// <summary>
    /// 预览 Stylus 抬起（手写笔抬起处理）
    /// 注意：保存和恢复鼠标位置的逻辑已完全移到手写笔按下/抬起事件中
    /// </summary>
    private void InkCanvas_PreviewStylusUp(object sender, StylusEventArgs e)
    {
        if (sender is InkCanvas inkCanvas)
        {
            var stylusLocalPos = e.GetPosition(inkCanvas);
            var stylusScreenPos = PointToScreen(e.GetPosition(this));
            Logger.Verbose($"[手写笔抬起] 手写笔位置 - Canvas: ({stylusLocalPos.X:F0}, {stylusLocalPos.Y:F0}), Screen: ({stylusScreenPos.X:F0}, {stylusScreenPos.Y:F0})");
        }
        
        // Pen up ends any shape drag before the cursor restore runs.
        _shapeStartPoint = null;
        _currentShapeStroke = null;
        _isDrawing = false;
        _currentDrawingCanvas = null;
        
        // 🔑 恢复鼠标位置
        if (_isStylusOrTouchActive && _savedMousePositionBeforeStylus.HasValue)
        {
            try
            {
                int targetX = (int)_savedMousePositionBeforeStylus.Value.X;
                int targetY = (int)_savedMousePositionBeforeStylus.Value.Y;
                
                // 验证位置是否在虚拟屏幕范围内
                var virtualLeft = System.Windows.Forms.SystemInformation.VirtualScreen.Left;
                var virtualTop = System.Windows.Forms.SystemInformation.VirtualScreen.Top;
                var virtualWidth = System.Windows.Forms.SystemInformation.VirtualScreen.Width;
                var virtualHeight = System.Windows.Forms.SystemInformation.VirtualScreen.Height;
                Logger.Verbose($"[手写笔抬起] 虚拟屏幕范围: ({virtualLeft}, {virtualTop}) - ({virtualLeft + virtualWidth}, {virtualTop + virtualHeight})");
                
                Logger.Verbose($"[手写笔抬起] 尝试恢复鼠标到: ({targetX}, {targetY})");
                
                // 避免使用 OpenInputDesktop 干扰外挂绘图程序
                bool setCursorResult = NativeMethods.SetCursorPos(targetX, targetY);
                if (setCursorResult)
                {
                    var actualPos = System.Windows.Forms.Cursor.Position;
                    Logger.Verbose($"[手写笔抬起] 恢复成功，实际位置: ({actualPos.X}, {actualPos.Y})");
                    
                    if (Math.Abs(actualPos.X - targetX) > 5 || Math.Abs(actualPos.Y - targetY) > 5)
                    {
                        Logger.Verbose($"[手写笔抬起] 警告：实际位置与目标位置偏差较大");
                    }
                    
                    _lastMouseScreenPosition = new System.Windows.Point(actualPos.X, actualPos.Y);
                    Logger.Verbose($"[手写笔抬起] 已更新 _lastMouseScreenPosition 为: ({actualPos.X}, {actualPos.Y})");
                }
                else
                {
                    // SetCursorPos 失败（可能某些 GIS 软件会拦截），降级处理
                    WriteLog($"[手写笔抬起] SetCursorPos 返回失败");
                    
                    // 读取当前位置记录到 _lastMouseScreenPosition，避免后续恢复时出现远距离追踪
                    var currentPos = System.Windows.Forms.Cursor.Position;
                    // Uses the live position so later mouse tracking does not jump back to a
                    // distant old coordinate.
                    _lastMouseScreenPosition = new System.Windows.Point(currentPos.X, currentPos.Y);
                    WriteLog($"[手写笔抬起] SetCursorPos失败，使用当前位置: ({currentPos.X}, {currentPos.Y})");
                }
            }
            catch (Exception ex)
            {
                WriteLog($"恢复鼠标位置失败: {ex.Message}");
                // 即使恢复失败，也更新 _lastMouseScreenPosition 为当前位置
                try
                {
                    var currentPos = System.Windows.Forms.Cursor.Position;
                    _lastMouseScreenPosition = new System.Windows.Point(currentPos.X, currentPos.Y);
                    Logger.Verbose($"[手写笔抬起] 异常恢复，使用当前位置: ({currentPos.X}, {currentPos.Y})");
                }
                catch { /* 忽略读取位置的错误 */ }
            }
            
            // Clearing here stops the touch-up and hook handlers from restoring the cursor a
            // second time.
            _savedMousePositionBeforeStylus = null;
        }
        else if (_isStylusOrTouchActive)
        {
            // 没有快照位置（可能有外挂绘图软件阻止了输入钩子捕获刚开始的点位），
            // 使用当前光标位置作为参考点，避免后续鼠标事件追踪到一个很远的历史坐标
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

        // Cleared unconditionally, so stylus state never outlives the pen-up event.
        _isStylusOrTouchActive = false;
    }
    /// <summary>
    /// Cancelling the erase keeps text highlights even when the eraser passes over them.
    /// </summary>
    private void InkCanvas_StrokeErasing(object sender, InkCanvasStrokeErasingEventArgs e)
    {
        // 阻止 InkCanvas 自身误擦高亮
        if (TextHighlight.IsHighlight(e.Stroke))
            e.Cancel = true;
    }

    private void InkCanvas_StrokeCollected(object sender, InkCanvasStrokeCollectedEventArgs e)
    {
        if (sender is InkCanvas inkCanvas)
        {
            WriteLog($"笔画收集事件: 新增笔画，当前总数: {inkCanvas.Strokes.Count}");
            
            // 异步完成绘制，确保 UI 有时间响应
            Dispatcher.InvokeAsync(() =>
            {
                // Deferred at Background priority so it runs after InkCanvas finishes its own
                // stroke handling. Otherwise the mode change would land while the stroke is still
                // being committed.
                _isDrawing = false;
                if (!_isMoveMode)
                    inkCanvas.EditingMode = InkCanvasEditingMode.None;
            }, System.Windows.Threading.DispatcherPriority.Background);
            
            // A newly collected stroke invalidates the redo history. The undo snapshot was already
            // pushed on mouse down.
            ClearRedo();
            UpdateUndoRedoButtons();
        }
    }
    
    private void InkCanvas_StrokeErased(object sender, RoutedEventArgs e)
    {
        if (sender is InkCanvas inkCanvas)
        {
            WriteLog($"笔画擦除事件: 当前笔画数: {inkCanvas.Strokes.Count}");
            
            // 异步完成绘制，确保 UI 有时间响应
            Dispatcher.InvokeAsync(() =>
            {
                _isDrawing = false;
                if (!_isMoveMode)
                    inkCanvas.EditingMode = InkCanvasEditingMode.None;
            }, System.Windows.Threading.DispatcherPriority.Background);
            
            // Erasing also changes the page, so redo is cleared here in the same way as for a new
            // stroke.
            ClearRedo();
            UpdateUndoRedoButtons();
        }
    }
}
