/*
 * A search side panel that gathers a query and displays results supplied by its host; it raises
 * events and never searches on its own. Enter raises SearchRequested, Escape or the clear button
 * raise SearchCleared, and the step buttons raise NavigateStepRequested with -1 or +1. Clicking a
 * result, or pressing Enter or Space on it, raises ResultActivated with the item's index.
 * BeginSearch resets the shared state, AppendResults and SetProgress feed it while scanning, and
 * FinishSearch and SyncCurrent complete it; RefreshStatus composes the status line from these
 * fields.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using PdfAnnotator.Localization;

namespace PdfAnnotator
{
    public partial class SearchResultsPanel : UserControl
    {
        public event EventHandler<string>? SearchRequested;
        public event EventHandler<int>? ResultActivated;
        public event EventHandler? SearchCleared;
        public event EventHandler<int>? NavigateStepRequested;

        /// <summary>
        /// Bound to ResultList in the constructor; its count alone decides whether the step buttons
        /// are enabled.
        /// </summary>
        private readonly ObservableCollection<SearchResultItem> _items = new();
        /// <summary>
        /// True only while SetQueryText assigns the text, marking that TextChanged did not come
        /// from typing.
        /// </summary>
        private bool _suppressQueryEvent;
        /// <summary>
        /// -1 means there is no current match; it is set by SyncCurrent and reset by BeginSearch
        /// and ClearAll.
        /// </summary>
        private int _currentIndex = -1;
        private bool _hasSearched;
        private bool _searching;
        private int _scannedPages;
        private int _totalPages;
        private int _found;
        private bool _capped;
        private string? _note;

        public SearchResultsPanel()
        {
            InitializeComponent();
            ResultList.ItemsSource = _items;
        }

        /// <summary>
        /// Trimmed, so a query of only whitespace has length 0 and is never sent.
        /// </summary>
        public string Query => QueryTextBox.Text.Trim();

        /// <summary>聚焦并全选输入框</summary>
        public void FocusInput()
        {
            // Focus and select-all are queued on the dispatcher at Input priority instead of
            // running inline.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                QueryTextBox.Focus();
                Keyboard.Focus(QueryTextBox);
                QueryTextBox.SelectAll();
            }), System.Windows.Threading.DispatcherPriority.Input);
        }

        /// <summary>不触发搜索的设置</summary>
        public void SetQueryText(string query)
        {
            // Equal text returns early, so no TextChanged is raised at all.
            if (string.Equals(QueryTextBox.Text, query, StringComparison.Ordinal))
            {
                return;
            }
            _suppressQueryEvent = true;
            try
            {
                QueryTextBox.Text = query;
            }
            finally
            {
                // Reset in finally, so an exception during assignment cannot leave later edits
                // flagged as programmatic.
                _suppressQueryEvent = false;
            }
        }

        public void BeginSearch(string query)
        {
            SetQueryText(query);
            // Every counter is reset and the list emptied, which also disables the step buttons
            // until results arrive.
            _items.Clear();
            EmptyHint.Visibility = Visibility.Collapsed;
            _hasSearched = true;
            _searching = true;
            _scannedPages = 0;
            _totalPages = 0;
            _found = 0;
            _currentIndex = -1;
            _capped = false;
            _note = null;
            RefreshStatus();
            UpdateStepButtons();
        }

        public void AppendResults(IEnumerable<SearchResultItem> items)
        {
            foreach (var item in items)
            {
                _items.Add(item);
            }
            // An empty batch leaves the hint and buttons untouched.
            if (_items.Count > 0)
            {
                EmptyHint.Visibility = Visibility.Collapsed;
                UpdateStepButtons();
            }
        }

        public void SetProgress(int scannedPages, int totalPages, int found)
        {
            _scannedPages = scannedPages;
            _totalPages = totalPages;
            _found = found;
            RefreshStatus();
            UpdateStepButtons();
        }

        public void FinishSearch(int found, int totalPages, bool capped, string? note)
        {
            _searching = false;
            _found = found;
            // Scanned pages are set to the total so the finished status reports the whole
            // document.
            _scannedPages = totalPages;
            _totalPages = totalPages;
            _capped = capped;
            _note = note;
            RefreshStatus();
            UpdateStepButtons();
            // The "not found" hint appears only when the final count is zero.
            if (found == 0)
            {
                EmptyHint.Text = Loc.T("未找到匹配内容");
                EmptyHint.Visibility = Visibility.Visible;
            }
        }

        public void ClearAll()
        {
            _items.Clear();
            SetQueryText(string.Empty);
            _hasSearched = false;
            _searching = false;
            _found = 0;
            _currentIndex = -1;
            _capped = false;
            _note = null;
            // Status is hidden directly rather than through RefreshStatus; the page counters are
            // not reset here, but they stay hidden until BeginSearch resets them.
            StatusText.Visibility = Visibility.Collapsed;
            EmptyHint.Text = Loc.T("输入关键词开始搜索");
            EmptyHint.Visibility = Visibility.Visible;
            UpdateStepButtons();
        }

        /// <summary>把当前命中项滚动到可见区域</summary>
        public void SyncCurrent(int matchIndex)
        {
            // The index is stored and the status refreshed even when it is out of range; in that
            // case only the selection is cleared.
            _currentIndex = matchIndex;
            RefreshStatus();

            if (matchIndex < 0 || matchIndex >= _items.Count)
            {
                ResultList.SelectedItem = null;
                return;
            }

            var item = _items[matchIndex];
            // Returning when the item is already selected avoids scrolling again on every sync.
            if (ReferenceEquals(ResultList.SelectedItem, item))
            {
                return;
            }
            ResultList.SelectedItem = item;
            try
            {
                ResultList.ScrollIntoView(item);
            }
            catch (Exception ex)
            {
                // A scrolling failure is only logged, so syncing never throws.
                Logger.Log("[搜索面板] 滚动到当前结果失败: " + ex.Message);
            }
        }

        private void RefreshStatus()
        {
            if (!_hasSearched)
            {
                SetStatus(string.Empty);
                return;
            }

            string line;
            // For example, while searching with 12 of 40 pages scanned and 5 found, the progress
            // form is used. After finishing with _currentIndex 2 and 5 found, the "3 / 5" form is
            // used. The bound check uses _found, not the list count.
            if (_searching)
            {
                line = Loc.F("已搜 {0}/{1} 页 · 找到 {2} 处", _scannedPages, _totalPages, _found);
            }
            else if (_found == 0)
            {
                line = Loc.T("未找到匹配内容");
            }
            else if (_currentIndex >= 0 && _currentIndex < _found)
            {
                line = Loc.F("第 {0} / {1} 处 · 已搜完 {2} 页", _currentIndex + 1, _found, _totalPages);
            }
            else
            {
                line = Loc.F("共 {0} 处命中 · 已搜完 {1} 页", _found, _totalPages);
            }

            if (_capped)
            {
                // The cap line reuses _found as the number shown, and both the cap line and the
                // note go on their own lines.
                line += Loc.F("\n结果过多，仅显示前 {0} 处，请输入更长的关键词", _found);
            }
            if (!string.IsNullOrEmpty(_note))
            {
                line += "\n" + _note;
            }
            SetStatus(line);
        }

        private void UpdateStepButtons()
        {
            // Buttons depend only on having results, not on the current position.
            var enabled = _items.Count > 0;
            PrevButton.IsEnabled = enabled;
            NextButton.IsEnabled = enabled;
        }

        private void SetStatus(string text)
        {
            StatusText.Text = text;
            // Empty text collapses the status line so it takes no space.
            StatusText.Visibility = string.IsNullOrEmpty(text) ? Visibility.Collapsed : Visibility.Visible;
        }

        private void QueryTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // The handler does nothing in either case; typing never starts a search.
            if (_suppressQueryEvent)
            {
                return;
            }
            // 编辑文字只改输入框里的内容，不自动搜索;用户按 Enter 才会触发。
        }

        private void QueryTextBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                // Escape only raises the event; the panel's own fields are not cleared here.
                SearchCleared?.Invoke(this, EventArgs.Empty);
                e.Handled = true;
                return;
            }
            if (e.Key != Key.Enter)
            {
                return;
            }
            var query = Query;
            // A blank query is ignored and the key is left unhandled.
            if (query.Length == 0)
            {
                return;
            }
            SearchRequested?.Invoke(this, query);
            e.Handled = true;
        }

        private void PrevButton_Click(object sender, RoutedEventArgs e) =>
            NavigateStepRequested?.Invoke(this, -1);

        private void NextButton_Click(object sender, RoutedEventArgs e) =>
            NavigateStepRequested?.Invoke(this, 1);

        private void ClearButton_Click(object sender, RoutedEventArgs e)
        {
            SearchCleared?.Invoke(this, EventArgs.Empty);
            QueryTextBox.Focus();
        }

        private void ResultList_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (e.OriginalSource is not DependencyObject source)
            {
                return;
            }
            // The walk goes up from the element under the pointer to its ListBoxItem; clicks that
            // hit no item container do nothing.
            var container = FindAncestor<ListBoxItem>(source);
            if (container?.DataContext is SearchResultItem item)
            {
                Activate(item);
            }
        }

        private void ResultList_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Enter && e.Key != Key.Space)
            {
                return;
            }
            if (ResultList.SelectedItem is SearchResultItem item)
            {
                // Enter and Space activate only when an item is selected, and only then is the key
                // marked handled.
                Activate(item);
                e.Handled = true;
            }
        }

        /// <summary>选中某条结果并通知跳转</summary>
        private void Activate(SearchResultItem item)
        {
            ResultList.SelectedItem = item;
            // The item's own Index is passed, not its position in the list.
            ResultActivated?.Invoke(this, item.Index);
        }

        private static T? FindAncestor<T>(DependencyObject start) where T : DependencyObject
        {
            DependencyObject? current = start;
            while (current != null)
            {
                if (current is T match)
                {
                    return match;
                }
                // Visuals use their visual parent, content elements such as text runs use Parent,
                // and anything else uses its logical parent. The start element itself is returned
                // if it matches, and null is returned at the root.
                current = current is Visual || current is System.Windows.Media.Media3D.Visual3D
                    ? VisualTreeHelper.GetParent(current)
                    : current is FrameworkContentElement content
                        ? content.Parent
                        : LogicalTreeHelper.GetParent(current);
            }
            return null;
        }
    }

    /// <summary>搜索结果的一条：前文 + 高亮命中 + 后文</summary>
    public class SearchResultItem
    {
        public SearchResultItem(int index, int pageIndex, string prefix, string hit, string suffix)
        {
            Index = index;
            PageIndex = pageIndex;
            Prefix = prefix;
            Hit = hit;
            Suffix = suffix;
        }

        public int Index { get; }
        public int PageIndex { get; }
        public string Prefix { get; }
        public string Hit { get; }
        public string Suffix { get; }
        /// <summary>
        /// One-based for display: PageIndex 0 shows as "1".
        /// </summary>
        public string PageLabel => (PageIndex + 1).ToString();
    }
}
