/*
 * Runs the Ask AI panel's docking, its "continue" card, its response to document switches and its
 * conversation history browser. OnDocumentChanged records the current document hash, drops pending
 * attachments and, when the panel is docked, reopens the document's latest saved conversation
 * through LatestConversation. SetDocked saves the choice to settings, resets minimized, maximized
 * and drag state, then restyles the card through ApplyChrome. ReloadHistory reads the database
 * according to _historyPlace and _historyGroupId and rebuilds the left navigation and the row
 * list. Every history menu action changes the database first and then calls ReloadHistory, which
 * also redraws any row being renamed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PdfAnnotator.Localization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using PdfAnnotator;

namespace PdfAnnotator.Learning;

public partial class AskAiComposer
{
    private sealed partial record ChapterRange(string Title, int Depth, int From, int To);

    /// <summary>
    /// Which set of saved conversations the history list shows; Group is only meaningful together
    /// with _historyGroupId.
    /// </summary>
    private enum HistoryPlace
    {
        Doc,
        All,
        Favorites,
        Group,
    }

    // 空状态下 Continue 卡片的标题可用宽度：跟着底栏的宽度走；Card 的 Width 是实际绑定
    // （可拖拽）或 NaN（自动）
    private void UpdateContinueWidth()
    {
        if (ContinueButton.Visibility != Visibility.Visible) return;
        // Width is picked in order: an explicit card width, then the card's laid-out width, then
        // the composer's own width before the card has been measured. A 400-wide card gives a
        // title MaxWidth of 240.
        var cardWidth = !double.IsNaN(Card.Width) ? Card.Width
                      : Card.ActualWidth > 0 ? Card.ActualWidth : ActualWidth;
        // Reserves 160 for the rest of the card and never goes below 60: a 200-wide card gives 40,
        // which is raised to 60.
        ContinueTitle.MaxWidth = Math.Max(60, cardWidth - 160);
    }

    /// <summary>当前文档最近一段被保存的对话</summary>
    private SavedCard? LatestConversation()
    {
        var panel = PanelProvider?.Invoke();
        var hash = panel?.CurrentBookProvider?.Invoke()?.FileHash;
        // Returns null when no provider, book, hash or database is available, so callers only have
        // to test the result.
        if (string.IsNullOrEmpty(hash) || panel?.Db == null) return null;
        // A database error is logged and treated as "no conversation", so the continue card is
        // simply not offered.
        try { return panel.Db.GetLatestConversation(hash); }
        catch (Exception ex)
        {
            Logger.Log($"[问 AI 面板] 读取最近对话失败: {ex.Message}");
            return null;
        }
    }

    /// <summary>「继续」卡片：打开最近那段对话</summary>
    private void ContinueButton_Click(object sender, RoutedEventArgs e)
    {
        var latest = LatestConversation();
        // A non-null _cts means a reply is still streaming; the card is refreshed instead of
        // swapping conversations. The same path hides a card whose conversation no longer exists.
        if (latest == null || _cts != null) { RefreshContinue(); return; }
        LoadConversation(latest, true);
        MessagesScroll.ScrollToEnd();
    }

    // ============ scope tabs & dock ============

    /// <summary>主窗切换了文档（或文档信息就绪）。
    ///
    /// 面板未打开也未固定时只记下文档；流式生成中不动。固定在右侧栏且当前文档有保存下来的
    /// 对话 → 自动打开「最近一次对话」；否则正在显示的对话被清空，回到空白状态。
    /// force：文档身份没变但内容刷新了——同一个哈希不再是「没变化」。</summary>
    public void OnDocumentChanged(string hash, bool force = false)
    {
        // The same hash is a no-op unless force is set, for example when the same file was
        // reloaded with new content.
        if (hash == _docHash && !force) return;
        // The hash is stored before the visibility checks, so a panel that is closed now still
        // knows the document when it opens later.
        _docHash = hash;
        if (!IsOpen && !_docked) return;
        // Returns before any pending attachments are cleared, so they survive until streaming
        // ends.
        if (_cts != null) return; // 流式生成中：等结束时再刷新

        // A visible message list is what marks a conversation as currently on screen.
        var streaming = MessagesScroll.Visibility == Visibility.Visible;

        // 独立页还在看对话：翻页不能把它换掉
        if (_standalone && streaming) { RefreshContinue(); return; }

        // Queued attachments belong to the previous document, so each in-flight load is cancelled
        // and all queued texts, images and pages are dropped.
        foreach (var pending in _loads) pending.Cts.Cancel();
        _loads.Clear();
        _pendingTexts.Clear();
        _pendingImages.Clear();
        _pendingPages.Clear();

        SavedCard? latest = null;
        // Only a docked panel reopens a conversation on its own; a floating panel just resets.
        if (_docked && !string.IsNullOrEmpty(hash))
        {
            latest = LatestConversation();
            if (latest != null)
            {
                LoadConversation(latest, focus: false);
                MessagesScroll.ScrollToEnd();
            }
        }
        // Clears a conversation still on screen only when no newer conversation replaced it,
        // leaving the panel in its empty state.
        if (latest == null && streaming)
            ResetConversation();

        RefreshAttachments();
        RefreshContinue();
        UpdateCardSize();
    }

    // ---- 右侧栏固定 ----

    /// <summary>面板可见且固定在右侧栏</summary>
    public bool IsDocked => _docked;

    /// <summary>挂载态发生变更（固定/取消）——宿主据此调整右侧栏布局</summary>
    public event EventHandler? DockedChanged;

    /// <summary>请求把右侧栏露出来</summary>
    public event Action? ShowDockRequested;

    private void PinButton_Click(object sender, RoutedEventArgs e)
    {
        // Explicit toggles are remembered, so the next launch restores the docked state through
        // ApplyRememberedDock.
        SetDocked(!_docked, remember: true, reveal: true);
    }

    /// <summary>固定到右侧栏 / 取消固定。固定时卡片铺满右侧栏，取消时恢复浮层布局。
    /// remember 写设置以便重开应用自动挂载；reveal 决定要不要顺手露出右侧栏并聚焦输入框。</summary>
    public void SetDocked(bool docked, bool remember = true, bool reveal = true)
    {
        if (remember)
        {
            var settings = PanelProvider?.Invoke()?.Settings;
            // The setting is saved only when it actually changes, and this happens even if the
            // panel is already in the requested state.
            if (settings != null && settings.AskAiDocked != docked)
            {
                settings.AskAiDocked = docked;
                SettingsManager.Save();
            }
        }
        // Everything below is layout work, which is skipped when the state does not change.
        if (_docked == docked) return;

        // Maximize is turned off first so ApplyChrome never sees a leftover maximize from the
        // other layout.
        SetMaximized(false); // 挂载 / 浮层是两套互斥状态，最大化不带过去
        // A minimized floating panel is restored, because the docked layout shows the full card
        // and never the pill.
        if (_minimized)
        {
            _minimized = false;
            MinimizedPill.Visibility = Visibility.Collapsed;
            Card.Visibility = Visibility.Visible;
        }
        _docked = docked;
        _dragging = false;
        // The drag offset only makes sense for a floating card and is zeroed so the card does not
        // jump when it is shown again.
        CardOffset.X = 0;
        CardOffset.Y = 0;
        if (docked)
        {
            // NaN sizes and an unlimited MaxHeight let the stretch alignment set in ApplyChrome
            // fill the sidebar.
            Card.Width = double.NaN;
            Card.Height = double.NaN;
            Card.MaxHeight = double.PositiveInfinity;
        }
        ApplyChrome();
        Visibility = Visibility.Visible;
        // Hosts react to DockedChanged by rearranging the sidebar, so it fires after _docked and
        // the chrome are already updated.
        DockedChanged?.Invoke(this, EventArgs.Empty);
        if (docked && reveal) ShowDockRequested?.Invoke();
        // 轨道尺寸变了：下一轮布局后重算尺寸与气泡宽度 + 滚到底
        Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() =>
        {
            UpdateCardSize();
            UpdateBubbleWidths();
            if (MessagesScroll.Visibility == Visibility.Visible) MessagesScroll.ScrollToEnd();
        }));
        PlaceScopeTabs();
        RefreshAttachments();
        RefreshContinue();
        if (reveal) FocusInput();
    }

    /// <summary>按状态刷新标题栏与卡片外观。
    /// 固定到右侧栏（挂载态）和应用内最大化都让卡片铺满宿主：无圆角 / 描边，标题栏不可拖动。
    /// 只有挂载态（且未最大化）会隐藏标题栏图标与标题，并关掉卡片阴影；
    /// 挂载态下最小化 / 关闭按钮也隐藏。</summary>
    private void ApplyChrome()
    {
        // Docked and not maximized: filled, no shadow, bare header. Maximized, docked or not:
        // filled with a shadow and full header. Floating: bottom-right card that can be dragged.
        bool stretched = _docked || _maximized;            // 铺满宿主（挂载态 & 最大化态）
        bool collapsed = _docked && !_maximized;           // 挂载态还会藏起标题栏图标与标题
        Card.HorizontalAlignment = stretched ? System.Windows.HorizontalAlignment.Stretch
                                             : System.Windows.HorizontalAlignment.Right;
        Card.VerticalAlignment = stretched ? System.Windows.VerticalAlignment.Stretch
                                           : System.Windows.VerticalAlignment.Bottom;
        // 铺满时去掉圆角 / 描边；挂载态关掉阴影
        Card.CornerRadius = stretched ? new CornerRadius(0) : DesignTokens.RadiusFloating;
        Card.BorderThickness = new Thickness(stretched ? 0 : 1);
        // The first call keeps the effect declared in markup, so undocking can put the same shadow
        // back after it was set to null.
        _shadowEffect ??= CardShadow.Effect;
        CardShadow.Effect = _docked ? null : _shadowEffect;
        Header.Cursor = stretched ? Cursors.Arrow : Cursors.SizeAll;
        // Only maximize paints the backing panel; otherwise the local value is cleared so the
        // inherited background shows again.
        if (_maximized)
        {
            // 最大化时背板铺上背景色
            Host.SetResourceReference(Panel.BackgroundProperty, "BackgroundColor");
        }
        else
        {
            Host.ClearValue(Panel.BackgroundProperty);
        }
        HeaderIcon.Visibility = collapsed ? Visibility.Collapsed : Visibility.Visible;
        HeaderTitle.Visibility = HeaderIcon.Visibility;
        MinimizeButton.Visibility = _docked ? Visibility.Collapsed : Visibility.Visible;
        // Close follows Minimize, so docked mode hides both and the pin button becomes the way out
        // of the docked layout.
        CloseButton.Visibility = MinimizeButton.Visibility;
        // 挂载态没有标题栏图标：「仅当前页」提示左移 6px 补偿图标盒子的空白
        PageAsksHint.Margin = new Thickness(collapsed ? -6 : 8, 0, 0, 0);

        // The pin icon shows where the next click leads: a floating window when docked, the
        // sidebar when floating.
        PinIconPath.Data = (Geometry)FindResource(_docked ? "PictureInPicture2Icon" : "PanelRightIcon");
        PinButton.ToolTip = _docked ? Loc.T("取消固定") : Loc.T("固定到右侧栏");
        MaximizeIconPath.Data = (Geometry)FindResource(_maximized ? "Minimize2Icon" : "Maximize2Icon");
        // Three tooltips: maximize when not maximized, return to the sidebar when maximized while
        // docked, plain restore otherwise.
        MaximizeButton.ToolTip = !_maximized ? Loc.T("最大化（左侧显示对话历史）")
                               : _docked ? Loc.T("还原到右侧栏（Esc）")
                               : Loc.T("还原（Esc）");
    }

    /// <summary>按上次关闭前的选择挂载（设置默认关闭）</summary>
    private void ApplyRememberedDock()
    {
        // Never undocks; this only docks when the saved setting is exactly true, and passes
        // remember false because the value came from settings.
        if (_docked) return;
        if (PanelProvider?.Invoke()?.Settings?.AskAiDocked == true)
            SetDocked(true, remember: false);
    }

    // ---- 历史面板：左导航 / 右列表，同一容器内切换 ----

    /// <summary>面板正在做的改名（分组行 / 卡片行，同时只可能一个）</summary>
    private bool IsRenamingHistory => _renamingGroupId != null || _editingRow != null;

    private LearningDatabase? HistoryDb => PanelProvider?.Invoke()?.Db;

    private void HistoryNav_Click(object sender, RoutedEventArgs e)
    {
        // The Doc, All and Favorites buttons share this handler; any other sender falls back to
        // Doc. Picking one always leaves group view.
        _historyPlace = sender == HistoryAllNav ? HistoryPlace.All
                      : sender == HistoryFavNav ? HistoryPlace.Favorites
                      : HistoryPlace.Doc;
        _historyGroupId = null;
        ReloadHistory();
    }

    private void RebuildGroupNav(List<ConversationGroup> groups)
    {
        HistoryGroupNav.Children.Clear();
        foreach (var group in groups)
            HistoryGroupNav.Children.Add(BuildGroupNavRow(group));
    }

    /// <summary>左导航里的一个分组行：点击切到该分组，悬停露出「更多」按钮，右键 / 更多打开分组菜单；
    /// 正在改名的分组换成改名框。</summary>
    private FrameworkElement BuildGroupNavRow(ConversationGroup group)
    {
        // Column 0 holds the icon and name and takes the remaining width; column 1 is sized to the
        // "more" button.
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var icon = new Path
        {
            Style = (Style)FindResource("SidebarIcon"),
            Data = (Geometry)FindResource("FolderIcon"),
        };
        var dock = new DockPanel { LastChildFill = true };
        DockPanel.SetDock(icon, Dock.Left);
        dock.Children.Add(icon);
        grid.Children.Add(dock);

        var button = new Button
        {
            Style = (Style)FindResource("SidebarNavRow"),
            Content = grid,
            ToolTip = group.Name,
        };
        // The Tag marks this row as selected only while the list is showing this group.
        button.Tag = _historyPlace == HistoryPlace.Group && _historyGroupId == group.Id ? "Selected" : null;

        // During a rename the row becomes a plain Border holding the rename box, with no click,
        // hover or menu handlers.
        if (_renamingGroupId == group.Id)
        {
            // Both callbacks clear _renamingGroupId before reloading, because ReloadHistory
            // rebuilds this row and would show the rename box again otherwise.
            dock.Children.Add(BuildRenameBox(group.Name,
                name =>
                {
                    _renamingGroupId = null;
                    HistoryDb?.RenameConversationGroup(group.Id, name);
                    ReloadHistory();
                },
                () =>
                {
                    _renamingGroupId = null;
                    ReloadHistory();
                }));
            // The grid is detached from the button first, because a WPF element can have only one
            // parent and it is about to become the Border's Child.
            button.Content = null;
            return new Border
            {
                Child = grid,
                Height = 34,
                Margin = new Thickness(0, 1, 0, 1),
                Padding = new Thickness(10, 0, 4, 0),
            };
        }

        dock.Children.Add(new Border
        {
            Background = Brushes.Transparent,
            ClipToBounds = true,
            OpacityMask = (Brush)FindResource("NameFadeMask"),
            Child = new TextBlock { Style = (Style)FindResource("SidebarNavLabel"), Text = group.Name },
        });

        var more = new Button
        {
            Style = (Style)FindResource("SidebarMoreButton"),
            ToolTip = Loc.T("更多操作"),
            Visibility = Visibility.Collapsed,
        };
        Grid.SetColumn(more, 1);
        grid.Children.Add(more);

        // Shared by the handlers below so the "more" button stays visible while its menu is open,
        // even after the mouse has left the row.
        var menuOpen = false;
        void OpenGroupMenu(UIElement target, PlacementMode mode)
        {
            var menu = BuildGroupMenu(group);
            menu.Opened += (_, _) => menuOpen = true;
            menu.Closed += (_, _) =>
            {
                menuOpen = false;
                // On close the button is hidden only if the pointer is no longer over the row.
                if (!button.IsMouseOver) more.Visibility = Visibility.Collapsed;
            };
            ShowMenu(menu, target, mode);
        }

        button.MouseEnter += (_, _) => more.Visibility = Visibility.Visible;
        button.MouseLeave += (_, _) =>
        {
            if (!menuOpen) more.Visibility = Visibility.Collapsed;
        };
        more.Click += (_, e) =>
        {
            // The "more" button sits inside the row button; marking the click handled keeps it
            // from bubbling up and switching to the group.
            e.Handled = true;
            OpenGroupMenu(more, PlacementMode.Bottom);
        };
        button.MouseRightButtonUp += (_, e) =>
        {
            e.Handled = true;
            OpenGroupMenu(button, PlacementMode.MousePoint);
        };
        button.Click += (_, _) =>
        {
            _historyPlace = HistoryPlace.Group;
            _historyGroupId = group.Id;
            ReloadHistory();
        };
        return button;
    }

    private ContextMenu BuildGroupMenu(ConversationGroup group)
    {
        var menu = new ContextMenu();
        menu.Items.Add(MenuAction(Loc.T("重命名"), "PencilIcon", "R", () =>
        {
            _renamingGroupId = group.Id;
            ReloadHistory();
        }, false));
        menu.Items.Add(new Separator());
        menu.Items.Add(MenuAction(Loc.T("删除分组"), "TrashIcon", "D", () =>
        {
            // Deleting the group being viewed returns the list to the current document's
            // conversations.
            HistoryDb?.DeleteConversationGroup(group.Id);
            if (_historyGroupId == group.Id)
            {
                _historyPlace = HistoryPlace.Doc;
                _historyGroupId = null;
            }
            ReloadHistory();
            Toast.Show(Loc.T("已删除分组，其中的对话保留在「全部对话」中"), ToastKind.Info);
        }, true));
        // 快捷键：R 重命名，D 删除
        menu.PreviewKeyDown += (_, e) =>
        {
            // The numbers are positions in menu.Items: 0 Rename, 1 the separator, 2 Delete. Adding
            // or reordering items means changing them here.
            var index = e.Key switch
            {
                Key.R => 0,
                Key.D => 2,
                _ => -1,
            };
            // The MenuItem pattern check also skips a key that lands on a separator.
            if (index < 0 || menu.Items[index] is not MenuItem item) return;
            e.Handled = true;
            menu.IsOpen = false;
            // The menu is closed first, then Click is raised so the key runs the same action as a
            // mouse click.
            item.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent, item));
        };
        return menu;
    }

    private void PaintHistoryNav(List<ConversationGroup> groups)
    {
        HistoryDocNav.Tag = _historyPlace == HistoryPlace.Doc ? "Selected" : null;
        HistoryAllNav.Tag = _historyPlace == HistoryPlace.All ? "Selected" : null;
        HistoryFavNav.Tag = _historyPlace == HistoryPlace.Favorites ? "Selected" : null;
        // Without an open document there is no hash to filter by, so "this document" cannot be
        // chosen.
        HistoryDocNav.IsEnabled = !string.IsNullOrEmpty(PanelProvider?.Invoke()?.CurrentBookProvider?.Invoke()?.FileHash);
        HistoryLocationLabel.Text = _historyPlace switch
        {
            HistoryPlace.All => Loc.T("全部对话"),
            HistoryPlace.Favorites => Loc.T("收藏"),
            HistoryPlace.Group => groups.FirstOrDefault(g => g.Id == _historyGroupId)?.Name ?? string.Empty,
            _ => Loc.T("本文档的对话"),
        };
    }

    /// <summary>按当前位置（本文档 / 全部 / 收藏 / 分组）重建历史列表与左导航。
    /// 选中的分组已不存在时回到本文档；没有打开文档时回到全部。</summary>
    private void ReloadHistory()
    {
        var panel = PanelProvider?.Invoke();
        var db = panel?.Db;
        var cards = new List<SavedCard>();
        var groups = new List<ConversationGroup>();
        var hash = panel?.CurrentBookProvider?.Invoke()?.FileHash;
        try
        {
            if (db != null)
            {
                groups = db.GetConversationGroups();
                // Group is checked before Doc: a deleted group falls back to Doc, and then to All
                // when no document is open.
                if (_historyPlace == HistoryPlace.Group && groups.All(g => g.Id != _historyGroupId))
                    _historyPlace = HistoryPlace.Doc;
                if (_historyPlace == HistoryPlace.Doc && string.IsNullOrEmpty(hash))
                    _historyPlace = HistoryPlace.All;
                // The per-document query returns up to 200 cards. Favorites and groups filter the
                // newest 500 in memory, so older matches do not appear.
                cards = _historyPlace switch
                {
                    HistoryPlace.Doc => db.GetSavedCards(hash!, 200),
                    HistoryPlace.Favorites => db.GetAllSavedCards(500).Where(c => c.Favorite).ToList(),
                    HistoryPlace.Group => db.GetAllSavedCards(500).Where(c => c.GroupId == _historyGroupId).ToList(),
                    _ => db.GetAllSavedCards(500),
                };
            }
        }
        catch (Exception ex)
        {
            // On failure both lists stay empty, yet the navigation and the empty-state text are
            // still redrawn below.
            Logger.Log($"[问 AI 面板] 读取对话历史失败: {ex.Message}");
        }
        RebuildGroupNav(groups);
        PaintHistoryNav(groups);
        // Outside the per-document view rows come from many books, so the tooltip names the book
        // and falls back to the source label.
        var showBook = _historyPlace != HistoryPlace.Doc;
        // All rows are rebuilt, so no row from before this reload can still be in edit mode.
        _editingRow = null;
        HistoryList.ItemsSource = cards
            .OrderByDescending(c => c.Id)
            .Select(c =>
            {
                var title = HistoryTitle(c);
                var source = showBook ? c.BookTitle ?? c.SourceLabel : c.SourceLabel;
                var groupName = groups.FirstOrDefault(g => g.Id == c.GroupId)?.Name;
                var groupPart = groupName != null ? " · " + groupName : "";
                return new HistoryRow(c)
                {
                    Title = title,
                    ToolTip = title + "\n" + source + groupPart
                            + (c.CreatedAt == DateTime.MinValue ? "" : " · " + c.CreatedAt.ToString("MM-dd HH:mm"))
                            + (c.Favorite ? " · " + Loc.T("已收藏") : ""),
                    IsOpenFile = c.Id == _loadedConversationId,
                };
            })
            .ToList();
        HistoryEmpty.Visibility = cards.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>历史行标题：有标题用标题，否则用提问（再没有就用来源），压成一行</summary>
    private static string HistoryTitle(SavedCard card)
    {
        // A title of "  Notes " gives "Notes"; otherwise the question is used, or the source label
        // if the question is empty after trimming.
        if (!string.IsNullOrWhiteSpace(card.Title)) return card.Title.Trim();
        // When no separate question is stored, the first part of the stored user content is used
        // as the question.
        var question = (card.Question ?? SplitStoredQuestion(card.UserContent).Item1).Trim();
        // Line breaks become spaces so a multi-line question fits on a single history row.
        return (question.Length > 0 ? question : card.SourceLabel).Replace('\r', ' ').Replace('\n', ' ');
    }

    private void HistoryItem_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        // Rows being renamed ignore clicks so the text box keeps its input.
        if ((sender as FrameworkElement)?.DataContext is not HistoryRow row || row.IsEditing) return;
        // 行内按钮 / 改名框自己处理点击
        if (e.OriginalSource is DependencyObject source
            && (FindAncestor<Button>(source) != null || FindAncestor<TextBox>(source) != null))
            return;
        LoadConversation(row.Card, true);
    }

    private void HistoryItem_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Only the button-down press is stopped here; the context menu is opened by the button-up
        // handler below.
        e.Handled = true;
    }

    private void HistoryItem_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not HistoryRow row || row.IsEditing) return;
        e.Handled = true;
        OpenCardMenu(row, (UIElement)sender, PlacementMode.MousePoint);
    }

    private void HistoryItemMore_Click(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        if ((sender as FrameworkElement)?.DataContext is HistoryRow row)
            OpenCardMenu(row, (UIElement)sender, PlacementMode.Bottom);
    }

    private void OpenCardMenu(HistoryRow row, UIElement target, PlacementMode mode)
    {
        var groups = new List<ConversationGroup>();
        // If reading groups fails, the menu still opens, just without any group entries.
        try { groups = HistoryDb?.GetConversationGroups() ?? groups; }
        catch { }
        var menu = BuildCardMenu(row, groups);
        // IsContextMenuOpen lets the row keep its hover look while its menu is open.
        menu.Opened += (_, _) => row.IsContextMenuOpen = true;
        menu.Closed += (_, _) => row.IsContextMenuOpen = false;
        ShowMenu(menu, target, mode);
    }

    private ContextMenu BuildCardMenu(HistoryRow row, List<ConversationGroup> groups)
    {
        var card = row.Card;
        var menu = new ContextMenu();
        menu.Items.Add(MenuAction(card.Favorite ? Loc.T("取消收藏") : Loc.T("收藏"), "PinIcon", "P", () =>
        {
            // Sends the opposite of the card's current flag, then reloads this list and the host
            // panel's history so both show it.
            HistoryDb?.SetSavedCardFavorite(card.Id, !card.Favorite);
            ReloadHistory();
            PanelProvider?.Invoke()?.ReloadHistory();
        }, false));
        menu.Items.Add(MenuAction(Loc.T("重命名"), "PencilIcon", "R", () => BeginRename(row), false));

        // Has no action of its own; the items added to it below make it a submenu.
        var move = MenuAction(Loc.T("移动到分组"), "FolderIcon", "M", null, false);
        foreach (var group in groups)
        {
            var gid = group.Id;
            var groupItem = new MenuItem
            {
                Header = group.Name,
                IsCheckable = true,
                IsChecked = card.GroupId == gid,
            };
            // 再点一次已所在的分组即移出
            groupItem.Click += (_, _) => MoveToGroup(card, card.GroupId == gid ? null : gid);
            move.Items.Add(groupItem);
        }
        if (groups.Count > 0)
            move.Items.Add(new Separator());
        move.Items.Add(MenuAction(Loc.T("新建分组"), "PlusIcon", null, () =>
        {
            var db = HistoryDb;
            if (db == null) return;
            // The new group gets a default name and the card is placed in it; setting
            // _renamingGroupId before the reload opens it for renaming at once.
            var id = db.AddConversationGroup(Loc.T("新分组"));
            db.SetSavedCardGroup(card.Id, id);
            _renamingGroupId = id;
            ReloadHistory();
        }, false));
        // "Remove from group" appears only when the card's group still exists in the list just
        // read.
        if (card.GroupId != null && groups.Any(g => g.Id == card.GroupId))
            move.Items.Add(MenuAction(Loc.T("移出分组"), null, null, () => MoveToGroup(card, null), false));
        menu.Items.Add(move);

        menu.Items.Add(new Separator());
        menu.Items.Add(MenuAction(Loc.T("删除"), "TrashIcon", "D", () => DeleteConversation(card), true));

        // 快捷键：P 收藏，R 重命名，M 移动到分组（展开子菜单），D 删除
        menu.PreviewKeyDown += (_, e) =>
        {
            // Positions in menu.Items: 0 favorite, 1 rename, 2 move, 3 separator, 4 delete. They
            // must follow the Add calls above.
            var index = e.Key switch
            {
                Key.P => 0,
                Key.R => 1,
                Key.M => 2,
                Key.D => 4,
                _ => -1,
            };
            if (index < 0 || menu.Items[index] is not MenuItem item) return;
            e.Handled = true;
            // M opens the submenu instead of raising Click, leaving the choice of group to the
            // user.
            if (item.HasItems)
            {
                item.IsSubmenuOpen = true;
                return;
            }
            menu.IsOpen = false;
            item.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent, item));
        };
        return menu;
    }

    private void MoveToGroup(SavedCard card, long? groupId)
    {
        HistoryDb?.SetSavedCardGroup(card.Id, groupId);
        ReloadHistory();
    }
}
