/*
 * Lists folders and PDF or convertible files for a side panel and switches among four views: a
 * folder path, ready drives, recently opened files and pinned files. `_view`, `_currentPath` and
 * the `Items` collection are shared by every view switch, drag handler and menu action, and every
 * view switch also saves the view to `_state`. Files can be dragged out to other programs, and
 * paths dropped on rows, the parent button or pinned folders are moved or copied into that folder.
 * Before any step that moves, renames or deletes the document being read, the host's
 * `ReleaseOpenFileAsync` must return true. Afterwards `OpenFileOperationDone` gets back the path
 * to reopen, or null. Pinned folders and files are saved as one JSON list, and renames and moves
 * rewrite the stored pinned and recent paths.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.VisualBasic.FileIO;
using Microsoft.Win32.SafeHandles;
using PdfAnnotator.Localization;

namespace PdfAnnotator
{
    /// <summary>
    /// A file system browser panel that can be opened at left or right side of the main window.
    /// </summary>
    public partial class FileBrowserPanel : System.Windows.Controls.UserControl
    {
        // ---------- 从侧栏拖走文件 ----------

        /// <summary>侧栏文件/文件夹的 DataObject 里附带这个格式，标识拖动来自本程序的侧栏。</summary>
        private const string SidebarDragFormat = "OrchidNote.SidebarDrag";

        /// <summary>侧栏文件/文件夹正在被拖走（DoDragDrop 进行中）。</summary>
        private bool _dragActive;

        /// <summary>这一趟拖动有没有在侧栏自己里面松手（移动 / 收藏排序）。</summary>
        private bool _dragDroppedInside;

        /// <summary>拖走的文件夹包含正在阅读的文件，拖动前已经放行了会话；松手后要把新位置交回去。</summary>
        private bool _dragReleasedOpenFile;

        /// <summary>
        /// Decides what the handlers do: drops on the blank list area and on file rows, the pin
        /// button and the parent button work only in `Path`, and reordering file rows works only in
        /// `Pinned`.
        /// </summary>
        private BrowserView _view = BrowserView.Path;

        /// <summary>主窗口正在阅读的文件。</summary>
        private string _currentOpenFilePath;

        public event EventHandler<string> FileOpened;
        /// <summary>
        /// The setter marks matching rows. It enables the go-to-document-folder button only for a
        /// non-empty path and rebuilds the list when the recent view is showing.
        /// </summary>
        public string CurrentOpenFilePath
        {
            get => _currentOpenFilePath;
            set
            {
                _currentOpenFilePath = value;
                RefreshOpenFileFlags();
                CurrentDocFolderNav.IsEnabled = !string.IsNullOrEmpty(value);
                // Only the recent view is rebuilt here; the other views just get their flags
                // refreshed by `RefreshOpenFileFlags` above.
                if (_view == BrowserView.Recent)
                    ShowRecent();
            }
        }

        /// <summary>标出列表里正在阅读的文件。</summary>
        private void RefreshOpenFileFlags()
        {
            // Directories are never flagged, even when they contain the open file; only an exact
            // path match through `PathEquals` sets `IsOpenFile`.
            foreach (var item in Items)
                item.IsOpenFile = !item.IsDirectory && IsCurrentOpenFile(item.FullPath);
        }

        private enum BrowserView { Path, Computer, Recent, Pinned }

        // ---------- Path ----------

        /// <summary>目录收藏数量上限</summary>
        private const int MaxPinnedFolders = 5;

        /// <summary>
        /// Loaded in the constructor before `RestoreLastView` reads `LastView` and `LastFolder`.
        /// `NavigateToPath` and `SaveView` write it back on every view switch.
        /// </summary>
        private readonly SidebarState _state;

        /// <summary>下次导航是否保持 Computer/Recent/Pinned 视图（打开文档已经自动跳走了，不应被还原动作弹回）</summary>
        private bool _keepRestoredViewOnce;

        /// <summary>当前目录的上一级（没有则为 null）。</summary>
        private string _parentPath;

        // ---------- 驱动器显示名称 ----------
        
        /// <summary>
        /// 从系统中获取文件的显示名称（会根据设置和语言显示友好的名称）
        /// </summary>
        private const uint SHGFI_DISPLAYNAME = 0x000000200;
        /// <summary>
        /// With `SHGFI_DISPLAYNAME`, a non-zero return means `szDisplayName` was filled with the
        /// shell's name for the path.
        /// </summary>
        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr SHGetFileInfo(string pszPath, uint dwFileAttributes, ref SHFILEINFO psfi, uint cbFileInfo, uint uFlags);

        /// <summary>
        /// Field order and the fixed in-line buffer sizes must match the native structure, because
        /// the size passed to `SHGetFileInfo` is taken from `Marshal.SizeOf` of this layout.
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

        // -------------拖动文件、文件夹----------

        /// <summary>
        /// 拖走的是一个存在的文件或文件夹时调用。
        /// </summary>
        private async void StartFileDrag(FileItemInfo item, DependencyObject source)
        {
            // Existence is re-read first, because the row may be stale. Missing, busy, editing and
            // action-less rows such as drives never start a drag.
            item.RefreshExists();
            if (!item.Exists || !item.HasActions || item.IsBusy || item.IsEditing) return;

            var path = item.FullPath;
            var isDir = item.IsDirectory;
            var openPath = CurrentOpenFilePath;
            // Dragging the open file itself does not release the session up front. It is released
            // only after the drop, and only if the file really left its path.
            bool isOpenFile = !isDir && openPath != null && PathEquals(path, openPath);
            // A folder that contains the open file, for example `C:\A` while `C:\A\B\x.pdf` is
            // open, must release the session before the drag, because the whole folder may move.
            bool releseOpenFile = isDir && openPath != null && IsUnder(openPath, path);

            // Three payloads go on the data object. The `FileItemInfo` object is used for
            // pinned-file reordering, the marker string lets `DropInto` recognise a drag from this
            // panel, and the file drop list serves other programs and in-panel moves.
            var data = new DataObject();
            data.SetData(typeof(FileItemInfo), item);
            data.SetData(SidebarDragFormat, path);
            data.SetFileDropList(new StringCollection { path });
            // "Preferred DropEffect" is the shell clipboard format holding a 4-byte integer. Here
            // it carries `Move`, so shell targets that read it treat the drop as a move by
            // default.
            data.SetData("Preferred DropEffect", new MemoryStream(BitConverter.GetBytes((int)DragDropEffects.Move)));

            // Both flags are reset for this drag. While `DoDragDrop` runs, `DropInto` or
            // `FileItem_Drop` may set `_dragDroppedInside` and take over `_dragReleasedOpenFile`.
            _dragDroppedInside = false;
            _dragReleasedOpenFile = false;
            if (releseOpenFile)
            {
                // 文件夹里有正在阅读的文件：拖动前先放行会话。
                if (ReleaseOpenFileAsync == null || !await ReleaseOpenFileAsync()) return;
                // If the host has no release handler or refuses, the method returned above and no
                // drag starts at all.
                _dragReleasedOpenFile = true;
            }
            // 打开句柄，用于跟踪文件 / 文件夹被移到了哪里。
            var tracker = FileBrowserPanel.MoveTracker.Open(path);

            string newPath;
            try
            {
                _dragActive = true;
                // `DoDragDrop` does not return until the mouse is released or the drag is
                // cancelled. Drop handlers in this panel run before it returns.
                try { DragDrop.DoDragDrop(source, data, DragDropEffects.Copy | DragDropEffects.Move); }
                catch (Exception ex) { Logger.Log($"[侧栏] 拖动失败: {ex.Message}"); }
                finally { _dragActive = false; ClearDropMarks(); }

                // A drop inside the panel is finished by `MoveItemsAsync` or the reorder code,
                // which also took over the release flag. The outer `finally` still disposes the
                // tracker.
                if (_dragDroppedInside) return; // 松手落到了侧栏自己的目录/固定区上（移动 / 固定顺序），自己处理
                var hadOpenFile = _dragReleasedOpenFile;
                _dragReleasedOpenFile = false;

                // Existence alone decides the outcome. If the original path is still there
                // (copied, cancelled or refused), nothing is remapped and the open document is
                // treated as untouched.
                var gone = isDir ? !Directory.Exists(path) : !File.Exists(path);

                // 松手后如果原路径依然存在，则视为对文档没有影响。
                newPath = null;
                if (gone)
                {
                    // 原路径没了：用句柄查它的新位置。
                    newPath = tracker?.CurrentPath();
                    // A reported path is rejected if it equals the old one or no longer exists as
                    // the same kind of entry, for example after a delete rather than a move.
                    if (newPath != null &&
                        (PathEquals(newPath, path) ||
                            !(isDir ? Directory.Exists(newPath) : File.Exists(newPath))))
                        newPath = null;
                    if (newPath != null)
                    {
                        // Pinned and recent entries are rewritten first, then the host is told
                        // about the old and new paths.
                        RemapPaths(path, newPath, isDir);
                        ItemRenamed?.Invoke(path, newPath, isDir);
                    }
                    Logger.Log($"[侧栏] 拖到外面移走了 {Path.GetFileName(path)} → {newPath ?? "(找不到新位置)"}");
                }
                tracker?.Dispose();

                if (hadOpenFile)
                {
                    // Traced: with `C:\A\B\x.pdf` open and folder `C:\A\B` moved to `D:\B`,
                    // `MapUnder` keeps the text after the trimmed old folder (`\x.pdf`) and gives
                    // `D:\B\x.pdf`. If the folder stayed, the old path comes back; if its new
                    // place is unknown, null means do not reopen.
                    var reopen = !gone ? openPath
                               : newPath != null ? MapUnder(openPath, path, newPath)
                               : null;
                    OpenFileOperationDone?.Invoke(reopen);
                    if (gone && newPath == null)
                        Toast.Warning(Loc.T("正在阅读的文件已移到别处，请在新位置重新打开"));
                }
                else if (isOpenFile && gone && ReleaseOpenFileAsync != null)
                {
                    // 正在阅读的文件被拖到外面移走了：先放行会话，再交回新位置
                    if (await ReleaseOpenFileAsync()) OpenFileOperationDone?.Invoke(newPath);
                    // This warning also shows when `ReleaseOpenFileAsync` returned false and
                    // nothing was reported to the host.
                    if (newPath == null)
                        Toast.Warning(Loc.T("正在阅读的文件已移到别处，请在新位置重新打开"));
                }

                // Only refreshes when something actually left its path; a copy or cancel leaves
                // the list alone.
                if (gone) RefreshAfterMove();
            }
            finally
            {
                tracker?.Dispose();
            }
        }
    
        // ---------- 一个拖走的文件移到了哪里 ----------

        /// <summary>path 原本在 oldDir 下面，oldDir 移到 newDir 之后的新位置（path 就是 oldDir 本身时为 newDir）。</summary>
        private static string MapUnder(string path, string oldDir, string newDir)
            => PathEquals(path, oldDir) ? newDir : newDir + path.Substring(oldDir.TrimEnd('\\', '/').Length);

        // ========================== 拖进来移动 ==========================

        /// <summary>拖进来的文件 / 文件夹路径（FileDrop 格式，没有则为 null）。</summary>
        private static string[] DraggedPaths(IDataObject data)
        {
            // Returns null both when there is no file drop data and when reading it throws, so
            // every caller treats an unreadable drag as nothing dropped.
            try { return data.GetDataPresent(DataFormats.FileDrop) ? data.GetData(DataFormats.FileDrop) as string[] : null; }
            catch { return null; }
        }

        /// <summary>按住 Ctrl = 复制，否则 = 移动。</summary>
        private static bool CopyRequested(DragEventArgs e) => (e.KeyStates & DragDropKeyStates.ControlKey) != 0;

        /// <summary>这批源文件（文件夹）里是否至少有一个能放进 destDir：文件夹不能放进自己或自己的子文件夹；
        /// 移动时源已经在 destDir 里的不算。</summary>
        private static bool CanDropInto(string[] paths, string destDir, bool copy)
        {
            // The checks below are the same filters `MoveItemsAsync` applies, so the cursor effect
            // matches what a drop will really do. One usable source is enough for true.
            if (paths == null || paths.Length == 0 || string.IsNullOrEmpty(destDir) || !Directory.Exists(destDir)) return false;
            foreach (var p in paths)
            {
                var s = p.TrimEnd('\\', '/');
                // Trailing separators are removed first, so `C:\A\` and `C:\A` are treated alike.
                // Drive roots can be neither moved nor copied.
                if (s.Length == 0 || IsDriveRoot(p)) continue; // 驱动器根不能移动或复制
                bool dir = Directory.Exists(s);
                if (!dir && !File.Exists(s)) continue;
                // Example: dragging `C:\A` onto `C:\A\Sub`. `IsUnder("C:\A\Sub", "C:\A")` is true,
                // so this source is skipped; if it is the only one, the effect becomes `None`.
                if (dir && (PathEquals(s, destDir) || IsUnder(destDir, s))) continue; // 文件夹不能放进自己或自己的子文件夹里
                var parent = Path.GetDirectoryName(s);
                // A move onto the folder the item already sits in does nothing, while a copy there
                // is allowed and makes a numbered duplicate.
                if (!copy && parent != null && PathEquals(parent, destDir))
                    continue; // 移动时源已经在 destDir 里：无所谓，松手落定就是个空操作
                return true;
            }
            return false;
        }

        /// <summary>是不是驱动器根（<c>C:\</c>、 <c>D:</c> 这种形式）。</summary>
        private static bool IsDriveRoot(string path)
        {
            try
            {
                // For `\\server\share\x` the root is the share, so a share root counts as a root
                // just like `C:\`.
                var root = Path.GetPathRoot(path); // C:\ 或 \\server\share\
                // Both sides are trimmed so `C:\` and `C:` each become `C:` and compare equal. A
                // path whose root cannot be read is treated as a root and is skipped.
                return root != null && PathEquals(root.TrimEnd('\\', '/'), path.TrimEnd('\\', '/'));
            }
            catch { return true; }
        }

        /// <summary>根据拖来的内容能否放进 destDir 设置拖动效果，返回能否放入。</summary>
        private static bool SetDropEffect(DragEventArgs e, string destDir)
        {
            // Ctrl held while dragging means copy; otherwise it is a move.
            var copy = CopyRequested(e);
            var ok = CanDropInto(DraggedPaths(e.Data), destDir, copy);
            e.Effects = ok ? (copy ? DragDropEffects.Copy : DragDropEffects.Move) : DragDropEffects.None;
            // Marking the event handled keeps parent elements from overriding the effect. The
            // returned value tells callers whether to draw a drop marker.
            e.Handled = true;
            return ok;
        }

        /// <summary>松手把拖来的文件/文件夹移入（或复制到）destDir。</summary>
        private void DropInto(DragEventArgs e, string destDir)
        {
            // Markers are cleared first, because this can run after a `DragOver` drew them,
            // whether or not the drop is accepted.
            ClearDropMarks();
            e.Handled = true;

            var copy = CopyRequested(e);
            var paths = DraggedPaths(e.Data);
            // The drop reports `None` to the drag source even when accepted. This panel does the
            // move or copy itself, later.
            e.Effects = DragDropEffects.None;
            // Re-checked at drop time because files or keys may have changed since the last
            // `DragOver`.
            if (!CanDropInto(paths, destDir, copy)) return;

            // Both conditions are needed. `_dragActive` is true only while `StartFileDrag` is
            // inside `DoDragDrop`, and the marker format shows the data came from that drag.
            var fromThisPanel = _dragActive && e.Data.GetDataPresent(SidebarDragFormat);
            bool released = false;
            // 拖动来自侧栏自己：拖动前放行过的会话交给移动任务来交回
            if (fromThisPanel)
            {
                _dragDroppedInside = true;
                // The released-session flag moves from the drag to the move task, so only
                // `MoveItemsAsync` will call `OpenFileOperationDone` for it.
                released = _dragReleasedOpenFile;
                _dragReleasedOpenFile = false;
            }

            // The list and destination are copied into locals, so the queued task does not depend
            // on the event data after the handler returns.
            var sources = paths.ToList();
            string dest = destDir;
            // Queued on the dispatcher, so the drop handler returns at once; conflict dialogs and
            // file work happen in `MoveItemsAsync` afterwards.
            Dispatcher.BeginInvoke((Action)(() => MoveItemsAsync(sources, dest, copy, released)));
        }

        /// <summary>
        /// 拖到文件列表的一项上松手要进入哪个文件夹：文件夹 = 它自己，
        /// 文件 = 当前浏览的目录，其他视图没有目录（最近文档/收藏夹），不接。
        /// </summary>
        private string DropFolderFor(FileItemInfo target)
        {
            // A folder row accepts drops into itself. A file row stands for the folder being
            // browsed, which exists only in the path view; otherwise null makes `CanDropInto`
            // refuse.
            if (target.IsDirectory)
            {
                if (!target.Exists) return null;
                return target.FullPath;
            }
            return _view == BrowserView.Path && _currentPath.Length > 0 ? _currentPath : null;
        }

        /// <summary>清除所有拖放位置标记。</summary>
        private void ClearDropMarks()
        {
            foreach (var i in Items) i.DropIndicator = DropIndicator.None;
            foreach (var p in PinnedFolders) p.DropIndicator = DropIndicator.None;
            // Clearing the local value lets the parent button's styled background show again after
            // a hover highlight.
            PathParentButton.ClearValue(Control.BackgroundProperty);
        }

        // ---------- File list ----------

        /// <summary>列表空白处拖进：松手移入当前浏览的目录（没开任何目录的视图下不接）。</summary>
        private void FileList_DragOver(object sender, DragEventArgs e)
        {
            ClearDropMarks();
            // Outside the path view the list is not tied to any folder, so null is passed and the
            // drop effect becomes `None`.
            SetDropEffect(e, _view == BrowserView.Path ? _currentPath : null);
        }

        private void FileList_Drop(object sender, DragEventArgs e) => DropInto(e, _view == BrowserView.Path ? _currentPath : null);

        /// <summary>当前浏览的文件夹的父目录（拖到上一级按钮松手用）。</summary>
        private string ParentFolderOfCurrent()
        {
            // Gives a target only in the path view; `Path.GetDirectoryName` then returns the
            // folder one level up from the trimmed current path.
            if (_view != BrowserView.Path || _currentPath.Length <= 0) return null;
            return Path.GetDirectoryName(_currentPath.TrimEnd('\\', '/'));
        }

        private void PathParent_DragOver(object sender, DragEventArgs e)
        {
            ClearDropMarks();
            // The hover colour is set by resource reference, so it follows theme changes while it
            // is shown.
            if (SetDropEffect(e, ParentFolderOfCurrent()))
                PathParentButton.SetResourceReference(Control.BackgroundProperty, "SidebarHoverColor");
        }

        private void PathParent_DragLeave(object sender, DragEventArgs e) => PathParentButton.ClearValue(Control.BackgroundProperty);

        private void PathParent_Drop(object sender, DragEventArgs e) => DropInto(e, ParentFolderOfCurrent());

        // ---------- 移动/复制任务 ----------

        /// <summary>
        /// 把 sources 移到 / 复制到 destDir。<paramref name="alreadyReleased"/> = 拖动前已经放行过正在阅读的文件，
        /// 全部结束后把新位置交回去。
        /// </summary>
        private async System.Threading.Tasks.Task MoveItemsAsync(List<string> sources, string destDir, bool copy, bool alreadyReleased)
        {
            // Captured once, so every check in the plan compares against the document open when
            // the drop happened.
            var openPath = CurrentOpenFilePath; // 当前阅读的文件本身变了（被移走源）/被同名同类型文件覆盖的时候要特殊处理

            // Each entry records the source, the final target, whether it is a folder, and whether
            // an existing target must be recycled first. The full plan is built, with all conflict
            // questions asked, before anything changes on disk.
            var plan = new List<(string src, string dest, bool dir, bool conflict)>();
            foreach (var p in sources)
            {
                var s = p.TrimEnd('\\', '/');
                if (s.Length == 0 || IsDriveRoot(p)) continue;
                bool dir = Directory.Exists(s);
                if (!dir && !File.Exists(s)) continue;
                if (dir && (PathEquals(s, destDir) || IsUnder(destDir, s))) continue; // 文件夹不能放进自己或自己的子文件夹里
                var name = Path.GetFileName(s);
                var srcParent = Path.GetDirectoryName(s);
                // Moving within the same folder is skipped. Copying within the same folder makes a
                // duplicate such as `x (2).pdf` and never asks about conflicts.
                bool inSelf = srcParent != null && PathEquals(srcParent, destDir); // 移动时源已经在 destDir 里（什么都不做）/复制副本
                if (inSelf && !copy) continue;

                var target = Path.Combine(destDir, name);
                bool replaced = false;
                if (inSelf)
                    target = UniqueName(destDir, name, dir); // 复制副本：放到同目录不覆盖原件，命名成 xxx (2) 的形式
                else if (File.Exists(target) || Directory.Exists(target))
                {
                    // The existing target counts as busy when it is the open file or a folder
                    // containing it; `AskConflict` then does not offer replacing it.
                    var busy = openPath != null && (PathEquals(target, openPath) || IsUnder(openPath, target));
                    switch (AskConflict(name, destDir, busy))
                    {
                        case ConflictChoice.Skip: continue;
                        case ConflictChoice.KeepBoth: target = UniqueName(destDir, name, dir); break;
                        // The default case is `Replace`: the existing entry goes to the recycle
                        // bin right before this item is written.
                        default: replaced = true; break;
                    }
                }
                plan.Add((s, target, dir, replaced));
            }

            // 移动会改变正在阅读的文件本身的位置 —— 要先放行成功了才开始移动
            // 复制不动原件，不需要放行
            bool willMove = !copy && openPath != null &&
                plan.Any(p => PathEquals(p.src, openPath) || (p.dir && IsUnder(openPath, p.src)));
            // Only moves touching the open file, or a folder holding it, need the session
            // released. Copies leave the original in place.
            bool released = alreadyReleased;
            if (willMove && !released)
            {
                // If the release is refused, nothing at all is moved, including sources unrelated
                // to the open document.
                if (ReleaseOpenFileAsync == null || !await ReleaseOpenFileAsync()) return;
                released = true;
            }
            // Starts as the open path and is rewritten by each successful move that carries it, so
            // the host gets the final location.
            var reopen = released ? openPath : null;

            int done = 0;
            ProgressTask progress = null;
            try
            {
                // 复制或跨卷移动可能要花一些时间，显示进度
                if (plan.Count > 0 && (copy || plan.Any(p => !SameVolume(p.src, destDir))))
                    progress = Toast.Progress(copy ? Loc.T("正在复制") : Loc.T("正在移动"), false);

                for (int i = 0; i < plan.Count; i++)
                {
                    var p = plan[i];
                    // Reports `i` items of `plan.Count` as done before each item starts, for
                    // example 0 of 3 before the first.
                    progress?.Report(i, plan.Count);
                    try
                    {
                        // The file work runs on the thread pool; results and remapping are handled
                        // back here between items.
                        await Task.Run(() =>
                        {
                            // Recycling the existing target first lets `File.Move`, `File.Copy`
                            // and `Directory.Move` run against a free name, since those calls
                            // throw on an existing target.
                            if (p.conflict) SendToRecycleBin(p.dest);
                            if (copy)
                            {
                                if (p.dir) FileSystem.CopyDirectory(p.src, p.dest);
                                else File.Copy(p.src, p.dest);
                            }
                            else if (p.dir)
                            {
                                // 跨卷时 Directory.Move 不可用，改用 VisualBasic 的 MoveDirectory。
                                if (SameVolume(p.src, destDir)) Directory.Move(p.src, p.dest);
                                else FileSystem.MoveDirectory(p.src, p.dest);
                            }
                            else File.Move(p.src, p.dest);
                        });
                    }
                    catch (Exception ex)
                    {
                        Logger.Log($"[侧栏] {(copy ? "复制" : "移动")}失败 {p.src} → {p.dest}: {ex.Message}");
                        var nm = Path.GetFileName(p.src);
                        ThemedMessageBox.Show(copy ? Loc.F("复制「{0}」失败：{1}", nm, ex.Message) : Loc.F("移动「{0}」失败：{1}", nm, ex.Message),
                                                Loc.T("错误"), MessageBoxButton.OK, MessageBoxImage.Error);
                        // A failed item is reported and skipped; the loop goes on, and `done`
                        // counts only items that succeeded.
                        continue;
                    }
                    done++;
                    // Only moves change paths, so only they rewrite stored paths, notify the host
                    // and carry `reopen` along.
                    if (!copy)
                    {
                        RemapPaths(p.src, p.dest, p.dir);
                        ItemRenamed?.Invoke(p.src, p.dest, p.dir);
                        if (reopen != null && (PathEquals(reopen, p.src) || (p.dir && IsUnder(reopen, p.src))))
                            reopen = MapUnder(reopen, p.src, p.dest);
                    }
                }
            }
            finally
            {
                progress?.Dispose();
                // Runs even when every item failed. A released host then still gets a path back,
                // which is the original one if the document never moved.
                if (released) OpenFileOperationDone?.Invoke(reopen); // 放行过就把（新的）位置交回去
            }
            // When nothing succeeded the view is left as it was and no success toast is shown.
            if (done == 0) return;

            RefreshAfterMove();
            var dir2 = FolderDisplayName(destDir);
            Toast.Success(copy ? Loc.F("已复制到「{0}」", dir2) : Loc.F("已移动到「{0}」", dir2));
        }

        // ========================== 移动 / 复制冲突 ==========================

        private enum ConflictChoice { Replace, KeepBoth, Skip }

        /// <summary>选「替换」会把原有的移到回收站；原有的正在阅读时只能两个都保留或跳过。</summary>
        private static ConflictChoice AskConflict(string name, string destDir, bool targetBusy)
        {
            // In both dialogs, any result other than the listed button choices, such as closing
            // the dialog, falls through to `Skip`.
            var where = FolderDisplayName(destDir);
            if (targetBusy)
            {
                var r = ThemedMessageBox.Show((Window)null, Loc.F("「{0}」中已有「{1}」，它正在阅读，不能替换。", where, name),
                                              Loc.T("名称冲突"), MessageBoxButton.YesNo, MessageBoxImage.Question,
                                              Loc.T("两个都保留"), Loc.T("跳过"), null, null);
                // For a busy target only two buttons exist: Yes keeps both, and anything else
                // skips.
                return r == MessageBoxResult.Yes ? ConflictChoice.KeepBoth : ConflictChoice.Skip;
            }
            var result = ThemedMessageBox.Show((Window)null, Loc.F("「{0}」中已有「{1}」。替换后原有的移到回收站。", where, name),
                                               Loc.T("名称冲突"), MessageBoxButton.YesNoCancel, MessageBoxImage.Question,
                                               Loc.T("替换"), Loc.T("两个都保留"), null, Loc.T("跳过"));
            // Yes is Replace, No is keep both, and Cancel or any other result is Skip.
            return result == MessageBoxResult.Yes ? ConflictChoice.Replace
                 : result == MessageBoxResult.No ? ConflictChoice.KeepBoth
                 : ConflictChoice.Skip;
        }

        /// <summary>两个都保留：在 dir 里找一个没用过的名字（「x (2).pdf」「文件夹 (2)」），<paramref name="isDir"/> = true 时名字里没有扩展名。</summary>
        private static string UniqueName(string dir, string name, bool isDir)
        {
            // For folders the whole name is the stem, so a folder `a.b` becomes `a.b (2)`, not `a
            // (2).b`.
            var stem = isDir ? name : Path.GetFileNameWithoutExtension(name);
            var ext = isDir ? "" : Path.GetExtension(name);
            // Counting starts at 2 and stops at the first name free as both file and folder.
            // Example: if `x (2).pdf` exists, the result is `x (3).pdf`.
            for (int i = 2; ; i++)
            {
                var candidate = Path.Combine(dir, $"{stem} ({i}){ext}");
                if (!File.Exists(candidate) && !Directory.Exists(candidate)) return candidate;
            }
        }

        /// <summary>两个路径是否在同一个卷上（比较路径的根）。</summary>
        private static bool SameVolume(string a, string b)
        {
            try
            {
                // Roots are compared ignoring case, so `C:\` and `c:\` match. Any exception
                // returns false, which selects the cross-volume path (`MoveDirectory` and a
                // progress toast).
                return string.Equals(Path.GetPathRoot(Path.GetFullPath(a)), Path.GetPathRoot(Path.GetFullPath(b)), StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        }

        /// <summary>把一个文件/文件夹送去回收站。</summary>
        private static void SendToRecycleBin(string path)
        {
            // `OnlyErrorDialogs` shows shell dialogs only for errors; a path that exists as
            // neither a file nor a folder is left alone.
            if (Directory.Exists(path)) FileSystem.DeleteDirectory(path, UIOption.OnlyErrorDialogs, RecycleOption.SendToRecycleBin);
            else if (File.Exists(path)) FileSystem.DeleteFile(path, UIOption.OnlyErrorDialogs, RecycleOption.SendToRecycleBin);
        }

        /// <summary>移动 / 复制之后重新载入当前视图。</summary>
        private void RefreshAfterMove()
        {
            // The computer view is not reloaded. The path view reloads only if the browsed folder
            // still exists, since it may itself have been moved.
            switch (_view)
            {
                // `NavigateToPath` also saves and restores the scroll position, so reloading the
                // same folder keeps the list where it was.
                case BrowserView.Path when _currentPath.Length > 0 && Directory.Exists(_currentPath): NavigateToPath(_currentPath); break;
                case BrowserView.Recent: ShowRecent(); break;
                case BrowserView.Pinned: ShowPinned(); break;
            }
        }
        
        /// <summary>
        /// The empty string means the view shows no folder; many checks use `Length &gt; 0` to test
        /// for the path view.
        /// </summary>
        private string _currentPath = "";

        /// <summary>
        /// 当前文件列表中的文件夹和 PDF 文件对象。
        /// </summary>
        public ObservableCollection<FileItemInfo> Items { get; set; } = new ObservableCollection<FileItemInfo>();

        /// <summary>收藏的目录列表（有序）。</summary>
        public ObservableCollection<PinnedItemInfo> PinnedFolders { get; } = new ObservableCollection<PinnedItemInfo>();

        /// <summary>收藏的文件列表（有序，路径）。</summary>
        private readonly List<string> _pinnedFiles = new List<string>();

        // 为每个目录保存了滚动距离，返回这个目录的时候自动滚动到之前位置。
        private readonly System.Collections.Generic.Dictionary<string, double> _folderScroll =
            new System.Collections.Generic.Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);

        // ---------- 构造和生命周期 ----------

        public FileBrowserPanel()
        {
            // Order matters here. Bindings are set before any view fills `Items`, `_state` is
            // loaded before `RestoreLastView` reads it, and pinned items are loaded before the
            // restored view or the pin button state needs them.
            InitializeComponent();
            FileListBox.ItemsSource = Items;
            PinnedFoldersList.ItemsSource = PinnedFolders;
            PreviewKeyDown += Panel_PreviewKeyDown;
            _state = SidebarState.Load();
            HookConvertQueue();
            LoadPinnedItems();
            RestoreLastView();
        }

        /// <summary>主窗口打开了一个文档：侧栏在浏览目录或驱动器时跳到文档所在的文件夹，最近打开 / 收藏的文件视图下保持不动。</summary>
        public void OnDocumentOpened(string directoryPath)
        {
            // The recent and pinned views stay where they are. A `Computer` view restored at
            // startup also stays, once, for the first document opened.
            var keep = _view == BrowserView.Recent || _view == BrowserView.Pinned || _keepRestoredViewOnce;
            _keepRestoredViewOnce = false;
            if (keep) // 高亮必须也跟着换，否则旧文档的灰色高亮会一直留到这里
            {
                // The view is kept but the open-file marks must move to the new document.
                RefreshOpenFileFlags();
                return;
            }
            // Otherwise the panel jumps to the document's folder, saving the scroll position of
            // the folder it leaves.
            NavigateToPath(directoryPath);
        }

        // ---------- Path ----------

        /// <summary>
        /// 进入某个目录：列出其中的文件夹和 PDF / Word 文件。
        /// </summary>
        public void NavigateToPath(string path)
        {
            try
            {
                // A missing folder only shows an error; the view and list stay unchanged.
                if (!Directory.Exists(path))
                {
                    ThemedMessageBox.Show(Loc.T("路径不存在"), Loc.T("错误"), MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
                // The scroll position is saved only when leaving an earlier folder of the path
                // view; switching over from other views remembers nothing.
                var from = _view == BrowserView.Path && _currentPath.Length > 0 ? _currentPath : null;
                if (from != null) RememberScroll(from);
                // Read before the list is cleared, so focus can be handed back to the list after
                // the rebuild if it was there.
                var wasFocused = FileListBox.IsKeyboardFocusWithin;
                _view = BrowserView.Path;
                _currentPath = path;
                Items.Clear();

                var dirInfo = new DirectoryInfo(path);

                // 先列文件夹（跳过隐藏和系统文件夹）。
                foreach (var dir in dirInfo.GetDirectories().OrderBy(d => d.Name))
                {
                    // Folders come first, sorted by name. Hidden or system folders are skipped,
                    // and a folder whose attributes cannot be read is dropped without stopping the
                    // listing.
                    try
                    {
                        if ((dir.Attributes & FileAttributes.Hidden) != 0 ||
                            (dir.Attributes & FileAttributes.System) != 0) continue;

                        Items.Add(new FileItemInfo
                        {
                            Name = dir.Name,
                            FullPath = dir.FullName,
                            IsDirectory = true,
                            Icon = "FolderIcon",
                        });
                    }
                    catch { }
                }

                // 然后添加 PDF 和 Word 文件，按名称排序。

                foreach (var file in dirInfo.GetFiles("*.pdf")
                    .Concat(dirInfo.GetFiles("*.doc*").Where(f => WordToPdf.IsWordFile(f.FullName)))
                    .OrderBy(f => f.Name))
                {
                    // Files are the `*.pdf` matches plus `*.doc*` matches that
                    // `WordToPdf.IsWordFile` accepts. Both sets are merged and sorted together by
                    // name after the folders.
                    try
                    {
                        var isWord = WordToPdf.IsWordFile(file.FullName);
                        var info = new FileItemInfo
                        {
                            Name = file.Name,
                            FullPath = file.FullName,
                            IsDirectory = false,
                            Icon = isWord ? "FileIcon" : "FileTextIcon",
                        };
                        // Files already waiting or converting in the queue show their busy state
                        // straight away.
                        if (isWord) ApplyConvertState(info);
                        Items.Add(info);
                    }
                    catch { }
                }

                AfterViewChanged(null);
                // Example: going up from `C:\A\B\C` to `C:\A` selects the row `C:\A\B`, so the
                // user sees where they came from.
                RestoreScroll(path, ChildOnTheWay(from, path), wasFocused);

                // 记住当前所在的目录
                _state.LastView = "Path";
                _state.LastFolder = path;
                _state.Save();
            }
            catch (Exception ex)
            {
                // Exceptions from listing (for example no access to the folder) are shown as a
                // message. By then `_view`, `_currentPath` and the cleared list have already
                // changed.
                ThemedMessageBox.Show(Loc.F("无法访问该路径: {0}", ex.Message), Loc.T("错误"), MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>某一个驱动器的显示名称：优先用系统提供的名称。</summary>
        private static string DriveDisplayName(DriveInfo drive)
        {
            try
            {
                var shinfo = new SHFILEINFO();
                // The shell name comes first; it follows system settings and language, as the
                // existing summary says.
                if (SHGetFileInfo(drive.RootDirectory.FullName, 0, ref shinfo, (uint)Marshal.SizeOf<SHFILEINFO>(), SHGFI_DISPLAYNAME) != IntPtr.Zero
                    && !string.IsNullOrWhiteSpace(shinfo.szDisplayName))
                    return shinfo.szDisplayName;
            }
            catch { }
            // Fallback: the drive letter alone (`C:`) or `Label (C:)`. A volume label that cannot
            // be read counts as empty.
            var root = drive.Name.TrimEnd('\\', '/'); // 盘符 C:
            string label = "";
            try { label = drive.VolumeLabel; } catch { }
            return string.IsNullOrEmpty(label) ? root : $"{label} ({root})";
        }

        /// <summary>切换到「所有驱动器」界面。</summary>
        private void ShowComputer()
        {
            try
            {
                _view = BrowserView.Computer;
                _currentPath = "";
                Items.Clear();
                // Only drives reporting `IsReady` are listed.
                foreach (var drive in DriveInfo.GetDrives().Where(d => d.IsReady))
                {
                    try
                    {
                        var name = DriveDisplayName(drive);
                        // Drive rows have `HasActions` false, so they get no menu, cannot be
                        // dragged, copied or deleted, and `FileItem_PreviewMouseMove` also blocks
                        // drags in this view.
                        Items.Add(new FileItemInfo
                        {
                            Name = name,
                            FullPath = drive.RootDirectory.FullName,
                            IsDirectory = true,
                            Icon = "HardDriveIcon",
                            HasActions = false, // 驱动器没有右键菜单
                        });
                    }
                    catch { }
                }
                AfterViewChanged(null);
                SaveView("Computer");
            }
            catch (Exception ex)
            {
                ThemedMessageBox.Show(Loc.F("无法访问驱动器: {0}", ex.Message), Loc.T("错误"), MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>切换到「最近的 PDF」界面。</summary>
        private void ShowRecent()
        {
            _view = BrowserView.Recent;
            _currentPath = "";
            Items.Clear();
            // Built from the settings' recent list in its stored order; blank entries are skipped,
            // and an absent list gives an empty view with a hint.
            foreach (var path in SettingsManager.Instance.RecentFiles ?? new List<string>())
            {
                if (string.IsNullOrWhiteSpace(path)) continue;
                Items.Add(FileItemInfo.ForFile(path));
            }
            // Recent and pinned views mix folders, so rows with the same file name get a folder
            // hint.
            MarkDuplicateNames(Items);
            AfterViewChanged(Items.Count == 0 ? Loc.T("暂无最近打开的文件。") : null);
            SaveView("Recent");
        }

        /// <summary>切换到「收藏的文件」界面：显示所有收藏的文件，支持拖动排序。</summary>
        private void ShowPinned()
        {
            _view = BrowserView.Pinned;
            _currentPath = "";
            Items.Clear();
            // `Items` follows `_pinnedFiles` index for index, which the reorder code in
            // `FileItem_Drop` depends on.
            foreach (var path in _pinnedFiles)
                Items.Add(FileItemInfo.ForFile(path));
            MarkDuplicateNames(Items);
            AfterViewChanged(Items.Count == 0 ? Loc.T("暂无收藏的文件。\n可在文件上右键选择「收藏」。") : null);
            SaveView("Pinned");
        }

        /// <summary>同名的条目标出所在目录中能区分它们的部分。</summary>
        private static void MarkDuplicateNames(IEnumerable<FileItemInfo> items)
        {
            // Grouping ignores case. A name seen once gets an empty hint; duplicates get a hint
            // built from their folder names.
            foreach (var g in items.GroupBy(i => i.Name, StringComparer.OrdinalIgnoreCase))
            {
                var rows = g.ToList();
                // Each row's folder path is split into names, dropping empty parts, for example
                // `C:\Docs\A` becomes `[C:, Docs, A]`.
                var parts = rows.Select(r => (Path.GetDirectoryName(r.FullPath) ?? "")
                    .Split(new[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries)).ToList();
                for (int i = 0; i < rows.Count; i++)
                    rows[i].NameHint = rows.Count == 1 ? "" : DistinguishingHint(parts[i],
                        parts.Where((_, j) => j != i));
            }
        }

        /// <summary>这一行的目录和其他同名行开始不同的那一级，加上最后一级目录，作为提示。</summary>
        private static string DistinguishingHint(string[] mine, IEnumerable<string[]> others)
        {
            // Finds the shallowest level at which this row's folder differs from the other rows,
            // takes the deepest such level, and shows it with the last folder name.
            if (mine.Length == 0) return "";
            int deepest = -1; // 和其他行相同的最长前缀层数里最大的一个
            foreach (var other in others)
            {
                int k = 0;
                while (k < mine.Length && k < other.Length && string.Equals(mine[k], other[k], StringComparison.OrdinalIgnoreCase)) k++;
                // Rows in the very same folder cannot be told apart by folder, so they add
                // nothing. If all rows are like that, the hint is empty.
                if (k == mine.Length && k == other.Length) continue; // 目录完全相同，区分不了
                // Capped at the last index, so a folder that is a prefix of another still gets a
                // hint. Example: `[C:, X]` against `[C:, X, Y]` gives `k` = 2, capped to 1, so the
                // hint is `X`.
                deepest = Math.Max(deepest, Math.Min(k, mine.Length - 1));
            }
            if (deepest < 0) return "";
            int last = mine.Length - 1;
            var name = mine[last];
            // Example: `[C:, Docs, A, Reports]` against `[C:, Docs, B, Reports]` gives `deepest`
            // 2, which equals `last - 1`, so the hint is `A\Reports`. A difference further up
            // gives forms like `D:\…\s`.
            var where = deepest == last ? name
                      : deepest == last - 1 ? mine[deepest] + "\\" + name
                      : mine[deepest] + "\\…\\" + name;
            // The two leading spaces separate the hint from the name it follows.
            return "  " + where;
        }

        private void AfterViewChanged(string hint)
        {
            // Every view switch ends here: open marks, the empty-list hint and the path bar are
            // all refreshed.
            RefreshOpenFileFlags();
            EmptyHint.Text = hint ?? "";
            // A null hint hides the hint text entirely; a non-null hint shows even when it is the
            // empty string.
            EmptyHint.Visibility = hint == null ? Visibility.Collapsed : Visibility.Visible;
            UpdatePathBar();
        }

        private void SaveView(string view)
        {
            _state.LastView = view;
            _state.Save();
        }

        // ---------- 路径栏及快捷操作 ----------

        /// <summary>根据当前视图刷新路径栏：标题 / 返回上一级按钮 / 定位按钮。</summary>
        private void UpdatePathBar()
        {
            bool atPath = _view == BrowserView.Path;
            Geometry iconGeometry(string key) => TryFindResource(key) as Geometry;
            string iconKey;
            // Only the path view shows a folder name; the other views show a fixed title.
            PathDisplayText.Text = _view switch
            {
                BrowserView.Path => FolderDisplayName(_currentPath), // 当前目录的显示名称
                BrowserView.Computer => Loc.T("我的电脑"),
                BrowserView.Recent => Loc.T("最近打开的文档"),
                BrowserView.Pinned => Loc.T("收藏的文件"),
                _ => ""
            };

            iconKey = _view switch
            {
                BrowserView.Computer => "MonitorIcon",
                BrowserView.Recent => "HistoryIcon",
                BrowserView.Pinned => "PinIcon",
                _ => "FolderOpenIcon",
            };
            // The icon changes only if the resource key resolves to a `Geometry`; otherwise the
            // previous icon stays.
            if (iconGeometry(iconKey) is Geometry g) PathDisplayIcon.Data = g;
            

            // 返回上一级：只有目录视图有上一级，驱动器根（C:）没有。
            string parent = null;
            if (atPath)
            {
                var p = _currentPath.TrimEnd('\\', '/');
                // A drive root trims to something like `C:`, which ends in a colon, so it has no
                // parent. For other paths, `GetDirectoryName` can still return null, as for a
                // share root.
                if (!p.EndsWith(":")) parent = Path.GetDirectoryName(p);
            }
            // `_parentPath` is used by the parent button, Backspace, Alt+Up and parent drops. Null
            // hides the parent button and separator in `EndPathEdit`.
            _parentPath = string.IsNullOrEmpty(parent) ? null : parent;
            PathParentText.Text = _parentPath == null ? "" : FolderDisplayName(_parentPath);
            PathParentButton.ToolTip = _parentPath == null ? null : Loc.T("返回上一级\n") + _parentPath;

            // 目录视图下提示完整路径。
            PathDisplayButton.ToolTip = atPath ? _currentPath + Loc.T("\n点击可编辑路径") : Loc.T("点击输入路径跳转");

            // Closes any open path edit and sets the pin button to match the new view.
            EndPathEdit();
            UpdatePinCurrentButton();
        }

        /// <summary>路径的显示名称：文件夹名；驱动器根用驱动器的显示名称。</summary>
        private static string FolderDisplayName(string path)
        {
            // Example: `C:\Docs\` trims to `C:\Docs` and gives `Docs`. `C:\` trims to `C:`, has no
            // file name, and so falls to the drive display name.
            if (string.IsNullOrEmpty(path)) return "";
            var trimmed = path.TrimEnd('\\', '/');
            var name = Path.GetFileName(trimmed);   // 有名称的文件夹
            if (!string.IsNullOrEmpty(name)) return name;
            try                                     // 驱动器根
            {
                // If `DriveInfo` rejects the text, the trimmed path itself is shown.
                return DriveDisplayName(new DriveInfo(trimmed));
            }
            catch { return trimmed; }
        }

        private void PathDisplayButton_Click(object sender, RoutedEventArgs e)
        {
            // Outside the path view the box starts empty, so a path can be typed from any view.
            PathTextBox.Text = _view == BrowserView.Path ? _currentPath : "";
            // 编辑时隐藏路径栏，只显示输入框。
            PathParentButton.Visibility = Visibility.Collapsed;
            PathSeparatorText.Visibility = Visibility.Collapsed;
            PathDisplayButton.Visibility = Visibility.Collapsed;
            PathBox.Visibility = Visibility.Collapsed;
            PathTextBox.Visibility = Visibility.Visible;
            // While editing, a mouse press anywhere in the window is watched.
            // `PathEditWindow_PreviewMouseDown` ends the edit when the press is outside the box.
            _pathEditWindow = Window.GetWindow(this); // 点到输入框外面就退出编辑
            if (_pathEditWindow != null) _pathEditWindow.PreviewMouseDown += PathEditWindow_PreviewMouseDown;
            // Focus and selection wait until input priority, when the newly visible box can take
            // focus.
            Dispatcher.BeginInvoke((Action)(() =>
            {
                PathTextBox.Focus();
                PathTextBox.SelectAll();
            }), System.Windows.Threading.DispatcherPriority.Input);
        }

        /// <summary>
        /// Non-null only while a path edit is open; `EndPathEdit` unhooks the handler and clears
        /// it.
        /// </summary>
        private Window _pathEditWindow;

        /// <summary>正在输入路径时点到输入框外面 = 放弃。</summary>
        private void PathEditWindow_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (!PathTextBox.IsMouseOver) EndPathEdit();
        }

        /// <summary>退出路径编辑状态：返回路径栏。</summary>
        private void EndPathEdit()
        {
            // `EndPathEdit` is called on every path bar refresh; the window handler is removed
            // only if one was hooked.
            if (_pathEditWindow != null)
            {
                _pathEditWindow.PreviewMouseDown -= PathEditWindow_PreviewMouseDown;
                _pathEditWindow = null;
            }
            PathTextBox.Visibility = Visibility.Collapsed;
            PathDisplayButton.Visibility = Visibility.Visible;
            PathBox.Visibility = Visibility.Visible;
            // The parent button and separator come back only when there is a parent to show.
            var separatorVisibility = _parentPath == null ? Visibility.Collapsed : Visibility.Visible;
            PathParentButton.Visibility = separatorVisibility;
            PathSeparatorText.Visibility = separatorVisibility;
        }

        private void PathTextBox_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e) => EndPathEdit();

        private void ComputerNav_Click(object sender, RoutedEventArgs e) => ShowComputer();

        private void RecentNav_Click(object sender, RoutedEventArgs e) => ShowRecent();

        private void PinnedNav_Click(object sender, RoutedEventArgs e) => ShowPinned();

        private void CurrentDocFolderNav_Click(object sender, RoutedEventArgs e)
        {
            // The button is disabled without an open document (see the `CurrentOpenFilePath`
            // setter), but the check still guards direct calls.
            if (string.IsNullOrEmpty(CurrentOpenFilePath)) return;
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

        // ---------- 滚动位置 / 快捷键 ----------

        /// <summary>文件列表的 ScrollViewer（记住 / 恢复滚动位置用）。</summary>
        private ScrollViewer ListScroll => FindDescendant<ScrollViewer>(FileListBox);

        /// <summary>用于比较的路径（完整路径、去掉末尾的分隔符）。</summary>
        private static string FolderKey(string path)
        {
            // Normalises to a full path without a trailing separator. The scroll dictionary
            // ignores case, so `C:\A\` and `c:\a` share one entry.
            try { return Path.GetFullPath(path).TrimEnd('\\', '/'); }
            catch { return path.TrimEnd('\\', '/'); }
        }

        private void RememberScroll(string folder)
        {
            var sv = ListScroll;
            // Nothing is saved when the list has no `ScrollViewer` yet, for example before its
            // template is applied.
            if (sv != null) _folderScroll[FolderKey(folder)] = sv.VerticalOffset;
        }

        /// <summary>从 from 回到它的上级目录 to 时，to 下面通往 from 的那个子文件夹（用来选中刚离开的文件夹），否则为 null。</summary>
        private static string ChildOnTheWay(string from, string to)
        {
            if (from == null) return null;
            var f = FolderKey(from);
            var t = FolderKey(to);
            // Only a strict descendant qualifies. Example: `from` = `C:\A\B\C` and `to` = `C:\A`,
            // so `rest` = `B\C` and the result is `C:\A\B`. A sibling or a parent gives null.
            if (!f.StartsWith(t + "\\", StringComparison.OrdinalIgnoreCase)) return null;
            var rest = f.Substring(t.Length + 1);
            int slash = rest.IndexOf('\\');
            // With a drive root, `to` trims to `C:`, so from `C:\A\B` the result is `C:\A`.
            return t + "\\" + (slash < 0 ? rest : rest.Substring(0, slash));
        }

        /// <summary>恢复保存过的滚动位置并选中刚离开的文件夹（等列表生成后再做）。</summary>
        private void RestoreScroll(string folder, string cameFrom, bool keepFocus)
        {
            // Runs at `Loaded` priority so the new rows exist when scrolling and selecting. A
            // folder never visited scrolls to the top.
            Dispatcher.BeginInvoke((Action)(() =>
            {
                FileListBox.UpdateLayout();
                ListScroll?.ScrollToVerticalOffset(_folderScroll.TryGetValue(FolderKey(folder), out var off) ? off : 0);
                var picked = cameFrom == null ? null
                    : Items.FirstOrDefault(i => i.IsDirectory && PathEquals(i.FullPath, cameFrom));
                // The selection is set even when nothing was picked, which clears any selection
                // left from the previous folder.
                FileListBox.SelectedItem = picked;
                if (picked != null)
                {
                    // Layout is updated again so `ScrollIntoView` can reach the picked row and its
                    // container exists for focusing.
                    FileListBox.UpdateLayout();
                    FileListBox.ScrollIntoView(picked);
                }
                if (keepFocus) // 原来焦点在列表里就还给列表
                {
                    var container = picked != null
                        ? FileListBox.ItemContainerGenerator.ContainerFromItem(picked) as ListBoxItem
                        : null;
                    if (container != null) container.Focus();
                    else FileListBox.Focus();
                }
            }), System.Windows.Threading.DispatcherPriority.Loaded);
        }

        /// <summary>面板快捷键：Ctrl+C 复制选中的条目，Backspace / Alt+↑ 返回上一级。</summary>
        private void Panel_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Keys typed into any `TextBox`, including the path box and rename boxes, are left
            // alone, so Backspace and Ctrl+C edit text there.
            if (e.OriginalSource is System.Windows.Controls.TextBox) return; // 输入框里的按键不处理

            if (e.Key == Key.C && Keyboard.Modifiers == ModifierKeys.Control
                && FileListBox.IsKeyboardFocusWithin) // 复制选中的条目（焦点在列表里）
            {
                // Ctrl+C with focus in the list always stops here. It copies only a row with
                // actions that is not being renamed, and otherwise does nothing.
                if (FileListBox.SelectedItem is FileItemInfo sel && sel.HasActions && !sel.IsEditing)
                {
                    e.Handled = true;
                    CopyItemToClipboard(sel);
                }
                return;
            }

            bool levelUp = e.Key == Key.Back && Keyboard.Modifiers == ModifierKeys.None;
            // With Alt held, WPF reports `Key.System` and puts the real key in `SystemKey`.
            bool altUp = e.Key == Key.System && e.SystemKey == Key.Up && Keyboard.Modifiers == ModifierKeys.Alt; // 资源管理器的写法：Alt + ↑
            if (!levelUp && !altUp) return;
            // Going up works only in the path view with a known parent, so nothing happens at a
            // drive root.
            if (_view != BrowserView.Path || _parentPath == null) return;
            e.Handled = true;
            NavigateToPath(_parentPath);
        }

        /// <summary>在可视树里找第一个指定类型的子元素（深度优先）。</summary>
        private static T FindDescendant<T>(DependencyObject root) where T : DependencyObject
        {
            // Depth-first in child order: each child is tested before its own subtree, and the
            // first match wins.
            for (int i = 0; i < System.Windows.Media.VisualTreeHelper.GetChildrenCount(root); i++)
            {
                var child = System.Windows.Media.VisualTreeHelper.GetChild(root, i);
                if (child is T found) return found;
                var deeper = FindDescendant<T>(child);
                if (deeper != null) return deeper;
            }
            return null;
        }

        private void PathParentButton_Click(object sender, RoutedEventArgs e)
        {
            // The same guard as the keyboard shortcut; the button is hidden when there is no
            // parent, but this covers stray clicks.
            if (_view != BrowserView.Path || _parentPath == null) return;
            NavigateToPath(_parentPath);
        }

        private void PathTextBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                e.Handled = true;
                EndPathEdit();
                return;
            }
            if (e.Key != Key.Enter) return;
            e.Handled = true;
            // Surrounding quotes are trimmed, so a path pasted with quotes still works.
            var p = PathTextBox.Text.Trim().Trim('"');
            if (p.Length == 0) { EndPathEdit(); return; }
            // A path that does not exist keeps the edit open and only warns; Enter on an empty box
            // just closes the edit.
            if (Directory.Exists(p)) NavigateToPath(p);
            else Toast.Warning(Loc.T("路径不存在"));
        }

        // ------------------------------ 目录收藏夹（持久化） ------------------------------

        /// <summary>持久化目录所在的位置。</summary>
        private static string AppDataDir => AppPaths.DataDir;
        /// <summary>
        /// A single file holds both pinned folders and pinned files, in that order.
        /// </summary>
        private static string PinnedItemsFilePath => Path.Combine(AppDataDir, "pinned_items.json");

        /// <summary>旧版本的收藏目录文件（仅在新文件尚不存在时迁移）。</summary>
        private static string LegacyPinnedFoldersFilePath => Path.Combine(AppDataDir, "pinned_folders.json");

        /// <summary>收藏文件里的一条记录。</summary>
        private sealed class PinnedItemRecord
        {
            /// <summary>
            /// The two properties are written with these names as the JSON keys.
            /// </summary>
            public bool IsDirectory { get; set; }
            public string Path { get; set; } = "";
        }

        /// <summary>从磁盘读取收藏的文件 / 文件夹。</summary>
        private void LoadPinnedItems()
        {
            try
            {
                List<PinnedItemRecord> records = null;
                // The new file wins whenever it exists; the older files are read only when it is
                // missing.
                if (File.Exists(PinnedItemsFilePath))
                {
                    records = JsonSerializer.Deserialize<List<PinnedItemRecord>>(File.ReadAllText(PinnedItemsFilePath));
                }
                else
                {
                    records = MigrateLegacyPinned(); // 从旧的保存中数据迁移过来
                }
                // Records with blank paths are skipped. Folders are added with no duplicate check
                // or count limit, while file paths are kept only once, compared with `PathEquals`.
                if (records == null) return;
                foreach (var r in records.Where(r => !string.IsNullOrWhiteSpace(r.Path)))
                {
                    if (r.IsDirectory)
                        PinnedFolders.Add(new PinnedItemInfo(r.Path, isDirectory: true));
                    else if (!_pinnedFiles.Any(p => PathEquals(p, r.Path)))
                        _pinnedFiles.Add(r.Path);
                }
            }
            catch { }
            finally
            {
                // Runs even after a failed read, so the pinned section's visibility always matches
                // what was loaded.
                UpdatePinnedFoldersSection();
            }
        }

        /// <summary>没有 pinned_items.json 时，从旧版本的收藏目录和收藏文件迁移过来。</summary>
        private List<PinnedItemRecord> MigrateLegacyPinned()
        {
            var result = new List<PinnedItemRecord>();
            try
            {
                if (File.Exists(LegacyPinnedFoldersFilePath))
                {
                    // The old folder list is a plain JSON array of strings; any read or parse
                    // error leaves the folder part empty.
                    var list = JsonSerializer.Deserialize<List<string>>(File.ReadAllText(LegacyPinnedFoldersFilePath));
                    if (list != null)
                        result.AddRange(list.Where(p => !string.IsNullOrWhiteSpace(p))
                            .Select(p => new PinnedItemRecord { Path = p, IsDirectory = true }));
                }
            }
            catch { }
            try
            {
                var favorites = SettingsManager.Instance.FavoriteFiles;
                // Favourite files come after the folders, oldest `FavoriteTime` first.
                if (favorites != null)
                    result.AddRange(favorites.Where(f => !string.IsNullOrWhiteSpace(f.FilePath))
                        .OrderBy(f => f.FavoriteTime) // 按收藏时间先后排列
                        .Select(f => new PinnedItemRecord { Path = f.FilePath, IsDirectory = false }));
            }
            catch { }
            // The new file is written only when something was found, so with nothing to migrate
            // the check runs again at the next start.
            if (result.Count > 0) WritePinnedFile(result);
            return result;
        }

        private void SavePinnedItems()
        {
            // Folders first, then files, each in its current list order, matching the order
            // `LoadPinnedItems` reads back.
            WritePinnedFile(PinnedFolders.Select(p => new PinnedItemRecord { Path = p.FullPath, IsDirectory = true })
                .Concat(_pinnedFiles.Select(p => new PinnedItemRecord { Path = p, IsDirectory = false })).ToList());
        }

        private static void WritePinnedFile(List<PinnedItemRecord> records)
        {
            try
            {
                Directory.CreateDirectory(AppDataDir);
                var options = new JsonSerializerOptions
                {
                    WriteIndented = true,
                    Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping // 中文路径保持写作原样，方便人工查看和编辑
                };
                // Any failure, such as a locked file or a missing folder, is ignored, so pins may
                // exist only in memory until the next successful save.
                File.WriteAllText(PinnedItemsFilePath, JsonSerializer.Serialize(records, options));
            }
            catch { }
        }

        /// <summary>收藏目录列表搜索指定的路径（没有则为 null）。</summary>
        private PinnedItemInfo FindPinnedFolder(string path)
        {
            if (string.IsNullOrEmpty(path)) return null;
            return PinnedFolders.FirstOrDefault(p => PathEquals(p.FullPath, path));
        }

        /// <summary>是否在收藏文件列表中。</summary>
        private bool IsPinnedFile(string path)
        {
            if (string.IsNullOrEmpty(path)) return false;
            return _pinnedFiles.Any(p => PathEquals(p, path));
        }

        /// <summary>路径是否等价（忽略大小写 / 分隔符 / 末尾斜杠）。</summary>
        private static bool PathEquals(string a, string b)
        {
            // Null or empty on either side is never equal, even when both are empty.
            if (string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b)) return false;
            try
            {
                // `GetFullPath` normalises separators and `..` segments, so `C:/Docs/` and
                // `c:\docs` compare equal. Relative paths are resolved against the process's
                // current folder.
                return string.Equals(
                    Path.GetFullPath(a).TrimEnd('\\', '/'),
                    Path.GetFullPath(b).TrimEnd('\\', '/'),
                    StringComparison.OrdinalIgnoreCase);
            }
            catch { return string.Equals(a, b, StringComparison.OrdinalIgnoreCase); }
        }

        /// <summary>切换某个目录的收藏状态。</summary>
        private void TogglePinFolder(string path)
        {
            var existing = FindPinnedFolder(path);
            if (existing != null)
            {
                PinnedFolders.Remove(existing);
            }
            else
            {
                // The limit of `MaxPinnedFolders` applies only when adding; unpinning always
                // works.
                if (PinnedFolders.Count >= MaxPinnedFolders)
                {
                    Toast.Warning(Loc.F("最多收藏 {0} 个目录", MaxPinnedFolders));
                    return;
                }
                PinnedFolders.Add(new PinnedItemInfo(path));
            }
            SavePinnedItems();
            UpdatePinnedFoldersSection();
            // The path bar is refreshed so the pin button shows the new state and the limit at
            // once.
            UpdatePathBar();
        }

        /// <summary>切换某个文件的收藏状态（用于右键菜单「收藏 / 取消收藏」）。</summary>
        private void TogglePinFile(string path)
        {
            // Pinned files have no limit. Toggling removes the first equal path or appends at the
            // end, which puts it last in the pinned view.
            var idx = _pinnedFiles.FindIndex(p => PathEquals(p, path));
            if (idx >= 0)
                _pinnedFiles.RemoveAt(idx);
            else
                _pinnedFiles.Add(path);
            SavePinnedItems();
            if (_view == BrowserView.Pinned)
                ShowPinned();
        }

        /// <summary>没有收藏的目录时隐藏收藏区。</summary>
        private void UpdatePinnedFoldersSection() =>
            PinnedFoldersSection.Visibility = PinnedFolders.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

        /// <summary>根据当前视图刷新收藏按钮状态。</summary>
        private void UpdatePinCurrentButton()
        {
            // The button has three states: disabled outside a folder, unpin when this folder is
            // pinned, and pin (disabled once `MaxPinnedFolders` is reached).
            if (_view != BrowserView.Path || string.IsNullOrEmpty(_currentPath))
            {
                PinCurrentButton.IsEnabled = false;
                PinCurrentButton.ToolTip = Loc.T("进入某个目录后可收藏");
                SetPinIconLook(false);
                return;
            }
            if (FindPinnedFolder(_currentPath) != null)
            {
                PinCurrentButton.IsEnabled = true;
                PinCurrentButton.ToolTip = Loc.T("取消收藏此目录");
                SetPinIconLook(true);
                return;
            }
            var atLimit = PinnedFolders.Count >= MaxPinnedFolders;
            PinCurrentButton.IsEnabled = !atLimit;
            PinCurrentButton.ToolTip = atLimit ? Loc.F("最多可收藏 {0} 个目录，请先取消一个收藏", MaxPinnedFolders) : Loc.T("收藏此目录");
            SetPinIconLook(false);
        }

        /// <summary>按钮图标的外观：未收藏 = 只有轮廓，已收藏 = 实心。</summary>
        private void SetPinIconLook(bool pinned)
        {
            if (pinned)
            {
                // Pinned means both fill and stroke take the theme colour, giving a solid icon.
                PinCurrentIcon.SetResourceReference(System.Windows.Shapes.Shape.FillProperty, "SecondaryTextColor");
                PinCurrentIcon.SetResourceReference(System.Windows.Shapes.Shape.StrokeProperty, "SecondaryTextColor");
            }
            else
            {
                // Unpinned means a transparent fill with only the themed outline.
                PinCurrentIcon.Fill = Brushes.Transparent;
                PinCurrentIcon.SetResourceReference(System.Windows.Shapes.Shape.StrokeProperty, "SecondaryTextColor");
            }
        }

        private void PinCurrentButton_Click(object sender, RoutedEventArgs e)
        {
            if (_view != BrowserView.Path || string.IsNullOrEmpty(_currentPath)) return;
            TogglePinFolder(_currentPath);
        }

        private void PinnedFolder_Click(object sender, RoutedEventArgs e)
        {
            if (!(sender is Button btn) || !(btn.DataContext is PinnedItemInfo info)) return;
            // Pinned folders can disappear or go offline, so existence is re-checked before
            // navigating.
            info.RefreshExists();
            if (!info.Exists)
            {
                ThemedMessageBox.Show(Loc.F("目录暂时无法访问：\n{0}", info.FullPath), Loc.T("提示"), MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            NavigateToPath(info.FullPath);
        }

        /// <summary>收藏项取消收藏。</summary>
        private void UnpinFolderButton_Click(object sender, RoutedEventArgs e)
        {
            if (!(sender is Button btn) || !(btn.DataContext is PinnedItemInfo info)) return;
            PinnedFolders.Remove(info);
            SavePinnedItems();
            UpdatePinnedFoldersSection();
            UpdatePathBar();
            // Handled so the click does not also reach the row button and navigate.
            e.Handled = true;
        }

        // ---- 收藏目录的拖动排序 ----

        private Point _pinnedDragStart;
        /// <summary>
        /// Set on mouse down over a pinned row, not over its unpin button, and cleared once a drag
        /// starts or a press lands elsewhere.
        /// </summary>
        private PinnedItemInfo _pinnedDragCandidate;

        private void PinnedFolder_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // 按在取消收藏按钮上不算拖动起点
            if ((e.OriginalSource as DependencyObject) is DependencyObject src)
            {
                // The search walks up from the clicked element and stops at the row itself. If the
                // nearest button found is a different one, such as the unpin button, no drag can
                // start.
                var hit = FindAncestorButton(src, sender);
                if (hit != sender) { _pinnedDragCandidate = null; return; }
            }
            _pinnedDragStart = e.GetPosition(this);
            _pinnedDragCandidate = (sender as Button)?.DataContext as PinnedItemInfo;
        }

        private void PinnedFolder_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            if (_pinnedDragCandidate == null || e.LeftButton != MouseButtonState.Pressed) return;
            // A drag starts only after moving at least the system's minimum drag distance on
            // either axis.
            if (!ExceedsDragThreshold(e.GetPosition(this) - _pinnedDragStart)) return;

            var item = _pinnedDragCandidate;
            _pinnedDragCandidate = null;
            // The payload is the `PinnedItemInfo` itself, which lets the drop handlers tell a
            // reorder from a file drag.
            DragDrop.DoDragDrop((DependencyObject)sender, item, DragDropEffects.Move);
            // Markers are cleared after the drag however it ended, including drops outside the
            // list.
            foreach (var p in PinnedFolders) p.DropIndicator = DropIndicator.None;
        }

        private void PinnedFolder_DragOver(object sender, DragEventArgs e)
        {
            if (!(sender is Button btn) || !(btn.DataContext is PinnedItemInfo target))
            {
                e.Effects = DragDropEffects.None;
                e.Handled = true;
                return;
            }
            // 不是收藏目录的排序拖动：把文件 / 文件夹移进这个收藏目录
            if (!(e.Data.GetData(typeof(PinnedItemInfo)) is PinnedItemInfo dragged))
            {
                ClearDropMarks();
                if (SetDropEffect(e, target.FullPath)) target.DropIndicator = DropIndicator.Into; // 把文件 / 文件夹松手搬到收藏目录里
                return;
            }
            e.Effects = DragDropEffects.Move;
            e.Handled = true;

            foreach (var p in PinnedFolders) p.DropIndicator = DropIndicator.None;
            if (ReferenceEquals(dragged, target)) return;
            var pos = e.GetPosition(btn);
            // The upper half of the row means insert before it, and the lower half means after it.
            bool before = pos.Y < btn.ActualHeight / 2;
            target.DropIndicator = before ? DropIndicator.Before : DropIndicator.After;
        }

        private void PinnedFolder_DragLeave(object sender, DragEventArgs e)
        {
            if (sender is Button btn && btn.DataContext is PinnedItemInfo target)
                target.DropIndicator = DropIndicator.None;
        }

        private void PinnedFolder_Drop(object sender, DragEventArgs e)
        {
            foreach (var p in PinnedFolders) p.DropIndicator = DropIndicator.None;

            if (!(sender is Button btn) || !(btn.DataContext is PinnedItemInfo target)) return;
            // Same split as `PinnedFolder_DragOver`: a drag without the pinned-folder payload is
            // moved or copied into the target folder.
            if (!(e.Data.GetData(typeof(PinnedItemInfo)) is PinnedItemInfo dragged))
            {
                DropInto(e, target.FullPath); // 移进这个收藏目录
                return;
            }
            if (ReferenceEquals(dragged, target)) return;

            var fromIdx = PinnedFolders.IndexOf(dragged);
            var toIdx = PinnedFolders.IndexOf(target);
            if (fromIdx < 0 || toIdx < 0) return;

            var pos = e.GetPosition(btn);
            if (pos.Y >= btn.ActualHeight / 2) toIdx++;   // 落在目标行下半部分 = 放到该行之后
            // Index trace with `[A,B,C,D]`: dropping A (0) on the lower half of C gives `toIdx` 3,
            // then 2 after removing A, so `Move(0,2)` makes `[B,C,A,D]`. Dropping D (3) on the
            // upper half of B gives `Move(3,1)`, which makes `[A,D,B,C]`.
            if (fromIdx < toIdx) toIdx--;

            if (fromIdx == toIdx) return;         // 位置没变
            PinnedFolders.Move(fromIdx, toIdx);
            SavePinnedItems();
            e.Handled = true;
        }

        /// <summary>移动距离是否超过系统的拖动阈值。</summary>
        private static bool ExceedsDragThreshold(Vector delta) =>
            Math.Abs(delta.X) >= SystemParameters.MinimumHorizontalDragDistance ||
            Math.Abs(delta.Y) >= SystemParameters.MinimumVerticalDragDistance;

        /// <summary>从 start 往上找最近的 Button（到 stopAt 为止）。</summary>
        private static DependencyObject FindAncestorButton(DependencyObject start, object stopAt)
        {
            // Elements that are not `Visual`s, such as text runs, have no visual parent, so the
            // walk uses the logical parent for them.
            for (var cur = start; cur != null; cur = cur is Visual ? VisualTreeHelper.GetParent(cur) : LogicalTreeHelper.GetParent(cur))
            {
                if (cur is Button) return cur;
                // Returns `stopAt` when reached first, so callers can compare the result with the
                // row itself.
                if (ReferenceEquals(cur, stopAt)) return cur;
            }
            return null;
        }

        // ---------- 文件条目：单击打开 / 拖动 ----------

        /// <summary>按下左键的文件条目（在同一条目上松开时打开，移动够远时开始拖动）。</summary>
        private FileItemInfo _fileDownItem;
        /// <summary>
        /// Position where the left button went down on a file row, relative to the panel;
        /// `_fileDownItem` holds the row pressed.
        /// </summary>
        private Point _fileDragStart;

        /// <summary>记下按下的条目和位置；正在编辑或按在条目里的按钮上时不算。</summary>
        private void FileItem_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            _fileDownItem = (sender as ListBoxItem)?.DataContext as FileItemInfo;
            _fileDragStart = e.GetPosition(this);
            // Pressing a button inside the row, such as the "⋯" button, or pressing while renaming
            // clears the row, so neither an open nor a drag follows.
            if (_fileDownItem != null && (_fileDownItem.IsEditing ||
                e.OriginalSource is DependencyObject src && FindAncestorButton(src, sender) is Button))
                _fileDownItem = null;
        }

        /// <summary>按住移动超过阈值就开始拖动。</summary>
        private void FileItem_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            if (_fileDownItem == null || e.LeftButton != MouseButtonState.Pressed) return;
            if (!ExceedsDragThreshold(e.GetPosition(this) - _fileDragStart)) return;

            var item = _fileDownItem;
            // Cleared before the drag, so releasing the button afterwards does not also open the
            // item.
            _fileDownItem = null; // 拖动之后松开不再打开

            if (_view == BrowserView.Computer) return; // 驱动器不能拖动
            // `StartFileDrag` is `async void`, so this handler returns while it may still be
            // waiting on the host's release.
            StartFileDrag(item, sender as DependencyObject);
        }

        /// <summary>在同一条目上按下又松开 = 打开它。</summary>
        private void FileItem_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            var item = (sender as ListBoxItem)?.DataContext as FileItemInfo;
            var pressed = _fileDownItem;
            _fileDownItem = null;
            // A row opens only when the button is released on the same row it was pressed on and
            // no drag started.
            if (item == null || !ReferenceEquals(item, pressed)) return;
            OpenItem(item);
        }

        private void OpenItem(FileItemInfo item)
        {
            // Folders are navigated to without an existence check here; `NavigateToPath` reports a
            // missing folder itself.
            if (item.IsDirectory)
            {
                NavigateToPath(item.FullPath);
                return;
            }
            item.RefreshExists();
            if (!item.Exists)
            {
                ThemedMessageBox.Show(Loc.F("文件已不存在：\n{0}", item.FullPath), Loc.T("提示"), MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // Files that `IsWordFile` accepts are not opened; the menu's convert action is the way
            // to handle them.
            if (item.IsWordFile) return; // Word 文件不直接打开（右键菜单里转换为 PDF）

            FileOpened?.Invoke(this, item.FullPath);
        }

        /// <summary>跟踪 Word 转换队列的状态变化。</summary>
        private void HookConvertQueue()
        {
            var queue = WordConvertQueue.Shared;
            queue.Changed += RefreshConvertStates;
            // When a finished conversion produced a PDF in the folder being browsed, the folder
            // reloads so the new file appears.
            queue.EntryFinished += entry =>
            {
                // 转换出的 PDF 在当前浏览的目录里：重新载入目录
                var folder = System.IO.Path.GetDirectoryName(entry.Path);
                if (entry.Pdf != null && _view == BrowserView.Path && folder != null && PathEquals(folder, _currentPath))
                    NavigateToPath(_currentPath);
            };
        }

        /// <summary>右键菜单「转换为 PDF」：加入转换队列逐个转换。</summary>
        private void FileItemConvert_Click(object sender, RoutedEventArgs e)
        {
            var item = (sender as MenuItem)?.DataContext as FileItemInfo;
            if (item == null || !item.IsWordFile) return;
            // Queued by path; the queue's `Changed` event then updates the row through
            // `RefreshConvertStates`.
            WordConvertQueue.Shared.Enqueue(new[] { item.FullPath });
        }

        /// <summary>按转换队列设置条目的忙碌状态和提示文字。</summary>
        private static void ApplyConvertState(FileItemInfo item)
        {
            var entry = WordConvertQueue.Shared.FindActive(item.FullPath);
            if (entry == null)
            {
                item.IsBusy = false;
                item.IsConverting = false;
                item.BusyText = "";
                return;
            }
            item.IsBusy = true;
            // Queued entries have no `StartedAt`. `IsConverting` is true only once work has begun.
            item.IsConverting = entry.StartedAt != null;
            var seconds = entry.StartedAt == null ? 0 : (int)(DateTime.Now - entry.StartedAt.Value).TotalSeconds;
            // Example: started 7 seconds ago gives the counting text with 7. Under 3 seconds, or
            // while still queued, a plain label is shown instead.
            item.BusyText = entry.StartedAt == null ? Loc.T("排队中")
                          : seconds < 3 ? Loc.T("转换中") : Loc.F("转换中 {0} 秒", seconds);
        }

        /// <summary>队列状态变化时刷新列表里的 Word 文件。</summary>
        private void RefreshConvertStates()
        {
            foreach (var item in Items.Where(i => i.IsWordFile)) ApplyConvertState(item);
        }

        // ------------ 文件的收藏（收藏的文件视图）：拖动排序 ------------

        private void FileItem_DragOver(object sender, DragEventArgs e)
        {
            if (!(sender is ListBoxItem li) || !(li.DataContext is FileItemInfo target))
            {
                e.Effects = DragDropEffects.None;
                e.Handled = true;
                return;
            }
            ClearDropMarks();
            // 不是收藏文件的排序拖动 = 把文件 / 文件夹移进目录
            if (!IsPinnedReorder(e, out var dragged))
            {
                // The folder marker is drawn only on folder rows. A file row accepts drops into
                // the browsed folder without a marker.
                if (SetDropEffect(e, DropFolderFor(target))) if (target.IsDirectory) target.DropIndicator = DropIndicator.Into;
                return;
            }
            e.Effects = DragDropEffects.Move;
            e.Handled = true;
            // Hovering over the dragged row itself shows no before or after marker.
            if (ReferenceEquals(dragged, target)) return;

            var pos = e.GetPosition(li);
            bool before = pos.Y < li.ActualHeight / 2;
            target.DropIndicator = before ? DropIndicator.Before : DropIndicator.After;
        }

        /// <summary>是不是收藏的文件视图里的排序拖动。</summary>
        private bool IsPinnedReorder(DragEventArgs e, out FileItemInfo dragged)
        {
            dragged = null;
            // Reordering needs the pinned view, a drag started in this panel, and the
            // `FileItemInfo` payload; any other drag is handled as a move or copy.
            if (_view != BrowserView.Pinned || !_dragActive) return false;
            if (!(e.Data.GetData(typeof(FileItemInfo)) is FileItemInfo d)) return false;
            dragged = d;
            return true;
        }

        private void FileItem_DragLeave(object sender, DragEventArgs e)
        {
            if (sender is ListBoxItem li && li.DataContext is FileItemInfo target)
                target.DropIndicator = DropIndicator.None;
        }

        private void FileItem_Drop(object sender, DragEventArgs e)
        {
            foreach (var i in Items) i.DropIndicator = DropIndicator.None;

            if (!(sender is ListBoxItem li) || !(li.DataContext is FileItemInfo target)) return;
            if (!IsPinnedReorder(e, out var dragged))
            {
                // 把拖来的文件 / 文件夹移进目录（落在文件上就是它所在的目录）
                DropInto(e, DropFolderFor(target));
                return;
            }
            // Marks the drop as handled inside the panel, so `StartFileDrag` skips its moved-away
            // checks after `DoDragDrop` returns.
            _dragDroppedInside = true; // 在侧栏里松手（排序）
            e.Handled = true;
            if (ReferenceEquals(dragged, target)) return;

            var fromIdx = Items.IndexOf(dragged);
            var toIdx = Items.IndexOf(target);
            if (fromIdx < 0 || toIdx < 0) return;

            var pos = e.GetPosition(li);
            if (pos.Y >= li.ActualHeight / 2) toIdx++; // 落在目标行下半部分 = 放到该行之后
            // Uses the same before or after index arithmetic as `PinnedFolder_Drop`.
            if (fromIdx < toIdx) toIdx--;

            if (fromIdx == toIdx) return;
            Items.Move(fromIdx, toIdx);

            // 收藏文件列表跟着调整顺序
            var path = _pinnedFiles[fromIdx];
            // `_pinnedFiles` is reordered with the same indices as `Items`, which holds because
            // `ShowPinned` builds `Items` from it in order.
            _pinnedFiles.RemoveAt(fromIdx);
            _pinnedFiles.Insert(toIdx, path);
            SavePinnedItems();
            e.Handled = true;
        }

        /// <summary>右键不改变列表的选中项（右键菜单照常弹出）。</summary>
        private void FileItem_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Marking right-button-down as handled stops the list from moving its selection; the
            // context menu still opens on its own event.
            e.Handled = true;
        }

        private void FileItem_ContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            // Rows with no actions, such as drives, or rows without a menu, never show one.
            if (!(sender is FrameworkElement owner) || !PrepareItemMenu(owner))
                e.Handled = true; // 没有可操作的普通文件/文件夹 = 不弹菜单
        }

        /// <summary>文件条目右侧的「⋯」按钮：在按钮下方弹出和右键一样的菜单。</summary>
        private void FileItemMore_Click(object sender, RoutedEventArgs e)
        {
            e.Handled = true; // 不让单击冒泡去打开文件
            if (!(sender is Button btn)) return;

            var owner = FindRowGrid(btn);
            var menu = owner?.ContextMenu;
            if (menu == null || !PrepareItemMenu(owner)) return;

            menu.PlacementTarget = btn;
            menu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
            // A fixed offset moves the menu left so it lines up near the button's right edge.
            menu.HorizontalOffset = -150; // 菜单向左偏移，大致与「⋯」按钮右对齐

            menu.VerticalOffset = 2;
            menu.IsOpen = true;
        }

        private static FrameworkElement FindRowGrid(DependencyObject start)
        {
            // 往上找带右键菜单的行 Grid
            for (var p = VisualTreeHelper.GetParent(start); p != null; p = VisualTreeHelper.GetParent(p))
                if (p is Grid g && g.ContextMenu != null) return g;
            // Finds the nearest ancestor `Grid` that has a context menu, which is the row the "⋯"
            // button belongs to.
            return null;
        }

        /// <summary>按条目状态准备右键菜单：转换只对 Word 文件显示，收藏 / 取消收藏，转换中或正在阅读的不能重命名 / 删除。</summary>
        private bool PrepareItemMenu(FrameworkElement owner)
        {
            if (!(owner.DataContext is FileItemInfo item) || !item.HasActions) return false;
            if (!(owner.ContextMenu is ContextMenu menu)) return false;

            // Every element tagged `convert`, not only the menu item, is hidden for files that are
            // not convertible.
            foreach (var el in menu.Items.OfType<FrameworkElement>().Where(x => "convert".Equals(x.Tag)))
                el.Visibility = item.IsWordFile ? Visibility.Visible : Visibility.Collapsed;

            var convert = MenuItemByTag(menu, "convert");
            if (convert != null)
            {
                // Files already queued or converting cannot be added again.
                convert.IsEnabled = !item.IsBusy && item.Exists; // 已在队列里的不能再加入
                convert.ToolTip = item.IsBusy ? Loc.T("正在转换") : null;
            }
            var copy = MenuItemByTag(menu, "copy");
            if (copy != null) copy.IsEnabled = item.Exists; // 不存在的不能复制

            var pin = MenuItemByTag(menu, "pin");
            if (pin != null)
            {
                pin.Visibility = item.IsWordFile ? Visibility.Collapsed : Visibility.Visible;
                // The header follows the right list: pinned folders for directories and pinned
                // files for files.
                bool pinned = item.IsDirectory ? FindPinnedFolder(item.FullPath) != null : IsPinnedFile(item.FullPath);
                pin.Header = pinned ? Loc.T("取消收藏") : Loc.T("收藏");
            }

            // One reason disables both rename and delete and becomes their tooltip; null means
            // both are allowed if the item exists.
            var busyReason = GetBusyReason(item); // 不能重命名 / 删除的原因
            var rename = MenuItemByTag(menu, "rename");
            if (rename != null) { rename.IsEnabled = busyReason == null && item.Exists; rename.ToolTip = busyReason; }
            var delete = MenuItemByTag(menu, "delete");
            if (delete != null) { delete.IsEnabled = busyReason == null && item.Exists; delete.ToolTip = busyReason; }
            item.IsContextMenuOpen = true;
            // Removing before adding keeps a single `Closed` handler however many times the menu
            // is prepared.
            menu.Closed -= FileItemContextMenu_Closed;
            menu.Closed += FileItemContextMenu_Closed;
            return true;
        }

        /// <summary>文件 / 文件夹不能重命名 / 删除的原因（可以操作则为 null）。</summary>
        private string GetBusyReason(FileItemInfo item)
        {
            if (item.IsBusy) return Loc.T("正在转换，请稍候");
            var open = CurrentOpenFilePath;
            if (open == null) return null;
            if (!item.IsDirectory)
                return IsCurrentOpenFile(item.FullPath) && ReleaseOpenFileAsync == null
                    ? Loc.T("该文件正在阅读中，请先打开其他文件") : null;
            // A folder containing the open file is always blocked here. Example: with `C:\A\x.pdf`
            // open, folder `C:\A` cannot be renamed or deleted.
            return IsUnder(open, item.FullPath) ? Loc.T("该文件夹包含正在阅读的文件，请先打开其他文件") : null;
        }

        private void FileItemContextMenu_Closed(object sender, RoutedEventArgs e)
        {
            // Clears the flag on whichever row the menu belongs to, through the menu's
            // `DataContext`.
            if (sender is ContextMenu menu && menu.DataContext is FileItemInfo Curinfo)
                Curinfo.IsContextMenuOpen = false;
        }

        private static MenuItem MenuItemByTag(ContextMenu menu, string tag) =>
            menu.Items.OfType<MenuItem>().FirstOrDefault(m => tag.Equals(m.Tag));

        /// <summary>右键菜单的快捷键：C 转换、P 收藏、R 重命名、D 删除、Ctrl+C 复制。</summary>
        private void FileItemMenu_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (!(sender is ContextMenu menu)) return;
            string tag;
            var mods = Keyboard.Modifiers;
            if (mods == ModifierKeys.None)
                tag = e.Key switch
                {
                    Key.C => "convert",
                    Key.P => "pin",
                    Key.R => "rename",
                    Key.D => "delete",
                    _ => null
                };
            else if (mods == ModifierKeys.Control) tag = e.Key == Key.C ? "copy" : null;
            else tag = null;
            if (tag == null) return;
            var mi = MenuItemByTag(menu, tag);
            // Keys are ignored for missing, disabled or hidden items. `IsVisible` is false for the
            // collapsed convert item.
            if (mi == null || !mi.IsEnabled || !mi.IsVisible) return;

            e.Handled = true;
            menu.IsOpen = false;
            // The menu closes first, then the item's `Click` is raised, so the shortcut runs
            // exactly the same handler as a mouse click.
            mi.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent, mi));
        }

        private void FileItemCopy_Click(object sender, RoutedEventArgs e)
        {
            var item = (sender as MenuItem)?.DataContext as FileItemInfo;
            if (item == null) return;
            CopyItemToClipboard(item);
        }

        /// <summary>把条目放到剪贴板（可粘贴到别处）；剪贴板被占用时提示并可重试。</summary>
        private static void CopyItemToClipboard(FileItemInfo item)
        {
            item.RefreshExists();
            if (!item.Exists)
            {
                Toast.Warning(item.IsDirectory ? Loc.T("文件夹已不存在") : Loc.T("文件已不存在"));
                return;
            }
            // Success ends here. On failure a toast offers one retry, and a failed retry shows
            // only a warning.
            if (ClipboardHelper.TrySetFiles(new[] { item.FullPath })) return;

            Logger.Log($"[侧栏] 复制文件失败: {ClipboardHelper.LastFailureInfo}");
            Toast.Show(Loc.T("复制失败，剪贴板被其他程序占用"), ToastKind.Warning, Loc.T("重试"),
                () => { if (!ClipboardHelper.TrySetFiles(new[] { item.FullPath })) Toast.Warning(Loc.T("复制失败，剪贴板被其他程序占用")); });
        }

        /// <summary>右键里的「收藏 / 取消收藏」：文件夹关联收藏文件夹，文件关联收藏文件。</summary>
        private void FileItemPin_Click(object sender, RoutedEventArgs e)
        {
            var item = (sender as MenuItem)?.DataContext as FileItemInfo;
            if (item == null) return;
            // Folders toggle in the pinned folder list, which has a limit; files toggle in the
            // pinned file list, which has none.
            if (item.IsDirectory) TogglePinFolder(item.FullPath);
            else TogglePinFile(item.FullPath);
        }

        // ============================== 编辑操作（重命名 / 删除） ==============================

        /// <summary>文件 / 文件夹被改名或移动（旧路径、新路径、是否文件夹）。</summary>
        public event Action<string, string, bool> ItemRenamed;

        /// <summary>改名 / 移动 / 删除正在阅读的文件前，请主窗口先放行会话；返回 false 表示不能放行。</summary>
        public Func<System.Threading.Tasks.Task<bool>> ReleaseOpenFileAsync { get; set; }

        /// <summary>放行之后的操作结束：传回要重新打开的路径（null = 不重新打开）。</summary>
        public Action<string> OpenFileOperationDone { get; set; }

        private void FileItemRename_Click(object sender, RoutedEventArgs e)
        {
            var item = (sender as MenuItem)?.DataContext as FileItemInfo;
            // The same busy rules as the menu apply, so a shortcut cannot rename an item the menu
            // disabled.
            if (item == null || GetBusyReason(item) != null) return;

            // Only one row is in rename mode at a time.
            foreach (var i in Items) i.IsEditing = false;
            item.EditText = item.Name;
            item.IsEditing = true;
        }

        private void RenameBox_Loaded(object sender, RoutedEventArgs e)
        {
            if (!(sender is TextBox tb)) return;
            // Removing before adding keeps a single handler when the box's template is loaded more
            // than once.
            tb.IsVisibleChanged -= RenameBox_IsVisibleChanged;
            tb.IsVisibleChanged += RenameBox_IsVisibleChanged;
            if (tb.IsVisible) FocusRenameBox(tb);
        }

        private void RenameBox_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (sender is TextBox tb && tb.IsVisible) FocusRenameBox(tb);
        }

        /// <summary>编辑框出现后聚焦并选中名称（文件不选扩展名）。</summary>
        private void FocusRenameBox(TextBox box)
        {
            Dispatcher.BeginInvoke((Action)(() =>
            {
                box.Focus();
                Keyboard.Focus(box);
                // Example: `report.final.pdf` selects the first 12 characters, `report.final`. A
                // name starting with its only dot, or a folder, gets the whole text selected.
                var end = (box.DataContext as FileItemInfo)?.IsDirectory == true ? -1 // 文件夹：全选
                        : box.Text.LastIndexOf('.');                                  // 文件：不选扩展名
                box.Select(0, end > 0 ? end : box.Text.Length);
            }), System.Windows.Threading.DispatcherPriority.Input);
        }

        private void RenameBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (!(sender is TextBox box) || !(box.DataContext is FileItemInfo item)) return;
            if (e.Key == Key.Enter)
            {
                e.Handled = true;
                CommitRename(item, box);
            }
            else if (e.Key == Key.Escape)
            {
                e.Handled = true;
                item.IsEditing = false;
            }
        }

        private void RenameBox_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            if (!(sender is TextBox box) || !(box.DataContext is FileItemInfo item)) return;
            // Losing focus commits without passing the box, so an invalid name ends editing
            // instead of keeping the box open.
            if (item.IsEditing) CommitRename(item);
        }

        /// <summary>名称不可用：提示原因；编辑框还有焦点时保持编辑状态，否则退出编辑。</summary>
        private static void RenameError(FileItemInfo item, TextBox box, string message)
        {
            // With Enter the box still has focus and stays open for another try; after losing
            // focus the edit is dropped.
            if (box == null || !box.IsKeyboardFocusWithin) item.IsEditing = false;
            Toast.Warning(message);
        }

        private async void CommitRename(FileItemInfo item, TextBox box = null)
        {
            // Enter commits and then focus loss fires again. The flag and the `IsEditing` check
            // let only the first call proceed.
            if (_committingRename || !item.IsEditing) return; // Enter 和失去焦点可能都会提交，只处理一次
            _committingRename = true;
            bool released = false;
            string reopen = null;
            try
            {
                var newName = (item.EditText ?? string.Empty).Trim();
                // An empty or unchanged name just leaves edit mode, without touching the disk.
                if (newName.Length == 0 || newName == item.Name) { item.IsEditing = false; return; }
                if (newName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
                {
                    RenameError(item, box, Loc.T("名称不能包含 \\ / : * ? \" < > |"));
                    return;
                }
                if (!item.IsDirectory)
                {
                    var oldExt = Path.GetExtension(item.FullPath); // 文件保留原来的扩展名
                    // Files always keep their extension. Example: renaming `a.pdf` to `notes`
                    // gives `notes.pdf`, `notes.PDF` stays as typed because case is ignored, and
                    // `notes.txt` becomes `notes.txt.pdf`.
                    if (!string.Equals(Path.GetExtension(newName), oldExt, StringComparison.OrdinalIgnoreCase))
                        newName += oldExt;
                }
                var oldPath = item.FullPath;
                var parent = Path.GetDirectoryName(oldPath.TrimEnd('\\', '/')) ?? string.Empty;
                var newPath = Path.Combine(parent, newName);

                // Case is ignored here, so a case-only rename such as `a.pdf` to `A.pdf` skips the
                // clash check and goes ahead.
                if (!string.Equals(oldPath, newPath, StringComparison.OrdinalIgnoreCase) && (File.Exists(newPath) || Directory.Exists(newPath)))
                {
                    RenameError(item, box, Loc.F("此位置已存在「{0}」", newName));
                    return;
                }

                item.IsEditing = false;
                // Only the open file itself is released; folders containing it never reach here
                // from the menu, because `GetBusyReason` blocks them.
                if (!item.IsDirectory && IsCurrentOpenFile(oldPath) && ReleaseOpenFileAsync != null)
                {
                    if (!await ReleaseOpenFileAsync()) return;
                    released = true;
                    // If the move fails, the host reopens the original file.
                    reopen = oldPath; // 改名失败时重新打开原文件
                }
                try
                {
                    if (item.IsDirectory) Directory.Move(oldPath, newPath);
                    else File.Move(oldPath, newPath);
                }
                catch (Exception ex)
                {
                    ThemedMessageBox.Show(Loc.F("重命名失败: {0}", ex.Message), Loc.T("错误"), MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
                // The row is updated in place rather than reloading the folder, so the list order
                // stays as it was until the next refresh.
                item.FullPath = newPath;
                item.Name = newName;
                RemapPaths(oldPath, newPath, item.IsDirectory);
                ItemRenamed?.Invoke(oldPath, newPath, item.IsDirectory);
                if (released) reopen = newPath;
            }
            finally
            {
                _committingRename = false;
                // Reached on every path after a release, including a failed move, so the host
                // always gets a path back.
                if (released) OpenFileOperationDone?.Invoke(reopen);
            }
        }

        /// <summary>收藏和最近打开的文件里的路径跟着改名 / 移动更新。</summary>
        private void RemapPaths(string oldPath, string newPath, bool isDirectory)
        {
            // Returns the new path for an exact match or for anything under a renamed folder, and
            // null for everything else. Example: old `C:\A`, new `C:\B`, `p` = `C:\A\x.pdf` gives
            // `C:\B\x.pdf`.
            string Remap(string p)
            {
                if (PathEquals(p, oldPath)) return newPath;
                if (isDirectory && IsUnder(p, oldPath))
                    return newPath + p.Substring(oldPath.TrimEnd('\\', '/').Length);
                return null;
            }
            bool pinnedChanged = false;
            for (int i = 0; i < _pinnedFiles.Count; i++)
                if (Remap(_pinnedFiles[i]) is string np)
                {
                    _pinnedFiles[i] = np;
                    pinnedChanged = true;
                }
            for (int i = 0; i < PinnedFolders.Count; i++)
                if (Remap(PinnedFolders[i].FullPath) is string np)
                {
                    // Pinned folders are replaced with new `PinnedItemInfo` objects, not edited,
                    // which raises a replace notification on the bound collection.
                    PinnedFolders[i] = new PinnedItemInfo(np, isDirectory: true);
                    pinnedChanged = true;
                }
            if (pinnedChanged) SavePinnedItems();

            var recent = SettingsManager.Instance.RecentFiles;
            if (recent != null)
            {
                bool recentChanged = false;
                // The settings' recent list is changed in place and saved only when some entry
                // changed.
                for (int i = 0; i < recent.Count; i++)
                    if (Remap(recent[i]) is string np)
                    {
                        recent[i] = np;
                        recentChanged = true;
                    }
                if (recentChanged) SettingsManager.Save();
            }
        }

        /// <summary>path 是否在 folder 里面。</summary>
        private static bool IsUnder(string path, string folder) =>
            path.StartsWith(folder.TrimEnd('\\', '/') + System.IO.Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// `IsUnder` is a plain prefix test on the folder plus a separator: `C:\AB\x` is not under
        /// `C:\A`, and a path equal to the folder is not under it.
        /// </summary>
        private bool _committingRename; // 正在提交改名

        private async void DeleteFileMenuItem_Click(object sender, RoutedEventArgs e)
        {
            var item = (sender as MenuItem)?.DataContext as FileItemInfo;
            if (item == null || !item.HasActions) return; // 驱动器不能删除

            // Items being converted, or folders containing the open file, are refused without a
            // message; the menu already shows them disabled.
            if (GetBusyReason(item) != null) return; // 正在转换，或包含正在阅读的文件

            // Confirmation is asked for folders, for any item outside the path view, and for the
            // open file. Plain files in the path view are recycled straight away.
            var isOpen = !item.IsDirectory && IsCurrentOpenFile(item.FullPath) && ReleaseOpenFileAsync != null;
            // 文件夹、非目录视图里的文件和正在阅读的文件，删除前先确认
            if (item.IsDirectory || _view != BrowserView.Path || isOpen)
            {
                var what = item.IsDirectory ? Loc.F("文件夹「{0}」及其中的所有内容", item.Name) : $"「{item.Name}」";
                var confirm = ThemedMessageBox.Show(isOpen ? Loc.F("「{0}」正在阅读，删除后会关闭它。确定移到回收站吗？", item.Name)
                                                           : Loc.F("确定把{0}移到回收站吗？", what),
                                                     Loc.T("删除"), MessageBoxButton.YesNo, MessageBoxImage.Warning);
                if (confirm != MessageBoxResult.Yes) return;
            }
            // If the host refuses to release, nothing is deleted and there is nothing to report
            // back.
            if (isOpen && !await ReleaseOpenFileAsync()) return;
            string reopen = isOpen ? item.FullPath : null;

            try
            {
                if (item.IsDirectory)
                    FileSystem.DeleteDirectory(item.FullPath, UIOption.OnlyErrorDialogs, RecycleOption.SendToRecycleBin);
                else
                    FileSystem.DeleteFile(item.FullPath, UIOption.OnlyErrorDialogs, RecycleOption.SendToRecycleBin);

                // 目录视图里直接移除；其他视图按实际状态刷新

                if (_view == BrowserView.Path) Items.Remove(item);
                else item.RefreshExists();
                // After a successful delete the host is told not to reopen. On failure or cancel,
                // `reopen` keeps the original path.
                reopen = null;
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                ThemedMessageBox.Show(Loc.F("删除失败: {0}", ex.Message), Loc.T("错误"), MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                if (isOpen) OpenFileOperationDone?.Invoke(reopen);
            }
        }

        private bool IsCurrentOpenFile(string path) =>
            !string.IsNullOrEmpty(CurrentOpenFilePath) &&
            PathEquals(path, CurrentOpenFilePath);

        // ---------- 启动时恢复视图 ----------

        /// <summary>启动时恢复上次关闭前的视图和目录。</summary>
        private void RestoreLastView()
        {
            try
            {
                switch (_state.LastView)
                {
                    // Only a restored computer view sets the keep flag, so the first document
                    // opened does not navigate away from the drive list.
                    case "Computer": ShowComputer(); _keepRestoredViewOnce = true; break;
                    case "Recent": ShowRecent(); break;
                    case "Pinned": ShowPinned(); break;
                    // `Path`, a missing value and any unknown value all end up in a folder: the
                    // saved one, then a folder read from an older plain-text file, then the
                    // Documents folder.
                    default:
                        var folder = _state.LastFolder;
                        if (string.IsNullOrEmpty(folder))
                        {
                            // 没有记录时读取旧版本保存的目录
                            var legacy = Path.Combine(AppDataDir, "file_browser_settings.txt");
                            if (File.Exists(legacy)) folder = File.ReadAllText(legacy);
                        }
                        if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder))
                            folder = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
                        NavigateToPath(folder);
                        break;
                }
            }
            catch
            {
                // Any exception while restoring falls back to the Documents folder.
                NavigateToPath(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments));
            }
        }

        // ------------------------------ 跟踪被拖走的文件 ------------------------------

        /// <summary>打开一个文件 / 文件夹的句柄（共享读写删除），它被移走后用句柄查出新位置。</summary>
        private sealed class MoveTracker : IDisposable
        {
            private readonly SafeFileHandle _handle;
            /// <summary>
            /// Named as in the summary: share read, write and delete, so other programs can still
            /// move or delete the item while this handle is open.
            /// </summary>
            private const uint ShareAll = 7;
            private const uint OpenExisting = 3;
            /// <summary>
            /// Backup semantics is the flag Windows requires to open a handle to a directory; files
            /// accept it too.
            /// </summary>
            private const uint BackupSemantics = 0x02000000;

            [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
            private static extern SafeFileHandle CreateFileW(string name, uint access, uint share, IntPtr security, uint disposition, uint flags, IntPtr template);

            [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
            private static extern uint GetFinalPathNameByHandleW(SafeFileHandle handle, StringBuilder buffer, uint size, uint flags);

            private MoveTracker(SafeFileHandle handle) => _handle = handle;

            public static MoveTracker Open(string path)
            {
                try
                {
                    // Access 0 asks for no read or write rights; the handle only needs to exist so
                    // its current path can be queried later.
                    var handle = CreateFileW(path, 0, ShareAll, IntPtr.Zero, OpenExisting, BackupSemantics, IntPtr.Zero);
                    // An invalid handle is disposed at once and null is returned; callers then
                    // treat the new location as unknown.
                    if (handle.IsInvalid)
                    {
                        handle.Dispose();
                        return null;
                    }
                    return new MoveTracker(handle);
                }
                catch { return null; }
            }

            /// <summary>句柄现在指向的路径（去掉 \\?\ 前缀），查不到则为 null。</summary>
            public string CurrentPath()
            {
                if (_handle.IsClosed) return null;
                var buffer = new StringBuilder(1024);
                // The buffer holds 1024 characters. A zero result means failure, and a result at
                // or above capacity means the path did not fit; both give null.
                var length = GetFinalPathNameByHandleW(_handle, buffer, (uint)buffer.Capacity, 0);
                if (length == 0 || length >= buffer.Capacity) return null;
                var result = buffer.ToString();
                // Strips the long-path prefixes: `\\?\UNC\server\share\x` becomes
                // `\\server\share\x`, and `\\?\D:\B` becomes `D:\B`.
                if (result.StartsWith(@"\\?\UNC\", StringComparison.OrdinalIgnoreCase)) return @"\\" + result.Substring(8);
                if (result.StartsWith(@"\\?\", StringComparison.Ordinal)) return result.Substring(4);
                return result;
            }

            /// <summary>
            /// Disposing the handle lets other programs work on the item freely again.
            /// </summary>
            public void Dispose() => _handle.Dispose();
        }
    }
}
