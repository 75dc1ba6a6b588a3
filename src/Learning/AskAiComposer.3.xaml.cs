/*
 * Runs the history side of the floating Ask AI composer, plus the companion-mode starter chips.
 * Navigation clicks and menu actions set `_historyPlace`, `_historyGroupId` or a rename marker,
 * then call `ReloadHistory`. `ReloadHistory` reads groups and saved cards from the database,
 * corrects the place if it is no longer valid, rebuilds the group rows and highlights, and
 * projects the cards into `HistoryRow` items. Group and card menus write to the database and then
 * reload, so the list is always rebuilt from stored state rather than patched. Rename state lives
 * in `_renamingGroupId` and `_editingRow`, and the next rebuild consumes it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using PdfAnnotator.Localization;

namespace PdfAnnotator.Learning
{
    /// <summary>
    /// 「问 AI」—— 悬浮在主界面上的问答输入框,带对话历史、分组与收藏。
    /// </summary>
    public partial class AskAiComposer : UserControl
    {
        /// <summary>
        /// Set to true by `UseStarter` and exposed read-only through `Companion`.
        /// </summary>
        private bool _companion;
        public bool Companion => _companion;

        /// <summary>
        /// Static, so the selected group is shared by every `AskAiComposer` instance. Null means no
        /// group is selected.
        /// </summary>
        private static long? _historyGroupId;
        /// <summary>
        /// Id of the group whose navigation row shows a text box instead of its label. The group
        /// Rename action or a newly created group sets it; commit or cancel clears it.
        /// </summary>
        private long? _renamingGroupId;

        private (AskTurn, Border)? _pendingTurn;
        private const int MaxPendingImages = 6;
        private const int MaxImageSide = 2048;
        private const int MaxFileChars = 60000;
        private CancellationTokenSource? _cts;
        private Point _dragStart;
        private Vector _dragOrigin;
        private bool _dragging;
        private bool _minimized;
        private bool _unreadWhileMinimized;
        private const double MaxContentWidth = 780d;
        private bool _maximized;
        private bool _standalone;
        /// <summary>
        /// Compared with card ids to mark the open row, and in `DeleteConversation` to decide
        /// whether to reset to a blank chat.
        /// </summary>
        private long? _loadedConversationId;
        private const string WideReplyTag = "wide-reply";
        private const double MaxWideReplyWidth = 1400d;
        private bool _suppressMention;
        private const int ManyScreenshotPages = 10;

        private void AddCompanionStarters()
        {
            // The divider is added only when chips already exist, so companion chips are set apart
            // from earlier ones and never start with a stray divider.
            if (StarterChips.Children.Count > 0)
            {
                var divider = new Border
                {
                    Width = 1,
                    Height = 14,
                    Margin = new Thickness(2, 0, 8, 6),
                    VerticalAlignment = VerticalAlignment.Center,
                };
                // A resource reference keeps the brush in step with later changes to the
                // `BorderColor` resource, unlike a one-time lookup.
                divider.SetResourceReference(Border.BackgroundProperty, "BorderColor");
                StarterChips.Children.Add(divider);
            }
            foreach (var (Label, Text) in CompanionStarters)
            {
                var chip = NewStarterChip(Label, Text);
                // Each lambda captures its own iteration's `Text`, so every chip sends its own
                // starter.
                chip.Click += (_, _) => UseStarter(Text);
                StarterChips.Children.Add(chip);
            }
        }

        /// <summary>
        /// 陪伴模式的开局追问:拼到输入框里已有内容的前面,然后直接发出去。
        /// </summary>
        private void UseStarter(string text)
        {
            // A non-null `_cts` means a reply is still running. The starter is dropped rather than
            // queued.
            if (_cts != null) return;   // 正在出的这一轮还没做完

            var existing = QuestionBox.Text.Trim();
            // The starter goes first, for example "Explain" plus an existing "page 3" becomes
            // "Explain\npage 3". A blank or whitespace-only box leaves just the starter.
            QuestionBox.Text = existing.Length > 0 ? text + "\n" + existing : text;

            _companion = true;
            _standalone = false;   // 以陪伴为准,不叠成独立问答
            Send();
        }

        /// <summary>
        /// True while either a group row or a history row is in rename mode.
        /// </summary>
        private bool IsRenamingHistory => _renamingGroupId != null || _editingRow != null;

        // -----------------------------------------------------------------
        // 历史面板
        // -----------------------------------------------------------------

        /// <summary>当前应用数据库;没有当前书时也拿得到。</summary>
        private LearningDatabase? HistoryDb => PanelProvider?.Invoke()?.Db;

        void HistoryNav_Click(object sender, RoutedEventArgs e)
        {
            // Any sender other than the All or Favorites entries maps to Doc.
            _historyPlace = sender == HistoryAllNav ? HistoryPlace.All
                          : sender == HistoryFavNav ? HistoryPlace.Favorites
                          : HistoryPlace.Doc;
            // Dropping the group id means no group row is tagged Selected after the reload.
            _historyGroupId = null;
            ReloadHistory();
        }
        private void RebuildGroupNav(List<ConversationGroup> groups)
        {
            // Rows are rebuilt from scratch on each reload, so Selected tags and rename boxes
            // always follow the current fields.
            HistoryGroupNav.Children.Clear();
            foreach (var group in groups)
                HistoryGroupNav.Children.Add(BuildGroupNavRow(group));
        }

        /// <summary>一行"我的分组"。重命名时让位给输入框,跟历史行上的改名是同一套。</summary>
        private FrameworkElement BuildGroupNavRow(ConversationGroup group)
        {
            // 图标停靠在一个填满整列的 DockPanel 左侧,名字紧随其后。
            var row = new Grid();
            // Column 0 stretches to hold the icon and name, and the auto-sized column 1 holds the
            // … button.
            row.ColumnDefinitions.Add(new ColumnDefinition());
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var icon = new System.Windows.Shapes.Path
            {
                Style = (Style)FindResource("SidebarIcon"),
                Data = (Geometry)FindResource("FolderIcon"),
            };
            var content = new DockPanel { LastChildFill = true };
            DockPanel.SetDock(icon, Dock.Left);
            content.Children.Add(icon);
            row.Children.Add(content);
            // The row is tagged Selected only when the place is Group and this group's id matches
            // `_historyGroupId`.
            var button = new Button
            {
                Style = (Style)FindResource("SidebarNavRow"),
                Content = row,
                ToolTip = group.Name,
                Tag = _historyPlace == HistoryPlace.Group && _historyGroupId == group.Id ? "Selected" : null,
            };

            // In rename mode the row is returned inside a plain `Border` instead of the button, so
            // typing and clicking in the box never navigate. Commit renames the group in the
            // database, clears the marker and reloads. Cancel only clears the marker.
            if (_renamingGroupId == group.Id)
            {
                content.Children.Add(BuildRenameBox(group.Name, name =>
                {
                    HistoryDb?.RenameConversationGroup(group.Id, name);
                    _renamingGroupId = null;
                    ReloadHistory();
                }, () => _renamingGroupId = null));
                // The grid must leave the button before it can become the Border's child, because
                // a WPF element can have only one logical parent.
                button.Content = null;
                return new Border { Child = row, Height = 34, Margin = new Thickness(0, 1, 0, 1), Padding = new Thickness(10, 0, 4, 0) };
            }
            // The label sits in a clipping `Border`, so a long name is cut to the column width
            // instead of pushing the … button out.
            content.Children.Add(new Border
            {
                Background = Brushes.Transparent,
                ClipToBounds = true,
                OpacityMask = (Brush)FindResource("NameFadeMask"),
                Child = new TextBlock
                {
                    Style = (Style)FindResource("SidebarNavLabel"),
                    Text = group.Name,
                },
            });

            // 默认收着,指针移到这一行上才出现。
            var more = new Button
            {
                Style = (Style)FindResource("SidebarMoreButton"),
                ToolTip = Loc.T("更多操作"),
                Visibility = Visibility.Collapsed,
            };
            Grid.SetColumn(more, 1);
            row.Children.Add(more);

            // 菜单点开时才建,不随每一行一起建。
            bool menuOpen = false;
            button.MouseEnter += (_, _) => more.Visibility = Visibility.Visible;
            // The … button hides on leave only when the menu flag is false and the pointer has not
            // moved onto the button itself.
            button.MouseLeave += (_, _) => { if (!menuOpen && !more.IsMouseOver) more.Visibility = Visibility.Collapsed; };
            more.Click += (_, e) =>
            {
                // Marking the click handled stops it bubbling to the outer row button, which would
                // otherwise also navigate to the group.
                e.Handled = true;
                ShowMenu(BuildGroupMenu(group), more, PlacementMode.Bottom);
            };

            button.MouseRightButtonUp += (_, _) => menuOpen = false;
            // Selecting a group reloads, and `ReloadHistory` may still fall back to Doc if the
            // group has since disappeared.
            button.Click += (_, _) => { _historyPlace = HistoryPlace.Group; _historyGroupId = group.Id; ReloadHistory(); };
            return button;
        }

        /// <summary>分组自己的菜单。删的是**分组不是对话** —— 对话本来就还在「全部对话」里。</summary>
        private ContextMenu BuildGroupMenu(ConversationGroup group)
        {
            var menu = new ContextMenu();
            menu.Items.Add(MenuAction(Loc.T("重命名"), "PencilIcon", "R", () =>
            {
                // Rename does no editing here. It sets the marker and reloads, so
                // `BuildGroupNavRow` renders the text box.
                _renamingGroupId = group.Id;
                ReloadHistory();
            }));
            menu.Items.Add(new Separator());
            menu.Items.Add(MenuAction(Loc.T("删除分组"), "TrashIcon", "D", () =>
            {
                HistoryDb?.DeleteConversationGroup(group.Id);
                // If the deleted group was the one shown, the view falls back to Doc, and
                // `ReloadHistory` may move it on to All when no book is open.
                if (_historyGroupId == group.Id) { _historyPlace = HistoryPlace.Doc; _historyGroupId = null; }
                ReloadHistory();
                Toast.Show(Loc.F("已删除分组「{0}」，里面的对话仍在「全部对话」里", group.Name), ToastKind.Info, durationMs: 4000);
            }, danger: true));
            menu.PreviewKeyDown += (_, e) =>
            {
                // Indices follow the item order: 0 is rename, 1 the separator, 2 delete.
                // Reordering the items requires updating this map.
                var i = e.Key switch { Key.R => 0, Key.D => 2, _ => -1 };
                // The type test skips entries that are not `MenuItem`, such as a `Separator`.
                if (i < 0 || menu.Items[i] is not MenuItem item) return;
                e.Handled = true;
                menu.IsOpen = false;
                // Raising `ClickEvent` runs the same handler a mouse click would, after the menu
                // has closed.
                item.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent, item));
            };
            return menu;
        }
        private void PaintHistoryNav(List<ConversationGroup> groups)
        {
            // At most one of the three fixed entries is tagged. In Group place none of them is,
            // and the group row carries the tag instead.
            HistoryDocNav.Tag = _historyPlace == HistoryPlace.Doc ? "Selected" : null;
            HistoryAllNav.Tag = _historyPlace == HistoryPlace.All ? "Selected" : null;
            HistoryFavNav.Tag = _historyPlace == HistoryPlace.Favorites ? "Selected" : null;
            // The Doc entry is disabled when the current book has no file hash, which matches the
            // fallback in `ReloadHistory`.
            HistoryDocNav.IsEnabled = !string.IsNullOrEmpty(PanelProvider?.Invoke()?.CurrentBookProvider?.Invoke()?.FileHash);
            HistoryLocationLabel.Text = _historyPlace switch
            {
                HistoryPlace.All => Loc.T("全部对话"),
                HistoryPlace.Favorites => Loc.T("收藏"),
                HistoryPlace.Group => groups.FirstOrDefault(g => g.Id == _historyGroupId)?.Name ?? string.Empty,
                _ => Loc.T("本文档的对话"),
            };
        }

        /// <summary>重新读对话历史。</summary>
        private void ReloadHistory()
        {
            // The provider is queried on every reload, so a change of current book or database is
            // picked up.
            var panel = PanelProvider?.Invoke();
            var db = panel?.Db;
            var cards = new List<SavedCard>();
            var groups = new List<ConversationGroup>();
            var fileHash = panel?.CurrentBookProvider?.Invoke()?.FileHash;

            try
            {
                if (db != null)
                {
                    groups = db.GetConversationGroups();
                    // If the selected group no longer exists, the view falls back to Doc.
                    if (_historyPlace == HistoryPlace.Group && groups.All(g => g.Id != _historyGroupId))
                        _historyPlace = HistoryPlace.Doc;

                    // Doc needs a file hash. This check runs after the group fallback, so a
                    // missing group with no open book ends up in All.
                    if (_historyPlace == HistoryPlace.Doc && string.IsNullOrEmpty(fileHash))
                        _historyPlace = HistoryPlace.All;

                    // Doc reads up to 200 cards for the book. Favorites and groups filter in
                    // memory over a single 500-card read, so they can only show cards inside that
                    // read.
                    cards = _historyPlace switch
                    {
                        HistoryPlace.Doc => db.GetSavedCards(fileHash!, 200),
                        HistoryPlace.Favorites => [.. db.GetAllSavedCards(500).Where(c => c.Favorite)],
                        HistoryPlace.Group => [.. db.GetAllSavedCards(500).Where(c => c.GroupId == _historyGroupId)],
                        _ => db.GetAllSavedCards(500),
                    };
                }
            }
            catch (Exception ex) { Logger.Log($"[问 AI 面板] 读取对话历史失败: {ex.Message}"); }

            RebuildGroupNav(groups);
            PaintHistoryNav(groups);

            // The book title is shown only outside Doc, where cards can come from several books.
            // It falls back to `SourceLabel` when `BookTitle` is null.
            var showBook = _historyPlace != HistoryPlace.Doc;
            // The old rows are discarded, so any row that was being renamed is forgotten.
            _editingRow = null;
            // Sorted by descending id, so the newest conversations come first.
            HistoryList.ItemsSource = cards.OrderByDescending(c => c.Id)
                .Select(c =>
                {
                    var title = HistoryTitle(c);
                    var place = showBook ? c.BookTitle ?? c.SourceLabel : c.SourceLabel;
                    var groupName = groups.FirstOrDefault(g => g.Id == c.GroupId)?.Name;
                    return new HistoryRow(c)
                    {
                        Title = title,
                        ToolTip = $"{title}\n{place}{(groupName == null ? "" : $" · {groupName}")}" +
                                  (c.CreatedAt == DateTime.MinValue ? "" : $" · {c.CreatedAt:MM-dd HH:mm}") +
                                  (c.Favorite ? $" · {Loc.T("已收藏")}" : ""),
                        IsOpenFile = c.Id == _loadedConversationId
                    };
                }).ToList();
            HistoryEmpty.Visibility = cards.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        }
        /// <summary>一条历史的标题:自己取的名字优先,没有再回退到第一问。</summary>
        private static string HistoryTitle(SavedCard card)
        {
            // A user-given title wins and is trimmed.
            if (!string.IsNullOrWhiteSpace(card.Title)) return card.Title.Trim();
            // Without a stored question, the question part is recovered by splitting the stored
            // user content.
            var q = (card.Question ?? SplitStoredQuestion(card.UserContent).Question).Trim();
            // An empty question falls back to the source label. Line breaks become spaces so the
            // title stays on one line.
            return (q.Length > 0 ? q : card.SourceLabel).Replace('\r', ' ').Replace('\n', ' ');
        }


        // -----------------------------------------------------------------
        // 条目交互 —— 单击打开 ¦ 右键/右上角 … 管理 ¦ 改名就地进行
        // -----------------------------------------------------------------

        /// <summary>
        /// 单击打开这条历史。
        ///
        /// 管理按钮也在这一行上,命中要退让:点 … 不应该同时打开一次对话。
        /// </summary>
        private void HistoryItem_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // A row in rename mode ignores clicks so its text box can be used.
            if ((sender as FrameworkElement)?.DataContext is not HistoryRow row || row.IsEditing) return;
            // Clicks landing inside a `Button` (the …) or a `TextBox` in the row do not open the
            // conversation.
            if (e.OriginalSource is DependencyObject source
                && (FindAncestor<Button>(source) != null || FindAncestor<TextBox>(source) != null)) return;
            LoadConversation(row.Card);
        }
        /// <summary>右键按下先吞掉,菜单在抬起时再弹。</summary>
        private void HistoryItem_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Marking the press handled keeps it from reaching the list. The menu opens on
            // button-up instead.
            e.Handled = true;
        }

        private void HistoryItem_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            if ((sender as FrameworkElement)?.DataContext is not HistoryRow row || row.IsEditing) return;
            e.Handled = true;   // 不 Handled 的话会继续往外冒
            // `MousePoint` opens the menu at the cursor, while the … button uses `Bottom` under
            // itself.
            OpenCardMenu(row, (UIElement)sender, PlacementMode.MousePoint);
        }

        /// <summary>
        /// 右上角 … 是右键菜单的可见入口。
        /// </summary>
        private void HistoryItemMore_Click(object sender, RoutedEventArgs e)
        {
            // Handled first, so the click never reaches the row and opens the conversation.
            e.Handled = true;
            if ((sender as FrameworkElement)?.DataContext is not HistoryRow row) return;
            OpenCardMenu(row, (UIElement)sender, PlacementMode.Bottom);
        }

        private void OpenCardMenu(HistoryRow row, UIElement target, PlacementMode mode)
        {
            // 「移动到分组」要用的分组表在弹菜单时现查。
            var groups = new List<ConversationGroup>();
            // With no database the `??` keeps the empty list, and the menu simply has no groups to
            // move to.
            try { groups = HistoryDb?.GetConversationGroups() ?? groups; }
            catch { /* 读不到分组表就按空分组来:菜单照弹 */ }

            var menu = BuildCardMenu(row, groups);

            // 菜单挂着期间,这一行保持高亮。
            menu.Opened += (_, _) => row.IsContextMenuOpen = true;
            menu.Closed += (_, _) => row.IsContextMenuOpen = false;
            ShowMenu(menu, target, mode);
        }

        /// <summary>一条对话的菜单。每个动作自己重拍列表。</summary>
        private ContextMenu BuildCardMenu(HistoryRow row, List<ConversationGroup> groups)
        {
            var card = row.Card;
            var menu = new ContextMenu();

            menu.Items.Add(MenuAction(
                card.Favorite ? Loc.T("取消收藏") : Loc.T("收藏"), "PinIcon", "P",
                () =>
                {
                    // The new value is the opposite of the favorite flag read when the menu was
                    // built.
                    HistoryDb?.SetSavedCardFavorite(card.Id, !card.Favorite);
                    ReloadHistory();
                    PanelProvider?.Invoke()?.ReloadHistory();   // 对话面板那边也要跟着刷新
                }));
            menu.Items.Add(MenuAction(Loc.T("重命名"), "PencilIcon", "R",
                () => BeginRename(row)));

            // 移动到分组 —— 再点一次已勾选的分组就是移出。
            var move = MenuAction(Loc.T("移动到分组"), "FolderIcon", "M");
            foreach (var g in groups)
            {
                // A per-iteration copy, so each lambda compares against its own group id.
                long gid = g.Id;
                var item = new MenuItem
                {
                    Header = g.Name,
                    IsCheckable = true,
                    IsChecked = card.GroupId == gid,
                };
                // Example: a card in group 5 clicked on group 5 passes null and leaves the group,
                // while clicking group 7 passes 7.
                item.Click += (_, _) => MoveToGroup(card, card.GroupId == gid ? null : gid);
                move.Items.Add(item);
            }
            if (groups.Count > 0) move.Items.Add(new Separator());
            move.Items.Add(MenuAction(Loc.T("新建分组…"), "PlusIcon", null, () =>
            {
                var db = HistoryDb;
                if (db == null) return;
                // The new group gets a default name, the card moves into it at once, and the group
                // opens in rename mode.
                long id = db.AddConversationGroup(Loc.T("新分组"));
                db.SetSavedCardGroup(card.Id, id);
                // 新分组只有一个默认名字,直接让它进入改名状态。
                _renamingGroupId = id;
                ReloadHistory();
            }));
            // The "remove" entry appears only when the card's group still exists in the list just
            // read.
            if (card.GroupId != null && groups.Any(g => g.Id == card.GroupId))
                move.Items.Add(MenuAction(Loc.T("移出分组"), null, null, () => MoveToGroup(card, null)));
            menu.Items.Add(move);

            menu.Items.Add(new Separator());
            menu.Items.Add(MenuAction(Loc.T("删除"), "TrashIcon", "D",
                () => DeleteConversation(card), danger: true));

            // P / R / M / D 直接落在对应一项上。PreviewKeyDown 挂在**菜单**上,
            // 菜单弹出来的时候键盘焦点本来就在它上面。
            menu.PreviewKeyDown += (_, e) =>
            {
                // Indices follow the item order: 0 favorite, 1 rename, 2 move, 3 separator, 4
                // delete.
                var i = e.Key switch
                {
                    Key.P => 0, Key.R => 1, Key.M => 2, Key.D => 4, _ => -1,
                };
                if (i < 0 || menu.Items[i] is not MenuItem item) return;
                e.Handled = true;
                if (item.HasItems) { item.IsSubmenuOpen = true; return; }   // 有子菜单的只展开
                menu.IsOpen = false;
                item.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent, item));
            };
            return menu;
        }
        private void MoveToGroup(SavedCard card, long? groupId)
        {
            // The list is reloaded first, then the group name is read again from the database for
            // the toast. No toast is shown when removing a card from a group.
            HistoryDb?.SetSavedCardGroup(card.Id, groupId);
            ReloadHistory();
            if (groupId != null)
            {
                var id = groupId.Value;
                var name = HistoryDb?.GetConversationGroups().FirstOrDefault(g => g.Id == id)?.Name;
                if (name != null) Toast.Show(Loc.F("已移到「{0}」", name), ToastKind.Info, durationMs: 4000);
            }
        }

        private void DeleteConversation(SavedCard card)
        {
            var panel = PanelProvider?.Invoke();
            var db = panel?.Db;
            if (db == null) return;

            PdfAnnotator.Ai.ConversationBackup backup;
            // `DeleteSavedCardUndoable` returns the backup that the toast's undo action hands back
            // to `RestoreSavedCard`.
            try { backup = db.DeleteSavedCardUndoable(card.Id); }
            catch (Exception ex)
            {
                Logger.Log($"[问 AI 面板] 删除对话失败: {ex.Message}");
                Toast.Warning(Loc.T("删除失败")); return;
            }

            // 删的是正开着的那条 → 回到空白新对话(同一个入口,会顺手刷历史)。
            if (card.Id == _loadedConversationId) NewChatButton_Click(this, new RoutedEventArgs());
            else ReloadHistory();
            // `panel` is non-null here because `db` came from it. The conversation panel's own
            // history is refreshed as well.
            panel!.ReloadHistory();

            var name = HistoryTitle(card);
            // Example: a 25-character title shows its first 18 characters followed by "…".
            if (name.Length > 18) name = name[..18] + "…";
            // 真删除无回收站 —— 给 8 秒撤销。
            Toast.Show(Loc.F("已删除「{0}」", name), ToastKind.Info, Loc.T("撤销"),
                () => { if (db.RestoreSavedCard(backup)) ReloadHistory(); }, 8000);
        }

        // -----------------------------------------------------------------
        // 就地改名 —— 输入框从条目里长出来
        // -----------------------------------------------------------------

        /// <summary>正在改名的那一行;列表重拍时清掉。</summary>
        private HistoryRow? _editingRow;

        private void BeginRename(HistoryRow row)
        {
            // Only one history row edits at a time. Starting a new rename takes the previous row
            // out of editing.
            if (_editingRow is { } other) other.IsEditing = false;
            // The edit box starts with the row's current title.
            row.EditText = row.Title;
            row.IsEditing = true;
            _editingRow = row;
        }
    }
}
