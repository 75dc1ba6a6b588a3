/*
 * Stores per-document reading notes and reading time in the learning database and connects them to
 * the page marks layer, the note editor overlay and the learning panel. Notes are loaded on a pool
 * thread by file hash and applied only if that hash is still current, and every save, delete or
 * undo reloads the whole set. A dispatcher timer credits reading time only while the window is
 * active, showing pages and recently used. NormalizeQuote turns multi-line selected text into a
 * single-line quote.
 */
using PdfAnnotator.Annotations;
using PdfAnnotator.Controls;
using PdfAnnotator.Learning;
using PdfAnnotator.Localization;
using PdfAnnotator.Notes;
using PdfAnnotator.Reading;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Brushes = System.Windows.Media.Brushes;
using Button = System.Windows.Controls.Button;

namespace PdfAnnotator
{
    public partial class MainWindow
    {
        #region 笔记

        /// <summary>笔记交互接线：右键页面加划线，点 PDF 里的 T 编辑，想法列表里点一条跳转并编辑</summary>
        private void InitNotes()
        {
            // Pages without notes get an empty array, so the layer never receives null.
            NoteMarksLayer.Provider = p => _notesByPage.TryGetValue(p, out var v) ? v : Array.Empty<ReadingNote>();
            NoteMarksLayer.NoteClicked += (note, _) => NoteEditorOverlay.Open(note, false);
            NoteEditorOverlay.Saved += NoteEditor_Saved;
            NoteEditorOverlay.DeleteRequested += DeleteNoteWithUndo;
            // 浮层全部收起后把焦点还给窗口，否则之前的详情弹层刚关，Esc 还绑在它上面就关不了主窗口
            NoteEditorOverlay.Closed += (_, _) => Keyboard.Focus(this);
            LearningPanel.NoteActivated += ScrollToNote;
            LearningPanel.NoteEditRequested += note => { ScrollToNote(note); NoteEditorOverlay.Open(note, false); };
            LearningPanel.NoteDeleteRequested += DeleteNoteWithUndo;

            // 记录用户输入时间
            PreviewMouseMove += (_, e) =>
            {
                var pos = e.GetPosition(this);
                // Moves under 3 units from the last recorded position are ignored, so a jittering
                // mouse does not keep the reading timer counting.
                if (_lastInputMousePos is Point last && (pos - last).Length < 3) return;
                _lastInputMousePos = pos;
                _lastUserInput = DateTime.UtcNow;
            };
            PreviewMouseWheel += (_, _) => _lastUserInput = DateTime.UtcNow;
            PreviewKeyDown += (_, _) => _lastUserInput = DateTime.UtcNow;

            // Each tick credits ReadingTickSeconds, so the interval and the time added per tick
            // stay equal.
            _readingTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(ReadingTickSeconds) };
            _readingTimer.Tick += ReadingTimer_Tick;
            _readingTimer.Start();
        }

        private void ReloadNotes()
        {
            string hash = _currentFileHash;
            // With no document hash there is nothing to query; the view is cleared and the panel
            // gets no stats.
            if (string.IsNullOrEmpty(hash)) { ApplyNotes(new List<ReadingNote>(), null); return; }
            // FromCurrentSynchronizationContext captures the caller's context, so this must be
            // called on the UI thread for ApplyNotes to run there.
            Task.Run(() =>
            {
                var db = GetLearningDb();
                return (db.GetReadingNotes(hash), db.GetReadingStats(hash, 3));
            }).ContinueWith(t =>
            {
                if (hash != _currentFileHash) return;   // 切文档更快时丢弃这次的结果
                ApplyNotes(t.Result.Item1, t.Result.Item2);
            }, TaskScheduler.FromCurrentSynchronizationContext());
        }

        private void ApplyNotes(List<ReadingNote> notes, ReadingStats? stats)
        {
            _notes = notes;
            // Grouped by page index for the marks layer provider; within a page, notes keep the
            // database order.
            _notesByPage = notes.GroupBy(n => n.Page).ToDictionary(g => g.Key, g => g.ToList());
            NoteMarksLayer.RefreshAll();
            LearningPanel.SetReadingData(string.IsNullOrEmpty(_currentFileHash) ? null : stats, notes);
        }

        /// <summary>选区里有文字时写文字笔记（划线），否则是区域框选的写想法</summary>
        private void WriteNoteFromSelection()
        {
            // An answer image means the selection came from a region box, so the note carries that
            // single rectangle and no quote.
            if (_selAnswerImage != null)
            {
                if (_regionNotePdfRect is not Rect rect || string.IsNullOrEmpty(_currentFileHash)) return;
                var note = new ReadingNote
                {
                    BookHash = _currentFileHash, Page = _regionNotePage,
                    Rects = new List<Rect> { rect }, CreatedAt = DateTime.Now,
                };
                HideAiExplainButton(false);
                NoteEditorOverlay.Open(note, true);
                return;
            }
            var cur = _selection.Current;
            string text = NormalizeQuote(cur?.Text ?? string.Empty);
            // A selection that normalizes to an empty string creates no note.
            if (cur == null || text.Length == 0 || string.IsNullOrEmpty(_currentFileHash)) return;
            var n = new ReadingNote
            {
                BookHash = _currentFileHash, Page = cur.PageIndex, Quote = text,
                Rects = cur.LineRects.ToList(), CreatedAt = DateTime.Now,
            };
            HideSelectionToolbar();
            NoteEditorOverlay.Open(n, true);
        }

        private void NoteEditor_Saved(ReadingNote note, string text, bool isNew)
        {
            try
            {
                var db = GetLearningDb();
                // A new note is written only here with the editor text; an existing note is
                // updated only when its text actually changed.
                if (isNew)
                {
                    note.Note = text;
                    db.AddReadingNote(note);
                    ClearCurrentTextSelection();
                }
                else if (text != note.Note)
                {
                    db.UpdateReadingNoteText(note.Id, text);
                    note.Note = text;
                }
            }
            catch (Exception ex)
            {
                WriteLog($"[想法] 保存失败: {ex.Message}");
                Toast.Warning(Loc.T("想法保存失败"));
            }
            // Reloads even after a failed save, so the view shows what the database holds.
            ReloadNotes();
        }

        private void DeleteNoteWithUndo(ReadingNote note)
        {
            // On a failed delete the method returns early, with no reload and no undo toast.
            try { GetLearningDb().DeleteReadingNote(note.Id); }
            catch (Exception ex) { WriteLog($"[想法] 删除失败: {ex.Message}"); return; }
            ReloadNotes();
            Toast.Show(Loc.T("已删除这条想法"), ToastKind.Info, Loc.T("撤销"), () =>
            {
                // Undo re-adds the same note object that was deleted.
                try { GetLearningDb().AddReadingNote(note); } catch (Exception ex) { WriteLog($"[想法] 撤销删除失败: {ex.Message}"); }
                ReloadNotes();
            });
        }

        private void ScrollToNote(ReadingNote note)
        {
            // Notes whose page index is outside the open document are ignored.
            if (note.Page < 0 || note.Page >= _pages.Count) return;
            double offset = 0;
            PdfPageViewModel pvm = _pages[note.Page];
            if (note.Rects.Count > 0 && pvm.PageHeight > 0)
            {
                var r = PageGeometry.PdfRectToDisplay(pvm, note.Rects[0]);
                // Offset is a fraction of page height placing the note 80 units below the view
                // top: top 380 on a 1000-high page gives 0.3; top 50 gives a negative value,
                // clamped to 0.
                offset = Math.Clamp((r.Top - 80) / pvm.PageHeight, 0, 1);
            }
            ScrollToPageWithOffset(note.Page, offset);
        }

        private void ClearCurrentTextSelection() => ClearTextSelection();

        /// <summary>把选中文字还原成原句：去掉换行，连字符断词合并，西文行之间补空格</summary>
        internal static string NormalizeQuote(string text)
        {
            // Lines are trimmed, and empty lines or lines holding one ASCII letter or digit, such
            // as a lone "7", are dropped.
            var lines = text.Replace("\r", "")
                            .Split('\n')
                            .Select(l => l.Trim())
                            .Where(l => l.Length > 0 && !(l.Length == 1 && char.IsAsciiLetterOrDigit(l[0])))
                            .ToList();
            var sb = new StringBuilder();
            foreach (string line in lines)
            {
                if (sb.Length > 0)
                {
                    char prev = sb[^1];
                    char next = line[0];
                    // "infor-" followed by "mation" becomes "information"; otherwise, when both
                    // characters lie below U+2E80, where the CJK ranges begin, a space is added,
                    // so "hello" and "world" give "hello world" while CJK lines join directly.
                    if (prev == '-' && char.IsAsciiLetterLower(next))
                        sb.Length--;
                    else if (prev < 0x2E80 && next < 0x2E80)
                        sb.Append(' ');
                }
                sb.Append(line);
            }
            return sb.ToString();
        }

        /// <summary>创建无边框无背景的文字按钮 ControlTemplate</summary>
        private static ControlTemplate CreateFlatTextButtonTemplate()
        {
            // IsMouseOverProperty and ForegroundProperty resolve through the window's base classes
            // and are the same dependency properties Button uses.
            var template = new ControlTemplate(typeof(Button));
            var borderFactory = new FrameworkElementFactory(typeof(Border));
            borderFactory.SetValue(Border.BackgroundProperty, Brushes.Transparent);
            var contentFactory = new FrameworkElementFactory(typeof(ContentPresenter));
            contentFactory.SetValue(ContentPresenter.VerticalAlignmentProperty, VerticalAlignment.Center);
            borderFactory.AppendChild(contentFactory);
            template.VisualTree = borderFactory;
            var trigger = new Trigger
            {
                Property = IsMouseOverProperty,
                Value = true
            };
            // On hover the foreground follows the TextColor resource, which is looked up
            // dynamically so a theme change applies.
            trigger.Setters.Add(new Setter(ForegroundProperty, new System.Windows.DynamicResourceExtension("TextColor")));
            template.Triggers.Add(trigger);
            return template;
        }

        #endregion

        #region 阅读时长

        private void ReadingTimer_Tick(object? sender, EventArgs e)
        {
            string hash = _currentFileHash;
            // No time is credited while there is no document, the window is inactive or minimized,
            // the page manager is shown, or input is older than ReadingIdleLimit.
            if (string.IsNullOrEmpty(hash) || _pages.Count == 0) return;
            if (!IsActive || WindowState == WindowState.Minimized) return;
            if (PageManager.Visibility == Visibility.Visible) return; // 在整理页面，不算阅读
            if (DateTime.UtcNow - _lastUserInput > ReadingIdleLimit) return; // 长时间没有操作就不计时
            // The page and panel state are read on the UI thread before the work moves to a pool
            // thread.
            int page = GetCurrentPageIndexByRealPosition();
            bool refresh = LearningPanel.IsNotebookVisible;
            Task.Run(() =>
            {
                try
                {
                    var db = GetLearningDb();
                    db.AddReadingTime(hash, page, ReadingTickSeconds);
                    // Fresh stats are fetched only when the notebook is visible; a database error
                    // is logged and yields null.
                    return refresh ? db.GetReadingStats(hash, 3) : null;
                }
                catch (Exception ex) { Logger.Log("[阅读记录] 写入失败: " + ex.Message); return null; }
            }).ContinueWith(t =>
            {
                // Results are applied only if the same document is still open, and the tick notice
                // waits until the panel has been initialized.
                if (t.Result != null && hash == _currentFileHash) LearningPanel.SetReadingStats(t.Result);
                if (_learningPanelInited && hash == _currentFileHash) LearningPanel.OnReadingTick();
            }, TaskScheduler.FromCurrentSynchronizationContext());
        }

        #endregion
    }
}
