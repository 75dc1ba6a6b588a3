/*
 * Lists the recorded AI send/receive exchanges from the learning database, optionally only those
 * for one book, with a detail pane for the selected entry. The constructor stores the book context
 * and calls LoadList. Refresh, the scope toggle, delete and clear all call LoadList too, which
 * re-queries up to 500 rows and resets the header, count and empty hint. Picking a row, or
 * LoadList selecting the first one, fills the detail pane through ShowDetail, and the copy buttons
 * read from the current selection.
 */
using System.Windows;
using System.Windows.Controls;
using PdfAnnotator.Localization;

namespace PdfAnnotator.Learning
{
    public partial class LlmHistoryWindow : Window
    {
        private readonly LearningDatabase _db;

        /// <summary>
        /// 当前阅读的那本书的哈希。非空时才出现「全部记录」开关。
        /// </summary>
        private readonly string _bookHash;
        private readonly string _bookTitle;

        public LlmHistoryWindow(LearningDatabase db, string bookHash = null, string bookTitle = null)
        {
            InitializeComponent();
            WindowChromeHelper.Attach(this, null);

            _db = db;
            // An empty hash becomes null, so null is the only "no book context" value tested by
            // ScopedToBook and the checkbox visibility.
            _bookHash = string.IsNullOrEmpty(bookHash) ? null : bookHash;
            _bookTitle = string.IsNullOrWhiteSpace(bookTitle) ? Loc.T("本书") : bookTitle;

            // Without a book the toggle is hidden, ScopedToBook stays false, and the list is never
            // narrowed to one book.
            AllBooksCheck.Visibility = _bookHash != null ? Visibility.Visible : Visibility.Collapsed;

            LoadList();
        }

        /// <summary>当前是否只看本书：有书上下文且「全部记录」没被勾选。</summary>
        private bool ScopedToBook => _bookHash != null && AllBooksCheck.IsChecked != true;

        private void LoadList()
        {
            // When not scoped, null is passed instead of a hash, matching the "all records" header
            // set below; 500 caps how many rows are loaded.
            var rows = _db.GetLlmExchanges(ScopedToBook ? _bookHash : null, 500);

            ScopeText.Text = ScopedToBook
                ? Loc.F("「{0}」的 AI 收发记录（属于这本书的知识，最新在前）。", _bookTitle)
                : Loc.T("全部 AI 收发记录（最新在前）。");
            ExchangeList.ItemsSource = rows;
            // No count text is shown for zero rows, because the empty hint covers that case.
            CountText.Text = rows.Count > 0 ? Loc.F("共 {0} 条", rows.Count) : string.Empty;
            EmptyHint.Visibility = rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

            // Replacing ItemsSource drops the old selection, so selecting index 0 raises
            // SelectionChanged and fills the pane; with no rows no event fires, so the pane is
            // cleared directly.
            if (rows.Count > 0)
                ExchangeList.SelectedIndex = 0;
            else
                ShowDetail(null);
        }

        private LlmExchange Selected => ExchangeList.SelectedItem as LlmExchange;

        private void ExchangeList_SelectionChanged(object sender, SelectionChangedEventArgs e)
            => ShowDetail(Selected);

        private void ShowDetail(LlmExchange ex)
        {
            bool has = ex != null;
            DetailPanel.Visibility = has ? Visibility.Visible : Visibility.Collapsed;
            NoSelectionHint.Visibility = has ? Visibility.Collapsed : Visibility.Visible;
            if (ex == null) return;

            DetailHeader.Text = $"{ex.TimeText}  ·  {ex.Model}  ·  {ex.StatusLabel}";
            SentBox.Text = ex.SentText;
            ReturnedBox.Text = ex.ReturnedText;
        }

        private void Refresh_Click(object sender, RoutedEventArgs e) => LoadList();

        private void AllBooksCheck_Click(object sender, RoutedEventArgs e) => LoadList();

        private void ClearAll_Click(object sender, RoutedEventArgs e)
        {
            // Only an OK answer continues; Cancel or closing the dialog leaves the records
            // untouched.
            if (ThemedMessageBox.Show(Loc.T("确定清空全部 AI 收发记录？此操作不可恢复。"), Loc.T("清空全部"),
                MessageBoxButton.OKCancel, MessageBoxImage.Warning) != MessageBoxResult.OK)
                return;
            _db.ClearLlmExchanges();
            LoadList();
        }

        private void DeleteOne_Click(object sender, RoutedEventArgs e)
        {
            var ex = Selected;
            if (ex == null) return;
            // Deletes by Id, then reloads, so the selection moves back to the newest entry.
            _db.DeleteLlmExchange(ex.Id);
            LoadList();
        }

        private void CopySent_Click(object sender, RoutedEventArgs e) => Copy(Selected?.SentText);
        private void CopyReturned_Click(object sender, RoutedEventArgs e) => Copy(Selected?.ReturnedText);

        private static void Copy(string text)
        {
            // Null arrives when nothing is selected (through Selected?.), and empty text is
            // skipped too, so the clipboard is not overwritten with nothing.
            if (string.IsNullOrEmpty(text)) return;
            ClipboardHelper.TrySetText(text);
        }
    }
}
