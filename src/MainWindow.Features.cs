using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Ink;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using PdfAnnotator.Localization;

namespace PdfAnnotator
{
    public partial class MainWindow
    {
        // ===== 工具条：位置、图钉收纳、自动收起 =====

        /// 工具条始终在视口内。用户没摆放过且未收起时重置到默认位置：
        /// 纵向贴左，横向顶部居中。展开/收起/拖拽/换方向后重定位。
        private void PlaceToolbar()
        {
            double viewW = ToolbarCanvas.ActualWidth;
            double viewH = ToolbarCanvas.ActualHeight;
            if (viewW <= 0 || viewH <= 0 || _isDraggingToolbar) return;
            var size = MeasureToolbar();

            double left = Canvas.GetLeft(DraggableToolbar);
            double top = Canvas.GetTop(DraggableToolbar);
            if (double.IsNaN(left)) left = 0;          // XAML 未设坐标，按未摸过处理
            if (double.IsNaN(top)) top = ToolbarDefaultTop;
            // A toolbar the user has never placed, and that is not collapsed, snaps back to the
            // default spot on every call, so it stays centred across resizes and orientation
            // changes.
            if (!IsToolbarUserPlaced() && !_toolbarCollapsed)
            {
                left = ToolbarStackPanel.Orientation == Orientation.Vertical
                    ? 8 : Math.Round((viewW - size.Width) / 2);
                top = ToolbarDefaultTop;
            }
            // Clamps right and bottom first and then to 0, so a toolbar wider than the view ends
            // up at 0 rather than at a negative offset.
            left = Math.Max(0, Math.Min(left, viewW - size.Width));
            top = Math.Max(0, Math.Min(top, viewH - size.Height));
            Canvas.SetLeft(DraggableToolbar, left);
            Canvas.SetTop(DraggableToolbar, top);
        }

        /// 用户是否挪动过工具条（图钉收纳要重排内容时用它保住摆放）。
        /// settings 里没有这个字段时——退化为「偏离默认坐标/方向」判定。
        private bool IsToolbarUserPlaced()
        {
            // An explicit stored flag wins. Otherwise any departure from left 400, the default
            // top, or horizontal orientation counts as placed by the user.
            if (_settings.ToolbarUserPlaced is bool placed) return placed;
            return _settings.ToolbarLeft != 400 || _settings.ToolbarTop != ToolbarDefaultTop
                || _settings.ToolbarOrientation == "Vertical";
        }

        /// 工具图标后的图钉钮模板——整格透明底、hover 高亮，覆盖全局胶囊样式。
        /// 只建一份模板，之后复用。
        private static ControlTemplate? _pinButtonTemplate;
        /// <summary>
        /// Built once and cached in a static field, so every pin button shares the same template
        /// instance.
        /// </summary>
        private static ControlTemplate PinButtonTemplate()
        {
            if (_pinButtonTemplate != null) return _pinButtonTemplate;
            var factory = new FrameworkElementFactory(typeof(Border), "bd");
            factory.SetValue(Border.BackgroundProperty, Brushes.Transparent);
            factory.SetResourceReference(Border.CornerRadiusProperty, "RadiusSmall");
            var presenter = new FrameworkElementFactory(typeof(ContentPresenter));
            presenter.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            presenter.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            factory.AppendChild(presenter);
            var template = new ControlTemplate(typeof(Button)) { VisualTree = factory };
            var hover = new Trigger { Property = IsMouseOverProperty, Value = true };
            // The hover background is resolved dynamically through the named "bd" border, so it
            // follows theme changes.
            hover.Setters.Add(new Setter(Border.BackgroundProperty,
                new DynamicResourceExtension("ButtonHoverColor"), "bd"));
            template.Triggers.Add(hover);
            _pinButtonTemplate = template;
            return template;
        }

        // 工具菜单项图标——Path 命中全局 MenuIcon 样式
        private Path? MakeMenuIcon(object geometry)
        {
            // Returns null for anything that is not a Geometry, which leaves the menu item without
            // an icon.
            if (geometry is not Geometry data) return null;
            var icon = new Path { Data = data };
            if (TryFindResource("MenuIcon") is Style style) icon.Style = style;
            return icon;
        }

        private static MenuItem MakeItem(string header, RoutedEventHandler click)
        {
            var item = new MenuItem { Header = header };
            item.Click += click;
            return item;
        }

        private MenuItem MakeTranslationEngineItem()
        {
            var root = new MenuItem { Header = Loc.T("翻译引擎") };
            var local = MakeItem(Loc.T("本地离线翻译（免费，不联网）"), TranslationEngineLocal_Click);
            var llm = MakeItem(Loc.T("大模型 API 翻译（质量更高，需联网）"), TranslationEngineLlm_Click);
            // The two engine items behave as a radio pair. Each handler has to keep the checked
            // states in sync, because MenuItem does not do that itself.
            local.IsCheckable = llm.IsCheckable = true;
            local.IsChecked = !_settings.TranslationUseLlm;
            llm.IsChecked = _settings.TranslationUseLlm;
            root.Items.Add(local);
            root.Items.Add(llm);
            return root;
        }

        /// 没摆上工具条的工具从「更多」里发起：单选工具未选中时先选中（进入对应模式），
        /// 再触发正常工作流——主题、状态、快捷键全部复用工具条本尊，不另写一份。
        private void InvokeFeature(ToolbarFeature f)
        {
            // For a radio tool that is not selected yet, selecting it is the whole action.
            // Clearing _justSwitchedTool keeps its click logic from being bypassed the next time.
            if (f.Element is RadioButton rb)
            {
                if (rb.IsChecked != true)
                {
                    rb.IsChecked = true;       // 先切换模式，不弹选项菜单
                    _justSwitchedTool = false;
                    return;
                }
                // 本来就在该模式：按钮自带的 Click 逻辑弹选项菜单正合适
            }
            // Raising Click on the real element reuses the toolbar button's own behaviour instead
            // of duplicating it.
            f.Element.RaiseEvent(new RoutedEventArgs(Button.ClickEvent, f.Element));
        }

        /// 于已摆上工具条的功能按钮上挂「收进『更多』」项（右键菜单）。已有 ContextMenu
        /// 时追加在分隔线后，没有则新建一个。
        private void AttachStashMenu(ToolbarFeature f)
        {
            var item = MakeItem(Loc.T("收进「更多」"), (_, _) => PinToolbarFeature(f.Id, false));
            // Appending to an existing ContextMenu keeps the button's own items. Calling this
            // twice adds the stash item twice.
            if (f.Element.ContextMenu is { } menu)
            {
                menu.Items.Add(new Separator());
                menu.Items.Add(item);
            }
            else
            {
                f.Element.ContextMenu = new ContextMenu { Items = { item } };
            }
        }

        // 自动收起（TB-011）：闲置一阵后工具条淡出；鼠标移近工具条时唤醒，
        // 移出窗口后重新计时；单选工具改选时重算各格的淡出状态。
        private void InitToolbarAutoFade()
        {
            // Guards against a second initialisation, which would double-subscribe the mouse and
            // Checked handlers.
            if (_toolbarFadeTimer != null) return;
            _toolbarFadeTimer = new System.Windows.Threading.DispatcherTimer { Interval = ToolbarFadeDelay };
            _toolbarFadeTimer.Tick += (_, _) =>
            {
                // One-shot timer. It restarts only through RestartToolbarFadeTimer, and never
                // fades while something keeps the toolbar awake.
                _toolbarFadeTimer.Stop();
                if (_settings.ToolbarAutoFade && !ToolbarShouldStayAwake()) SetToolbarFaded(true);
            };
            // The position is taken relative to the toolbar, so the wake check works in the
            // toolbar's own coordinates.
            PreviewMouseMove += (_, e) => UpdateToolbarWake(e.GetPosition(DraggableToolbar));
            foreach (var rb in ToolbarFadeTargets().OfType<RadioButton>())
            {
                rb.Checked += (_, _) => RefreshToolbarFade(rb);
                rb.Unchecked += (_, _) => RefreshToolbarFade(rb);
            }
            MouseLeave += (_, _) => RestartToolbarFadeTimer();
            RestartToolbarFadeTimer();
        }

        private void UpdateToolbarWake(Point p)
        {
            double w = DraggableToolbar.ActualWidth, h = DraggableToolbar.ActualHeight;
            // dx and dy are the distances outside the toolbar rectangle and are 0 when inside.
            // Example: a point 30 right and 40 below the corner gives 50, which is within 56.
            double dx = Math.Max(0, Math.Max(-p.X, p.X - w));
            double dy = Math.Max(0, Math.Max(-p.Y, p.Y - h));
            if (dx * dx + dy * dy <= ToolbarWakeDistance * ToolbarWakeDistance)  // 56pt 内即认作要操作工具条
            {
                _toolbarFadeTimer?.Stop();
                SetToolbarFaded(false);
            }
            else if (!_toolbarFaded && _toolbarFadeTimer is { IsEnabled: false })
                RestartToolbarFadeTimer();
        }

        private void RestartToolbarFadeTimer()
        {
            if (_toolbarFadeTimer == null || !_settings.ToolbarAutoFade) return;
            _toolbarFadeTimer.Stop();
            _toolbarFadeTimer.Start();
        }

        /// <summary>
        /// Any open menu or options popup, a drag, a collapsed toolbar or hover blocks fading.
        /// </summary>
#if REPEAT // ToolbarShouldStayAwake(): built from MainWindow.ToolbarFade.cs
        private bool ToolbarShouldStayAwake() =>
            _isDraggingToolbar || _toolbarCollapsed || DraggableToolbar.IsMouseOver
            || _toolbarMoreMenu?.IsOpen == true || PenOptionsPanel.IsOpen
            || HighlighterOptionsPanel.IsOpen || RectOptionsPanel.IsOpen
            || _toolbarFeatures.Any(f => f.Element.ContextMenu?.IsOpen == true);
#endif

#if REPEAT // SetToolbarFaded(bool): built from MainWindow.ToolbarFade.cs
        private void SetToolbarFaded(bool faded)
        {
            // No-op when the state is unchanged, which avoids restarting the animations on every
            // tick or mouse move.
            if (_toolbarFaded == faded) return;
            _toolbarFaded = faded;
            FadeToolbarBrush(Border.BackgroundProperty, "ToolbarBackgroundBrush");
            FadeToolbarBrush(Border.BorderBrushProperty, "ToolbarBorderBrush");
            foreach (var el in ToolbarFadeTargets()) RefreshToolbarFade(el);
        }
#endif

        /// 工具条内容格（图标含图钉钮）——面板容器本身不淡
#if REPEAT // ToolbarFadeTargets(): built from MainWindow.ToolbarFade.cs
        private IEnumerable<UIElement> ToolbarFadeTargets()
        {
            // Walks nested panels depth-first and yields only leaf elements, so container panels
            // keep full opacity.
            var panels = new Stack<Panel>();
            panels.Push(ToolbarStackPanel);
            while (panels.Count > 0)
                foreach (UIElement child in panels.Pop().Children)
                    if (child is Panel p) panels.Push(p);
                    else yield return child;
        }
#endif

        /// 淡出档：非当前工具的图标（单选工具组仅剩当前格不淡——淡出它只会变糊成灰块）
        private bool ShouldFadeToolbarItem(UIElement el) =>
            _toolbarFaded && el is not RadioButton { IsChecked: true };

        /// 不透明度动画：淡出或恢复；工具改选时重算（旧选中格淡下、新选中格立即亮起）
#if REPEAT // RefreshToolbarFade(UIElement): built from MainWindow.ToolbarFade.cs
        private void RefreshToolbarFade(UIElement el)
        {
            // Fading uses the slow idle motion and restoring uses the fast motion.
            if (ShouldFadeToolbarItem(el))
                el.BeginAnimation(OpacityProperty, new DoubleAnimation(
                    ToolbarFadedOpacity, DesignTokens.MotionIdle) { EasingFunction = DesignTokens.EaseOut });
            else if (el.HasAnimatedProperties)
            {
                var restore = new DoubleAnimation
                { Duration = DesignTokens.MotionFast, EasingFunction = DesignTokens.EaseOut };
                // Releases the animation only if the element still should not fade, so a fade
                // started in the meantime is not cancelled.
                restore.Completed += (_, _) =>
                {
                    // 动画期间又换了状态（连点）→ 保持新的动画，别把它撤掉
                    if (!ShouldFadeToolbarItem(el))
                        el.BeginAnimation(OpacityProperty, null);
                };
                el.BeginAnimation(OpacityProperty, restore);
            }
        }
#endif

        private void FadeToolbarBrush(DependencyProperty property, string resourceKey)
        {
            if (DraggableToolbar.GetValue(property) is not Brush brush) return;
            // A frozen brush cannot be animated, so a clone is set on the toolbar in its place.
            var target = brush.IsFrozen ? brush.Clone() : brush;
            if (!ReferenceEquals(target, brush)) DraggableToolbar.SetValue(property, target);
            var animation = new DoubleAnimation(_toolbarFaded ? ToolbarFadedOpacity : 1,
                _toolbarFaded ? DesignTokens.MotionIdle : DesignTokens.MotionFast)
            { EasingFunction = DesignTokens.EaseOut };
            if (!_toolbarFaded)
                animation.Completed += (_, _) =>
                {
                    // After restoring, the resource reference is put back so theme changes apply
                    // again. It is skipped if a fade began in the meantime.
                    if (!_toolbarFaded) DraggableToolbar.SetResourceReference(property, resourceKey);
                };
            target.BeginAnimation(Brush.OpacityProperty, animation);
        }

        // ===== 撤销 / 重做 =====

        /// 换卷/删页直接清史：PushUndoSnapshot 记的批注可能已不属于当前文件（下标对不上）
        private void InitUndoHistory()
        {
            _pages.CollectionChanged += (_, e) =>
            {
                // Only Remove or Reset clear the history. Adds keep it, because existing view
                // models stay valid.
                if (e.Action is NotifyCollectionChangedAction.Remove or NotifyCollectionChangedAction.Reset)
                    ClearUndoHistory();
            };
        }

        /// 在页面状态改变「前」调用：把撤销之前的状态压栈，并清空该页的重做栈
        private void PushUndoSnapshot(PdfPageViewModel vm)
        {
            // A new edit invalidates redo on every page, not only on this one.
            ClearRedo();
            var snapshot = vm.Strokes.Clone();
            // Consecutive identical snapshots of the same page are pushed only once, for example
            // repeated move events that change nothing.
            if (_undoOrder.Count == 0 || !ReferenceEquals(_undoOrder[^1], vm)
                || vm.UndoStack.Count == 0 || !AreStrokesEqual(vm.UndoStack.Peek(), snapshot))
            {
                vm.UndoStack.Push(snapshot);
                // Caps each page at 50 snapshots. The global order list is capped separately and
                // can point at pages whose stacks are already empty.
                if (vm.UndoStack.Count > UndoDepthPerPage) KeepNewest(vm.UndoStack, UndoDepthPerPage);
                _undoOrder.Add(vm);
                if (_undoOrder.Count > UndoOrderLimit)
                    _undoOrder.RemoveRange(0, _undoOrder.Count - UndoOrderLimit);
            }

            UpdateUndoRedoButtons();
        }

        /// <summary>撤销：按全局顺序跨页撤销。与当前状态无差别的快照跳过</summary>
        private void UndoMarks()
        {
            // Skips order entries with an empty stack or a state equal to the current one, and
            // stops after the first real change.
            while (_undoOrder.Count > 0)
            {
                var vm = _undoOrder[^1];
                _undoOrder.RemoveAt(_undoOrder.Count - 1);
                if (vm.UndoStack.Count == 0) continue;
                var state = vm.UndoStack.Pop();
                if (AreStrokesEqual(state, vm.Strokes)) continue;   // 空笔画批注、选中不改形状等

                // The current state goes to redo before restoring, so redo can return to it.
                vm.RedoStack.Push(vm.Strokes.Clone());
                _redoOrder.Add(vm);
                RestoreStrokes(vm, state);
                BringPageIntoView(vm);
                WriteLog($"撤销: 页面 {vm.PageNumber + 1}, 还能撤销 {_undoOrder.Count} 步");
                break;
            }

            UpdateUndoRedoButtons();
        }

        private void RedoMarks()
        {
            while (_redoOrder.Count > 0)
            {
                var vm = _redoOrder[^1];
                _redoOrder.RemoveAt(_redoOrder.Count - 1);
                if (vm.RedoStack.Count == 0) continue;
                var state = vm.RedoStack.Pop();

                vm.UndoStack.Push(vm.Strokes.Clone());
                _undoOrder.Add(vm);
                RestoreStrokes(vm, state);
                BringPageIntoView(vm);
                WriteLog($"重做: 页面 {vm.PageNumber + 1}, 还能恢复 {_redoOrder.Count} 步");
                break;
            }

            UpdateUndoRedoButtons();
        }

        private static void RestoreStrokes(PdfPageViewModel vm, StrokeCollection state)
        {
            // Strokes are re-added one by one rather than the collection being replaced, so
            // bindings to vm.Strokes stay attached.
            vm.Strokes.Clear();
            foreach (var stroke in state) vm.Strokes.Add(stroke);
        }

        /// 任何全新批注操作都应清空所有页的重做能力——在 Push 和后续改动之间调用
        private void ClearRedo()
        {
            foreach (var vm in _redoOrder) vm.RedoStack.Clear();
            _redoOrder.Clear();
        }

        /// 换卷/删页：清光各页栈 + 跨页顺序表，撤销/恢复归零
        private void ClearUndoHistory()
        {
            // ToList takes a copy before the stacks are cleared. A page in both lists is cleared
            // twice, which is harmless.
            foreach (var vm in _undoOrder.Concat(_redoOrder).ToList())
            { vm.UndoStack.Clear(); vm.RedoStack.Clear(); }
            _undoOrder.Clear();
            _redoOrder.Clear();
            UpdateUndoRedoButtons();
        }

        /// <summary>将栈裁剪到最近 count 条。</summary>
        private static void KeepNewest(Stack<StrokeCollection> stack, int count)
        {
            // Assumes count is at most the stack size. The top-down array is re-pushed in reverse,
            // so the newest snapshot stays on top.
            var keepers = stack.ToArray();
            stack.Clear();
            // ToArray 自顶向下排列，逆序 Push 让原顶部仍在栈顶
            for (int i = count - 1; i >= 0; i--) stack.Push(keepers[i]);
        }

        /// 撤销改的是离屏页时把它滚出来（可见部分不足三成才滚动）
        private void BringPageIntoView(PdfPageViewModel vm)
        {
            int index = _pages.IndexOf(vm);
            if (index < 0 || MainScrollViewer == null) return;
            if (PagesContainer.ItemContainerGenerator.ContainerFromItem(vm) is FrameworkElement c
                && c.IsVisible)
            {
                try
                {
                    var bounds = c.TransformToAncestor(MainScrollViewer)
                        .TransformBounds(new Rect(c.RenderSize));
                    // Example: with a viewport of 800 and a page height of 1000, at least 240
                    // pixels must be visible to skip scrolling.
                    double visible = Math.Min(bounds.Bottom, MainScrollViewer.ViewportHeight)
                        - Math.Max(bounds.Top, 0);
                    if (visible >= 0.3 * Math.Min(bounds.Height, MainScrollViewer.ViewportHeight))
                        return;
                }
                catch (InvalidOperationException) { }
            }
            ScrollToPageWithOffset(index, 0);
        }

        private void UpdateUndoRedoButtons()
        {
            if (UndoButton == null || RedoButton == null) return;
            bool canUndo = _undoOrder.Count > 0, canRedo = _redoOrder.Count > 0;
            UndoButton.IsEnabled = canUndo;
            RedoButton.IsEnabled = canRedo;
            ScreenTip.SetText(UndoButton, canUndo
                ? Loc.F("还能撤销 {0} 步", _undoOrder.Count) : null);
            ScreenTip.SetText(RedoButton, canRedo
                ? Loc.F("还能恢复 {0} 步", _redoOrder.Count) : null);
        }

        /// <summary>拖拽批注前记录快照（移动/缩放按单次操作入栈）</summary>
        private void InkCanvas_SelectionMoving(object sender, InkCanvasSelectionEditingEventArgs e)
        {
            if (sender is InkCanvas ic && ic.DataContext is PdfPageViewModel vm)
                PushUndoSnapshot(vm);
        }

        private void InkCanvas_SelectionResizing(object sender, InkCanvasSelectionEditingEventArgs e)
        {
            if (sender is InkCanvas ic && ic.DataContext is PdfPageViewModel vm)
                PushUndoSnapshot(vm);
        }
    }
}
