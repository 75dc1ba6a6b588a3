namespace PdfAnnotator;

using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Ink;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using PdfAnnotator.Licensing;
using PdfAnnotator.Localization;
using PdfAnnotator.Settings;
using PdfAnnotator.Updates;

public partial class MainWindow
{
    /// <summary>
    /// Any of these keeps the toolbar from fading.
    /// </summary>
    bool ToolbarShouldStayAwake() =>
        _isDraggingToolbar
        || DraggableToolbar.IsMouseOver
        || PenOptionsPanel.IsOpen
        || HighlighterOptionsPanel.IsOpen
        || RectOptionsPanel.IsOpen
        || _toolbarFeatures.Any(f => f.Element.ContextMenu?.IsOpen ?? false)
        || FadingPills().Any(p => p.IsMouseOver)
        || ZoomPresetMenu.IsOpen
        || OcrMenu.IsOpen
        || PageInputBox.IsKeyboardFocusWithin;

    void SetToolbarFaded(bool faded)
    {
        if (_toolbarFaded == faded)
            return;
        _toolbarFaded = faded;
        foreach (var pill in FadingPills())
            FadeTo(pill, faded ? ToolbarFadedOpacity : 1);
        // While collapsed, only the pills fade; the toolbar body and its items keep full opacity.
        // Unfading still restores everything.
        if (faded && _toolbarCollapsed)
            return;
        FadeToolbarBrush(Border.BackgroundProperty, "ToolbarBackgroundBrush");
        FadeToolbarBrush(Border.BorderBrushProperty, "ToolbarBorderBrush");
        foreach (var item in ToolbarFadeTargets())
            RefreshToolbarFade(item);
    }

    IEnumerable<UIElement> ToolbarFadeTargets()
    {
        // Iterative depth-first walk. Nested panels are descended into and never yielded, so only
        // leaf controls get faded.
        var panels = new Stack<Panel>();
        panels.Push(ToolbarStackPanel);
        while (panels.Count > 0)
        {
            foreach (UIElement child in panels.Pop().Children)
            {
                if (child is Panel inner)
                    panels.Push(inner);
                else
                    yield return child;
            }
        }
    }

    /// <summary>
    /// Checked toggles fade to a separate opacity so the active tool stays easier to see.
    /// </summary>
    static bool IsToolbarItemLit(UIElement el) => el is ToggleButton { IsChecked: true };

    void RefreshToolbarFade(UIElement el)
    {
        if (_toolbarFaded)
        {
            var to = IsToolbarItemLit(el) ? ToolbarLitFadedOpacity : ToolbarFadedOpacity;
            el.BeginAnimation(UIElement.OpacityProperty,
                new DoubleAnimation(to, DesignTokens.MotionIdle) { EasingFunction = DesignTokens.EaseOut });
            return;
        }
        // An element that was never faded has no animation to undo.
        if (!el.HasAnimatedProperties)
            return;
        // With no From or To, the animation runs from the current animated value back to the base
        // value.
        var restore = new DoubleAnimation
        {
            Duration = DesignTokens.MotionFast,
            EasingFunction = DesignTokens.EaseOut
        };
        // Once restored, the animation is removed so the element's own opacity applies again. The
        // guard keeps a fade that started meanwhile from being wiped.
        restore.Completed += (_, _) =>
        {
            if (!_toolbarFaded)
                el.BeginAnimation(UIElement.OpacityProperty, null);
        };
        el.BeginAnimation(UIElement.OpacityProperty, restore);
    }

    static void SetToolbarToggleLit(ToggleButton button, bool on) => button.IsChecked = on;

    void RefreshFadedToolbarBrushes()
    {
        if (!_toolbarFaded)
            return;
        foreach (var (property, key) in new[]
        {
            (Border.BackgroundProperty, "ToolbarBackgroundBrush"),
            (Border.BorderBrushProperty, "ToolbarBorderBrush")
        })
        {
            // Only a local brush means a fade replaced the resource reference. Re-reading the
            // resource picks up the current theme, and the faded opacity is then set directly on a
            // fresh clone.
            if (DraggableToolbar.ReadLocalValue(property) is not Brush)
                continue;
            DraggableToolbar.SetResourceReference(property, key);
            if (DraggableToolbar.GetValue(property) is Brush brush)
            {
                var faded = brush.Clone();
                faded.Opacity = ToolbarFadedOpacity;
                DraggableToolbar.SetValue(property, faded);
            }
        }
    }

#if REPEAT // FadeToolbarBrush(DependencyProperty,string): built from MainWindow.Features.cs
    void FadeToolbarBrush(DependencyProperty property, string resourceKey)
    {
        if (DraggableToolbar.GetValue(property) is not Brush current)
            return;
        // Brushes from resources are usually frozen and cannot be animated, so a frozen one is
        // cloned and set as a local value. That replaces the resource reference until the restore
        // animation puts it back.
        var brush = current.IsFrozen ? current.Clone() : current;
        if (brush != current)
            DraggableToolbar.SetValue(property, brush);
        var animation = new DoubleAnimation(
            _toolbarFaded ? ToolbarFadedOpacity : 1,
            _toolbarFaded ? DesignTokens.MotionIdle : DesignTokens.MotionFast)
        {
            EasingFunction = DesignTokens.EaseOut
        };
        if (!_toolbarFaded)
        {
            // 恢复完成后重新挂回资源引用，主题切换时才能跟着变
            animation.Completed += (_, _) =>
            {
                if (!_toolbarFaded)
                    DraggableToolbar.SetResourceReference(property, resourceKey);
            };
        }
        brush.BeginAnimation(Brush.OpacityProperty, animation);
    }
#endif

    void OpenToolbarWindow(string? page = null)
    {
        if (_toolbarWindow is null)
        {
            _toolbarWindow = new SettingsWindow(ToolbarPages(), Loc.T("工具栏"), 720, 560)
            {
                Owner = this
            };
            // Clearing the field makes the next open build a fresh window; the tip appears only
            // after closing.
            _toolbarWindow.Closed += (_, _) =>
            {
                _toolbarWindow = null;
                OneTimeTip.Show("palette", ToolbarCustomizeButton,
                    Loc.T("未放在工具栏上的功能可按 Ctrl+K 搜索使用，所有命令和设置均可搜索。"),
                    PlacementMode.Bottom);
            };
            _toolbarWindow.Navigate(page, null);
            _toolbarWindow.Show();
            return;
        }
        // An already open window keeps its current page when none is requested.
        if (page is not null)
            _toolbarWindow.Navigate(page, null);
        _toolbarWindow.Activate();
    }

    List<SettingsPage> ToolbarPages() =>
        new List<SettingsPage>
        {
            new("reading", Loc.T("阅读"), "BookOpenIcon", b =>
                BuildToolbarFeaturePage(b, "select", "regionAsk", "translate", "book")),
            new("mark", Loc.T("标记"), "PenToolIcon", b =>
                BuildToolbarFeaturePage(b, "pen", "highlighter", "rect", "textbox", "eraser", "undo", "redo")),
            new("pages", Loc.T("页面"), "LayoutGridIcon", b =>
                BuildToolbarFeaturePage(b, "edit", "rotateLeft", "rotateRight", "pages", "adClean", "stamp", "sign")),
            new("output", Loc.T("导出与打印"), "FileDownIcon", b =>
                BuildToolbarFeaturePage(b, "export", "print")),
            new("app", Loc.T("界面"), "PaletteIcon", b =>
                BuildToolbarFeaturePage(b, "sidebar", "theme")),
            new("general", Loc.T("常规"), "SlidersHorizontalIcon", BuildToolbarGeneralPage)
        }
        .Where(p => !UseCustomTitleBar || p.Id != "app")
        .ToList();

    void BuildToolbarGeneralPage(SettingsBuilder b)
    {
        b.Toggle("toolbarFade", Loc.T("阅读时工具栏自动变淡"), null,
            () => _settings.ToolbarAutoFade,
            v =>
            {
                _settings.ToolbarAutoFade = v;
                SettingsManager.Save();
                // Turning auto-fade off brings the toolbar back at once instead of waiting for
                // activity.
                if (!v)
                    SetToolbarFaded(false);
            },
            null);
        b.Buttons("toolbarReset", Loc.T("工具栏恢复默认"), null, new (string, Action)[]
        {
            (Loc.T("恢复默认"), () =>
            {
                ResetToolbarLayout();
                b.Refresh();
            })
        });
    }

    void BuildToolbarFeaturePage(SettingsBuilder b, params string[] ids)
    {
        var pinned = PinnedIds();
        foreach (var feature in ids.Select(id => _toolbarFeatures.FirstOrDefault(x => x.Id == id)))
        {
            if (feature is null)
                continue;
            // The trailing ellipsis of menu headers is dropped; the theme toggle gets a fixed
            // title.
            var title = feature.Id == "theme" ? Loc.T("白天 / 夜间") : feature.Header.TrimEnd('…');
            var hints = new List<string>();
            if (feature.Gesture.Length > 0)
                hints.Add(Loc.T("快捷键") + " " + feature.Gesture);
            if (_toolbarOverflow.Contains(feature.Id))
                hints.Add(Loc.T("阅读区太窄，工具栏放不下，暂时没显示"));
            var id = feature.Id;
            b.Toggle("tb-" + id, title, hints.Count > 0 ? string.Join(" · ", hints) : null,
                () => pinned.Contains(id),
                v =>
                {
                    PinToolbarFeature(id, v);
                    b.Refresh();
                },
                feature.Icon());
        }
        b.Note(Loc.T("关闭的功能仍可通过快捷键或 Ctrl+K 使用"));
    }

#if REPEAT // InitUndoHistory(): built from MainWindow.Features.cs
    void InitUndoHistory()
    {
        _pages.CollectionChanged += (_, e) =>
        {
            // History holds page view models, so removing or resetting pages discards all of it.
            // Adds and replacements keep it.
            if (e.Action is NotifyCollectionChangedAction.Remove or NotifyCollectionChangedAction.Reset)
                ClearUndoHistory();
        };
    }
#endif

#if REPEAT // PushUndoSnapshot(PdfPageViewModel): built from MainWindow.Features.cs
    void PushUndoSnapshot(PdfPageViewModel vm)
    {
        ClearRedo();
        var snapshot = vm.Strokes.Clone();
        // Skip a snapshot identical to the newest one for the same page, so repeated move or
        // resize events don't add empty undo steps. Redo is still cleared.
        bool unchanged = _undoOrder.Count > 0
            && _undoOrder[^1] == vm
            && vm.UndoStack.Count > 0
            && AreStrokesEqual(vm.UndoStack.Peek(), snapshot);
        if (!unchanged)
        {
            vm.UndoStack.Push(snapshot);
            // Example: a 51st snapshot drops the oldest, leaving 50 on this page.
            if (vm.UndoStack.Count > UndoDepthPerPage)
                KeepNewest(vm.UndoStack, UndoDepthPerPage);
            _undoOrder.Add(vm);
            if (_undoOrder.Count > UndoOrderLimit)
                _undoOrder.RemoveRange(0, _undoOrder.Count - UndoOrderLimit);
        }
        UpdateUndoRedoButtons();
    }
#endif

#if REPEAT // UndoMarks(): built from MainWindow.Features.cs
    void UndoMarks()
    {
        while (_undoOrder.Count > 0)
        {
            var vm = _undoOrder[^1];
            _undoOrder.RemoveAt(_undoOrder.Count - 1);
            // Entries can outlive their snapshots because each page keeps only 50 while the order
            // keeps 300, and ClearRedo or trimming empties stacks. Such entries are skipped.
            if (vm.UndoStack.Count == 0)
                continue;
            var state = vm.UndoStack.Pop();
            // A snapshot equal to the current ink would make undo a no-op, so it is consumed and
            // the next entry is tried.
            if (AreStrokesEqual(state, vm.Strokes))
                continue;
            // Capture the current ink for redo before it is overwritten.
            vm.RedoStack.Push(vm.Strokes.Clone());
            _redoOrder.Add(vm);
            RestoreStrokes(vm, state);
            BringPageIntoView(vm);
            WriteLog($"撤销: 页面 {vm.PageNumber + 1}, 还能撤销 {_undoOrder.Count} 步");
            break;
        }
        UpdateUndoRedoButtons();
    }
#endif

#if REPEAT // RedoMarks(): built from MainWindow.Features.cs
    void RedoMarks()
    {
        while (_redoOrder.Count > 0)
        {
            var vm = _redoOrder[^1];
            _redoOrder.RemoveAt(_redoOrder.Count - 1);
            if (vm.RedoStack.Count == 0)
                continue;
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
#endif

#if REPEAT // RestoreStrokes(PdfPageViewModel,StrokeCollection): built from MainWindow.Features.cs
    static void RestoreStrokes(PdfPageViewModel vm, StrokeCollection state)
    {
        vm.Strokes.Clear();
        foreach (var stroke in state)
            vm.Strokes.Add(stroke);
    }
#endif

#if REPEAT // ClearRedo(): built from MainWindow.Features.cs
    void ClearRedo()
    {
        foreach (var vm in _redoOrder)
            vm.RedoStack.Clear();
        _redoOrder.Clear();
    }
#endif

#if REPEAT // ClearUndoHistory(): built from MainWindow.Features.cs
    void ClearUndoHistory()
    {
        foreach (var vm in _undoOrder.Concat(_redoOrder))
        {
            vm.UndoStack.Clear();
            vm.RedoStack.Clear();
        }
        _undoOrder.Clear();
        _redoOrder.Clear();
        UpdateUndoRedoButtons();
    }
#endif

#if REPEAT // KeepNewest(Stack<StrokeCollection>,int): built from MainWindow.Features.cs
    static void KeepNewest(Stack<StrokeCollection> stack, int count)
    {
        var items = stack.ToArray();
        stack.Clear();
        // ToArray lists the top first, so pushing from index count-1 down to 0 keeps the newest
        // count items in their original order. count must not exceed the stack size.
        for (int i = count - 1; i >= 0; i--)
            stack.Push(items[i]);
    }
#endif

#if REPEAT // BringPageIntoView(PdfPageViewModel): built from MainWindow.Features.cs
    void BringPageIntoView(PdfPageViewModel vm)
    {
        int index = _pages.IndexOf(vm);
        if (index < 0 || MainScrollViewer is null)
            return;
        if (PagesContainer.ItemContainerGenerator.ContainerFromItem(vm) is FrameworkElement container && container.IsVisible)
        {
            try
            {
                var bounds = container.TransformToAncestor(MainScrollViewer)
                    .TransformBounds(new Rect(container.RenderSize));
                var visible = Math.Min(bounds.Bottom, MainScrollViewer.ViewportHeight) - Math.Max(bounds.Top, 0);
                // Stay put if at least 30% of the smaller of page and viewport height is visible.
                // Example: page 1000, viewport 800 needs 240 visible pixels.
                if (visible >= 0.3 * Math.Min(bounds.Height, MainScrollViewer.ViewportHeight))
                    return;
            }
            catch (InvalidOperationException)
            {
            }
        }
        ScrollToPageWithOffset(index, 0);
    }
#endif

#if REPEAT // UpdateUndoRedoButtons(): built from MainWindow.Features.cs
    void UpdateUndoRedoButtons()
    {
        if (UndoButton is null || RedoButton is null)
            return;
        bool canUndo = _undoOrder.Count > 0;
        bool canRedo = _redoOrder.Count > 0;
        UndoButton.IsEnabled = canUndo;
        RedoButton.IsEnabled = canRedo;
        ScreenTip.SetText(UndoButton, canUndo ? Loc.F("可撤销 {0} 步", _undoOrder.Count) : null);
        ScreenTip.SetText(RedoButton, canRedo ? Loc.F("可恢复 {0} 步", _redoOrder.Count) : null);
    }
#endif

#if REPEAT // InkCanvas_SelectionMoving(object,InkCanvasSelectionEditingEventArgs): built from MainWindow.Features.cs
    void InkCanvas_SelectionMoving(object sender, InkCanvasSelectionEditingEventArgs e)
    {
        if (sender is InkCanvas { DataContext: PdfPageViewModel vm })
            PushUndoSnapshot(vm);
    }
#endif

#if REPEAT // InkCanvas_SelectionResizing(object,InkCanvasSelectionEditingEventArgs): built from MainWindow.Features.cs
    void InkCanvas_SelectionResizing(object sender, InkCanvasSelectionEditingEventArgs e)
    {
        if (sender is InkCanvas { DataContext: PdfPageViewModel vm })
            PushUndoSnapshot(vm);
    }
#endif

    void InitUpdates()
    {
        UpdateService.CleanupInstalled();
        bool selfUpdate = UpdateService.IsInstalledCopy;
        // Packaged builds still get the timer for usage pings but never run the built-in check.
        // Nothing runs when the licensing server is not configured.
        if ((!selfUpdate && !AppPackage.IsPackaged) || !LicensingServer.IsConfigured)
            return;
        _updateTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(20) };
        _updateTimer.Tick += async (_, _) =>
        {
            // The first tick comes 20 seconds after start, and every later tick an hour apart.
            _updateTimer.Interval = TimeSpan.FromHours(1);
            UsageStats.PingIfDueAsync();
            if (!selfUpdate)
                return;
            // The check itself is throttled by the last check time, independent of the tick rate.
            if (_settings.LastUpdateCheck is { } last && DateTimeOffset.UtcNow - last < UpdateService.CheckInterval)
                return;
            await CheckForUpdatesAsync(false);
        };
        _updateTimer.Start();
    }

#if REPEAT // UserMenuCheckUpdate_Click(object,RoutedEventArgs): built from MainWindow.Updates.cs
    async void UserMenuCheckUpdate_Click(object sender, RoutedEventArgs e) => await CheckForUpdatesAsync(true);
#endif

    static void OpenStoreUpdates()
    {
        try
        {
            // Shell execution is needed to open a URI scheme. Failure is only logged.
            Process.Start(new ProcessStartInfo("ms-windows-store://downloadsandupdates") { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            Logger.Log("[更新] 打开 Store 失败: " + ex.Message);
        }
    }

    async Task CheckForUpdatesAsync(bool manual)
    {
        // Re-entrancy guard: a manual click during an automatic check is silently dropped.
        if (_updateChecking)
            return;
        // Store builds update through the Store. Only a manual request opens it; automatic checks
        // do nothing.
        if (AppPackage.IsPackaged)
        {
            if (manual)
                OpenStoreUpdates();
            return;
        }
        _updateChecking = true;
        try
        {
            var result = await UpdateService.CheckAsync(default);
            var update = result.Update;
            if (update is null)
            {
                if (!manual)
                    return;
                if (result.Ok)
                {
                    Toast.Success(Loc.F("已是最新版本（{0}）", UpdateService.CurrentVersion), null, null);
                    return;
                }
                Logger.Log("[更新] 检查失败: " + result.Error);
                Toast.Warning(Loc.T("检查更新失败"));
                return;
            }
            if (manual)
            {
                ShowUpdateWindow(update);
                return;
            }
            // Automatic notices appear at most once per version per session and never for a
            // skipped version. A manual check always opens the window.
            if (update.Version == _settings.SkippedUpdateVersion || update.Version == _updateNotifiedVersion)
                return;
            _updateNotifiedVersion = update.Version;
            Toast.Show(Loc.F("OrchidNote {0} 已发布", update.Version), ToastKind.Info, Loc.T("查看"),
                () => ShowUpdateWindow(update), 12000, null, null);
        }
        finally
        {
            _updateChecking = false;
        }
    }

    void ShowUpdateWindow(UpdateManifest update)
    {
        var window = new UpdateWindow(update);
        // Owner is set only once this window is loaded.
        if (IsLoaded)
            window.Owner = this;
        if (window.ShowDialog() != true || window.InstallerPath is not { } installer)
            return;
        App.PendingInstaller = installer;
        bool closed = false;
        // Subscribe before calling Close so the flag only flips if the window really closes; a
        // Closing handler that cancels leaves it false.
        Closed += (_, _) => closed = true;
        Close();
        // Close was cancelled, so drop the queued installer and tell the user rather than shutting
        // down with it pending.
        if (!closed)
        {
            App.PendingInstaller = null;
            Toast.Show(Loc.T("已取消更新，可稍后在「检查更新」中安装"), ToastKind.Info, null, null, 6000, null, null);
            return;
        }
        Application.Current.Shutdown();
    }

    void UpdateUserStrip()
    {
        bool signedIn = Account.DisplayName is not null;
        string name = Account.DisplayName ?? Loc.T("未登录");
        UserNameText.Text = name;
        UserNameText.SetResourceReference(TextBlock.ForegroundProperty, signedIn ? "TextColor" : "SecondaryTextColor");
        UserAvatarText.Text = signedIn ? FirstTextElement(name).ToUpperInvariant() : "";
        UserAvatarText.Visibility = signedIn ? Visibility.Visible : Visibility.Collapsed;
        UserAvatarIcon.Visibility = signedIn ? Visibility.Collapsed : Visibility.Visible;
        UserAvatarCircle.BorderThickness = new Thickness(signedIn ? 0 : 1);
        UserAvatarCircle.SetResourceReference(Border.BackgroundProperty, signedIn ? "AvatarColor" : "BackgroundColor");
        // The plan is hidden when entitlements come from the mock source.
        bool showPlan = signedIn && !Entitlements.IsMockSource;
        UserPlanText.Text = showPlan ? " · " + Billing.TierName(Entitlements.Current) : "";
        UserPlanText.Visibility = showPlan ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Takes the first text element, so a surrogate pair or combining sequence stays whole. An
    /// empty name gives "?".
    /// </summary>
#if REPEAT // FirstTextElement(string): built from MainWindow.Updates.cs
    static string FirstTextElement(string s) =>
        s.Length != 0 ? StringInfo.GetNextTextElement(s, 0) : "?";
#endif

#if REPEAT // UserMenuButton_Click(object,RoutedEventArgs): built from MainWindow.Updates.cs
    void UserMenuButton_Click(object sender, RoutedEventArgs e)
    {
        UserMenu.PlacementTarget = UserMenuButton;
        UserMenu.Placement = PlacementMode.Top;
        UserMenu.MinWidth = UserMenuButton.ActualWidth;
        UserMenu.IsOpen = true;
    }
#endif

    void InitEntitlements()
    {
        Account.Initialize();
        Entitlements.Initialize();
        Entitlements.Changed += UpdatePlanItem;
        Entitlements.Changed += UpdateUserStrip;
        Account.Changed += UpdatePlanItem;
        Account.Changed += UpdateUserStrip;
        UpdatePlanItem();
        UpdateUserStrip();
        // Not awaited; the Changed handlers above redraw the menu and strip when the refresh
        // lands.
        Entitlements.RefreshAsync(true, default);
        Account.RefreshProfileAsync();
        // The first-run guide waits until content is rendered and the dispatcher is idle.
        ContentRendered += (_, _) =>
            Dispatcher.BeginInvoke(new Action(MaybeOpenFirstRunGuide), DispatcherPriority.ApplicationIdle);
    }

    void UpdatePlanItem()
    {
        var doc = Entitlements.Current;
        string plan = doc.Plan;
        bool online = !Entitlements.IsMockSource;
        bool signedIn = online && Account.IsLoggedIn;
        UserMenuAccountItem.Visibility = online ? Visibility.Visible : Visibility.Collapsed;
        UserMenuAccountItem.Header = Account.IsLoggedIn ? Loc.T("退出登录") : Loc.T("登录");
        UserMenuAccountIcon.SetResourceReference(System.Windows.Shapes.Path.DataProperty,
            Account.IsLoggedIn ? "LogOutIcon" : "LogInIcon");
        UserMenuAccountSeparator.Visibility = online ? Visibility.Visible : Visibility.Collapsed;
        UserMenuHeaderItem.Visibility = signedIn ? Visibility.Visible : Visibility.Collapsed;
        UserMenuEmailText.Text = Account.Email ?? "";
        string? expiry = Billing.ExpiryText(doc);
        UserMenuPlanText.Text = expiry is not null ? Billing.TierName(doc) + " · " + expiry : Billing.TierName(doc);
        bool isPro = plan is "pro" or "pro_ai";
        UserMenuUpgradeItem.Visibility = online ? Visibility.Visible : Visibility.Collapsed;
        // Manage shows for a signed-in, online, non-lifetime Pro subscription, or whenever a Store
        // Pro purchase is active.
        UserMenuManageItem.Visibility =
            (signedIn && isPro && doc.OnlineSubscription && !Billing.IsLifetime(doc)) || StoreBilling.IsProActive
                ? Visibility.Visible
                : Visibility.Collapsed;
    }

#if REPEAT // UserMenuUpgrade_Click(object,RoutedEventArgs): built from MainWindow.Updates.cs
    void UserMenuUpgrade_Click(object sender, RoutedEventArgs e) => UpgradeWindow.ShowUpgrade(this);
#endif
}
