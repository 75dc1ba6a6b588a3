/*
 * Displays a PDF outline in a TreeView side panel and lets the user filter it, jump to entries and
 * edit it. The PdfOutlineNode list in _tree is the single source of truth: every edit mutates that
 * list in place, then CommitEdit rebuilds a fresh view-model tree (_roots for binding, _flat as a
 * pre-order list) and raises OutlineEdited. The host reports visible-page changes through
 * SyncCurrentPage; a background timer throttles these, then highlights the last entry whose page
 * is not past the visible page, unless a recent click target is still being held. Selection,
 * highlight and drag state are view-model references that every Rebuild throws away, so they are
 * re-found afterwards by node identity.
 */
using PdfAnnotator.Localization;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace PdfAnnotator
{
    /// <summary>
    /// 侧栏「大纲」面板:显示 PDF 大纲,支持过滤、编辑(重命名/新增/删除/改级/固定位置/拖放)、
    /// "当前书签"高亮和一键生成大纲。
    ///
    /// 数据模型说明:大纲的"真值"是 <see cref="CurrentTree"/>(由 DocumentOutlineService 算出的 PdfOutlineNode 列表)。
    /// 面板内部另建一棵 OutlineItemViewModel 树专门喂给 TreeView —— 这样重命名、展开状态等 UI 状态就不会污染真值,
    /// 也不会因为过滤而丢数据。任何编辑都会"提交":改真值 → 从真值重建 VM 树 → 触发 OutlineEdited 让宿主写回文档。
    /// </summary>
    public partial class OutlinePanel : UserControl
    {
        /// <summary>单击/回车一条书签时触发,宿主把视图滚到 Node.PageIndex + Node.YFraction。</summary>
        public event EventHandler<PdfOutlineNode> NavigateRequested;

        /// <summary>大纲被编辑(增删改/排序)后触发,宿主应把 <see cref="CurrentTree"/> 写回 PDF 并置脏。</summary>
        public event EventHandler OutlineEdited;

        /// <summary>用户点了右上角菜单的"恢复原始大纲",宿主应用文档的原始大纲重置本 panel(SetOutline 会清掉 IsCustom 状态)。</summary>
        public event EventHandler RestoreOriginalRequested;

        /// <summary>"一键生成大纲"被点击,宿主负责跑批量生成服务再用 ReplaceTree 灌回来。</summary>
        public event EventHandler AutoGenerateRequested;

        /// <summary>
        /// "新增书签"取当前上下文的回调,无文档或拿不到页信息时返回 null。宿主一般取当前选区
        /// (取不到就退回当前页顶部);返回值里的文字只用于给新书签起默认名字 —— 锚点永远是页里的真实位置。
        /// </summary>
        public Func<OutlineInsertContext> InsertContextProvider { get; set; }

        /// <summary>当前生效的大纲树(与 TreeView 里显示的一致)。只读快照,不要去改里面的节点。</summary>
        public IReadOnlyList<PdfOutlineNode> CurrentTree => _tree;

        /// <summary>当前显示的是不是用户自定义过的版本(决定要不要暴露"恢复原始"、要不要显示脏标记)。</summary>
        public bool IsCustom { get; private set; }

        /// <summary>是否有大纲可显示。</summary>
        public bool HasOutline => _tree.Count > 0;

        /// <summary>是否允许编辑大纲;变化时刷新菜单和空白态。</summary>
        public bool CanEdit
        {
            get => _canEdit;
            set
            {
                // There is no equality check, so assigning the same value still refreshes the
                // header menu and the empty-state panel; the empty-state hint text and its action
                // buttons both depend on _canEdit.
                _canEdit = value;
                UpdateEditUi();
                UpdateEmptyState();
            }
        }

        // ============================ 字段 ============================

        private readonly ObservableCollection<OutlineItemViewModel> _roots = new ObservableCollection<OutlineItemViewModel>();
        /// <summary>
        /// Not readonly because SetOutline and ReplaceTree swap in a whole new list. For top-level
        /// nodes SiblingsOf returns this list itself, so inserts and removals on it change the
        /// truth directly.
        /// </summary>
        private List<PdfOutlineNode> _tree = new List<PdfOutlineNode>();
        /// <summary>
        /// Holds only entries that survived the current filter, parent before children.
        /// DoSyncCurrentPage scans it in this order and stops at the first entry whose page is past
        /// the current one.
        /// </summary>
        private readonly List<OutlineItemViewModel> _flat = new List<OutlineItemViewModel>();   // 可见条目按前序排好,供"当前页高亮"扫描用

        /// <summary>
        /// Set by DoSyncCurrentPage and Navigate; its page lets a sync for the same page keep it,
        /// so a user-picked entry is not replaced by another entry on that page.
        /// </summary>
        private OutlineItemViewModel _highlighted;     // 当前高亮(跟随视图)的那条
        private OutlineItemViewModel _selectedVm;      // 键盘操作的"当前节点"(单选,和选中态无关)
        private readonly DispatcherTimer _syncTimer;   // 翻页高亮有节流:密集翻页时只算最后一页
        /// <summary>
        /// Both use -1 for "none". Resetting _lastSyncedPage to -1 forces the next SyncCurrentPage
        /// to recompute even when the page has not changed, which is needed after a rebuild drops
        /// the old highlight.
        /// </summary>
        private int _pendingSyncPage = -1;
        private int _lastSyncedPage = -1;
        private OutlineItemViewModel _navTarget;       // 刚才点击/回车跳去的那条:高亮/选中以它为准,直到视图真到了再恢复随视图同步
        /// <summary>
        /// Paired with _navTarget; compared against NavTargetHold to decide whether the click
        /// target still overrides page-driven highlighting.
        /// </summary>
        private DateTime _navTargetSetAt;
        private string _filter;                        // 搜索过滤词,null = 不过滤
        private bool _canEdit;
        /// <summary>
        /// Position relative to this panel, recorded on mouse-down and compared on mouse-move
        /// against the system drag thresholds.
        /// </summary>
        private Point _dragStart;
        private OutlineItemViewModel _dragCandidate;   // PreviewMouseDown 命中的可拖条目,MouseMove 越到拖拽阈值才真正发起拖拽
        private OutlineItemViewModel _dropTarget;      // 当前拖拽悬停对象,用于清空上一帧的插入指示线 / 高亮框

        public OutlinePanel()
        {
            InitializeComponent();
            // Bound once; Rebuild clears and refills this same collection instead of assigning a
            // new one, so the binding never has to be redone.
            OutlineTree.ItemsSource = _roots;

            _syncTimer = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromMilliseconds(120) };
            // The tick stops the timer, so it fires once per burst, and it reads _pendingSyncPage
            // at fire time. Example: calls for pages 3, 4 and 5 arriving 50 ms apart restart the
            // timer each time, so only page 5 is processed, 120 ms after its call.
            _syncTimer.Tick += (_, _) => { _syncTimer.Stop(); DoSyncCurrentPage(_pendingSyncPage); };

            // _canEdit is still false and IsCustom false here, so the header menu button starts
            // disabled and the edited banner hidden.
            UpdateEditUi();
        }

        /// <summary>
        /// 点击/回车跳转后"当前页"会临时和跳转目标对不上(视图要滚动动画、目标页还没被翻到屏上),
        /// 这段时间里若按页理 SyncCurrentPage 会把高亮/选中又跳回上一条。保持时间内
        /// 高亮与选中一律以跳转目标为准;视图一旦真的到了目标页(或超时)就恢复随视图同步。
        /// </summary>
        private static readonly TimeSpan NavTargetHold = TimeSpan.FromSeconds(3);

        // ============================ 对外接口 ============================

        /// <summary>以一棵外部大纲树刷新面板(宿主文档加载 / 重载时调用)。</summary>
        /// <param name="outline">原始大纲;null = 无大纲。方法内部会克隆,避免调用方持有的对象被面板间接改到。</param>
        /// <param name="isCustom">新树是不是用户定制版。</param>
        public void SetOutline(IReadOnlyList<PdfOutlineNode> outline, bool isCustom = false)
        {
            // A null outline becomes an empty list, so _tree is never null and HasOutline and the
            // empty state work without null checks.
            _tree = outline != null ? PdfOutlineNode.CloneTree(outline) : new List<PdfOutlineNode>();
            IsCustom = isCustom;
            _lastSyncedPage = -1;
            // Runs before the rebuild below because it reads IsCustom and _tree.Count, both
            // already replaced. Either branch that follows leads to exactly one rebuild: clearing
            // the box rebuilds through FilterTextBox_TextChanged.
            UpdateEditUi();
            // 若搜索框里还留着旧的搜索词,清掉 —— 只在确实变了时才触发 TextChanged,否则直接重建
            if (FilterTextBox.Text.Length > 0) FilterTextBox.Text = string.Empty;
            else { _filter = null; Rebuild(collapseAll: false); }
        }

        /// <summary>清空面板。</summary>
        public void Clear()
        {
            // SetOutline(null) also resets IsCustom to false, which disables the restore menu item
            // and hides the edited banner.
            SetOutline(null);
        }

        /// <summary>整棵替换为一份新生成的大纲,视为用户自定义。</summary>
        public void ReplaceTree(List<PdfOutlineNode> tree)
        {
            // Stores the caller's list itself, not a clone, so later edits in this panel mutate
            // that same list in place.
            _tree = tree;
            IsCustom = true;
            _lastSyncedPage = -1;
            Rebuild(collapseAll: false);
            UpdateEditUi();
            // Unlike SetOutline, this raises OutlineEdited at once, so the host can write the
            // generated outline back straight away.
            OutlineEdited?.Invoke(this, EventArgs.Empty);
        }

        // ============================ 当前页高亮 ============================

        /// <summary>当前可见页变了:登记目标页,稍后按节拍去高亮"最后一条页码 ≤ 该页"的书签。</summary>
        public void SyncCurrentPage(int pageIndex)
        {
            // Negative pages are ignored, and so is an empty _flat, whether there is no outline or
            // the filter matched nothing.
            if (pageIndex < 0 || _flat.Count == 0) return;
            // A page equal to the last synced one cancels any pending tick. Example: scrolling 5 →
            // 6 → 5 within 120 ms drops the pending page 6 and keeps the page-5 highlight.
            if (pageIndex == _lastSyncedPage) { _syncTimer.Stop(); return; }
            _pendingSyncPage = pageIndex;
            _syncTimer.Stop();
            _syncTimer.Start();
        }

        private void DoSyncCurrentPage(int pageIndex)
        {
            // Checked again because a Rebuild or Navigate may have run between scheduling and the
            // tick.
            if (pageIndex < 0 || _flat.Count == 0) return;
            if (pageIndex == _lastSyncedPage) return;
            // 正在改名时别动 IsSelected:焦点一抢走编辑框就提交了,警告框关掉后焦点一恢复又会触发这里
            if (_flat.Any(v => v.IsEditing)) return;

            // While the hold lasts, only the target's own page ends it: that page is recorded as
            // synced and the hold is cleared without touching the highlight Navigate already set.
            // Any other page is ignored and not recorded, so it can be evaluated again later. Once
            // the hold has expired it is dropped and normal syncing continues below.
            if (_navTarget != null)
            {
                if (DateTime.Now - _navTargetSetAt < NavTargetHold)
                {
                    if (pageIndex != _navTarget.PageIndex) return;
                    _lastSyncedPage = pageIndex;
                    _navTarget = null;
                    return;
                }
                else
                {
                    _navTarget = null;
                }
            }

            // Keeps the current highlight if it already sits on this page, so among several
            // entries on one page the one the user picked stays highlighted.
            if (_highlighted != null && _highlighted.PageIndex == pageIndex) { _lastSyncedPage = pageIndex; return; }

            // The scan picks the last entry whose page is at or before the current page. Example:
            // flat pages [0, 2, 2, 5] with page 3 chosen picks the third entry (the last with page
            // 2); page 0 picks the first. If the first entry is on page 1 and the page is 0,
            // nothing is chosen and the highlight stays.
            _lastSyncedPage = pageIndex;
            OutlineItemViewModel chosen = null;
            foreach (var vm in _flat)
            {
                // Entries with a negative page index are skipped rather than ending the scan.
                if (vm.PageIndex < 0) continue;
                if (vm.PageIndex > pageIndex) break;
                chosen = vm;
            }
            // Returns without changing anything when no entry qualifies or the choice is already
            // highlighted.
            if (chosen == null || ReferenceEquals(chosen, _highlighted)) return;
            _highlighted = chosen;
            Highlight(chosen);
        }

        /// <summary>高亮一条:选中 + 滚动到可见 + 自动展开它到根的祖先链。</summary>
        private void Highlight(OutlineItemViewModel target)
        {
            // Select runs first so the model is marked selected even if no container can be
            // realized. Failures from container generation are logged and swallowed, so a page
            // sync or an edit never throws out of here.
            try
            {
                // 折叠着的祖先需要先真实化出来,BringIntoView 才有裁剪目标。
                Select(target);
                RealizeContainer(target)?.BringIntoView();
            }
            catch (Exception ex)
            {
                Logger.Log("[大纲] 高亮当前条目失败: " + ex.Message);
            }
        }

        /// <summary>选中态只用于卡片着色;真正的"当前节点"锚点由 _selectedVm 承载,和上一条的选中状态无关。</summary>
        private void Select(OutlineItemViewModel vm)
        {
            // Clears the flag on the previous current node only when it differs, so calling Select
            // again with the same vm just sets IsSelected again.
            if (_selectedVm != null && !ReferenceEquals(_selectedVm, vm)) _selectedVm.IsSelected = false;
            _selectedVm = vm;
            vm.IsSelected = true;
        }

        private void OutlineTree_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            // 点击/回车导航也会选中并滚动到那条:把它当成"当前节点",键盘编辑(升级/移动/删除)才能作用到它。
            // 选中态切换(IsSelected 绑定把上一条的蓝框也抹掉了)不影响 _selectedVm —— 那一直是本面板自己定的"当前节点"。
            if (e.NewValue is OutlineItemViewModel v) Select(v);
        }

        private void OutlineTree_ItemExpandedChanged(object sender, RoutedEventArgs e)
        {
            // Expanded/Collapsed events bubble up through the enclosing items, so OriginalSource
            // is used to update only the item that actually toggled. Copying the state into the vm
            // lets CommitEdit's snapshot keep branches the user opened by hand.
            if (e.OriginalSource is TreeViewItem tvi && tvi.DataContext is OutlineItemViewModel vm)
                vm.IsExpanded = tvi.IsExpanded;
        }

        /// <summary>自顶向下逐级物化容器,直到目标条目可见;找不到就返回 null。</summary>
        private TreeViewItem RealizeContainer(OutlineItemViewModel target)
        {
            var chain = new List<OutlineItemViewModel>();
            // Walks Parent links and inserts each one at the front, giving a root-to-target chain;
            // target C under B under A gives [A, B, C].
            for (OutlineItemViewModel x = target; x != null; x = x.Parent) chain.Insert(0, x);

            ItemsControl host = OutlineTree;
            TreeViewItem container = null;
            foreach (var vm in chain)
            {
                // Each level is looked up inside the container found for the previous level; if
                // any level cannot be generated the whole lookup returns null.
                container = GetContainer(host, vm);
                if (container == null) return null;
                // 途中的祖先必须先展开,下一轮才能物化出它的子容器
                if (!ReferenceEquals(vm, target) && !container.IsExpanded)
                {
                    // The model is updated along with the container, so a later CommitEdit
                    // snapshot records this ancestor as expanded.
                    vm.IsExpanded = true;
                    container.IsExpanded = true;
                }
                host = container;
            }
            return container;
        }

        /// <summary>
        /// 拿条目对应的容器:TreeView 虚拟化下容器可能还没生成,
        /// 这时让虚拟化面板先把该索引滚进视图,再按索引取容器。
        /// </summary>
        private static TreeViewItem GetContainer(ItemsControl host, object item)
        {
            // The fast path: the container already exists because the item is on screen or was
            // generated earlier.
            if (host.ItemContainerGenerator.ContainerFromItem(item) is TreeViewItem existing) return existing;
            int index = host.Items.IndexOf(item);
            // The item is not among this host's items, for example after the filter removed it.
            if (index < 0) return null;
            var vsp = FindDescendant<VirtualizingStackPanel>(host);   // 子级 StackPanel 在缩进 Grid 里,第一级后都要递归找
            if (vsp == null)
            {
                // The items panel may not exist until the template has been applied, so a forced
                // layout pass gets one more chance before giving up.
                host.UpdateLayout();
                vsp = FindDescendant<VirtualizingStackPanel>(host);
                if (vsp == null) return null;
            }
            // Scrolls the index into the virtualized panel so a container is generated for it;
            // ContainerFromIndex can still return null if that did not happen.
            vsp.BringIndexIntoViewPublic(index);
            return host.ItemContainerGenerator.ContainerFromIndex(index) as TreeViewItem;
        }

        private static T FindDescendant<T>(DependencyObject root) where T : DependencyObject
        {
            // Depth-first: each child is tested, then searched inside, before later siblings are
            // checked; returns the first match or null.
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(root); i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(root, i);
                if (child is T t) return t;
                T deep = FindDescendant<T>(child);
                if (deep != null) return deep;
            }
            return default;
        }

        // ============================ 重建 VM 树 ============================

        /// <param name="keepExpanded">要保持展开的节点;为 null 时应用默认展开策略</param>
        private void Rebuild(bool collapseAll, HashSet<PdfOutlineNode> keepExpanded = null)
        {
            // The old view models are discarded, so references to them are dropped and rebuilt
            // state must be re-found by node.
            _roots.Clear();
            _flat.Clear();
            _highlighted = null;
            _selectedVm = null;

            var built = BuildLevel(_tree, null, _filter);
            foreach (var v in built) _roots.Add(v);
            Flatten(built, _flat);

            // With collapseAll every expansion step below is skipped, and the new view models keep
            // whatever IsExpanded they were constructed with.
            if (!collapseAll)
            {
                if (!string.IsNullOrEmpty(_filter))
                {
                    // 过滤时强制全展开,否则命中却藏在折叠分支里就显示不出来了
                    foreach (var v in _flat) v.IsExpanded = true;
                }
                else if (keepExpanded != null)
                {
                    // Keyed by PdfOutlineNode because node objects outlive rebuilds and view
                    // models do not.
                    foreach (var v in _flat) v.IsExpanded = keepExpanded.Contains(v.Node);
                }
                else
                {
                    ApplyDefaultExpansion(built);
                }
            }
            UpdateEmptyState();
        }

        private void UpdateEmptyState()
        {
            // empty can be true while _tree has nodes, when the filter matched nothing; that case
            // shows the "no matching entries" hint instead of the no-outline text.
            bool empty = _roots.Count == 0;
            // 没有大纲且可编辑时,空白态里直接给出「一键生成」和「新增书签」入口
            bool noOutline = _tree.Count == 0;
            EmptyHint.Text = noOutline
                ? (_canEdit ? Loc.T("本文档没有大纲") : Loc.T("打开一个 PDF 后，这里显示它的大纲"))
                : Loc.T("没有匹配的大纲条目");
            // The generate and add actions are shown only when the document has no outline at all
            // and editing is allowed.
            bool showActions = noOutline && _canEdit;
            EmptySubHint.Visibility = showActions ? Visibility.Visible : Visibility.Collapsed;
            EmptyActions.Visibility = showActions ? Visibility.Visible : Visibility.Collapsed;
            EmptyPanel.Visibility = empty ? Visibility.Visible : Visibility.Collapsed;
            OutlineTree.Visibility = empty ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>按 filter 过滤(大小写不敏感、子串匹配);无命中的分支整支剪掉,命中条目保留其祖先链以继续可见。</summary>
        private List<OutlineItemViewModel> BuildLevel(IReadOnlyList<PdfOutlineNode> nodes, OutlineItemViewModel parent, string filter)
        {
            var result = new List<OutlineItemViewModel>();
            foreach (var n in nodes)
            {
                var vm = new OutlineItemViewModel(n, parent);
                // Children are built before deciding on the parent, so a parent is kept if it
                // matches or if any descendant does. A matching parent still shows only matching
                // descendants. Example: with filter "intro", "Chapter 1" containing "Introduction"
                // and "Methods" is kept with just "Introduction".
                var kidsVms = BuildLevel(n.Children, vm, filter);
                bool selfMatch = string.IsNullOrEmpty(filter)
                                 || n.Title.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0;
                if (selfMatch || kidsVms.Count > 0)
                {
                    foreach (var c in kidsVms) vm.Children.Add(c);
                    result.Add(vm);
                }
            }
            return result;
        }

        private static void Flatten(IEnumerable<OutlineItemViewModel> items, List<OutlineItemViewModel> target)
        {
            foreach (var vm in items)
            {
                // Pre-order: each parent is added before its children, which matches the
                // top-to-bottom order of the tree.
                target.Add(vm);
                Flatten(vm.Children, target);
            }
        }

        /// <summary>
        /// 默认展开:自顶向下逐级展开,直到再展开一级会让可见条目超过 60 条为止,
        /// 免得标题数量巨大的文档一上来就被撑满。
        /// </summary>
        private void ApplyDefaultExpansion(List<OutlineItemViewModel> roots)
        {
            // The whole next level is counted before anything is expanded. Example: 5 roots with
            // 10 children each, and 3 grandchildren under each child: 5 + 50 = 55 ≤ 60, so the
            // roots expand; 55 + 150 > 60, so the chapters stay collapsed.
            List<OutlineItemViewModel> level = roots;
            int accumulated = roots.Count;
            while (level.Count > 0)
            {
                var next = new List<OutlineItemViewModel>();
                foreach (var v in level) next.AddRange(v.Children);
                if (next.Count == 0 || accumulated + next.Count > 60) break;
                foreach (var v in level)
                    if (v.Children.Count > 0) v.IsExpanded = true;
                accumulated += next.Count;
                level = next;
            }
        }

        // ============================ 导航 ============================

        private void Navigate(OutlineItemViewModel vm)
        {
            // Entries that cannot navigate do nothing here, not even a highlight change.
            if (!vm.Node.CanNavigate) return;
            _highlighted = vm;
            // Makes a later SyncCurrentPage for the target page return early instead of
            // re-scanning.
            _lastSyncedPage = vm.PageIndex;   // 主动跳转后目标页视为已同步
            _navTarget = vm;
            _navTargetSetAt = DateTime.Now;
            NavigateRequested?.Invoke(this, vm.Node);
        }

        private void OutlineTree_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Navigation is done on left-button release in the preview phase, after walking up
            // from the clicked element to see what was hit.
            if (!(e.OriginalSource is DependencyObject src)) return;
            // 展开切换按钮、改名框、行尾的「⋮」菜单按钮都不触发导航
            if (FindAncestor<ToggleButton>(src) != null) return;
            if (FindAncestor<TextBox>(src) != null) return;
            if (FindAncestor<Button>(src) != null) return;
            // The clicked row's view model is found through its TreeViewItem's DataContext, not
            // through the TreeView's selection.
            if (FindAncestor<TreeViewItem>(src)?.DataContext is OutlineItemViewModel vm) Navigate(vm);
        }

        private void OutlineTree_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.OriginalSource is TextBox) return;        // 改名框里回车只是提交改名,不要顺势跳页
            // Enter and Space act on _selectedVm, which is the node last selected by click,
            // keyboard or an edit.
            if (e.Key != Key.Enter && e.Key != Key.Space) return;
            if (_selectedVm is OutlineItemViewModel vm)
            {
                Navigate(vm);
                e.Handled = true;
            }
        }

        /// <summary>键盘编辑:Tab 缩进、Shift+Tab 取消缩进,Ctrl+↑/↓ 同级移动,Delete 删除,F2 改名。</summary>
        private void OutlineTree_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Editing keys are taken in the preview phase so the TreeView's own handling of Tab
            // and the arrow keys does not run first.
            if (e.OriginalSource is TextBox) return;
            if (!_canEdit) return;
            OutlineItemViewModel vm = _selectedVm;
            if (vm == null) return;
            bool ctrl = (Keyboard.Modifiers & ModifierKeys.Control) != 0;
            bool shift = (Keyboard.Modifiers & ModifierKeys.Shift) != 0;
            switch (e.Key)
            {
                // Tab is always marked handled, even when indenting or outdenting has no effect,
                // so focus never leaves the tree.
                case Key.Tab:
                    if (shift) Outdent(vm);
                    else Indent(vm);
                    e.Handled = true;
                    break;
                // Only Ctrl+Up and Ctrl+Down are taken here; plain arrows fall through to the
                // TreeView's normal navigation.
                case Key.Up when ctrl:
                    MoveSibling(vm, -1);
                    e.Handled = true;
                    break;
                case Key.Down when ctrl:
                    MoveSibling(vm, 1);
                    e.Handled = true;
                    break;
                case Key.Delete:
                    DeleteNode(vm);
                    e.Handled = true;
                    break;
                case Key.F2:
                    BeginRename(vm);
                    e.Handled = true;
                    break;
            }
        }

        /// <summary>沿可视树(非可视元素走逻辑树)向上找第一个指定类型的祖先,含自身。</summary>
        private static T FindAncestor<T>(DependencyObject start) where T : DependencyObject
        {
            DependencyObject current = start;
            while (current != null)
            {
                if (current is T match) return match;
                // Visual and Visual3D parents come from VisualTreeHelper. FrameworkContentElement
                // items such as text runs are not visuals, and VisualTreeHelper.GetParent throws
                // for non-visuals, so those use Parent or the logical tree instead.
                if (current is Visual || current is System.Windows.Media.Media3D.Visual3D)
                    current = VisualTreeHelper.GetParent(current);
                else if (current is FrameworkContentElement fce)
                    current = fce.Parent;
                else
                    current = LogicalTreeHelper.GetParent(current);
            }
            return default;
        }

        // ============================ 编辑 · 搜索 ============================

        /// <summary>搜索词变了就按新的过滤词重建。</summary>
        private void FilterTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Whitespace-only input counts as no filter. Resetting _lastSyncedPage lets the next
            // page sync highlight an entry in the rebuilt list.
            string text = FilterTextBox.Text.Trim();
            _filter = text.Length == 0 ? null : text;
            _lastSyncedPage = -1;
            Rebuild(collapseAll: false);
        }

        private void CollapseAll_Click(object sender, RoutedEventArgs e)
        {
            // Collapsing rebuilds from scratch, which also drops the highlight; resetting the
            // synced page allows it to be restored on the next sync.
            _lastSyncedPage = -1;
            Rebuild(collapseAll: true);
        }

        private void UpdateEditUi()
        {
            MoreButton.IsEnabled = _canEdit;
            // Restore only makes sense for a customized outline, and clear only when there are
            // nodes to delete.
            RestoreMenuItem.IsEnabled = IsCustom;
            ClearMenuItem.IsEnabled = _tree.Count > 0;
            EditedBanner.Visibility = IsCustom ? Visibility.Visible : Visibility.Collapsed;
        }

        // ============================ 编辑 · 提交 ============================

        /// <summary>
        /// 编辑统一出口:记下展开状态 → 改真值已由调用方完成 → 重建 VM 树 → 标自定义 → 通知宿主写回。
        /// 重建会冲掉所有 VM 状态(选中/展开/改名),所以先把展开集合存好再恢复,再把被操作的那条重新选中
        /// (用户的当前节点不能因为一次编辑飘走)。
        /// </summary>
        private void CommitEdit(PdfOutlineNode select, bool expandParents = true)
        {
            // Only visible view models are captured. While a filter is active, Rebuild expands
            // everything and ignores this set.
            var keepExpanded = new HashSet<PdfOutlineNode>(_flat.Where(v => v.IsExpanded).Select(v => v.Node));
            if (select != null && expandParents)
                foreach (var a in Ancestors(select)) keepExpanded.Add(a);   // 新增/移动后别让它的父级折着看不到
            // Any committed edit, including a simple rename, marks the outline as customized,
            // which enables restore and shows the edited banner.
            IsCustom = true;
            Rebuild(collapseAll: false, keepExpanded: keepExpanded);
            UpdateEditUi();
            if (select != null)
            {
                // Re-found by node identity in the rebuilt list; if the filter now hides that
                // node, nothing is selected.
                var vm = _flat.FirstOrDefault(v => ReferenceEquals(v.Node, select));
                if (vm != null) Highlight(vm);
            }
            OutlineEdited?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>node 所在的兄弟列表(含它自己),就地改可直接反映在真值里。</summary>
        private List<PdfOutlineNode> SiblingsOf(PdfOutlineNode node)
        {
            // Root-level nodes have no parent and use _tree itself; a node found nowhere in the
            // tree also gets _tree.
            return FindParent(_tree, node)?.Children ?? _tree;
        }

        /// <summary>
        /// Depth-first search by reference; each call may visit the whole tree, and Ancestors
        /// repeats it once per level.
        /// </summary>
        private static PdfOutlineNode FindParent(List<PdfOutlineNode> nodes, PdfOutlineNode target)
        {
            foreach (var n in nodes)
            {
                if (n.Children.Any(c => ReferenceEquals(c, target))) return n;
                var found = FindParent(n.Children, target);
                if (found != null) return found;
            }
            return null;
        }

        private IEnumerable<PdfOutlineNode> Ancestors(PdfOutlineNode node)
        {
            // Ancestors are listed from the nearest parent up to the root.
            var list = new List<PdfOutlineNode>();
            var p = FindParent(_tree, node);
            while (p != null)
            {
                list.Add(p);
                p = FindParent(_tree, p);
            }
            return list;
        }

        private static bool IsDescendantOf(PdfOutlineNode node, PdfOutlineNode ancestor)
        {
            // Strict: a node is not counted as its own descendant, which is why the drag handlers
            // test ReferenceEquals separately.
            foreach (var c in ancestor.Children)
            {
                if (ReferenceEquals(c, node) || IsDescendantOf(node, c)) return true;
            }
            return false;
        }

        /// <summary>
        /// 新增一条书签节点。锚点取自 <see cref="InsertContextProvider"/> 回调给的当前上下文(宿主取当前选区):
        /// 页码 + 纵向分数,纵向分数保存进大纲 YFraction(详 PdfOutlineNode 注释)。
        /// 标题只是给书签起默认名字,取选中文字的开头一段(没选中就退回"第 N 页"),之后可改名;
        /// 锚点本身跟文字毫无关系。
        /// </summary>
        private PdfOutlineNode NewNodeFromContext()
        {
            OutlineInsertContext selCtx = InsertContextProvider?.Invoke();
            // Carriage returns and newlines each become one space, so "Results\r\nand" becomes
            // "Results  and" before trimming.
            string selected = (selCtx?.SelectedText ?? string.Empty).Replace('\r', ' ').Replace('\n', ' ').Trim();
            if (selected.Length > 60) selected = selected.Substring(0, 60) + "…";
            // A missing context gives page 0; negative pages are clamped to 0, and the fallback
            // title shows pageIndex + 1, so page index 0 is labelled as page 1.
            int pageIndex = Math.Max(0, selCtx?.PageIndex ?? 0);
            if (selected.Length == 0) selected = Loc.F("第 {0} 页", pageIndex + 1);
            return new PdfOutlineNode
            {
                Title = selected,
                PageIndex = pageIndex,
                YFraction = Math.Clamp(selCtx?.YFraction ?? 0, 0, 0.9999)
            };
        }

        private void AddBookmark_Click(object sender, RoutedEventArgs e)
        {
            if (!_canEdit) return;
            var node = NewNodeFromContext();
            // The new node goes right after the current node at the same level, or at the end of
            // the top level when there is no current node.
            if (_selectedVm != null)
            {
                var siblings = SiblingsOf(_selectedVm.Node);
                siblings.Insert(siblings.IndexOf(_selectedVm.Node) + 1, node);   // 插到当前节点之后(同级)
            }
            else _tree.Add(node);                                                // 没有当前节点就追加到顶层末尾
            CommitEdit(node);
            // The rename runs after layout because CommitEdit has just replaced every view model
            // and the new row has no editor yet.
            BeginRenameAfterLayout(node);
        }

        private void AddAfter_Click(object sender, RoutedEventArgs e)
        {
            // There is no _canEdit check here; these menu items are reached through row menus, and
            // Row_ContextMenuOpening and RowMore_Click refuse to open those when editing is off.
            var vm = MenuTarget(sender);
            if (vm == null) return;
            var node = NewNodeFromContext();
            var siblings = SiblingsOf(vm.Node);
            siblings.Insert(siblings.IndexOf(vm.Node) + 1, node);
            CommitEdit(node);
            BeginRenameAfterLayout(node);
        }

        private void AddChild_Click(object sender, RoutedEventArgs e)
        {
            var vm = MenuTarget(sender);
            if (vm == null) return;
            var node = NewNodeFromContext();
            // Appended as the last child; CommitEdit expands its ancestors so the new entry is
            // visible.
            vm.Node.Children.Add(node);
            CommitEdit(node);
            BeginRenameAfterLayout(node);
        }

        private void Rename_Click(object sender, RoutedEventArgs e)
        {
            var vm = MenuTarget(sender);
            if (vm != null) BeginRename(vm);
        }

        /// <summary>
        /// 把这条书签挪到当前阅读位置(当前页 + 视图顶边),
        /// 比"新增一条再删掉原来那条"顺手 —— 标题和层级不动,只换锚点。
        /// </summary>
        private void UpdateTarget_Click(object sender, RoutedEventArgs e)
        {
            var vm = MenuTarget(sender);
            if (vm == null) return;
            OutlineInsertContext ctx = InsertContextProvider?.Invoke();
            // Without a context the bookmark is left unchanged and no edit is committed.
            if (ctx == null) return;
            vm.Node.PageIndex = Math.Max(0, ctx.PageIndex);
            vm.Node.YFraction = Math.Clamp(ctx.YFraction, 0, 0.9999);
            vm.Node.Uri = null;   // 原来是外链的话改成内部跳转
            CommitEdit(vm.Node);
        }

        private void Delete_Click(object sender, RoutedEventArgs e)
        {
            var vm = MenuTarget(sender);
            if (vm != null) DeleteNode(vm);
        }

        private void Outdent_Click(object sender, RoutedEventArgs e)
        {
            var vm = MenuTarget(sender);
            if (vm != null) Outdent(vm);
        }

        private void Indent_Click(object sender, RoutedEventArgs e)
        {
            var vm = MenuTarget(sender);
            if (vm != null) Indent(vm);
        }

        private void MoveUp_Click(object sender, RoutedEventArgs e)
        {
            var vm = MenuTarget(sender);
            if (vm != null) MoveSibling(vm, -1);
        }

        private void MoveDown_Click(object sender, RoutedEventArgs e)
        {
            var vm = MenuTarget(sender);
            if (vm != null) MoveSibling(vm, 1);
        }

        private static OutlineItemViewModel MenuTarget(object sender)
        {
            return (sender as MenuItem)?.DataContext as OutlineItemViewModel;
        }

        private void DeleteNode(OutlineItemViewModel vm)
        {
            // Confirmation is asked only when there are children; the count in the prompt includes
            // all descendants, not just direct children.
            if (vm.Node.Children.Count > 0)
            {
                var ask = ThemedMessageBox.Show(
                    Loc.F("「{0}」下面还有 {1} 条子书签，一起删除？", vm.Title, CountNodes(vm.Node.Children)),
                    Loc.T("删除书签"), MessageBoxButton.YesNo, MessageBoxImage.Question);
                if (ask != MessageBoxResult.Yes) return;
            }
            var parent = FindParent(_tree, vm.Node);
            var siblings = SiblingsOf(vm.Node);
            int idx = siblings.IndexOf(vm.Node);
            siblings.Remove(vm.Node);
            // Picks the next node to select. Example: [A, B, C], delete B (index 1) → [A, C] and C
            // is selected; delete C (index 2) → [A, B] and B is selected. Deleting an only child
            // selects its parent, and deleting the last root leaves nothing selected.
            PdfOutlineNode next = siblings.Count > 0 ? siblings[Math.Min(idx, siblings.Count - 1)] : parent;
            CommitEdit(next, expandParents: false);
        }

        private static int CountNodes(List<PdfOutlineNode> nodes)
        {
            // Counts every descendant; two children, one of which has three grandchildren, gives
            // 5.
            return nodes.Sum(n => 1 + CountNodes(n.Children));
        }

        /// <summary>缩进:挂到上一个同级末尾成为它的子级。</summary>
        private void Indent(OutlineItemViewModel vm)
        {
            var siblings = SiblingsOf(vm.Node);
            int idx = siblings.IndexOf(vm.Node);
            // Indenting the first sibling is a no-op and commits nothing.
            if (idx <= 0) return;                       // 第一个同级没有"上一个"可以挂
            var prev = siblings[idx - 1];
            siblings.RemoveAt(idx);
            // Added after the previous sibling's existing children. Example: [A, B, C] with C
            // indented gives C as B's last child, and CommitEdit expands B so C stays visible.
            prev.Children.Add(vm.Node);
            CommitEdit(vm.Node);
        }

        /// <summary>取消缩进:提到父级的同级、父级之后。</summary>
        private void Outdent(OutlineItemViewModel vm)
        {
            var parent = FindParent(_tree, vm.Node);
            // Top-level nodes cannot be outdented.
            if (parent == null) return;
            parent.Children.Remove(vm.Node);
            var grand = SiblingsOf(parent);
            // Later siblings stay under the old parent. Example: A with [B, C, D], outdent C → A
            // with [B, D], and C right after A.
            grand.Insert(grand.IndexOf(parent) + 1, vm.Node);
            CommitEdit(vm.Node);
        }

        private void MoveSibling(OutlineItemViewModel vm, int delta)
        {
            var siblings = SiblingsOf(vm.Node);
            int from = siblings.IndexOf(vm.Node);
            int to = from + delta;
            // Moves stay within one sibling list; moving past either end is a no-op with no
            // commit.
            if (from < 0 || to < 0 || to >= siblings.Count) return;
            siblings.RemoveAt(from);
            siblings.Insert(to, vm.Node);
            CommitEdit(vm.Node, expandParents: false);
        }

        private void BeginRename(OutlineItemViewModel vm)
        {
            if (!_canEdit) return;
            // Closing every other editor first means at most one edit box is open at a time.
            foreach (var v in _flat) v.IsEditing = false;   // 同一时间只保留一个编辑框
            vm.EditText = vm.Title;
            vm.IsEditing = true;                            // 编辑框的 Loaded/IsVisibleChanged 负责抢焦点(详 EditBox_Loaded)
        }

        /// <summary>新增条目时树要先多出一行才能点到改名框,等一轮布局再进入编辑。</summary>
        private void BeginRenameAfterLayout(PdfOutlineNode node)
        {
            // Loaded priority runs after the pending layout pass, and the view model is looked up
            // by node because CommitEdit replaced it.
            Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() =>
            {
                var vm = _flat.FirstOrDefault(v => ReferenceEquals(v.Node, node));
                if (vm != null) BeginRename(vm);
            }));
        }

        /// <summary>
        /// 改名框抢焦点:只在视觉树物化出来后才能聚焦,而改名框由 TreeView 的内容模板生成、物化时机不由我们控,
        /// 所以挂在 Loaded 上兜底(此时 TreeView/面板都已挂载在窗口中);改名框若原本就在树里(Loaded 当时还不可见),
        /// 再靠 IsVisibleChanged 兜第二轮。
        /// </summary>
        private void EditBox_Loaded(object sender, RoutedEventArgs e) => FocusEditBox(sender as TextBox);

        private void EditBox_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (e.NewValue is bool visible && visible) FocusEditBox(sender as TextBox);
        }

        private static void FocusEditBox(TextBox box)
        {
            // Input priority defers focusing until the current layout and visibility changes have
            // been processed.
            if (box == null || !box.IsVisible) return;
            box.Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(() =>
            {
                if (!box.IsVisible) return;   // 进队列的间隙编辑框又被隐藏了
                box.Focus();                   // 只让焦点落到树上不够 —— 编辑框得真的吃到键盘输入
                Keyboard.Focus(box);
                box.SelectAll();
            }));
        }

        private void EditBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (!(sender is TextBox tb && tb.DataContext is OutlineItemViewModel vm)) return;
            if (e.Key == Key.Enter)
            {
                // CommitRename may rebuild the tree before focus returns to it.
                CommitRename(vm);
                e.Handled = true;
                OutlineTree.Focus();   // 改完名把焦点还给树,下一个方向键操作才能落回行上
            }
            else if (e.Key == Key.Escape)
            {
                // Escape drops EditText without touching the node, so nothing is committed.
                vm.IsEditing = false;
                e.Handled = true;
                OutlineTree.Focus();
            }
            else if (e.Key == Key.Tab)
            {
                e.Handled = true;      // 改名框里的 Tab 吞掉,别把焦点移出编辑框
            }
        }

        private void EditBox_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            // The IsEditing check keeps this from committing twice when Enter has already
            // committed and focus then leaves the box.
            if (sender is TextBox tb && tb.DataContext is OutlineItemViewModel vm && vm.IsEditing)
                CommitRename(vm);
        }

        /// <summary>改名提交:标题为空或没变就保持原标题,不算一次编辑。</summary>
        private void CommitRename(OutlineItemViewModel vm)
        {
            // IsEditing is cleared before anything else, so focus-loss events raised by the
            // rebuild inside CommitEdit return early.
            if (!vm.IsEditing) return;
            vm.IsEditing = false;
            string title = vm.EditText.Replace('\r', ' ').Replace('\n', ' ').Trim();
            // An empty or unchanged title just closes the editor: no rebuild and no OutlineEdited.
            if (title.Length == 0 || title == vm.Node.Title) return;
            vm.Node.Title = title;
            CommitEdit(vm.Node, expandParents: false);
        }

        // ============================ 右键菜单 / 右上角菜单 ============================

        private void OutlineTree_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            // 右键时先把目标行选中,这样新增/升级等菜单项的操作对象是当前节点
            if (e.OriginalSource is DependencyObject src && FindAncestor<TreeViewItem>(src) is TreeViewItem tvi)
                tvi.IsSelected = true;
        }

        /// <summary>
        /// 行内右键菜单:不可编辑时不弹出;弹出时标记该行"菜单已打开",菜单关闭时再清掉。
        /// </summary>
        private void Row_ContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            // Marking the event handled stops the menu from opening when editing is off or the row
            // has no view model or menu.
            if (!(_canEdit && sender is FrameworkElement fe
                  && fe.DataContext is OutlineItemViewModel rowVm && fe.ContextMenu != null))
            {
                e.Handled = true;
                return;
            }
            rowVm.IsContextMenuOpen = true;
            // Removing before adding keeps exactly one Closed subscription however often the same
            // menu is opened.
            fe.ContextMenu.Closed -= RowContextMenu_Closed;
            fe.ContextMenu.Closed += RowContextMenu_Closed;
        }

        private void RowMore_Click(object sender, RoutedEventArgs e)
        {
            // The row's context menu is reused and opened under this button instead of at the
            // mouse pointer.
            e.Handled = true;     // 别让行本身的 Click/导航也收到这次点击
            if (!_canEdit || !(sender is Button btn)) return;
            if (FindAncestor<TreeViewItem>(btn) is TreeViewItem tvi) tvi.IsSelected = true;
            // 菜单挂在行上,由按钮借来在自己下方弹出
            if (!(VisualTreeHelper.GetParent(btn) is FrameworkElement row
                  && row.DataContext is OutlineItemViewModel vm && row.ContextMenu is ContextMenu menu)) return;
            vm.IsContextMenuOpen = true;
            menu.Closed -= RowContextMenu_Closed;
            menu.Closed += RowContextMenu_Closed;
            menu.PlacementTarget = btn;
            menu.Placement = PlacementMode.Bottom;
            menu.HorizontalOffset = -170;
            menu.VerticalOffset = 2;
            menu.IsOpen = true;
        }

        private void RowContextMenu_Closed(object sender, RoutedEventArgs e)
        {
            // Clears the row's open-menu flag using the view model read from the menu's
            // DataContext.
            if (sender is ContextMenu cm && cm.DataContext is OutlineItemViewModel vm)
                vm.IsContextMenuOpen = false;
        }

        /// <summary>标题栏「⋮」按钮:左键点击也弹出同一份菜单。</summary>
        private void MoreButton_Click(object sender, RoutedEventArgs e)
        {
            if (!(sender is Button btn) || btn.ContextMenu == null) return;
            // Refreshed on every open because IsCustom and the tree may have changed since
            // UpdateEditUi last ran.
            RestoreMenuItem.IsEnabled = IsCustom;
            ClearMenuItem.IsEnabled = _tree.Count > 0;
            btn.ContextMenu.PlacementTarget = btn;
            btn.ContextMenu.Placement = PlacementMode.Bottom;
            btn.ContextMenu.IsOpen = true;
        }

        private void AutoGenerate_Click(object sender, RoutedEventArgs e)
        {
            if (_canEdit) AutoGenerateRequested?.Invoke(this, EventArgs.Empty);
        }

        private void RestoreOriginal_Click(object sender, RoutedEventArgs e)
        {
            // The panel does not reset itself here; the restore happens when the host handles
            // RestoreOriginalRequested.
            if (!IsCustom) return;
            var result = ThemedMessageBox.Show(Loc.T("丢弃对大纲的全部修改，恢复为 PDF 内嵌的原始大纲？"),
                Loc.T("恢复原始大纲"), MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (result == MessageBoxResult.Yes) RestoreOriginalRequested?.Invoke(this, EventArgs.Empty);
        }

        private void ClearAll_Click(object sender, RoutedEventArgs e)
        {
            if (_tree.Count == 0) return;
            var result = ThemedMessageBox.Show(Loc.F("删除全部 {0} 条书签？（可以随时从右上角 ⋮ 里恢复为原始大纲）", CountNodes(_tree)),
                Loc.T("清空大纲"), MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (result != MessageBoxResult.Yes) return;
            // Cleared in place, then CommitEdit(null) marks the outline customized, so restore
            // becomes available and the empty state appears.
            _tree.Clear();
            CommitEdit(null);
        }

        // ============================ 拖放排序 ============================

        private void OutlineTree_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Cleared on every press, so a drag can only start from a row pressed in this gesture.
            _dragCandidate = null;
            if (!_canEdit || !(e.OriginalSource is DependencyObject src)) return;
            // 展开切换按钮、改名框、工具按钮及其下所有可视元素都不触发拖拽:
            // 里面的交互手势(点击展开、拖动文字选字)得原样交给对应控件,不能被这里吞掉
            if (FindAncestor<ToggleButton>(src) != null) return;
            if (FindAncestor<TextBox>(src) != null) return;
            if (FindAncestor<Button>(src) != null) return;
            if (FindAncestor<TreeViewItem>(src)?.DataContext is OutlineItemViewModel vm && !vm.IsEditing)
            {
                // Rows whose editor is open are not drag candidates, so text selection in the
                // editor works normally.
                _dragStart = e.GetPosition(this);
                _dragCandidate = vm;
            }
        }

        private void OutlineTree_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            if (_dragCandidate == null || e.LeftButton != MouseButtonState.Pressed) return;
            var delta = e.GetPosition(this) - _dragStart;
            if (Math.Abs(delta.X) < SystemParameters.MinimumHorizontalDragDistance
                && Math.Abs(delta.Y) < SystemParameters.MinimumVerticalDragDistance) return;
            // The candidate is cleared before the drag starts, so mouse moves during the drag
            // cannot start a second one.
            var dragged = _dragCandidate;
            _dragCandidate = null;
            // DoDragDrop does not return until the drop or cancel, so the indicator is cleared
            // only after the whole drag is over.
            DragDrop.DoDragDrop(OutlineTree, dragged, DragDropEffects.Move);
            ClearDropIndicator();
        }

        private enum DropPosition { Above, Below, Inside }

        /// <summary>按命中行的纵向位置判定落在它的上/下边缘还是正中(上下各 30% 是插缝,中间 40% 是"放进它做子级")。</summary>
        private (OutlineItemViewModel target, DropPosition position) HitDropTarget(DragEventArgs e)
        {
            if (!(e.OriginalSource is DependencyObject src)) return (null, DropPosition.Below);
            var tvi = FindAncestor<TreeViewItem>(src);
            if (!(tvi?.DataContext is OutlineItemViewModel target)) return (null, DropPosition.Below);
            // 只在"行"(表头外层的 Border)范围内判定:整个 TreeViewItem 还包含展开的子级,
            // 用它的高度判定会把落点算偏
            var header = tvi.Template.FindName("PART_Header", tvi) as FrameworkElement;
            FrameworkElement band = header != null ? FindAncestor<Border>(header) : null;
            band ??= tvi;
            var pos = e.GetPosition(band);
            // Example: a 20-unit row gives Above when y < 6, Below when y > 14, and Inside
            // otherwise. Math.Max keeps a zero-height band from collapsing every zone.
            double h = Math.Max(1, band.ActualHeight);
            var p = pos.Y < h * 0.3 ? DropPosition.Above
                    : pos.Y > h * 0.7 ? DropPosition.Below : DropPosition.Inside;
            return (target, p);
        }

        /// <summary>拖拽经过某行时画插入指示线 / 高亮框;不能放下的位置显示禁止。</summary>
        private void OutlineTree_DragOver(object sender, DragEventArgs e)
        {
            // Defaults to no effect, so every early return below shows the not-allowed cursor.
            e.Effects = DragDropEffects.None;
            e.Handled = true;       // 阻止冒泡到 TreeView 被置 NotAllowed
            ClearDropIndicator();
            if (!(e.Data.GetData(typeof(OutlineItemViewModel)) is OutlineItemViewModel dragged)) return;
            var (target, position) = HitDropTarget(e);
            if (target == null || ReferenceEquals(target, dragged)) return;
            // Dropping a node into its own subtree would detach that subtree from the tree, so it
            // is refused.
            if (IsDescendantOf(target.Node, dragged.Node)) return;  // 不能拖到自己的子级里去
            e.Effects = DragDropEffects.Move;
            _dropTarget = target;
            // Only one row shows an indicator at a time, because ClearDropIndicator above reset
            // the previous one.
            target.DropIndicator = position switch
            {
                DropPosition.Above => OutlineDropIndicator.Above,
                DropPosition.Inside => OutlineDropIndicator.Inside,
                _ => OutlineDropIndicator.Below
            };
        }

        /// <summary>拖拽离开 TreeView 就清掉指示,不然上一帧的线会一直留着。</summary>
        private void OutlineTree_DragLeave(object sender, DragEventArgs e) => ClearDropIndicator();

        private void OutlineTree_Drop(object sender, DragEventArgs e)
        {
            e.Handled = true;
            ClearDropIndicator();
            if (!(e.Data.GetData(typeof(OutlineItemViewModel)) is OutlineItemViewModel dragged)) return;
            var (target, position) = HitDropTarget(e);
            if (target == null || ReferenceEquals(target, dragged)) return;
            if (IsDescendantOf(target.Node, dragged.Node)) return;  // 不能拖到自己的子级里去
            // Removed before the target index is computed, so moves within one list land
            // correctly. Example: [A, B, C, D] with A dropped below C: removing A gives [B, C, D],
            // C is at 1, A goes in at 2 → [B, C, A, D].
            SiblingsOf(dragged.Node).Remove(dragged.Node);
            if (position == DropPosition.Inside)
            {
                // An Inside drop appends as the last child; CommitEdit then expands the new
                // parent.
                target.Node.Children.Add(dragged.Node);
            }
            else
            {
                var siblings = SiblingsOf(target.Node);
                int at = siblings.IndexOf(target.Node);
                siblings.Insert(position == DropPosition.Above ? at : at + 1, dragged.Node);
            }
            CommitEdit(dragged.Node);
        }

        private void ClearDropIndicator()
        {
            // Safe to call when nothing is marked; it only resets the row stored in _dropTarget.
            if (_dropTarget != null) _dropTarget.DropIndicator = OutlineDropIndicator.None;
            _dropTarget = null;
        }
    }
}
