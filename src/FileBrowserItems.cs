/*
 * Holds the models behind the file browser sidebar. FileItemInfo is one bindable row, and its
 * notifying properties raise PropertyChanged only when the value actually changes. PinnedItemInfo
 * is a pinned entry whose path cannot change. SidebarState saves the last view and folder as JSON.
 * Both item types cache whether their path exists, and that value changes only when RefreshExists
 * is called. Load and Save log and swallow every error, so a missing or corrupt state file just
 * yields empty defaults.
 */
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text.Json;

namespace PdfAnnotator
{
    /// <summary>拖拽悬停时条目上的提示：插到前面、后面，或放进这个文件夹。</summary>
    public enum DropIndicator { None, Before, After, Into }

    /// <summary>文件浏览器列表里的一行：文件夹、PDF / Word 文件或驱动器。</summary>
    public sealed class FileItemInfo : INotifyPropertyChanged
    {
        /// <summary>
        /// Text fields start empty rather than null, so the getters return empty text until they
        /// are set.
        /// </summary>
        private string _name = string.Empty, _fullPath = string.Empty, _nameHint = string.Empty;
        private string _editText = string.Empty, _busyText = string.Empty;
        /// <summary>
        /// _exists starts true, so a row that is never refreshed counts as present.
        /// </summary>
        private bool _isEditing, _isBusy, _isConverting, _isOpenFile, _isContextMenuOpen, _exists = true;
        private DropIndicator _dropIndicator;

        public string Name { get => _name; set => Set(ref _name, value); }
        public string FullPath { get => _fullPath; set => Set(ref _fullPath, value); }
        /// <summary>
        /// IsDirectory, Icon and HasActions raise no change notification, so changing them after a
        /// row is bound does not update listeners.
        /// </summary>
        public bool IsDirectory { get; set; }
        /// <summary>图标资源键：FolderIcon / FileIcon / FileTextIcon / HardDriveIcon。</summary>
        public string Icon { get; set; } = "FileTextIcon";
        /// <summary>有右键菜单、能改名删除（驱动器没有）。</summary>
        public bool HasActions { get; set; } = true;
        /// <summary>同名条目后面的区分提示（所在目录里不同的那一段）。</summary>
        public string NameHint { get => _nameHint; set => Set(ref _nameHint, value); }
        /// <summary>
        /// Computed from IsDirectory and FullPath and never announced itself, so a FullPath change
        /// raises only "FullPath".
        /// </summary>
        public bool IsWordFile => !IsDirectory && WordToPdf.IsWordFile(FullPath);

        /// <summary>
        /// The setter is private, so only RefreshExists changes this value.
        /// </summary>
        public bool Exists { get => _exists; private set => Set(ref _exists, value); }
        public bool IsEditing { get => _isEditing; set => Set(ref _isEditing, value); }
        public string EditText { get => _editText; set => Set(ref _editText, value); }
        public bool IsBusy { get => _isBusy; set => Set(ref _isBusy, value); }
        public string BusyText { get => _busyText; set => Set(ref _busyText, value); }
        public bool IsConverting { get => _isConverting; set => Set(ref _isConverting, value); }
        public bool IsOpenFile { get => _isOpenFile; set => Set(ref _isOpenFile, value); }
        public bool IsContextMenuOpen { get => _isContextMenuOpen; set => Set(ref _isContextMenuOpen, value); }
        public DropIndicator DropIndicator { get => _dropIndicator; set => Set(ref _dropIndicator, value); }

        /// <summary>最近 / 收藏列表里的一个文件（可能已经不在了）。</summary>
        public static FileItemInfo ForFile(string path)
        {
            // Files that WordToPdf.IsWordFile accepts get the FileIcon key, and all others get
            // FileTextIcon.
            var item = new FileItemInfo
            {
                Name = Path.GetFileName(path),
                FullPath = path,
                IsDirectory = false,
                Icon = WordToPdf.IsWordFile(path) ? "FileIcon" : "FileTextIcon",
            };
            // Checks the disk at once, so a recent or pinned file that was deleted shows as
            // missing from the start.
            item.RefreshExists();
            return item;
        }

        public void RefreshExists() => Exists = IsDirectory ? Directory.Exists(FullPath) : File.Exists(FullPath);

        public event PropertyChangedEventHandler? PropertyChanged;

        private void Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
        {
            // The static Equals copes with null on either side and compares strings by value, so
            // assigning the same text again raises no event.
            if (Equals(field, value)) return;
            field = value;
            // CallerMemberName supplies the calling property's name, e.g. "IsBusy" when called
            // from that setter.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }

    /// <summary>收藏区里的一个文件夹。</summary>
    public sealed class PinnedItemInfo : INotifyPropertyChanged
    {
        private bool _exists;
        private DropIndicator _dropIndicator;

        /// <summary>
        /// isDirectory defaults to true; pass false for a pinned file so that RefreshExists checks
        /// File.Exists instead.
        /// </summary>
        public PinnedItemInfo(string path, bool isDirectory = true)
        {
            FullPath = path;
            IsDirectory = isDirectory;
            // Runs before any handler can subscribe, so the first existence value is set without
            // anyone being notified.
            RefreshExists();
        }

        public string FullPath { get; }
        public bool IsDirectory { get; }

        public bool Exists
        {
            get => _exists;
            private set { if (_exists == value) return; _exists = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Exists))); }
        }

        public DropIndicator DropIndicator
        {
            get => _dropIndicator;
            set { if (_dropIndicator == value) return; _dropIndicator = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(DropIndicator))); }
        }

        public void RefreshExists() => Exists = IsDirectory ? Directory.Exists(FullPath) : File.Exists(FullPath);

        public event PropertyChangedEventHandler? PropertyChanged;
    }

    /// <summary>文件浏览器上次的视图（Path / Computer / Recent / Pinned）和目录，存在 file_browser_state.json。</summary>
    public sealed class SidebarState
    {
        public string? LastView { get; set; }
        public string? LastFolder { get; set; }

        private static string FilePath => Path.Combine(AppPaths.DataDir, "file_browser_state.json");

        public static SidebarState Load()
        {
            try
            {
                if (File.Exists(FilePath))
                    return JsonSerializer.Deserialize<SidebarState>(File.ReadAllText(FilePath)) ?? new SidebarState();
            }
            catch (Exception ex)
            {
                Logger.Log("[文件浏览器] 读取视图状态失败: " + ex.Message);
            }
            return new SidebarState();
        }

        public void Save()
        {
            try
            {
                // The data directory is created first because WriteAllText does not create missing
                // folders.
                Directory.CreateDirectory(AppPaths.DataDir);
                File.WriteAllText(FilePath, JsonSerializer.Serialize(this));
            }
            catch (Exception ex)
            {
                Logger.Log("[文件浏览器] 保存视图状态失败: " + ex.Message);
            }
        }
    }
}
