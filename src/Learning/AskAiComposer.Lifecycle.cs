/*
 * Runs the lifecycle of the ask-AI composer card. Callers first queue context (selected text,
 * images, page numbers) into the pending lists. Open then shows the card in one of three ways:
 * docked, restored from the minimized pill, or floating with an entry animation. From the floating
 * card the user can minimize it into a pill, restore it, maximize it with a history sidebar, or
 * close it. Close clears every pending list and turn list and the loaded conversation id. Deleting
 * and renaming saved conversations and single turns go through the database reached via
 * PanelProvider, and both the composer's history and the panel's history are reloaded afterwards.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using PdfAnnotator.Localization;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

namespace PdfAnnotator.Learning;

/// <summary>
/// 「问 AI」输入面板。选区、截图、单图、拖图、自说明图片、文献文件都先进入本面板；问题可
/// 通过 <c>@页码</c> 临时补充 PDF 页面。最终请求按显式 ask-v1 结构组织，并把当前页面小地图放在
/// 所有上下文之后一起随本次问题发送；结果抽成带语言的笔记卡。
/// </summary>
public partial class AskAiComposer : UserControl
{
    /// <summary>
    /// Called again at each use instead of being cached; when it, the panel or the panel's Db is
    /// null, deletions do nothing.
    /// </summary>
    public Func<LearningPanel?>? PanelProvider { get; set; }

    /// <summary>
    /// Asynchronous callback, assigned from outside, that maps a page number to image bytes.
    /// </summary>
    public Func<int, Task<byte[]>>? PageImageProvider { get; set; }

    /// <summary>
    /// Deletes a whole saved conversation through the undoable database call. The returned backup
    /// is what the undo toast restores, so a failed delete logs, warns and returns before any UI
    /// changes.
    /// </summary>
    private void DeleteConversation(SavedCard card)
    {
        var panel = PanelProvider?.Invoke();
        var db = panel?.Db;
        // With no database there is no feedback at all: no toast and no list refresh.
        if (db == null) return;

        LearningDatabase.DeletedConversation backup;
        try
        {
            backup = db.DeleteSavedCardUndoable(card.Id);
        }
        catch (Exception ex)
        {
            Logger.Log("[问 AI 面板] 删除对话失败: " + ex.Message);
            Toast.Warning(Loc.T("删除失败"));
            return;
        }

        // 删的正好是当前在看的这段对话 → 回到空状态；否则只刷新侧栏列表
        if (card.Id == _loadedConversationId)
            NewChatButton_Click(this, new RoutedEventArgs());
        else
            ReloadHistory();
        // Refreshes the learning panel's history as well as this composer's own list.
        panel?.ReloadHistory();

        var t = HistoryTitle(card);
        // Shortens long titles for the toast; a 25-character title becomes its first 18 characters
        // plus an ellipsis.
        if (t.Length > 18) t = t[..18] + "…";
        // The undo action stays available for 8000 ms and only restores the captured backup.
        Toast.Show(Loc.F("已删除「{0}」", t), ToastKind.Info, Loc.T("撤销"),
            () => db.RestoreSavedCard(backup), durationMs: 8000);
    }

    /// <summary>侧栏行进入内联改名（复用 NotesSidebar 同款 SidebarRenameBox 模板）。</summary>
    private void BeginRename(HistoryRow row)
    {
        if (_editingRow != null) _editingRow.IsEditing = false; // 防御：同一时间只有一行可改
        // Seeds the edit text with the current title, so pressing Enter without changes is skipped
        // by the Title comparison in EndRename.
        row.EditText = row.Title;
        row.IsEditing = true;
        _editingRow = row;
    }

    /// <summary>改名框出现后抢焦点、全选。监听 IsVisibleChanged，每次显示时触发。</summary>
    private void HistoryRenameBox_Loaded(object sender, RoutedEventArgs e)
    {
        if (sender is not TextBox box) return;
        // Focus is requested on every later show of the box, not only on the first load.
        box.IsVisibleChanged += (_, _) =>
        {
            if (!box.IsVisible) return;
            // Deferred to Input priority so focusing runs after the current visibility change has
            // been dispatched.
            box.Dispatcher.BeginInvoke(() => { box.Focus(); box.SelectAll(); },
                System.Windows.Threading.DispatcherPriority.Input);
        };
    }

    /// <summary>Enter 提交 / Esc 取消，其余按键放行（侧栏同款键位语义）。</summary>
    private void HistoryRenameBox_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // The box's DataContext is the row being edited; keys other than Enter and Escape are left
        // unhandled.
        if ((sender as FrameworkElement)?.DataContext is not HistoryRow row) return;
        if (e.Key == Key.Enter) { e.Handled = true; EndRename(row, save: true); }
        else if (e.Key == Key.Escape) { e.Handled = true; EndRename(row, save: false); }
    }

    /// <summary>点到别处/键盘焦点离开 = 提交（与笔记侧栏一致）。IsEditing 守卫避免与
    /// EndRename 重入，也挡住 DataContext 复用后的过期失焦。</summary>
    private void HistoryRenameBox_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is HistoryRow row && row.IsEditing)
            EndRename(row, save: true);
    }

    /// <summary>
    /// Clears the edit state before doing anything else, then writes only when saving, the trimmed
    /// text is non-empty and it differs from the title. With title "Foo", input "  Foo " trims to
    /// "Foo" and nothing is written; an all-space input keeps the old title.
    /// </summary>
    private void EndRename(HistoryRow row, bool save)
    {
        if (!row.IsEditing) return; // 幂等：Enter→退焦点、Esc 均会二次进入
        row.IsEditing = false;
        _editingRow = null;

        var text = row.EditText.Trim();
        if (save && text.Length > 0 && text != row.Title)
        {
            try
            {
                var c = row.Card;
                // 与首轮同款推导当「自动标题」，输入值恰好等于它时落回「跟随问题」
                var auto = HistoryTitle(new SavedCard
                {
                    Question = c.Question, UserContent = c.UserContent, SourceLabel = c.SourceLabel,
                });
                // Storing null makes the row follow the question again; when HistoryDb is null
                // nothing is stored, but the lists still reload below.
                HistoryDb?.SetSavedCardTitle(c.Id, text == auto ? null : text);
            }
            catch (Exception ex)
            {
                Logger.Log("[问 AI 面板] 重命名失败: " + ex.Message);
            }
            // Queued on the dispatcher so the rows are rebuilt after the current key or focus
            // event finishes, not inside it.
            Dispatcher.BeginInvoke(ReloadHistory);
            // Runs even when the database write threw, since the exception is only logged.
            PanelProvider?.Invoke()?.ReloadHistory();
        }
    }

    /// <summary>
    /// For Bottom placement the menu is shifted 150 px left and 2 px down; other modes keep
    /// whatever offsets the menu already had.
    /// </summary>
    private static void ShowMenu(ContextMenu menu, UIElement target, PlacementMode mode)
    {
        menu.PlacementTarget = target;
        menu.Placement = mode;
        if (mode == PlacementMode.Bottom)
        {
            menu.HorizontalOffset = -150;
            menu.VerticalOffset = 2;
        }
        menu.IsOpen = true;
    }

    /// <summary>
    /// Builds one context-menu item. When iconKey is given, the icon geometry comes from resources;
    /// a danger item gets the danger color on both the icon stroke and the text.
    /// </summary>
    private MenuItem MenuAction(string header, string? iconKey, string? gesture, Action? action,
        bool danger = false)
    {
        var item = new MenuItem { Header = header, InputGestureText = gesture ?? string.Empty };
        if (iconKey != null)
        {
            var icon = new System.Windows.Shapes.Path
            {
                Style = (Style)FindResource("MenuIcon"),
                Data = (Geometry)FindResource(iconKey),
            };
            // A resource reference instead of a fixed brush, so the color follows later resource
            // changes.
            if (danger) icon.SetResourceReference(Shape.StrokeProperty, "DangerColor");
            item.Icon = icon;
        }
        if (danger) item.SetResourceReference(Control.ForegroundProperty, "DangerColor");
        // A null action yields an item with no click handler.
        if (action != null) item.Click += (_, _) => action();
        return item;
    }

    /// <summary>轮内改名框（侧栏行同款样式）：Enter 提交 / Esc 撤销 / 失焦 = Enter。</summary>
    private TextBox BuildRenameBox(string text, Action<string> commit, Action finish)
    {
        // Builds a rename TextBox for inline use. commit receives the typed text; finish is the
        // cancel path.
        var box = new TextBox
        {
            Text = text,
            Style = (Style)FindResource("SidebarRenameBox"),
            Margin = new Thickness(6, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        var done = false; // 防 Enter 写完重建后再触发的 LostFocus 二次提交
        box.PreviewKeyDown += (_, e) =>
        {
            // Enter commits and Escape cancels; the shared done flag lets only one of commit or
            // finish run per box.
            if (e.Key is Key.Enter) { e.Handled = true; if (!done) { done = true; commit(box.Text); } }
            else if (e.Key is Key.Escape) { e.Handled = true; if (!done) { done = true; finish(); } }
        };
        // Losing keyboard focus counts as Enter and commits the current text.
        box.LostKeyboardFocus += (_, _) => { if (!done) { done = true; commit(box.Text); } };
        // Focus and select-all wait for Loaded plus Input priority, so the box is in the tree
        // before it takes focus.
        box.Loaded += (_, _) => Dispatcher.BeginInvoke(() => { box.Focus(); box.SelectAll(); },
            System.Windows.Threading.DispatcherPriority.Input);
        return box;
    }

    /// <summary>
    /// Pairs the answer bubble just created with the question captured in _pendingTurn. When
    /// nothing is pending, Turn and UserBubble stay null and the view covers the answer alone.
    /// </summary>
    private void RegisterTurnView(Border answerBubble, Button copy, Button delete, TextBlock usage)
    {
        var view = new TurnView
        {
            Turn = _pendingTurn?.Turn,
            UserBubble = _pendingTurn?.Bubble,
            AnswerBubble = answerBubble,
            Copy = copy,
            Delete = delete,
            Usage = usage,
        };
        // Cleared so the next answer cannot attach to this same question.
        _pendingTurn = null;
        _turnViews.Add(view);

        // hover 由气泡本身发起（见 SyncTurnActions 注释）
        answerBubble.MouseEnter += (_, _) => SyncTurnActions(view);
        answerBubble.MouseLeave += (_, _) => SyncTurnActions(view);
        if (view.UserBubble != null)
        {
            view.UserBubble.MouseEnter += (_, _) => SyncTurnActions(view);
            view.UserBubble.MouseLeave += (_, _) => SyncTurnActions(view);
        }
        delete.Click += (_, _) => DeleteTurn(view);
    }

    /// <summary>该轮是否为仍在生成中的最后一轮。</summary>
    private bool IsGenerating(TurnView view) => _cts != null && view == _turnViews.LastOrDefault();

    /// <summary>hover 驱动的操作显隐：hover 本轮任一气泡时复制（已有文本时）与删除现身，
    /// 生成中的那轮不显示删除。</summary>
    private void SyncTurnActions(TurnView view)
    {
        // Hover over either the answer or the question counts.
        var hover = view.AnswerBubble.IsMouseOver || (view.UserBubble?.IsMouseOver ?? false);
        // A string in Copy.Tag marks that copyable text exists; without it the copy button stays
        // hidden even on hover.
        view.Copy.Visibility = hover && view.Copy.Tag is string ? Visibility.Visible : Visibility.Collapsed;
        // The turn still being generated never shows delete.
        view.Delete.Visibility = hover && !IsGenerating(view) ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>版面变动后把所有轮的操作显隐按当前 hover 重新同步。</summary>
    private void RefreshTurnActions()
    {
        foreach (var v in _turnViews) SyncTurnActions(v);
    }

    /// <summary>删除单轮。DB 侧整组级联删，可撤销；DB 异常时提示并保持原样。</summary>
    private void DeleteTurn(TurnView view)
    {
        // The last turn is not deletable while a request is running.
        if (IsGenerating(view)) return;
        var panel = PanelProvider?.Invoke();
        var db = panel?.Db;
        var turn = view.Turn;
        LearningDatabase.DeletedConversation? backup = null;
        long root = 0;
        long? firstAfter = null;
        // Only turns with a saved id are removed from the database. Unsaved turns are removed from
        // the UI alone and get no undo toast.
        if (turn is { SavedId: { } id } && db != null)
        {
            try
            {
                (backup, root, firstAfter) = db.DeleteTurnUndoable(id);
            }
            catch (Exception ex)
            {
                Logger.Log("[问 AI 面板] 删除一轮失败: " + ex.Message);
                Toast.Warning(Loc.T("删除失败"));
                return; // DB 未变更 → UI 也不动
            }
        }

        // Removes the turn's bubbles and all of its tracking entries so later hover syncs and
        // usage updates skip it.
        if (view.UserBubble != null) MessagesPanel.Children.Remove(view.UserBubble);
        MessagesPanel.Children.Remove(view.AnswerBubble);
        _usageLabels.Remove(view.Usage);
        _turnViews.Remove(view);
        if (turn != null) _turns.Remove(turn);
        // Whenever the returned root equals the loaded id, the loaded id becomes firstAfter, which
        // may be null.
        if (backup != null && _loadedConversationId == root)
            _loadedConversationId = firstAfter; // 正好删的第一轮 → 续写绑到下一轮

        // 删空：没有可展示的对话了 → 回到空状态
        if (_turnViews.Count == 0)
            NewChatButton_Click(this, new RoutedEventArgs());
        else if (_maximized)
            ReloadHistory();
        panel?.ReloadHistory();
        // Nothing was deleted from the database, so there is nothing to undo.
        if (backup == null || db == null) return;

        // Undo rebinds to root only if the composer still shows the id set by this deletion. If
        // the user has since opened another conversation, undo leaves it alone.
        var showingAfter = _loadedConversationId;
        Toast.Show(Loc.T("已删除本轮问答"), ToastKind.Info, Loc.T("撤销"), () =>
        {
            db.RestoreSavedCard(backup);
            if (showingAfter != null && _loadedConversationId == showingAfter) _loadedConversationId = root;
            PanelProvider?.Invoke()?.ReloadHistory();
        }, durationMs: 8000);
    }

    private readonly HashSet<int> _sentPages = new();
    /// <summary>本次会话发送过的文献 → 发出去时的页数窗口。</summary>
    private readonly Dictionary<AskFile, (int From, int To)> _filePages = new();
    private readonly Dictionary<AskTurn, List<int>> _turnPages = new();
    private readonly Dictionary<AskImage, int> _imagePages = new();
    private readonly List<TurnView> _turnViews = new();
    private readonly List<AskTurn> _turns = new();
    /// <summary>
    /// Context waiting for the next send; Close clears these lists, and so does AddImageFile before
    /// it switches to standalone image mode.
    /// </summary>
    private readonly List<string> _pendingTexts = new();
    private readonly List<AskImage> _pendingImages = new();
    private readonly List<AskFile> _pendingFiles = new();
    private readonly HashSet<int> _pendingPages = new();
    private readonly List<TextBlock> _usageLabels = new();
    /// <summary>
    /// In-flight loads, each with its own cancellation source; Close and AddImageFile cancel them
    /// all and empty the list.
    /// </summary>
    private readonly List<PendingLoad> _loads = new();
    private int _mentionStart = -1;

    public AskAiComposer()
    {
        InitializeComponent();
        // Any resize recomputes the floating card's size; bubble widths are recomputed only when
        // the message area's width changes.
        SizeChanged += (_, _) =>
        {
            UpdateCardSize();
        };
        MessagesScroll.SizeChanged += (_, e) =>
        {
            if (e.WidthChanged) UpdateBubbleWidths();
        };
        // 命令预处理绑到 QuestionBox 而非 this
        CommandManager.AddPreviewExecutedHandler(QuestionBox, QuestionBox_PreviewExecuted);
        // Both preview handlers listen on QuestionBox.
        CommandManager.AddPreviewCanExecuteHandler(QuestionBox, QuestionBox_PreviewCanExecute);
    }

    /// <summary>
    /// Leaves standalone image mode and queues trimmed text. Empty text and exact duplicates are
    /// ignored, so adding "abc " twice keeps one "abc". The page goes into a set, so repeated pages
    /// collapse.
    /// </summary>
    public void AddSelectionText(string text, Point? origin = null, int? page = null)
    {
        _standalone = false;
        text = text?.Trim() ?? string.Empty;
        if (text.Length > 0 && !_pendingTexts.Contains(text)) _pendingTexts.Add(text);
        if (page is { } p) _pendingPages.Add(p);
        RefreshAttachments();
        Open(origin);
    }

    public void AddImage(byte[] png, string label, Point? origin = null, int? page = null, Rect? fromArea = null)
    {
        _standalone = false;
        AddImageCore(png, label, origin, page, fromArea);
    }

    private void AddImageCore(byte[] png, string label, Point? origin = null, int? page = null, Rect? fromArea = null)
    {
        // Null or empty bytes add no image, but the page is still recorded and the card still
        // opens.
        if (png != null && png.Length > 0) TryAddPendingImage(new AskImage(png, label));
        if (page is { } p) _pendingPages.Add(p);
        RefreshAttachments();
        // A source area is preferred; otherwise the origin point becomes a zero-size rect, which
        // the animation grows from at a fixed scale.
        Open(fromArea ?? (origin is { } o ? new Rect(o, new Size(0, 0)) : null));
    }

    /// <summary>笔记库「添加选中」一体化：读文件为图片附件（复用 TryAddPendingImage 的去重/压缩），
    /// 并按选图来源启用独立图片式。返回是否读到图片。</summary>
    public bool AddImageFile(string path)
    {
        // Returns false before touching any state when the file yields no image.
        var img = LoadImageFile(path);
        if (img == null) return false;
        // 添加图片前重置会话并终止未完成的加载
        ResetConversation();
        foreach (var l in _loads) l.Cts.Cancel();
        _loads.Clear();
        // 独立图片式：丢掉之前累积的文本选区/附件（那是另一种上下文模式）
        _pendingTexts.Clear(); _pendingImages.Clear(); _pendingFiles.Clear();
        _pendingPages.Clear();
        _standalone = true;
        // _standalone is set before this call and AddImageCore leaves it alone, whereas AddImage
        // would reset it to false.
        AddImageCore(img.Data, img.Label);
        return true;
    }

    public void Open(Point? origin = null)
    {
        Open(origin is { } o ? new Rect(o, new Size(0, 0)) : null);
    }

    public void Open(Rect? from)
    {
        // Applied first so _docked is current when choosing among the docked, minimized and
        // floating paths.
        ApplyRememberedDock();
        if (_docked)
        {
            Visibility = Visibility.Visible;
            // While maximized, the docked card is shown without raising ShowDockRequested.
            if (!_maximized) ShowDockRequested?.Invoke();
            UpdateModelText();
            RefreshAttachments();
            RefreshContinue();
            FocusInput();
            return;
        }
        if (_minimized)
        {
            Restore();
            UpdateModelText();
            RefreshAttachments();
            // 不动到达态：用户可能正读着旧回答，附件是预备下一问的
            return;
        }
        // Only a closed card resets its drag offset and animates in; an already-open card just
        // refreshes model text, attachments and focus.
        if (!IsOpen)
        {
            CardOffset.X = 0;
            CardOffset.Y = 0;
            Visibility = Visibility.Visible;
            UpdateCardSize();
            if (from is { } f) PlayOpenAnimation(f);
        }
        UpdateModelText();
        RefreshAttachments();
        RefreshContinue();
        FocusInput();
    }

    private void PlayOpenAnimation(Point origin)
    {
        PlayOpenAnimation(new Rect(origin, new Size(0, 0)));
    }

    /// <summary>入场动画：卡片从触发位置缩放平移到当前位置并淡入。
    /// from 为零尺寸时按固定比例从该点放大。</summary>
    private void PlayOpenAnimation(Rect from)
    {
        if (!DesignTokens.MotionEnabled) return;
        // Forces layout so the card's actual size is valid right after it becomes visible.
        UpdateLayout();
        // A card with no measured size cannot be scaled from, so it appears without animation.
        if (Card.ActualWidth <= 0 || Card.ActualHeight <= 0) return;

        // Card center in this control's coordinates: control center plus the current drag offset.
        var cardOrigin = new Point(ActualWidth / 2 + CardOffset.X, ActualHeight / 2 + CardOffset.Y);
        var start = new Point(from.X + from.Width / 2, from.Y + from.Height / 2) - cardOrigin;
        var hasOrigin = from.Width > 0 && from.Height > 0;

        // Starting scale is the source size relative to the card. A 100×50 area on a 500×400 card
        // gives 0.2 and 0.125; a 10×10 area clamps to 0.05; a zero-size source uses 0.12 for both
        // axes.
        var sx = hasOrigin ? Math.Clamp(from.Width / Card.ActualWidth, 0.05, 1) : 0.12;
        var sy = hasOrigin ? Math.Clamp(from.Height / Card.ActualHeight, 0.05, 1) : 0.12;
        var duration = hasOrigin ? DesignTokens.MotionIdle : DesignTokens.MotionSlow;
        var ease = DesignTokens.EaseOut;
        var opacity = hasOrigin ? 0.5 : 0.2;

        // 摆姿态前先清掉仍在保持的动画（如最小化留下的），再写本地值
        void Pose(double x, double y, double scaleX, double scaleY, double alpha)
        {
            CardAnim.BeginAnimation(TranslateTransform.XProperty, null);
            CardAnim.BeginAnimation(TranslateTransform.YProperty, null);
            CardScale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
            CardScale.BeginAnimation(ScaleTransform.ScaleYProperty, null);
            Card.BeginAnimation(OpacityProperty, null);
            CardAnim.X = x;
            CardAnim.Y = y;
            CardScale.ScaleX = scaleX;
            CardScale.ScaleY = scaleY;
            Card.Opacity = alpha;
        }

        // 先摆到起始姿态，下一帧再放入场动画
        Pose(start.X, start.Y, sx, sy, opacity);
        // Both animations start on the next frame, from the start pose already set, so the card
        // does not flash at full size first.
        DesignTokens.AfterNextFrame(() =>
        {
            // The final pose is written as local values first. Because the animations use
            // FillBehavior.Stop, the card falls back to this pose when they end.
            Pose(0, 0, 1, 1, 1);
            CardAnim.BeginAnimation(TranslateTransform.XProperty, new DoubleAnimation(start.X, 0, DesignTokens.Anim(duration), FillBehavior.Stop) { EasingFunction = ease });
            CardAnim.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(start.Y, 0, DesignTokens.Anim(duration), FillBehavior.Stop) { EasingFunction = ease });
            CardScale.BeginAnimation(ScaleTransform.ScaleXProperty, new DoubleAnimation(sx, 1, DesignTokens.Anim(duration), FillBehavior.Stop) { EasingFunction = ease });
            CardScale.BeginAnimation(ScaleTransform.ScaleYProperty, new DoubleAnimation(sy, 1, DesignTokens.Anim(duration), FillBehavior.Stop) { EasingFunction = ease });
            Card.BeginAnimation(OpacityProperty, new DoubleAnimation(opacity, 1, DesignTokens.Anim(duration), FillBehavior.Stop) { EasingFunction = ease });
        });
    }

    /// <summary>面板是否处于最小化（右上圆气泡）态；点气泡或 Alt+Q 复位。</summary>
    public bool IsMinimized => _minimized;

    private void MinimizeButton_Click(object sender, RoutedEventArgs e) => Minimize();

    /// <summary>Alt+Q：未打开/最小化 → 展开；已打开 → 最小化；停靠态直接打开。</summary>
    public void ToggleByShortcut()
    {
        // In docked mode the shortcut only opens and never minimizes.
        if (_docked) { Open(); return; }
        if (IsOpen && !_minimized) Minimize(); else Open();
    }

    private void MinimizedPill_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        // 气泡里的按钮自己处理点击，别冒泡触发展开
        if (e.OriginalSource is DependencyObject d && FindAncestor<Button>(d) != null) return;
        Open();
    }

    /// <summary>最小化：卡片从当前位置缩放平移飞进右上气泡并淡出；恢复动画 = 反向飞出。</summary>
    public void Minimize()
    {
        // 停靠态不做最小化
        if (!IsOpen || _minimized || _docked) return;
        // Minimizing always leaves maximized state first and closes any open mention popup.
        SetMaximized(false);
        CloseMention();
        _minimized = true;
        _unreadWhileMinimized = false;
        MinimizedPill.Visibility = Visibility.Visible;
        UpdatePillDot();

        // With motion off, or a card not yet measured, the card is hidden at once instead of
        // flying to the pill.
        if (!DesignTokens.MotionEnabled || Card.ActualWidth <= 0)
        {
            Card.Visibility = Visibility.Collapsed;
            return;
        }
        UpdateLayout();
        // 气泡中心 - 卡片中心
        var pillTop = MinimizedPill.TranslatePoint(
            new Point(MinimizedPill.ActualWidth / 2, MinimizedPill.ActualHeight / 2), this);
        // Offset from card center to pill center. With the pill at (900, 40), a 1000×800 control
        // and no drag offset, the card center is (500, 400) and delta is (400, -360).
        var delta = pillTop - new Point(ActualWidth / 2 + CardOffset.X,
                                        ActualHeight / 2 + CardOffset.Y);
        var duration = DesignTokens.MotionBase;
        var ease = DesignTokens.EaseIn;
        // These animations have no From value, so they start at the current values. They keep
        // their end values after finishing until Close or the next open pose clears them.
        DoubleAnimation To(double to) => new DoubleAnimation(to, DesignTokens.Anim(duration)) { EasingFunction = ease };
        var fade = To(0);
        // Checks _minimized again, so a restore during the fade does not end with a hidden card.
        fade.Completed += (_, _) => { if (_minimized) Card.Visibility = Visibility.Collapsed; };
        CardAnim.BeginAnimation(TranslateTransform.XProperty, To(delta.X));
        CardAnim.BeginAnimation(TranslateTransform.YProperty, To(delta.Y));
        CardScale.BeginAnimation(ScaleTransform.ScaleXProperty, To(0.12));
        CardScale.BeginAnimation(ScaleTransform.ScaleYProperty, To(0.12));
        Card.BeginAnimation(OpacityProperty, fade);
    }

    private void Restore()
    {
        if (!_minimized) return;
        // The pill center is read before the pill is collapsed and becomes the origin of the
        // reverse flight.
        var pill = MinimizedPill.TranslatePoint(
            new Point(MinimizedPill.ActualWidth / 2, MinimizedPill.ActualHeight / 2), this);
        _minimized = false;
        _unreadWhileMinimized = false;
        // 先换标志位，再切换两套可见态
        MinimizedPill.Visibility = Visibility.Collapsed;
        Card.Visibility = Visibility.Visible;
        UpdateCardSize();
        // A point origin means the fixed 0.12 scale, the same scale minimizing shrank the card to.
        PlayOpenAnimation(pill);
        MessagesScroll.ScrollToEnd();
        FocusInput();
    }

    /// <summary>气泡状态点：回答中 > 已回复未读 > 不显示。</summary>
    private void UpdatePillDot()
    {
        // Dot priority: a running request wins over an unread reply; otherwise the dot is hidden.
        if (!_minimized) return;
        if (_cts != null)
        {
            MinimizedPillDot.SetResourceReference(Shape.FillProperty, "SecondaryTextColor");
            MinimizedPillDot.Visibility = Visibility.Visible;
            MinimizedPillBody.ToolTip = Loc.T("AI 正在回答，点击或按 Alt+Q 展开");
        }
        else if (_unreadWhileMinimized)
        {
            MinimizedPillDot.SetResourceReference(Shape.FillProperty, "AccentColor");
            MinimizedPillDot.Visibility = Visibility.Visible;
            MinimizedPillBody.ToolTip = Loc.T("AI 已回复，点击或按 Alt+Q 展开查看");
        }
        else
        {
            MinimizedPillDot.Visibility = Visibility.Collapsed;
            MinimizedPillBody.ToolTip = Loc.T("展开问 AI 对话（Alt+Q）");
        }
    }

    /// <summary>
    /// Starts with d itself. It walks visual parents for Visual nodes and logical parents
    /// otherwise, so clicks on text elements that are not Visuals still reach their Button.
    /// </summary>
    private static T? FindAncestor<T>(DependencyObject? d) where T : DependencyObject
    {
        for (; d != null; d = d is System.Windows.Media.Visual
                 ? System.Windows.Media.VisualTreeHelper.GetParent(d)
                 : System.Windows.LogicalTreeHelper.GetParent(d))
            if (d is T t) return t;
        return null;
    }

    public event EventHandler? Closed;
    /// <summary>发送后等待 AI 回复的状态变化。</summary>
    public event Action<bool>? WaitingChanged;

    /// <summary>
    /// Based on Visibility alone; a docked composer stays Visible after Close, so IsOpen remains
    /// true there.
    /// </summary>
    public bool IsOpen => Visibility == Visibility.Visible;

    public void Close()
    {
        if (!IsOpen) return;
        // 最小化态下关闭：先把卡片换回来
        if (_minimized)
        {
            _minimized = false;
            MinimizedPill.Visibility = Visibility.Collapsed;
            Card.Visibility = Visibility.Visible;
            // Clears the animations held by minimizing so the restored card is not left shrunk,
            // offset or transparent.
            CardAnim.BeginAnimation(TranslateTransform.XProperty, null);
            CardAnim.BeginAnimation(TranslateTransform.YProperty, null);
            CardScale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
            CardScale.BeginAnimation(ScaleTransform.ScaleYProperty, null);
            Card.BeginAnimation(OpacityProperty, null);
        }
        SetMaximized(false);
        _loadedConversationId = null; // 关闭后下次打开是新会话，不显示 continue
        _standalone = false;
        CancelCurrent(true);
        foreach (var load in _loads) load.Cts.Cancel();
        _loads.Clear();
        CloseMention();
        _turns.Clear();
        _pendingTexts.Clear();
        _pendingImages.Clear();
        _pendingFiles.Clear();
        _pendingPages.Clear();
        MessagesPanel.Children.Clear();
        _usageLabels.Clear();
        _turnViews.Clear();
        MessagesScroll.Visibility = Visibility.Collapsed;
        NewChatButton.Visibility = Visibility.Collapsed;
        // NaN lets the card size itself to its content again.
        Card.Height = double.NaN;
        QuestionBox.Text = string.Empty;
        RefreshAttachments();
        // 停靠态关闭 = 清状态不收起，留在停靠位
        Visibility = _docked ? Visibility.Visible : Visibility.Collapsed;
        RefreshContinue();
        // Raised in docked mode too, even though the composer stays visible there.
        Closed?.Invoke(this, EventArgs.Empty);
    }

    private void FocusInput()
    {
        // Deferred to Input priority, then the caret goes to the end of any existing text.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            QuestionBox.Focus();
            QuestionBox.CaretIndex = QuestionBox.Text.Length;
        }), System.Windows.Threading.DispatcherPriority.Input);
    }

    private void UpdateCardSize()
    {
        // Skipped until the control has a real size; the input placement and continue width are
        // only refreshed after this check.
        if (ActualWidth <= 0 || ActualHeight <= 0) return;
        UpdateInputPlacement();
        UpdateContinueWidth();
        if (_maximized || _docked)
        {
            // Maximized or docked sizing is left entirely to layout.
            Card.Width = double.NaN; // 最大化/停靠：尺寸交给布局
            Card.Height = double.NaN;
            Card.MaxHeight = double.PositiveInfinity;
            return;
        }

        // The floating width stays between 260 and 640 with a 16 px margin each side. At
        // ActualWidth 500 the card is 468; at 1200 it is 640; at 250 it is 260.
        Card.Width = Math.Max(260, Math.Min(640, ActualWidth - 32));
        Card.MaxHeight = Math.Max(200, ActualHeight - 32);
        // With messages showing, height is 45% of the control, at least 360 and at most MaxHeight:
        // ActualHeight 1000 gives 450 and 800 gives 360. With no messages, the card fits the input
        // alone.
        Card.Height = MessagesScroll.Visibility == Visibility.Visible
            ? Math.Min(Card.MaxHeight, Math.Max(360, ActualHeight * 0.45))
            : double.NaN;
        ClampOffset();
    }

    /// <summary>是否处于最大化态。</summary>
    public bool IsMaximized => _maximized;

    /// <summary>最大化态切换后触发。</summary>
    public event EventHandler? MaximizedChanged;

    /// <summary>手动切换最大化。</summary>
    private void MaximizeButton_Click(object sender, RoutedEventArgs e) => SetMaximized(!_maximized);

    /// <summary>无论当前什么状态都退出最大化，固定 false，不是 toggle。</summary>
    public void ExitMaximized() => SetMaximized(false);

    private void SetMaximized(bool maximized)
    {
        // Repeated calls with the same value do nothing, so ExitMaximized is cheap when not
        // maximized.
        if (_maximized == maximized) return;
        _maximized = maximized;
        // The drag offset is dropped both ways, so leaving maximized re-centers the card.
        CardOffset.X = 0; CardOffset.Y = 0;
        ApplyChrome();
        // 最大化下历史面板占左栏固定宽度；消息区/输入框放宽但有上限
        HistoryColumn.Width = maximized ? new GridLength(260) : new GridLength(0);
        HistoryPane.Visibility = maximized ? Visibility.Visible : Visibility.Collapsed;
        MessagesPanel.MaxWidth = maximized ? MaxContentWidth : double.PositiveInfinity;
        InputBorder.MaxWidth = maximized ? 800 : double.PositiveInfinity;
        // 非最大化且已有消息时显示 New chat
        NewChatButton.Visibility = !maximized && MessagesPanel.Children.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        if (maximized) ReloadHistory();
        PlaceScopeTabs();
        RefreshContinue();
        MaximizedChanged?.Invoke(this, EventArgs.Empty);
        // 布局完成后再刷一次尺寸和气泡宽度
        Dispatcher.BeginInvoke(() => { UpdateCardSize(); UpdateBubbleWidths(); },
            System.Windows.Threading.DispatcherPriority.Loaded);
        FocusInput();
    }
}
