/*
 * Shows a small overlay for writing or viewing one ReadingNote. Open fills the title, the page and
 * date line, the quote and the current text, then fades the overlay in and puts the caret at the
 * end of the input box. Save and Delete copy the current note and close the editor before raising
 * Saved or DeleteRequested, so handlers run after the editor is already closed. Ctrl+Enter and Esc
 * are caught in the box's preview key handler.
 */
using System;
using PdfAnnotator.Localization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using PdfAnnotator.Learning;

namespace PdfAnnotator.Notes
{
    /// <summary>
    /// 写/看一条想法的小浮层：引用原文 + 输入框，Ctrl+Enter 保存，Esc 关闭。
    /// </summary>
    public partial class NoteEditor : UserControl
    {
        ReadingNote? _note;
        /// <summary>
        /// Kept from Open so Save can tell handlers whether the note was newly created.
        /// </summary>
        bool _isNew;

        public event Action<ReadingNote, string, bool>? Saved;        // 笔记、新写的文字、是否新建
        public event Action<ReadingNote>? DeleteRequested;
        public event EventHandler? Closed;

        public NoteEditor()
        {
            InitializeComponent();
        }

        public bool IsOpen => Visibility == Visibility.Visible;
        public ReadingNote? CurrentNote => _note;

        public void Open(ReadingNote note, bool isNew)
        {
            _note = note;
            _isNew = isNew;
            TitleText.Text = isNew ? Loc.T("写想法") : Loc.T("我的想法");
            // Pages are stored zero-based and shown one-based, so page 0 displays as 第 1 页; only
            // existing notes show their creation date.
            MetaText.Text = isNew
                ? Loc.F("第 {0} 页", note.Page + 1)
                : Loc.F("第 {0} 页 · {1}", note.Page + 1, FormatDate(note.CreatedAt));
            QuoteText.Text = note.QuoteOrLabel;
            NoteBox.Text = note.Note;
            DeleteButton.Visibility = isNew ? Visibility.Collapsed : Visibility.Visible;

            Visibility = Visibility.Visible;
            // The base opacity starts at 0 so the fade always begins from fully transparent, even
            // when reopening.
            Opacity = 0;
            BeginAnimation(UIElement.OpacityProperty,
                new DoubleAnimation(0, 1, DesignTokens.MotionFast));

            // Focus is deferred at Input priority so it runs after the control has become visible.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                NoteBox.Focus();
                NoteBox.CaretIndex = NoteBox.Text.Length;
            }), System.Windows.Threading.DispatcherPriority.Input);
        }

        public void Close()
        {
            if (!IsOpen) return;
            // Passing null removes the running fade animation from opacity.
            BeginAnimation(UIElement.OpacityProperty, null);
            Visibility = Visibility.Collapsed;
            // Because _note is cleared here, callers that still need the note must copy it before
            // calling Close.
            _note = null;
            Closed?.Invoke(this, EventArgs.Empty);
        }

        internal static string FormatDate(DateTime t)
        {
            // Both format patterns go through Loc.T. A date in the current year shows only month
            // and day; any other year also shows the year.
            if (t.Year != DateTime.Now.Year) return t.ToString(Loc.T("yyyy年M月d日"), Loc.Culture);
            return t.ToString(Loc.T("M月d日"), Loc.Culture);
        }

        void Save()
        {
            if (_note is null) return;
            // Both values are copied first because Close clears _note, while the Saved event still
            // needs them.
            var note = _note;
            var isNew = _isNew;
            var text = NoteBox.Text.Trim();
            Close();
            Saved?.Invoke(note, text, isNew);
        }

        private void Save_Click(object sender, RoutedEventArgs e) => Save();

        private void Delete_Click(object sender, RoutedEventArgs e)
        {
            if (_note is null) return;
            var note = _note;
            Close();
            DeleteRequested?.Invoke(note);
        }

        private void Close_Click(object sender, RoutedEventArgs e) => Close();

        private void NoteBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Modifiers must equal Control exactly, so Enter alone or Ctrl+Shift+Enter does not
            // save.
            if (e.Key == Key.Enter && Keyboard.Modifiers == ModifierKeys.Control)
            {
                Save();
                e.Handled = true;
            }
            else if (e.Key == Key.Escape)
            {
                Close();
                e.Handled = true;
            }
        }
    }
}
