/*
 * Remembers each file's reading position and view settings across sessions and across processes.
 * Every access goes through _lock on an in-memory dictionary keyed by full path, ignoring case,
 * and every change marks its key as touched and the manager as dirty. Flush re-reads the JSON
 * file, applies only the touched keys on top of it (adding, replacing or deleting them) and writes
 * through a temporary file, so entries another process changed in the meantime survive.
 * GetPagesToCache combines a window around the current page with the pages remembered from the
 * last session.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace PdfAnnotator
{
    /// <summary>一份文件的阅读状态：上次的页与页内位置、缩放、单双页、工具和上次缓存的页。</summary>
    public sealed class FilePageState
    {
        /// <summary>
        /// A zero-based page index, matching the bounds check in GetPagesToCache.
        /// </summary>
        public int LastPageIndex { get; set; }

        /// <summary>页内纵向比例（0 = 页顶）。</summary>
        public double LastScrollOffset { get; set; }

        /// <summary>
        /// Stamped with local time by every update.
        /// </summary>
        public DateTime LastAccessTime { get; set; }

        /// <summary>固定缩放档下最后的比例；0 = 从未调整。</summary>
        public double Zoom { get; set; }

        public PageSpread Spread { get; set; }

        public string? Tool { get; set; }

        /// <summary>最近渲染过的页，最近的在前。</summary>
        public List<int> CachedPages { get; set; } = new();
    }

    /// <summary>
    /// 每个文件的阅读状态，按完整路径记在数据目录的 file_page_states.json 里；改动先记在内存，
    /// <see cref="Flush"/> 时落盘。几个窗口（进程）共用这个文件：落盘时只写本进程动过的文件，其余照盘上的。
    /// </summary>
    public sealed class FilePageStateManager
    {
        private static string StatePath => Path.Combine(AppPaths.DataDir, "file_page_states.json");

        private readonly object _lock = new();
        /// <summary>
        /// Full paths compared without regard to case, so two spellings of one file share a single
        /// entry.
        /// </summary>
        private readonly Dictionary<string, FilePageState> _states;
        /// <summary>
        /// Keys this process added, changed or removed; Flush writes only these over the file's
        /// current contents.
        /// </summary>
        private readonly HashSet<string> _touched = new(StringComparer.OrdinalIgnoreCase);
        private bool _dirty;

        public FilePageStateManager() => _states = Read();

        private static Dictionary<string, FilePageState> Read()
        {
            // The comparer is set here because a deserialized dictionary would be case-sensitive;
            // when saved keys differ only in case, the later one wins.
            var states = new Dictionary<string, FilePageState>(StringComparer.OrdinalIgnoreCase);
            try
            {
                if (File.Exists(StatePath))
                {
                    var saved = JsonSerializer.Deserialize<Dictionary<string, FilePageState>>(File.ReadAllText(StatePath));
                    if (saved != null)
                        foreach (var (path, state) in saved) states[path] = state;
                }
            }
            catch (Exception ex)
            {
                // Any read or parse error leaves the dictionary empty instead of throwing, so the
                // constructor does not fail on a bad file.
                Logger.Log("[页面状态] 读取失败，从空白开始: " + ex.Message);
            }
            return states;
        }

        /// <summary>
        /// Resolves relative paths against the current directory, so docs\a.pdf gets the same key
        /// as its absolute path.
        /// </summary>
        private static string Key(string path) => Path.GetFullPath(path);

        public FilePageState? TryGetState(string filePath)
        {
            // Returns the stored object itself, so changing it directly skips the touched and
            // dirty tracking.
            lock (_lock) return _states.TryGetValue(Key(filePath), out var s) ? s : null;
        }

        /// <summary>没有记录时给一份从第一页开始的状态。</summary>
        public FilePageState GetState(string filePath) => TryGetState(filePath) ?? new FilePageState();

        private void Update(string filePath, Action<FilePageState> change)
        {
            lock (_lock)
            {
                string key = Key(filePath);
                // The first update for a path creates its entry.
                if (!_states.TryGetValue(key, out var s)) _states[key] = s = new FilePageState();
                _touched.Add(key);
                change(s);
                // The timestamp is set after the change, so every kind of update refreshes it.
                s.LastAccessTime = DateTime.Now;
                _dirty = true;
            }
        }

        public void UpdateLastPage(string filePath, int pageIndex, double scrollOffset) =>
            Update(filePath, s => { s.LastPageIndex = pageIndex; s.LastScrollOffset = scrollOffset; });

        public void UpdateZoom(string filePath, double zoom) => Update(filePath, s => s.Zoom = zoom);

        public void UpdateSpread(string filePath, PageSpread spread) => Update(filePath, s => s.Spread = spread);

        public void UpdateTool(string filePath, string tool) => Update(filePath, s => s.Tool = tool);

        /// <summary>
        /// The list is copied, so later changes to the caller's list leave the stored state alone.
        /// </summary>
        public void UpdateCachedPages(string filePath, List<int> cachedPages) =>
            Update(filePath, s => s.CachedPages = cachedPages.ToList());

        /// <summary>
        /// 打开时预先渲染的页：目标页，再由近到远它前后各 <paramref name="radius"/> 页，最后是上次缓存过的页；都在页数内、不重复。
        /// </summary>
        public List<int> GetPagesToCache(string filePath, int pageIndex, int pageCount, int radius)
        {
            var pages = new List<int>();
            // Out-of-range pages and repeated pages are dropped, and first-seen order is kept.
            void Add(int p) { if (p >= 0 && p < pageCount && !pages.Contains(p)) pages.Add(p); }
            Add(pageIndex);
            // Steps outward, taking the page after before the page before. For example, pageIndex
            // 0, pageCount 5, radius 2 and cached [4, 1] give 0, 1, 2 (with -1 and -2 dropped),
            // then 4, while 1 is already present: [0, 1, 2, 4].
            for (int d = 1; d <= radius; d++) { Add(pageIndex + d); Add(pageIndex - d); }
            var cached = TryGetState(filePath)?.CachedPages;
            // ToList takes a snapshot, because the stored list is read outside the lock.
            if (cached != null) foreach (int p in cached.ToList()) Add(p);
            return pages;
        }

        /// <summary>文件或文件夹改名 / 移动后，状态跟着新路径走。</summary>
        public void RenamePath(string oldPath, string newPath, bool isDirectory)
        {
            lock (_lock)
            {
                string from = Key(oldPath), to = Key(newPath);
                // The keys are copied first because entries are removed and added during the loop.
                foreach (var key in _states.Keys.ToList())
                {
                    string? moved = null;
                    // A directory match needs the old path plus a separator as prefix, so renaming
                    // C:\a leaves C:\ab\x.pdf alone; going from C:\a to D:\b, C:\a\x\y.pdf becomes
                    // D:\b\x\y.pdf.
                    if (string.Equals(key, from, StringComparison.OrdinalIgnoreCase))
                        moved = to;
                    else if (isDirectory && key.StartsWith(from.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                        moved = Path.Combine(to, key.Substring(from.TrimEnd(Path.DirectorySeparatorChar).Length + 1));
                    if (moved == null) continue;
                    var state = _states[key];
                    _states.Remove(key);
                    _states[moved] = state;
                    // Both keys are marked touched, so Flush removes the old entry from the file
                    // and writes the new one.
                    _touched.Add(key);
                    _touched.Add(moved);
                    _dirty = true;
                }
            }
        }

        public void Flush()
        {
            string json;
            lock (_lock)
            {
                // Nothing is written when this process changed nothing.
                if (!_dirty) return;
                var merged = Read();
                // A touched key that is gone from memory was renamed away, so it is removed from
                // the merged result as well.
                foreach (var key in _touched)
                    if (_states.TryGetValue(key, out var s)) merged[key] = s; else merged.Remove(key);
                json = JsonSerializer.Serialize(merged);
                // Cleared inside the lock before writing; a failed write sets it again below, so a
                // later Flush tries again.
                _dirty = false;
            }
            try
            {
                Directory.CreateDirectory(AppPaths.DataDir);
                string temp = StatePath + ".tmp";
                File.WriteAllText(temp, json);
                // Writing to a temporary file and then replacing leaves the existing file intact
                // if the write fails part way.
                File.Move(temp, StatePath, true);
            }
            catch (Exception ex)
            {
                lock (_lock) _dirty = true;
                Logger.Log("[页面状态] 保存失败: " + ex.Message);
            }
        }
    }
}
