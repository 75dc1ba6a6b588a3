/*
 * Lists folders, drives, recently opened documents and pinned files in one ListBox bound to Items,
 * switching between four views tracked by _view. Each view method rebuilds Items and then calls
 * AfterViewChanged, which refreshes open-file flags, the empty hint, the path bar and the sidebar
 * highlight. The chosen view is written to _state so RestoreLastView can reopen it when the panel
 * is constructed. Pinned folders and pinned files share one JSON file, which SavePinnedItems
 * rewrites after every toggle, reorder or rename. Row clicks open folders or raise FileOpened, and
 * one context menu (also reachable from each row's "…" button) offers convert, pin, rename and
 * delete.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using PdfAnnotator.Localization;
using Path = System.IO.Path;

namespace PdfAnnotator
{
    /// <summary>
    /// 文件浏览器面板
    /// </summary>
    public partial class FileBrowserPanel : UserControl
    {
        #region Win32 API

        /// <summary>
        /// Native shell call used only by DriveDisplayName with SHGFI_DISPLAYNAME, to get the name
        /// the shell shows for a drive root; a zero return means failure.
        /// </summary>
        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr SHGetFileInfo(string pszPath, uint dwFileAttributes, ref SHFILEINFO psfi, uint cbFileInfo, uint uFlags);

        /// <summary>
        /// Asks SHGetFileInfo to fill szDisplayName and nothing else.
        /// </summary>
        private const uint SHGFI_DISPLAYNAME = 0x000000200;

        /// <summary>
        /// Must match the native Unicode SHFILEINFO layout field for field, with both strings
        /// marshalled inline as fixed 260- and 80-character buffers; Marshal.SizeOf of this struct
        /// is passed as cbFileInfo, so reordering or resizing fields changes what the shell writes
        /// into.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct SHFILEINFO
        {
            public IntPtr hIcon;
            public int iIcon;
            public uint dwAttributes;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
            public string szDisplayName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)]
            public string szTypeName;
        }

        #endregion

        /// <summary>
        /// Says what Items currently holds; only Path uses _currentPath, and the other three views
        /// set it to "".
        /// </summary>
        private enum BrowserView
        {
            Path,
            Computer,
            Recent,
            Pinned
        }

        /// <summary>
        /// Raised with the full path only when an existing, non-Word file row is clicked (see
        /// OpenItem).
        /// </summary>
        public event EventHandler<string> FileOpened;

        /// <summary>
        /// Starts as Path, but the constructor's RestoreLastView replaces it with the saved view.
        /// </summary>
        private BrowserView _view = BrowserView.Path;
        private string _currentOpenFilePath;
        public string CurrentOpenFilePath
        {
            get => _currentOpenFilePath;
            // Besides storing the path, the setter re-marks open rows, enables the "current
            // document folder" entry only for a non-empty path, and rebuilds the Recent view when
            // it is showing so its rows are re-read from the settings list.
            set
            {
                _currentOpenFilePath = value;
                RefreshOpenFileFlags();
                CurrentDocFolderNav.IsEnabled = !string.IsNullOrEmpty(value);
                if (_view == BrowserView.Recent)
                    ShowRecent();
            }
        }

        /// <summary>
        /// Directories never get IsOpenFile; files match CurrentOpenFilePath through PathEquals, so
        /// differences in case or trailing separators still count as the same file.
        /// </summary>
        private void RefreshOpenFileFlags()
        {
            foreach (var item in Items)
                item.IsOpenFile = !item.IsDirectory && IsCurrentOpenFile(item.FullPath);
        }

        /// <summary>
        /// Every view method clears and refills this one collection. In the Pinned view it is built
        /// from _pinnedFiles in order, so row index i and _pinnedFiles[i] refer to the same file,
        /// which FileItem_Drop relies on.
        /// </summary>
        public ObservableCollection<FileItemInfo> Items { get; set; } = new ObservableCollection<FileItemInfo>();

        /// <summary>
        /// Holds the folder shown in the Path view and "" in the others; callers tell the cases
        /// apart with Length &gt; 0 or IsNullOrEmpty.
        /// </summary>
        private string _currentPath = "";

        /// <summary>收藏的目录（含文件是否存在的判断）</summary>
        public ObservableCollection<PinnedItemInfo> PinnedFolders { get; } = new ObservableCollection<PinnedItemInfo>();

        /// <summary>收藏的文件（PDF 和 Word），顺序即左侧功能栏里的顺序；与 PinnedFolders 共用一个文件保存</summary>
        private readonly List<string> _pinnedFiles = new List<string>();

        /// <summary>
        /// Checked by TogglePinFolder and UpdatePinCurrentButton; pinned files have no cap.
        /// </summary>
        private const int MaxPinnedFolders = 5;

        /// <summary>每个目录上次浏览到的滚动位置，切回时恢复，避免每次都从顶部重头看</summary>
        private readonly Dictionary<string, double> _folderScroll = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Loaded once here and saved by NavigateToPath and SaveView, so the last view survives
        /// restarts.
        /// </summary>
        private readonly SidebarState _state;

        /// <summary>恢复到「我的电脑」视图后，第一次打开文档时保持该视图，不跳到文档所在目录</summary>
        private bool _keepRestoredViewOnce;

        /// <summary>
        /// Order matters: ItemsSource is set before anything fills Items, _state is loaded before
        /// RestoreLastView reads it, and pinned items are loaded first so a restored Pinned view
        /// already has _pinnedFiles and the first path-bar refresh sees the pinned folders.
        /// </summary>
        public FileBrowserPanel()
        {
            InitializeComponent();
            FileListBox.ItemsSource = Items;
            PinnedFoldersList.ItemsSource = PinnedFolders;
            PreviewKeyDown += Panel_PreviewKeyDown;
            _state = SidebarState.Load();
            HookConvertQueue();
            LoadPinnedItems();
            RestoreLastView();
        }

        /// <summary>打开文档后同步浏览器 - 文档所在目录</summary>
        public void OnDocumentOpened(string directoryPath)
        {
            // 在 Recent / Pinned 视图里别被自动拽走，否则刚点开一个收藏文件就跳回文件夹了
            bool keepView = _view == BrowserView.Recent || _view == BrowserView.Pinned || _keepRestoredViewOnce;
            // The one-time flag is consumed on the first document open whether or not it decided
            // the outcome.
            _keepRestoredViewOnce = false;

            // When the view is kept, Items is left alone; only the open-file marks and sidebar
            // highlight change.
            if (keepView)
            {
                RefreshOpenFileFlags();
                UpdateNavSelection();
                return;
            }
            // Otherwise the browser switches to the Path view of the document's folder.
            NavigateToPath(directoryPath);
        }

        #region 目录浏览

        /// <summary>导航到指定路径并加载文件列表</summary>
        public void NavigateToPath(string path)
        {
            try
            {
                // A missing folder leaves the current view and rows untouched, apart from the
                // error box.
                if (!Directory.Exists(path))
                {
                    ThemedMessageBox.Show(Loc.T("路径不存在"), Loc.T("错误"), MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                // 只在目录视图里记下要离开的目录的滚动位置
                string rememberedFolder = (_view == BrowserView.Path && _currentPath.Length > 0) ? _currentPath : null;
                if (rememberedFolder != null)
                    RememberScroll(rememberedFolder);

                // 焦点原本在列表里的话，切完目录后要还给列表，方向键能接着走
                bool keepFocus = FileListBox.IsKeyboardFocusWithin;

                // The view and path are set before rows are added so AfterViewChanged and the path
                // bar see the new folder.
                _view = BrowserView.Path;
                _currentPath = path;
                Items.Clear();

                // GetDirectories or GetFiles throwing (for example, access denied) falls through
                // to the outer catch and its error box.
                var dirInfo = new DirectoryInfo(path);

                // 添加文件夹（按名称排序）
                foreach (var dir in dirInfo.GetDirectories().OrderBy(d => d.Name))
                {
                    try
                    {
                        // Hidden and system folders are skipped; the per-entry try keeps one
                        // unreadable entry from stopping the listing.
                        if ((dir.Attributes & FileAttributes.Hidden) != 0 || (dir.Attributes & FileAttributes.System) != 0)
                            continue;
                        Items.Add(new FileItemInfo
                        {
                            Name = dir.Name,
                            FullPath = dir.FullName,
                            IsDirectory = true,
                            Icon = "FolderIcon"
                        });
                    }
                    catch { }
                }

                // 添加 PDF 和 Word 文件（按名称排序）
                foreach (var file in dirInfo.GetFiles("*.pdf").Concat(dirInfo.GetFiles("*.doc*").Where(f => WordToPdf.IsWordFile(f.FullName))).OrderBy(f => f.Name))
                {
                    try
                    {
                        // Word rows get a different icon and pick up their current conversion
                        // state from the shared queue right away.
                        bool isWord = WordToPdf.IsWordFile(file.FullName);
                        var item = new FileItemInfo
                        {
                            Name = file.Name,
                            FullPath = file.FullName,
                            IsDirectory = false,
                            Icon = isWord ? "FileIcon" : "FileTextIcon"
                        };
                        if (isWord)
                            ApplyConvertState(item);
                        Items.Add(item);
                    }
                    catch { }
                }

                // No hint is passed, so an empty folder shows an empty list without the hint text.
                AfterViewChanged();
                // Example: going from C:\a\b\c up to C:\a restores C:\a's saved offset and
                // reselects C:\a\b.
                RestoreScroll(path, ChildOnTheWay(rememberedFolder, path), keepFocus);

                // Every successful navigation persists both the view and the folder.
                _state.LastView = "Path";
                _state.LastFolder = path;
                _state.Save();
            }
            catch (Exception ex)
            {
                ThemedMessageBox.Show(Loc.F("无法访问该路径: {0}", ex.Message), Loc.T("错误"), MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>驱动器在资源管理器里显示的名字，例如「本地磁盘 (C:)」</summary>
        private static string DriveDisplayName(DriveInfo drive)
        {
            // Tries the shell name first, then falls back to label and letter: drive D:\ labelled
            // Data gives "Data (D:)", an unlabelled one gives "D:". Reading VolumeLabel can throw,
            // hence its own try.
            try
            {
                var info = new SHFILEINFO();
                // Marshal.SizeOf gives the native size the shell expects; an empty name is treated
                // like failure.
                if (SHGetFileInfo(drive.RootDirectory.FullName, 0, ref info, (uint)Marshal.SizeOf(info), SHGFI_DISPLAYNAME) != IntPtr.Zero
                    && !string.IsNullOrWhiteSpace(info.szDisplayName))
                {
                    return info.szDisplayName;
                }
            }
            catch { }

            var letter = drive.Name.TrimEnd('\\', '/');
            var label = "";
            try { label = drive.VolumeLabel; } catch { }
            return string.IsNullOrEmpty(label) ? letter : $"{label} ({letter})";
        }

        /// <summary>显示"我的电脑" - 列出所有驱动器</summary>
        private void ShowComputer()
        {
            try
            {
                _view = BrowserView.Computer;
                _currentPath = "";
                Items.Clear();

                // Drives that are not ready (such as an empty optical drive) are left out.
                foreach (var drive in DriveInfo.GetDrives().Where(d => d.IsReady))
                {
                    try
                    {
                        var displayName = DriveDisplayName(drive);
                        // HasActions = false makes PrepareItemMenu return false, so drive rows get
                        // no context menu and delete ignores them.
                        Items.Add(new FileItemInfo
                        {
                            Name = displayName,
                            FullPath = drive.RootDirectory.FullName,
                            IsDirectory = true,
                            Icon = "HardDriveIcon",
                            HasActions = false
                        });
                    }
                    catch { }
                }

                AfterViewChanged();
                // SaveView leaves LastFolder as it was; RestoreLastView returns before reading it
                // for this view.
                SaveView("Computer");
            }
            catch (Exception ex)
            {
                ThemedMessageBox.Show(Loc.F("无法访问驱动器: {0}", ex.Message), Loc.T("错误"), MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>显示「最近打开的文档」</summary>
        private void ShowRecent()
        {
            // A null recent list is treated as empty and blank entries are skipped; the settings
            // order is kept.
            _view = BrowserView.Recent;
            _currentPath = "";
            Items.Clear();

            foreach (var path in (SettingsManager.Instance.RecentFiles ?? new List<string>()).Where(p => !string.IsNullOrWhiteSpace(p)))
                Items.Add(FileItemInfo.ForFile(path));

            // The hint only appears when no row was added.
            AfterViewChanged(Items.Count == 0 ? Loc.T("还没有打开过文件。") : null);
            SaveView("Recent");
        }

        /// <summary>显示「收藏的文件」</summary>
        private void ShowPinned()
        {
            // One row per _pinnedFiles entry in the same order, which keeps row and list indices
            // aligned for drag reordering.
            _view = BrowserView.Pinned;
            _currentPath = "";
            Items.Clear();

            foreach (var path in _pinnedFiles)
                Items.Add(FileItemInfo.ForFile(path));

            AfterViewChanged(Items.Count == 0 ? Loc.T("还没有收藏的文件。\n在文件上右键「收藏」。") : null);
            SaveView("Pinned");
        }

        /// <summary>切换视图（或目录）后的各处刷新：打开标记、空视图提示、上级目录栏、侧边栏选中状态</summary>
        private void AfterViewChanged(string hint = null)
        {
            // Flags go first, then the hint, then the path bar (which also closes address editing
            // and updates the pin button), then the sidebar highlight.
            RefreshOpenFileFlags();
            EmptyHint.Text = hint ?? "";
            EmptyHint.Visibility = hint == null ? Visibility.Collapsed : Visibility.Visible;

            UpdatePathBar();
            UpdateNavSelection();
        }

        /// <summary>
        /// Used by the non-folder views; NavigateToPath writes its own state because it also stores
        /// LastFolder.
        /// </summary>
        private void SaveView(string view)
        {
            _state.LastView = view;
            _state.Save();
        }

        #endregion

        #region 上级目录与路径栏

        /// <summary>上级目录，没有上级（根目录、驱动器或非目录视图）时为 null</summary>
        private string _parentPath;

        /// <summary>正在编辑路径时的弹窗窗口</summary>
        private Window _pathEditWindow;

        /// <summary>刷新路径栏上的显示与按钮状态</summary>
        private void UpdatePathBar()
        {
            bool isPath = _view == BrowserView.Path;

            PathDisplayText.Text = _view switch
            {
                BrowserView.Path => FolderDisplayName(_currentPath),
                BrowserView.Computer => Loc.T("我的电脑"),
                BrowserView.Recent => Loc.T("最近打开的文档"),
                BrowserView.Pinned => Loc.T("收藏的文件"),
                _ => ""
            };
            // If the resource is missing, TryFindResource returns null and the previous icon
            // stays.
            var icon = TryFindResource(_view switch
            {
                BrowserView.Computer => "HardDriveIcon",
                BrowserView.Recent => "HistoryIcon",
                BrowserView.Pinned => "PinIcon",
                _ => "FolderOpenIcon"
            }) as Geometry;
            if (icon != null)
                PathDisplayIcon.Data = icon;

            string parent = null;
            if (isPath)
            {
                // Example: "C:\Docs\Sub\" trims to "C:\Docs\Sub" and gets parent "C:\Docs";
                // "C:\Docs" gets "C:\"; "C:\" trims to "C:", ends with ":" and gets no parent.
                var trimmed = _currentPath.TrimEnd('\\', '/');
                // 驱动器的根没有上级
                if (!trimmed.EndsWith(":"))
                    parent = Path.GetDirectoryName(trimmed);
            }
            // A null or empty result means no parent, which hides the parent button and separator
            // in EndPathEdit.
            _parentPath = string.IsNullOrEmpty(parent) ? null : parent;

            PathParentText.Text = _parentPath == null ? "" : FolderDisplayName(_parentPath);
            PathParentButton.ToolTip = _parentPath == null ? null : Loc.T("返回上一级\n") + _parentPath;
            PathDisplayButton.ToolTip = isPath ? _currentPath + Loc.T("\n点击可编辑路径") : Loc.T("点击输入路径跳转");

            // Ending edit mode on every refresh means navigating from the address box also returns
            // the bar to display mode.
            EndPathEdit();
            UpdatePinCurrentButton();
        }

        /// <summary>目录在导航栏里显示的名字：文件夹用自己的名字，驱动器根和「C:」用卷标</summary>
        private static string FolderDisplayName(string path)
        {
            // Example: "C:\Docs\" gives "Docs"; "C:\" trims to "C:", whose file name is empty, so
            // the drive's display name is used, or "C:" itself if DriveInfo throws.
            if (string.IsNullOrEmpty(path))
                return "";
            var trimmed = path.TrimEnd('\\', '/');
            var name = Path.GetFileName(trimmed);
            if (!string.IsNullOrEmpty(name))
                return name;
            try { return DriveDisplayName(new DriveInfo(trimmed)); } catch { return trimmed; }
        }

        /// <summary>点路径栏：进入地址输入</summary>
        private void PathDisplayButton_Click(object sender, RoutedEventArgs e)
        {
            // Outside the Path view the box starts empty so a path can be typed from scratch.
            PathTextBox.Text = _view == BrowserView.Path ? _currentPath : "";
            PathParentButton.Visibility = Visibility.Collapsed;
            PathSeparatorText.Visibility = Visibility.Collapsed;
            PathDisplayButton.Visibility = Visibility.Collapsed;
            PathBox.Visibility = Visibility.Collapsed;
            PathTextBox.Visibility = Visibility.Visible;

            // 点在输入框以外的控件上时输入框不一定收到失焦，在窗口上挂预览事件来结束编辑
            _pathEditWindow = Window.GetWindow(this);
            if (_pathEditWindow != null)
                _pathEditWindow.PreviewMouseDown += PathEditWindow_PreviewMouseDown;

            // Focus and select-all are deferred to Input priority so they run after the box has
            // become visible.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                PathTextBox.Focus();
                PathTextBox.SelectAll();
            }), System.Windows.Threading.DispatcherPriority.Input);
        }

        /// <summary>点在地址输入框以外就结束编辑（点上级目录箭头之类的控件时，输入框本身收不到失焦）</summary>
        private void PathEditWindow_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            // Clicks on the text box itself keep editing; any other click ends it without
            // navigating.
            if (!PathTextBox.IsMouseOver)
                EndPathEdit();
        }

        /// <summary>结束地址编辑，回到显示模式（可以重复调，已经是显示模式时啥也不干）</summary>
        private void EndPathEdit()
        {
            // Safe to call repeatedly: unhooking happens once, and visibility is reset from the
            // current _parentPath.
            if (_pathEditWindow != null)
            {
                _pathEditWindow.PreviewMouseDown -= PathEditWindow_PreviewMouseDown;
                _pathEditWindow = null;
            }
            PathTextBox.Visibility = Visibility.Collapsed;
            PathDisplayButton.Visibility = Visibility.Visible;
            PathBox.Visibility = Visibility.Visible;
            var parentVisible = _parentPath == null ? Visibility.Collapsed : Visibility.Visible;
            PathParentButton.Visibility = parentVisible;
            PathSeparatorText.Visibility = parentVisible;
        }

        /// <summary>
        /// Losing focus only ends editing; navigation happens only on Enter.
        /// </summary>
        private void PathTextBox_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            EndPathEdit();
        }

        #endregion

        #region 侧边快捷入口

        /// <summary>高亮当前所在的快捷入口</summary>
        private void UpdateNavSelection()
        {
            // Each quick entry's Tag is "Selected" or null depending on the current view.
            ComputerNav.Tag = _view == BrowserView.Computer ? "Selected" : null;
            RecentNav.Tag = _view == BrowserView.Recent ? "Selected" : null;
            PinnedNav.Tag = _view == BrowserView.Pinned ? "Selected" : null;

            bool isDocFolder = false;
            // The "current document folder" entry is highlighted only when the Path view shows the
            // open file's own folder.
            if (_view == BrowserView.Path && !string.IsNullOrEmpty(CurrentOpenFilePath))
            {
                var dir = Path.GetDirectoryName(CurrentOpenFilePath);
                isDocFolder = !string.IsNullOrEmpty(dir) && PathEquals(dir, _currentPath);
            }
            CurrentDocFolderNav.Tag = isDocFolder ? "Selected" : null;

            // A pinned folder is highlighted only when the Path view is showing that exact folder.
            foreach (var folder in PinnedFolders)
                folder.IsSelected = _view == BrowserView.Path && PathEquals(folder.FullPath, _currentPath);
        }

        private void ComputerNav_Click(object sender, RoutedEventArgs e) => ShowComputer();

        private void RecentNav_Click(object sender, RoutedEventArgs e) => ShowRecent();

        private void PinnedNav_Click(object sender, RoutedEventArgs e) => ShowPinned();

        private void CurrentDocFolderNav_Click(object sender, RoutedEventArgs e)
        {
            // Nothing happens without an open document; the entry is also disabled then by the
            // CurrentOpenFilePath setter.
            if (string.IsNullOrEmpty(CurrentOpenFilePath))
                return;
            try
            {
                var dir = Path.GetDirectoryName(CurrentOpenFilePath);
                if (!string.IsNullOrEmpty(dir) && Directory.Exists(dir))
                    NavigateToPath(dir);
                else
                    ThemedMessageBox.Show(Loc.T("当前文档所在的文件夹已不存在"), Loc.T("提示"), MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                ThemedMessageBox.Show(Loc.F("无法跳转: {0}", ex.Message), Loc.T("错误"), MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        #endregion

        #region 滚动位置与键盘

        /// <summary>列表里的滚动容器</summary>
        private ScrollViewer ListScroll => FindDescendant<ScrollViewer>(FileListBox);

        /// <summary>用 GetFullPath 归一化目录路径并去掉结尾分隔符，写法不同的同一个目录拿到的是同一个滚动位置</summary>
        private static string FolderKey(string path)
        {
            try { return Path.GetFullPath(path).TrimEnd('\\', '/'); }
            catch { return path.TrimEnd('\\', '/'); }
        }

        /// <summary>
        /// Nothing is stored if the scroll container is not found yet.
        /// </summary>
        private void RememberScroll(string folder)
        {
            var scroll = ListScroll;
            if (scroll != null)
                _folderScroll[FolderKey(folder)] = scroll.VerticalOffset;
        }

        /// <summary>从 from 退到它的上级 to 时，to 里通往 from 的那个子目录，回退时要选回它</summary>
        private static string ChildOnTheWay(string from, string to)
        {
            if (from == null)
                return null;
            var f = FolderKey(from);
            var t = FolderKey(to);
            // The separator in the prefix keeps "C:\ab" from counting as a child of "C:\a".
            if (!f.StartsWith(t + @"\", StringComparison.OrdinalIgnoreCase))
                return null;
            var rest = f.Substring(t.Length + 1);
            var sep = rest.IndexOf('\\');
            return t + @"\" + (sep < 0 ? rest : rest.Substring(0, sep));
        }

        /// <summary>Items 换整批之后恢复滚动位置和选中项。没记过的目录回到顶部，不能跳过，否则会停在上一个目录留下的位置</summary>
        private void RestoreScroll(string folder, string cameFrom, bool keepFocus)
        {
            // Deferred to Loaded priority so the new rows have containers; UpdateLayout forces a
            // measure before the offset is applied.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                FileListBox.UpdateLayout();
                // Folders never visited scroll to 0 explicitly, so the list doesn't keep the
                // offset from the previous folder.
                ListScroll?.ScrollToVerticalOffset(_folderScroll.TryGetValue(FolderKey(folder), out var offset) ? offset : 0);

                // A null pick clears the selection left over from the previous folder.
                var pick = cameFrom == null ? null : Items.FirstOrDefault(i => i.IsDirectory && PathEquals(i.FullPath, cameFrom));
                FileListBox.SelectedItem = pick;
                if (pick != null)
                {
                    FileListBox.UpdateLayout();
                    FileListBox.ScrollIntoView(pick);
                }

                // 切目录前焦点在列表里的话，把焦点还给列表（优先给选回的那一项）
                if (keepFocus)
                {
                    // The row container can be null when the list virtualizes it, so focus falls
                    // back to the list.
                    if (pick is not null && FileListBox.ItemContainerGenerator.ContainerFromItem(pick) is ListBoxItem container)
                        container.Focus();
                    else
                        FileListBox.Focus();
                }
            }), System.Windows.Threading.DispatcherPriority.Loaded);
        }

        /// <summary>退格或 Alt+↑ 返回上一级目录</summary>
        private void Panel_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // 文本框里的退格是删字的
            if (e.OriginalSource is TextBox)
                return;

            // With Alt held, WPF reports Up as Key.System and puts the real key in SystemKey.
            bool plainBackspace = e.Key == Key.Back && Keyboard.Modifiers == ModifierKeys.None;
            bool altUp = e.Key == Key.System && e.SystemKey == Key.Up && Keyboard.Modifiers == ModifierKeys.Alt;
            if (!plainBackspace && !altUp)
                return;

            // 只在目录视图里、有上级目录时才返回
            if (_view != BrowserView.Path || _parentPath == null)
                return;

            e.Handled = true;
            NavigateToPath(_parentPath);
        }

        /// <summary>在可视树里深度优先找第一个指定类型的子元素</summary>
        private static T FindDescendant<T>(DependencyObject root) where T : DependencyObject
        {
            // Pre-order depth-first: each child is tested, then searched, before its next sibling.
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(root); i++)
            {
                var child = VisualTreeHelper.GetChild(root, i);
                if (child is T match)
                    return match;
                var deeper = FindDescendant<T>(child);
                if (deeper != null)
                    return deeper;
            }
            return null;
        }

        #endregion

        #region 地址输入与上级目录

        /// <summary>点上级目录</summary>
        private void PathParentButton_Click(object sender, RoutedEventArgs e)
        {
            // Same guard as the Backspace shortcut.
            if (_view != BrowserView.Path || _parentPath == null)
                return;
            NavigateToPath(_parentPath);
        }

        /// <summary>回车跳转，Esc 取消编辑；失焦时由 PathTextBox_LostKeyboardFocus 取消</summary>
        private void PathTextBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                e.Handled = true;
                EndPathEdit();
                return;
            }
            if (e.Key != Key.Enter)
                return;

            e.Handled = true;
            // Surrounding spaces and quotes are stripped, so a pasted "C:\Docs" in quotes becomes
            // C:\Docs.
            string input = PathTextBox.Text.Trim().Trim('"');
            if (input.Length == 0)
            {
                EndPathEdit();
                return;
            }
            // For a missing path the box stays open so the text can be corrected.
            if (Directory.Exists(input))
                NavigateToPath(input);
            else
                Toast.Warning(Loc.T("路径不存在"));
        }

        #endregion

        #region 收藏目录

        private static string AppDataDir => AppPaths.DataDir;

        private static string PinnedItemsFilePath => Path.Combine(AppDataDir, "pinned_items.json");

        private static string LegacyPinnedFoldersFilePath => Path.Combine(AppDataDir, "pinned_folders.json");

        /// <summary>
        /// Serialized shape of one pinned entry; folders and files share the list and are told
        /// apart by IsDirectory.
        /// </summary>
        private class PinnedItemRecord
        {
            public string Path { get; set; } = "";
            public bool IsDirectory { get; set; }
        }

        /// <summary>读取左侧收藏（目录 + 文件），兼容老用户的 pinned_folders.json</summary>
        private void LoadPinnedItems()
        {
            // Any read or parse error is swallowed and the finally block still updates the
            // section's visibility. Blank paths are skipped and duplicate files dropped via
            // PathEquals; folder entries are added as they come.
            try
            {
                List<PinnedItemRecord> records = null;
                if (File.Exists(PinnedItemsFilePath))
                    records = JsonSerializer.Deserialize<List<PinnedItemRecord>>(File.ReadAllText(PinnedItemsFilePath));
                else
                    records = MigrateLegacyPinned();

                if (records == null)
                    return;

                foreach (var r in records.Where(r => !string.IsNullOrWhiteSpace(r.Path)))
                {
                    if (r.IsDirectory)
                        PinnedFolders.Add(new PinnedItemInfo(r.Path, true));
                    else if (!_pinnedFiles.Any(p => PathEquals(p, r.Path)))
                        _pinnedFiles.Add(r.Path);
                }
            }
            catch { }
            finally
            {
                UpdatePinnedFoldersSection();
            }
        }

        /// <summary>老版本分开保存收藏目录（pinned_folders.json）和收藏文件（SettingsManager.FavoriteFiles），合并成新格式</summary>
        private List<PinnedItemRecord> MigrateLegacyPinned()
        {
            // Old folders come first, then old favourite files ordered by when they were
            // favourited; each source has its own try so one failing doesn't lose the other.
            var records = new List<PinnedItemRecord>();
            try
            {
                if (File.Exists(LegacyPinnedFoldersFilePath))
                {
                    var folders = JsonSerializer.Deserialize<List<string>>(File.ReadAllText(LegacyPinnedFoldersFilePath));
                    if (folders != null)
                        records.AddRange(folders.Where(p => !string.IsNullOrWhiteSpace(p))
                            .Select(p => new PinnedItemRecord { Path = p, IsDirectory = true }));
                }
            }
            catch { }
            try
            {
                var favorites = SettingsManager.Instance.FavoriteFiles;
                if (favorites != null)
                {
                    records.AddRange(favorites.Where(f => !string.IsNullOrWhiteSpace(f.FilePath))
                        .OrderBy(f => f.FavoriteTime)
                        .Select(f => new PinnedItemRecord { Path = f.FilePath, IsDirectory = false }));
                }
            }
            catch { }

            // The new file is written only when something was found, so with nothing to migrate
            // this runs again on the next start.
            if (records.Count > 0)
                WritePinnedFile(records);
            return records;
        }

        /// <summary>
        /// Rewrites the whole file from current state: folders first, then files, each in on-screen
        /// order.
        /// </summary>
        private void SavePinnedItems()
        {
            WritePinnedFile(PinnedFolders.Select(p => new PinnedItemRecord { Path = p.FullPath, IsDirectory = true })
                .Concat(_pinnedFiles.Select(p => new PinnedItemRecord { Path = p, IsDirectory = false }))
                .ToList());
        }

        /// <summary>
        /// UnsafeRelaxedJsonEscaping keeps non-ASCII path characters readable instead of escaping
        /// them; write failures are ignored.
        /// </summary>
        private static void WritePinnedFile(List<PinnedItemRecord> records)
        {
            try
            {
                Directory.CreateDirectory(AppDataDir);
                var options = new JsonSerializerOptions { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
                File.WriteAllText(PinnedItemsFilePath, JsonSerializer.Serialize(records, options));
            }
            catch { }
        }

        private PinnedItemInfo FindPinnedFolder(string path)
        {
            if (string.IsNullOrEmpty(path))
                return null;
            return PinnedFolders.FirstOrDefault(p => PathEquals(p.FullPath, path));
        }

        private bool IsPinnedFile(string path)
            => !string.IsNullOrEmpty(path) && _pinnedFiles.Any(p => PathEquals(p, path));

        /// <summary>
        /// Empty or null never matches, even against another empty value. Paths are made absolute,
        /// stripped of trailing separators and compared ignoring case; if GetFullPath throws, the
        /// raw strings are compared ignoring case.
        /// </summary>
        private static bool PathEquals(string a, string b)
        {
            if (string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b))
                return false;
            try
            {
                return string.Equals(Path.GetFullPath(a).TrimEnd('\\', '/'),
                                     Path.GetFullPath(b).TrimEnd('\\', '/'),
                                     StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// Unpinning is never blocked; pinning at the cap only shows a toast and saves nothing.
        /// </summary>
        private void TogglePinFolder(string path)
        {
            var existing = FindPinnedFolder(path);
            if (existing != null)
                PinnedFolders.Remove(existing);
            else
            {
                if (PinnedFolders.Count >= MaxPinnedFolders)
                {
                    Toast.Warning(Loc.F("最多收藏 {0} 个目录，请先取消一个", MaxPinnedFolders));
                    return;
                }
                PinnedFolders.Add(new PinnedItemInfo(path, true));
            }
            SavePinnedItems();
            UpdatePinnedFoldersSection();
            UpdatePathBar();
            UpdateNavSelection();
        }

        /// <summary>
        /// New files go to the end; the Pinned view is rebuilt so its rows keep matching
        /// _pinnedFiles.
        /// </summary>
        private void TogglePinFile(string path)
        {
            int idx = _pinnedFiles.FindIndex(p => PathEquals(p, path));
            if (idx >= 0)
                _pinnedFiles.RemoveAt(idx);
            else
                _pinnedFiles.Add(path);

            SavePinnedItems();
            if (_view == BrowserView.Pinned)
                ShowPinned();
        }

        /// <summary>收藏分组只有有收藏时才显示</summary>
        private void UpdatePinnedFoldersSection()
        {
            PinnedFoldersSection.Visibility = PinnedFolders.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>「收藏此目录」按钮：只在正浏览一个目录时可用</summary>
        private void UpdatePinCurrentButton()
        {
            // Three states: disabled outside a folder, enabled as "unpin" for a pinned folder, and
            // enabled as "pin" unless the cap is reached.
            if (_view != BrowserView.Path || string.IsNullOrEmpty(_currentPath))
            {
                PinCurrentButton.IsEnabled = false;
                PinCurrentButton.ToolTip = Loc.T("进入某个目录后可收藏");
                SetPinIconLook(false);
                return;
            }

            bool pinned = FindPinnedFolder(_currentPath) != null;
            if (pinned)
            {
                PinCurrentButton.IsEnabled = true;
                PinCurrentButton.ToolTip = Loc.T("取消收藏此目录");
                SetPinIconLook(true);
            }
            else
            {
                bool full = PinnedFolders.Count >= MaxPinnedFolders;
                PinCurrentButton.IsEnabled = !full;
                PinCurrentButton.ToolTip = full ? Loc.F("最多收藏 {0} 个目录，请先取消一个", MaxPinnedFolders) : Loc.T("收藏此目录");
                SetPinIconLook(false);
            }
        }

        private void SetPinIconLook(bool pinned)
        {
            // Pinned shows a filled icon; unpinned keeps only the outline with a transparent fill.
            if (pinned)
            {
                PinCurrentIcon.SetResourceReference(Shape.FillProperty, "SecondaryTextColor");
                PinCurrentIcon.SetResourceReference(Shape.StrokeProperty, "SecondaryTextColor");
            }
            else
            {
                PinCurrentIcon.Fill = Brushes.Transparent;
                PinCurrentIcon.SetResourceReference(Shape.StrokeProperty, "SecondaryTextColor");
            }
        }

        private void PinCurrentButton_Click(object sender, RoutedEventArgs e)
        {
            if (_view != BrowserView.Path || string.IsNullOrEmpty(_currentPath))
                return;
            TogglePinFolder(_currentPath);
        }

        /// <summary>点收藏的目录：跳转</summary>
        private void PinnedFolder_Click(object sender, RoutedEventArgs e)
        {
            if (!(sender is Button btn) || !(btn.DataContext is PinnedItemInfo item))
                return;

            // Existence is checked at click time, so a folder that vanished after loading shows a
            // notice instead of an error.
            item.RefreshExists();
            if (!item.Exists)
            {
                ThemedMessageBox.Show(Loc.F("目录暂时无法访问：\n{0}", item.FullPath),
                    Loc.T("提示"), MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            NavigateToPath(item.FullPath);
        }

        /// <summary>取消收藏（整行按钮上的 ✕）</summary>
        private void UnpinFolderButton_Click(object sender, RoutedEventArgs e)
        {
            if (!(sender is Button btn) || !(btn.DataContext is PinnedItemInfo item))
                return;
            PinnedFolders.Remove(item);
            SavePinnedItems();
            UpdatePinnedFoldersSection();
            UpdatePathBar();
            // Marking the click handled stops it from bubbling on to the row's own click.
            e.Handled = true;
        }

        #endregion

        #region 收藏拖动排序

        /// <summary>按下时记下的位置和项，超过拖动阈值才开始拖</summary>
        private Point _pinnedDragStart;
        private PinnedItemInfo _pinnedDragCandidate;
        private Point _fileDragStart;
        private FileItemInfo _fileDownItem;

        /// <summary>按下时记下位置，真正超过拖动阈值才开始拖；只按一下不动要保持点击跳转</summary>
        private void PinnedFolder_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // 按在了操作按钮（取消收藏）上就不拖
            if (e.OriginalSource is DependencyObject src && FindAncestorButton(src, sender) != sender)
            {
                _pinnedDragCandidate = null;
                return;
            }
            _pinnedDragStart = e.GetPosition(this);
            _pinnedDragCandidate = (sender as Button)?.DataContext as PinnedItemInfo;
        }

        private void PinnedFolder_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            if (_pinnedDragCandidate == null || e.LeftButton != MouseButtonState.Pressed)
                return;
            // Small movements are ignored, so a plain click still reaches PinnedFolder_Click.
            if (!ExceedsDragThreshold(e.GetPosition(this) - _pinnedDragStart))
                return;

            var dragged = _pinnedDragCandidate;
            _pinnedDragCandidate = null;
            // DoDragDrop blocks until the drag ends; indicators are cleared afterwards in case the
            // drop landed outside any row.
            DragDrop.DoDragDrop((DependencyObject)sender, dragged, DragDropEffects.Move);
            foreach (var f in PinnedFolders)
                f.DropIndicator = DropIndicator.None;
        }

        private void PinnedFolder_DragOver(object sender, DragEventArgs e)
        {
            if (!(sender is Button btn && btn.DataContext is PinnedItemInfo target)
                || !(e.Data.GetData(typeof(PinnedItemInfo)) is PinnedItemInfo dragged))
            {
                e.Effects = DragDropEffects.None;
                e.Handled = true;
                return;
            }

            e.Effects = DragDropEffects.Move;
            e.Handled = true;
            foreach (var f in PinnedFolders)
                f.DropIndicator = DropIndicator.None;
            // Hovering over the dragged row itself shows no indicator.
            if (ReferenceEquals(dragged, target))
                return;

            // The upper half of the row means "insert before", the lower half "insert after".
            bool upper = e.GetPosition(btn).Y < btn.ActualHeight / 2;
            target.DropIndicator = upper ? DropIndicator.Before : DropIndicator.After;
        }

        private void PinnedFolder_DragLeave(object sender, DragEventArgs e)
        {
            if (sender is Button btn && btn.DataContext is PinnedItemInfo item)
                item.DropIndicator = DropIndicator.None;
        }

        private void PinnedFolder_Drop(object sender, DragEventArgs e)
        {
            foreach (var f in PinnedFolders)
                f.DropIndicator = DropIndicator.None;

            if (!(sender is Button btn && btn.DataContext is PinnedItemInfo target)
                || !(e.Data.GetData(typeof(PinnedItemInfo)) is PinnedItemInfo dragged)
                || ReferenceEquals(dragged, target))
                return;

            int from = PinnedFolders.IndexOf(dragged);
            int to = PinnedFolders.IndexOf(target);
            if (from < 0 || to < 0)
                return;

            // Example with A,B,C,D: dropping A (0) on C's lower half gives to=3, then 2, so A ends
            // up after C; dropping D (3) on B's upper half gives to=1, so D ends up before B.
            bool upper = e.GetPosition(btn).Y < btn.ActualHeight / 2;
            if (!upper) to++;
            if (from < to) to--;
            if (from == to) return;

            PinnedFolders.Move(from, to);
            SavePinnedItems();
            e.Handled = true;
        }

        /// <summary>
        /// Crossing the system drag distance on either axis is enough.
        /// </summary>
        private static bool ExceedsDragThreshold(Vector delta)
        {
            return Math.Abs(delta.X) >= SystemParameters.MinimumHorizontalDragDistance
                || Math.Abs(delta.Y) >= SystemParameters.MinimumVerticalDragDistance;
        }

        /// <summary>顺着可视树（不是可视元素时用逻辑树）往上找最近的按钮，碰到 stopAt 就停</summary>
        private static DependencyObject FindAncestorButton(DependencyObject start, object stopAt)
        {
            // Uses the visual parent for visuals and the logical parent otherwise (for example
            // text elements). A button is returned before the stop check, so a Button stopAt is
            // returned as itself.
            for (DependencyObject d = start; d != null; d = d is Visual ? VisualTreeHelper.GetParent(d) : LogicalTreeHelper.GetParent(d))
            {
                if (d is Button)
                    return d;
                if (ReferenceEquals(d, stopAt))
                    return d;
            }
            return null;
        }

        #endregion

        #region 文件列表互动

        /// <summary>按下时记下点的是哪一项、位置在哪，真正超过拖动阈值才开始拖；只按一下松开照旧打开文件</summary>
        private void FileItem_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Remembers where the press happened; the release handler opens only if it lands on
            // the same item.
            _fileDownItem = (sender as ListBoxItem)?.DataContext as FileItemInfo;
            _fileDragStart = e.GetPosition(this);
            if (_fileDownItem != null)
            {
                // 重命名时点重命名那一项的输入框是在改字，不能把这一次记成打开/拖动
                // 按在了行内的按钮上同样不能记成打开
                if (_fileDownItem.IsEditing || (e.OriginalSource is DependencyObject src && FindAncestorButton(src, sender) is Button))
                    _fileDownItem = null;
            }
        }

        private void FileItem_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            // Dragging only reorders in the Pinned view; elsewhere movement is ignored and the
            // release still opens the row.
            if (_view != BrowserView.Pinned || _fileDownItem == null || e.LeftButton != MouseButtonState.Pressed)
                return;
            if (!ExceedsDragThreshold(e.GetPosition(this) - _fileDragStart))
                return;

            var dragged = _fileDownItem;
            _fileDownItem = null;
            DragDrop.DoDragDrop((DependencyObject)sender, dragged, DragDropEffects.Move);
            foreach (var item in Items)
                item.DropIndicator = DropIndicator.None;
        }

        private void FileItem_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            var item = (sender as ListBoxItem)?.DataContext as FileItemInfo;
            var downOn = _fileDownItem;
            _fileDownItem = null;

            // A drag has already cleared _fileDownItem, so releasing after a drag opens nothing.
            if (item == null || !ReferenceEquals(item, downOn))
                return;

            OpenItem(item);
        }

        private void OpenItem(FileItemInfo item)
        {
            if (item.IsDirectory)
            {
                NavigateToPath(item.FullPath);
                return;
            }

            item.RefreshExists();
            if (!item.Exists)
            {
                ThemedMessageBox.Show(Loc.F("文件已不存在：\n{0}", item.FullPath),
                    Loc.T("提示"), MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Word rows stop here after the existence check; FileOpened is not raised for them.
            if (item.IsWordFile)
                return;

            FileOpened?.Invoke(this, item.FullPath);
        }

        /// <summary>转换队列的状态变动和单项完成要接进文件列表</summary>
        private void HookConvertQueue()
        {
            var queue = WordConvertQueue.Shared;
            queue.Changed += RefreshConvertStates;
            // When a finished entry produced a PDF in the folder on screen, the folder is reloaded
            // so the new file shows up.
            queue.EntryFinished += entry =>
            {
                var dir = Path.GetDirectoryName(entry.Path);
                if (entry.Pdf != null && _view == BrowserView.Path && dir != null && PathEquals(dir, _currentPath))
                    NavigateToPath(_currentPath);
            };
        }

        /// <summary>点击 Word 文件右键菜单里的转换</summary>
        private void FileItemConvert_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as MenuItem)?.DataContext is not FileItemInfo item || !item.IsWordFile)
                return;
            // The queue receives a one-element array holding this file's path.
            WordConvertQueue.Shared.Enqueue(new[] { item.FullPath });
        }

        /// <summary>把转换队列的状态写进一项的显示属性</summary>
        private static void ApplyConvertState(FileItemInfo item)
        {
            // With no active entry the row's busy flags and text are reset.
            var entry = WordConvertQueue.Shared.FindActive(item.FullPath);
            if (entry == null)
            {
                item.IsBusy = false;
                item.IsConverting = false;
                item.BusyText = "";
                return;
            }
            item.IsBusy = true;
            var started = entry.StartedAt;
            item.IsConverting = started != null;
            // Example: started 5 s ago shows the seconds text with 5; under 3 s shows the plain
            // converting text; not started yet shows the queued text.
            var seconds = started is { } t ? (int)(DateTime.Now - t).TotalSeconds : 0;
            item.BusyText = started == null ? Loc.T("排队中")
                : seconds < 3 ? Loc.T("转换中…")
                : Loc.F("转换中 {0} 秒", seconds);
        }

        /// <summary>队列状态一变，当前视图里的 Word 条目就刷一遍</summary>
        private void RefreshConvertStates()
        {
            // Only Word rows are touched, since other rows never carry conversion state.
            foreach (var item in Items.Where(i => i.IsWordFile))
                ApplyConvertState(item);
        }

        /// <summary>拖放排序只在「收藏的文件」视图里做，平时浏览目录时拖拽没有意义</summary>
        private void FileItem_DragOver(object sender, DragEventArgs e)
        {
            if (_view != BrowserView.Pinned
                || !(sender is ListBoxItem lbi && lbi.DataContext is FileItemInfo target)
                || !(e.Data.GetData(typeof(FileItemInfo)) is FileItemInfo dragged))
            {
                e.Effects = DragDropEffects.None;
                e.Handled = true;
                return;
            }

            e.Effects = DragDropEffects.Move;
            e.Handled = true;
            foreach (var item in Items)
                item.DropIndicator = DropIndicator.None;
            if (ReferenceEquals(dragged, target))
                return;

            bool upper = e.GetPosition(lbi).Y < lbi.ActualHeight / 2;
            target.DropIndicator = upper ? DropIndicator.Before : DropIndicator.After;
        }

        private void FileItem_DragLeave(object sender, DragEventArgs e)
        {
            if (sender is ListBoxItem lbi && lbi.DataContext is FileItemInfo item)
                item.DropIndicator = DropIndicator.None;
        }

        private void FileItem_Drop(object sender, DragEventArgs e)
        {
            foreach (var item in Items)
                item.DropIndicator = DropIndicator.None;

            if (_view != BrowserView.Pinned
                || !(sender is ListBoxItem lbi && lbi.DataContext is FileItemInfo target)
                || !(e.Data.GetData(typeof(FileItemInfo)) is FileItemInfo dragged)
                || ReferenceEquals(dragged, target))
                return;

            // Items.Move and the RemoveAt/Insert on _pinnedFiles use the same from/to, and Move
            // behaves like remove-then-insert, so both lists stay in the same order.
            int from = Items.IndexOf(dragged);
            int to = Items.IndexOf(target);
            if (from < 0 || to < 0)
                return;

            bool upper = e.GetPosition(lbi).Y < lbi.ActualHeight / 2;
            if (!upper) to++;
            if (from < to) to--;
            if (from == to)
                return;

            Items.Move(from, to);
            var movedPath = _pinnedFiles[from];
            _pinnedFiles.RemoveAt(from);
            _pinnedFiles.Insert(to, movedPath);
            SavePinnedItems();
            e.Handled = true;
        }

        #endregion

        #region 右键菜单

        /// <summary>吞掉右键的按下事件，免得右键改动列表的选中项</summary>
        private void FileItem_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Swallowing the right press keeps the list's selection unchanged; the menu still
            // opens through ContextMenuOpening.
            e.Handled = true;
        }

        /// <summary>右键菜单打开时，按类型和占用状态决定哪些命令可用</summary>
        private void FileItem_ContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            // Cancels the menu when PrepareItemMenu refuses, such as for drive rows.
            if (sender is not FrameworkElement owner || !PrepareItemMenu(owner))
                e.Handled = true;
        }

        /// <summary>每个文件右侧的「…」：把右键菜单弹在这颗按钮下面</summary>
        private void FileItemMore_Click(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
            if (sender is not Button button)
                return;

            var row = FindRowGrid(button);
            var menu = row?.ContextMenu;
            if (menu == null || !PrepareItemMenu(row))
                return;

            menu.PlacementTarget = button;
            menu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
            // Shifts the menu left of the button and just below it.
            menu.HorizontalOffset = -150;
            menu.VerticalOffset = 2;
            menu.IsOpen = true;
        }

        /// <summary>沿着可视树往上找持有右键菜单的那一层行 Grid</summary>
        private static FrameworkElement FindRowGrid(DependencyObject start)
        {
            // Starts at the parent and returns the first Grid that owns a context menu.
            for (var parent = VisualTreeHelper.GetParent(start); parent != null; parent = VisualTreeHelper.GetParent(parent))
                if (parent is Grid g && g.ContextMenu != null)
                    return g;
            return null;
        }

        /// <summary>给右键菜单或「…」挂出来的同一份菜单定状态（两个入口弹出来的必须一模一样）</summary>
        private bool PrepareItemMenu(FrameworkElement owner)
        {
            // Non-item owners, rows without actions and rows without a menu get no menu.
            if (!(owner.DataContext is FileItemInfo item) || !item.HasActions || owner.ContextMenu is not ContextMenu menu)
                return false;

            // Every element tagged "convert" (item and any separator) is shown only for Word rows.
            foreach (var row in menu.Items.OfType<FrameworkElement>().Where(x => "convert".Equals(x.Tag)))
                row.Visibility = item.IsWordFile ? Visibility.Visible : Visibility.Collapsed;

            var convert = MenuItemByTag(menu, "convert");
            if (convert is not null)
            {
                // Conversion is disabled while the row is busy or the file is missing.
                convert.IsEnabled = !item.IsBusy && item.Exists;
                convert.ToolTip = item.IsBusy ? Loc.T("正在转换") : null;
            }

            var pin = MenuItemByTag(menu, "pin");
            if (pin is not null)
            {
                // Pin is hidden for Word rows; its header reflects whether the folder or file is
                // already pinned.
                pin.Visibility = item.IsWordFile ? Visibility.Collapsed : Visibility.Visible;
                bool pinned = item.IsDirectory ? FindPinnedFolder(item.FullPath) != null : IsPinnedFile(item.FullPath);
                pin.Header = pinned ? Loc.T("取消收藏") : Loc.T("收藏");
            }

            // Rename and delete share one reason, shown as their tooltip.
            string reason = GetBusyReason(item);
            var rename = MenuItemByTag(menu, "rename");
            if (rename is not null)
            {
                rename.IsEnabled = reason == null && item.Exists;
                rename.ToolTip = reason;
            }

            var delete = MenuItemByTag(menu, "delete");
            if (delete is not null)
            {
                delete.IsEnabled = reason == null && item.Exists;
                delete.ToolTip = reason;
            }

            // 在菜单上挂 Closed，无论怎么关都能清掉打开标记
            item.IsContextMenuOpen = true;
            // Removing before adding keeps repeated opens from stacking Closed handlers.
            menu.Closed -= FileItemContextMenu_Closed;
            menu.Closed += FileItemContextMenu_Closed;
            return true;
        }

        /// <summary>正在转换的项、正在阅读的文件以及它所在的文件夹都不能重命名或删除</summary>
        private string GetBusyReason(FileItemInfo item)
        {
            // Busy rows are refused first. With no open document, nothing else blocks. Files match
            // through PathEquals; folders are blocked at any depth, e.g. an open C:\a\b\x.pdf
            // blocks folder C:\a.
            if (item.IsBusy)
                return Loc.T("正在转换，请稍候");
            if (string.IsNullOrEmpty(CurrentOpenFilePath))
                return null;
            if (!item.IsDirectory)
                return IsCurrentOpenFile(item.FullPath) ? Loc.T("该文件正在阅读中，请先打开其他文件") : null;
            return IsUnder(CurrentOpenFilePath, item.FullPath)
                ? Loc.T("正在阅读的文件在这个文件夹里，请先打开其他文件") : null;
        }

        private void FileItemContextMenu_Closed(object sender, RoutedEventArgs e)
        {
            if (sender is ContextMenu menu && menu.DataContext is FileItemInfo item)
                item.IsContextMenuOpen = false;
        }

        private static MenuItem MenuItemByTag(ContextMenu menu, string tag)
            => menu.Items.OfType<MenuItem>().FirstOrDefault(m => tag.Equals(m.Tag));

        /// <summary>右键菜单里按 C / P / R / D 直接执行转换、收藏、重命名、删除</summary>
        private void FileItemMenu_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (sender is not ContextMenu menu)
                return;

            // Keys C, P, R and D map to menu tags; hidden or disabled items are ignored and the
            // key keeps routing.
            string tag = e.Key switch
            {
                Key.C => "convert",
                Key.P => "pin",
                Key.R => "rename",
                Key.D => "delete",
                _ => null
            };
            if (tag is null
                || MenuItemByTag(menu, tag) is not MenuItem mi
                || !mi.IsEnabled || !mi.IsVisible)
                return;

            e.Handled = true;
            // The menu is closed before Click is raised, so the command runs with no menu open.
            menu.IsOpen = false;
            mi.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent, mi));
        }

        /// <summary>收藏 / 取消收藏（文件和目录各收藏进自己那组）</summary>
        private void FileItemPin_Click(object sender, RoutedEventArgs e)
        {
            var item = (sender as MenuItem)?.DataContext as FileItemInfo;
            if (item == null)
                return;

            // Folders and files go to their own pinned group.
            if (item.IsDirectory)
                TogglePinFolder(item.FullPath);
            else
                TogglePinFile(item.FullPath);
        }

        /// <summary>重命名成功后通知：旧路径、新路径、是否目录</summary>
        public event Action<string, string, bool> ItemRenamed;

        /// <summary>菜单里的「重命名」：这一项改成输入框</summary>
        private void FileItemRename_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as MenuItem)?.DataContext is not FileItemInfo item || GetBusyReason(item) != null)
                return;

            // Only one row can be in edit mode at a time.
            foreach (var f in Items)
                f.IsEditing = false;

            item.EditText = item.Name;
            item.IsEditing = true;
        }

        /// <summary>输入框是 DataTemplate 里才有的东西，一出现就把光标给它、全选文件名部分（不含扩展名）</summary>
        private void RenameBox_Loaded(object sender, RoutedEventArgs e)
        {
            if (sender is not TextBox box)
                return;
            // Removing before adding keeps a reloaded template from stacking visibility handlers.
            box.IsVisibleChanged -= RenameBox_IsVisibleChanged;
            box.IsVisibleChanged += RenameBox_IsVisibleChanged;
            if (box.IsVisible)
                FocusRenameBox(box);
        }

        /// <summary>输入框一开始是藏着的，显示出来时要补上焦点</summary>
        private void RenameBox_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (sender is TextBox box && box.IsVisible)
                FocusRenameBox(box);
        }

        private void FocusRenameBox(TextBox box)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                box.Focus();
                Keyboard.Focus(box);
                bool isFolder = (box.DataContext as FileItemInfo)?.IsDirectory ?? false;
                // Example: "report.v2.pdf" selects "report.v2"; ".hidden" has its dot at 0, so all
                // is selected; folders always select everything.
                int dot = isFolder ? -1 : box.Text.LastIndexOf('.');
                box.Select(0, dot > 0 ? dot : box.Text.Length);
            }), System.Windows.Threading.DispatcherPriority.Input);
        }

        private void RenameBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (!(sender is TextBox box && box.DataContext is FileItemInfo item))
                return;

            if (e.Key == Key.Enter)
            {
                e.Handled = true;
                CommitRename(item);
            }
            else if (e.Key == Key.Escape)
            {
                e.Handled = true;
                item.IsEditing = false;
            }
        }

        /// <summary>
        /// Losing focus commits the name, unlike Escape, which discards it.
        /// </summary>
        private void RenameBox_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            if (sender is TextBox box && box.DataContext is FileItemInfo item && item.IsEditing)
                CommitRename(item);
        }

        /// <summary>
        /// Guards against re-entry while a toast or dialog from one commit moves focus and triggers
        /// another.
        /// </summary>
        private bool _committingRename;

        private void CommitRename(FileItemInfo item)
        {
            // 弹窗抢走焦点会再触发一次提交，不加锁会重复处理
            if (_committingRename || !item.IsEditing)
                return;
            _committingRename = true;
            try
            {
                // Edit mode is cleared first so any later focus loss sees IsEditing false and
                // skips.
                item.IsEditing = false;
                string newName = (item.EditText ?? string.Empty).Trim();
                // An empty or unchanged name just leaves edit mode.
                if (newName.Length == 0 || newName == item.Name)
                    return;

                if (newName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
                {
                    Toast.Warning(Loc.T("名称里不能包含 \\ / : * ? \" < > | 这些字符"));
                    return;
                }

                // 文件改名时保留原扩展名，没写对就补上
                if (!item.IsDirectory)
                {
                    string oldExt = Path.GetExtension(item.FullPath);
                    if (!string.Equals(Path.GetExtension(newName), oldExt, StringComparison.OrdinalIgnoreCase))
                        newName += oldExt;
                }

                string oldPath = item.FullPath;
                // The parent comes from the trimmed old path, so a folder path ending in a
                // separator still resolves.
                string newPath = Path.Combine(Path.GetDirectoryName(oldPath.TrimEnd('\\', '/')) ?? string.Empty, newName);
                // The collision check is skipped when only letter case changes, which allows
                // renames that differ only in case.
                if (!string.Equals(oldPath, newPath, StringComparison.OrdinalIgnoreCase)
                    && (File.Exists(newPath) || Directory.Exists(newPath)))
                {
                    Toast.Warning(Loc.F("同一位置已有名为「{0}」的文件或文件夹", newName));
                    return;
                }

                try
                {
                    if (item.IsDirectory)
                        Directory.Move(oldPath, newPath);
                    else
                        File.Move(oldPath, newPath);
                }
                catch (Exception ex)
                {
                    ThemedMessageBox.Show(Loc.F("重命名失败: {0}", ex.Message), Loc.T("错误"), MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                // The row is updated in place rather than reloading the folder.
                item.FullPath = newPath;
                item.Name = newName;
                // 收藏和最近文档里的路径也得跟着改，不然下一次点它就是「文件已不存在」
                RemapPaths(oldPath, newPath, item.IsDirectory);

                ItemRenamed?.Invoke(oldPath, newPath, item.IsDirectory);
            }
            finally
            {
                _committingRename = false;
            }
        }

        /// <summary>收藏和最近文档里指向旧路径的项改写到新路径；目录改名时它底下的路径一并改写</summary>
        private void RemapPaths(string oldPath, string newPath, bool isDirectory)
        {
            // Returns null when a path is unaffected. Example: renaming folder C:\a to C:\b maps
            // C:\a\x\y.pdf to C:\b plus "\x\y.pdf".
            string Remap(string p)
            {
                if (PathEquals(p, oldPath))
                    return newPath;
                if (isDirectory && IsUnder(p, oldPath))
                    return newPath + p.Substring(oldPath.TrimEnd('\\', '/').Length);
                return null;
            }

            bool anyPinned = false;
            for (int i = 0; i < _pinnedFiles.Count; i++)
            {
                if (Remap(_pinnedFiles[i]) is { } mapped)
                {
                    _pinnedFiles[i] = mapped;
                    anyPinned = true;
                }
            }
            for (int i = 0; i < PinnedFolders.Count; i++)
            {
                if (Remap(PinnedFolders[i].FullPath) is { } mapped)
                {
                    // Assigning a new item replaces the entry in the observable collection, so the
                    // sidebar shows the new path.
                    PinnedFolders[i] = new PinnedItemInfo(mapped, true);
                    anyPinned = true;
                }
            }
            if (anyPinned)
                SavePinnedItems();

            // The recent list is edited in place and saved only if an entry changed.
            var recent = SettingsManager.Instance.RecentFiles;
            if (recent != null)
            {
                bool any = false;
                for (int i = 0; i < recent.Count; i++)
                {
                    if (Remap(recent[i]) is { } mapped)
                    {
                        recent[i] = mapped;
                        any = true;
                    }
                }
                if (any)
                    SettingsManager.Save();
            }

            // Highlights are recomputed because pinned folder paths may have changed.
            UpdateNavSelection();
        }

        /// <summary>path 是不是在 folder 目录下面</summary>
        private static bool IsUnder(string path, string folder)
        {
            // The added separator makes "C:\ab\x" not count as under "C:\a"; the test is a plain
            // case-insensitive prefix with no path normalization.
            var prefix = folder.TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
            return path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>菜单里的「删除」：送回收站；文件夹和非目录视图里的项先问一遍</summary>
        private void DeleteFileMenuItem_Click(object sender, RoutedEventArgs e)
        {
            var item = (sender as MenuItem)?.DataContext as FileItemInfo;
            if (item == null || !item.HasActions)
                return;
            if (GetBusyReason(item) != null)
                return;

            // Folders, and any row outside the folder view, ask first; plain files in a folder
            // view go straight to the Recycle Bin.
            if (item.IsDirectory || _view != BrowserView.Path)
            {
                string what = item.IsDirectory ? Loc.F("文件夹「{0}」及其中的所有内容", item.Name) : $"「{item.Name}」";
                if (ThemedMessageBox.Show(Loc.F("确定把{0}移到回收站吗？", what), Loc.T("删除"),
                        MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                    return;
            }

            try
            {
                // OnlyErrorDialogs shows only error dialogs, and SendToRecycleBin keeps deletions
                // recoverable.
                if (item.IsDirectory)
                    Microsoft.VisualBasic.FileIO.FileSystem.DeleteDirectory(
                        item.FullPath,
                        Microsoft.VisualBasic.FileIO.UIOption.OnlyErrorDialogs,
                        Microsoft.VisualBasic.FileIO.RecycleOption.SendToRecycleBin);
                else
                    Microsoft.VisualBasic.FileIO.FileSystem.DeleteFile(
                        item.FullPath,
                        Microsoft.VisualBasic.FileIO.UIOption.OnlyErrorDialogs,
                        Microsoft.VisualBasic.FileIO.RecycleOption.SendToRecycleBin);

                // In a folder view the row disappears; in Recent or Pinned it stays and is marked
                // as missing.
                if (_view == BrowserView.Path)
                    Items.Remove(item);
                else
                    item.RefreshExists(); // 留作「已不存在」
            }
            catch (OperationCanceledException)
            {
                // 用户取消了操作，不再提醒
            }
            catch (Exception ex)
            {
                ThemedMessageBox.Show(Loc.F("删除失败: {0}", ex.Message), Loc.T("错误"), MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        #endregion

        #region 工具方法

        /// <summary>判断给定路径的文件是否是当前正在打开的文件</summary>
        private bool IsCurrentOpenFile(string path)
        {
            // Without an open document nothing counts as open.
            if (string.IsNullOrEmpty(CurrentOpenFilePath))
                return false;
            return PathEquals(path, CurrentOpenFilePath);
        }

        /// <summary>恢复上次所在的视图，读不到就回退到「我的文档」</summary>
        private void RestoreLastView()
        {
            try
            {
                // A restored Computer view sets the one-time flag so the first document open
                // doesn't leave it; Recent and Pinned are already kept by OnDocumentOpened.
                switch (_state.LastView)
                {
                    case "Computer":
                        ShowComputer();
                        _keepRestoredViewOnce = true;
                        return;
                    case "Recent":
                        ShowRecent();
                        return;
                    case "Pinned":
                        ShowPinned();
                        return;
                }

                // 优先用新版状态文件里记的目录，没有才读老版的 file_browser_settings.txt
                string lastPath = _state.LastFolder;
                if (string.IsNullOrEmpty(lastPath))
                {
                    string legacySettingsPath = Path.Combine(AppDataDir, "file_browser_settings.txt");
                    if (File.Exists(legacySettingsPath))
                        lastPath = File.ReadAllText(legacySettingsPath);
                }

                if (string.IsNullOrEmpty(lastPath) || !Directory.Exists(lastPath))
                    lastPath = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);

                NavigateToPath(lastPath);
            }
            catch
            {
                // Any failure while restoring ends in the My Documents folder.
                NavigateToPath(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments));
            }
        }

        #endregion
    }
}
