/*
 * Holds the view-model rows behind the course panel. NoteRow is a read-only display wrapper over a
 * ReadingNote. ChapterRow keeps one chapter's page range, read count, mind-map text, generation
 * flag and content-change/OCR state, and re-raises PropertyChanged for every derived label
 * whenever one of these inputs changes. SavedCardRow wraps a SavedCard and its follow-up replies,
 * which it joins into one markdown thread for table detection. FollowUpRow can start as an empty
 * shell whose Body is filled in later. Callers push state in through SetReadPages, IsGenerating,
 * MindmapMarkdown, SetPageChanges and PendingOcr; none of the rows computes that state itself.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;

namespace PdfAnnotator.Learning
{
    /// <summary>
    /// 记录区的一条记录：划线摘录 + 对它的想法。
    /// 轻记录和白板卡片是两种数据，但课程只需要一份统一视图 ——
    /// 详情、时间线、GOTO 都该对所有记录一视同仁（见 Coursework-Features.md）。
    /// </summary>
    public sealed class NoteRow
    {
        public NoteRow(ReadingNote n) { Source = n; }
        public ReadingNote Source { get; }

        /// <summary>
        /// Quotes longer than 140 characters are cut to their first 140 characters plus "…", so a
        /// 200-character quote shows 141 characters. A quote of exactly 140 is shown unchanged.
        /// </summary>
        public string QuoteShort => Source.QuoteOrLabel.Length > 140
            ? Source.QuoteOrLabel.Substring(0, 140) + "…" : Source.QuoteOrLabel;

        public string Note => Source.Note;
        public Visibility NoteVisibility =>
            string.IsNullOrWhiteSpace(Source.Note) ? Visibility.Collapsed : Visibility.Visible;

        /// <summary>
        /// Pages are stored zero-based and shown one-based, so Page 0 reads as page 1.
        /// </summary>
        public string Meta => PdfAnnotator.Localization.Loc.F("第 {0} 页 · {1}", Source.Page + 1, PdfAnnotator.Notes.NoteEditor.FormatDate(Source.CreatedAt));
    }

    /// <summary>
    /// 目录里的一章，附带它的读书进度与思维导图。
    /// 记成一个对象而不是散在三个数组里：进度、导图、预生成状态都是「这一章的」，
    /// 散开就得靠下标对齐，一章增删就会串。
    /// </summary>
    public sealed class ChapterRow : INotifyPropertyChanged
    {
        private string? _mindmapMarkdown;
        private int _readPages;
        private bool _isGenerating;

        public ChapterRow(string title, int startPage, int endPage, double yFraction)
        {
            Title      = title;
            StartPage  = startPage;
            EndPage    = endPage;
            YFraction  = yFraction;
        }

        public string Title     { get; }
        public int    StartPage { get; }
        public int    EndPage   { get; }

        /// <summary>章首在滚动区里的相对位置。</summary>
        public double YFraction { get; }

        /// <summary>空 = 还没生成或生成失败 —— 两者在进度面板上都显示「生成导图」。</summary>
        public string? MindmapMarkdown
        {
            get => _mindmapMarkdown;
            set
            {
                // There is no equality check here, so every assignment notifies, even with the
                // same text. The list covers each member that reads HasMindmap.
                _mindmapMarkdown = value;
                OnChanged(nameof(MindmapMarkdown));
                OnChanged(nameof(HasMindmap));
                OnChanged(nameof(SubLabel));
                OnChanged(nameof(ButtonLabel));
                OnChanged(nameof(ButtonHint));
                OnChanged(nameof(MergeVisibility));
                OnChanged(nameof(CanGrow));
            }
        }

        /// <summary>
        /// Markdown that is only whitespace counts as having no mind map, the same as null.
        /// </summary>
        public bool HasMindmap => !string.IsNullOrWhiteSpace(_mindmapMarkdown);

        /// <summary>本身只有一页的章：写「第 3 页」而不是「第 3–3 页」。</summary>
        private string PagesLabel => StartPage == EndPage
            ? PdfAnnotator.Localization.Loc.F("第 {0} 页", StartPage + 1)
            : PdfAnnotator.Localization.Loc.F("第 {0}–{1} 页", StartPage + 1, EndPage + 1);

        /// <summary>
        /// 面板上第二行小字：页码范围在前，状态在后。
        /// </summary>
        public string SubLabel => PagesLabel + " · " + ProgressLabel +
                                  (HasMindmap ? PdfAnnotator.Localization.Loc.T(" · 已生成导图") : "");

        public int ReadPages { get => _readPages; }

        /// <summary>
        /// The page range is inclusive, so pages 10..14 give 5. A range where EndPage is below
        /// StartPage clamps to 1, which keeps the division below from dividing by zero. Progress is
        /// then ReadPages/TotalPages capped at 1.0: 3 of 5 gives 0.6 (not done), 4 of 5 gives 0.8
        /// (done at the 0.8 threshold).
        /// </summary>
        public int TotalPages => Math.Max(1, EndPage - StartPage + 1);

        /// <summary>0..1，已读页数占本章页数的比例。</summary>
        public double Progress => Math.Min(1.0, (double)_readPages / TotalPages);

        /// <summary>≥80% 算读完（TOCProgress）。</summary>
        public bool IsDone => Progress >= 0.8;

        /// <summary>
        /// Generating affects CanGrow and MapStatusText, so it goes through OnProgressChanged
        /// instead of notifying only itself.
        /// </summary>
        public bool IsGenerating
        {
            get => _isGenerating;
            set
            {
                // Returning early on an unchanged value avoids a burst of redundant notifications
                // to bound views.
                if (_isGenerating == value) return;
                _isGenerating = value;
                OnProgressChanged();
            }
        }

        /// <summary>
        /// 读完了、又没长导图、也不在生成中：这一章挂一枚「可生长」标记 ——
        /// 不等人问才做，读完就准备好（生长期预生成）。
        /// </summary>
        public bool CanGrow => IsDone && !HasMindmap && !_isGenerating;

        /// <summary>「读到哪了」的状态词：没读 / 已读 N% / 读完了。</summary>
        private string ProgressLabel => !IsDone
            ? (_readPages == 0 ? PdfAnnotator.Localization.Loc.T("未读") : PdfAnnotator.Localization.Loc.F("已读 {0}%", (int)Math.Round(Progress * 100)))
            : PdfAnnotator.Localization.Loc.T("读完了");

        /// <summary>导图小卡片上的状态行。</summary>
        public string MapStatusText =>
            _isGenerating ? PdfAnnotator.Localization.Loc.T("正在长出分支…") : PagesLabel + " · " + ProgressLabel;

        /// <summary>
        /// 读到了第几页 —— 由调用方扫滚动区得出后置入。
        /// </summary>
        public void SetReadPages(int n)
        {
            // The count is stored as given without clamping. A value above TotalPages still yields
            // Progress 1.0 because of the cap.
            if (_readPages == n) return;
            _readPages = n;
            OnProgressChanged();
        }

        /// <summary>进度、导图变化时，连带重发所有显示它的派生属性 —— 各算各的容易漏一个。</summary>
        private void OnProgressChanged()
        {
            // These are all the members computed from _readPages or _isGenerating. A new derived
            // member that reads either field needs to be added here, or its binding goes stale.
            OnChanged(nameof(ReadPages));
            OnChanged(nameof(Progress));
            OnChanged(nameof(IsDone));
            OnChanged(nameof(IsGenerating));
            OnChanged(nameof(CanGrow));
            OnChanged(nameof(SubLabel));
            OnChanged(nameof(MapStatusText));
        }

        // ── 学习后文档有变化：本章提示「这章可以再读一遍了」（求真·学习后文档有变化.md）──

        /// <summary>null = 这一章没有内容变化。</summary>
        public string? ChangeSummary { get; private set; }

        /// <summary>
        /// Only null means no change. An empty summary string still counts as a change and shows
        /// the change banner.
        /// </summary>
        public bool HasPageChanges => ChangeSummary != null;

        /// <summary>章变了的页。空集 = 没抽出变化（说不清具体哪页）。</summary>
        public IReadOnlyList<int> ChangedPages { get; private set; } = Array.Empty<int>();

        public void SetPageChanges(string? summary, IReadOnlyList<int> pages)
        {
            // A null pages list is replaced by an empty array, so ChangedPages is never null for
            // readers.
            ChangeSummary = summary;
            ChangedPages = pages ?? Array.Empty<int>();
            // Clearing the summary also resets the pending OCR count to "ready". The field is
            // written directly, bypassing the PendingOcr setter, which is why the OCR-dependent
            // members are notified explicitly below.
            if (summary == null) _pendingOcr = 0;
            OnChanged(nameof(ChangeSummary));
            OnChanged(nameof(HasPageChanges));
            OnChanged(nameof(ChangeVisibility));
            OnChanged(nameof(PendingOcr));
            OnChanged(nameof(CanUpdate));
            OnChanged(nameof(PendingText));
            OnChanged(nameof(PendingVisibility));
        }

        /// <summary>
        /// Starts at 0, meaning nothing is pending. A caller that wants the "checking" text sets -1
        /// after SetPageChanges.
        /// </summary>
        private int _pendingOcr;

        /// <summary>-1 = 还在检查；0 = 可以更新；其余为还在等待识别的页数。</summary>
        public int PendingOcr
        {
            get => _pendingOcr;
            set
            {
                // Each member derived from the count is re-raised together so the button state and
                // the waiting text change at once.
                if (_pendingOcr == value) return;
                _pendingOcr = value;
                OnChanged(nameof(PendingOcr));
                OnChanged(nameof(CanUpdate));
                OnChanged(nameof(PendingText));
                OnChanged(nameof(PendingVisibility));
            }
        }

        /// <summary>
        /// Only exactly 0 allows an update. -1 (still checking) and any positive count both block
        /// it. HasPageChanges is not checked here.
        /// </summary>
        public bool CanUpdate => _pendingOcr == 0;

        /// <summary>
        /// Negative values show the checking text and positive values show the count, e.g. 3 gives
        /// the wait-for-3-pages text. At 0 the text would read zero pages, but PendingVisibility
        /// hides it then.
        /// </summary>
        public string PendingText =>
            _pendingOcr < 0 ? PdfAnnotator.Localization.Loc.T("正在检查哪些页需要文字识别…")
                            : PdfAnnotator.Localization.Loc.F("等待识别 {0} 页后才能更新", _pendingOcr);

        public Visibility ChangeVisibility => HasPageChanges ? Visibility.Visible : Visibility.Collapsed;
        /// <summary>
        /// Shown only while a change exists and OCR is not ready. With a summary set and PendingOcr
        /// at 3 it is visible; at 0 it collapses.
        /// </summary>
        public Visibility PendingVisibility =>
            HasPageChanges && _pendingOcr != 0 ? Visibility.Visible : Visibility.Collapsed;

        /// <summary>
        /// Depends on HasMindmap alone, so the MindmapMarkdown setter is the one that re-raises it.
        /// </summary>
        public Visibility MergeVisibility =>
            HasMindmap ? Visibility.Visible : Visibility.Collapsed;

        /// <summary>没导图时按钮点下去是生成；有了是在全书导图里看本章。</summary>
        public string ButtonLabel => HasMindmap ? PdfAnnotator.Localization.Loc.T("思维导图") : PdfAnnotator.Localization.Loc.T("生成导图");

        /// <summary>悬停说明 —— 和按钮行为保持一致。</summary>
        public string ButtonHint => HasMindmap
            ? PdfAnnotator.Localization.Loc.T("在全书导图里看本章（右键节点可重新生成、编辑）")
            : PdfAnnotator.Localization.Loc.T("把本章文字发给 AI 生成思维导图，长在全书导图上");

        public event PropertyChangedEventHandler? PropertyChanged;
        /// <summary>
        /// A shared helper raises PropertyChanged for one member name; it does nothing when no
        /// handler is attached.
        /// </summary>
        private void OnChanged(string n) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
    }

    /// <summary>
    /// 复习卡里一条保存过的回答（文档 §2-d「重练一次不必从零再看」），
    /// 带着收藏星。
    /// 正文 = 用户划的那句摘抄（UserContent）+ AI 的解释（Body）两段合在一起看。
    /// </summary>
    public sealed class SavedCardRow : INotifyPropertyChanged
    {
        private readonly SavedCard _model;

        /// <summary>
        /// Replies are optional; when given, each is wrapped in a FollowUpRow in the order
        /// enumerated.
        /// </summary>
        public SavedCardRow(SavedCard model,
            System.Collections.Generic.IEnumerable<SavedCard>? replies = null)
        {
            _model = model;
            if (replies != null)
                foreach (var r in replies)
                    Replies.Add(new FollowUpRow(r));
        }

        /// <summary>卡片下的追问列表（薄记录）。</summary>
        public ObservableCollection<FollowUpRow> Replies { get; } = new();

        public SavedCard Model => _model;

        public long Id => _model.Id;
        /// <summary>这条回答来自哪本书 / 第几页。</summary>
        public string SourceLabel => _model.SourceLabel;
        /// <summary>AI 的回答原文（不含收藏标记）。</summary>
        public string Body => _model.Body;
        /// <summary>用户划的那句摘抄。没有就是空。</summary>
        public string UserContent => _model.UserContent;

        /// <summary>
        /// A default CreatedAt yields an empty string, and Meta then drops the date part. Otherwise
        /// the format is month-day hour:minute.
        /// </summary>
        public string TimeText => _model.CreatedAt == default
            ? "" : _model.CreatedAt.ToString("MM-dd HH:mm");

        public int Page => _model.Page;
        public DateTime CreatedAt => _model.CreatedAt;

        /// <summary>一行说完：第几页，哪天。</summary>
        public string Meta => string.IsNullOrEmpty(TimeText)
            ? PdfAnnotator.Localization.Loc.F("第 {0} 页", Page + 1)
            : PdfAnnotator.Localization.Loc.F("第 {0} 页 · {1}", Page + 1, TimeText);

        /// <summary>「我问的那句问题」。</summary>
        public string QuestionText => _model.Question?.Trim() ?? string.Empty;
        /// <summary>
        /// The question is trimmed, and null becomes empty, so an all-whitespace question counts as
        /// no question.
        /// </summary>
        public bool HasQuestion => QuestionText.Length > 0;

        private bool _isAskOpen;
        public bool IsAskOpen
        {
            get => _isAskOpen;
            set
            {
                if (_isAskOpen == value) return;
                _isAskOpen = value;
                OnChanged(nameof(IsAskOpen));
            }
        }

        /// <summary>追问请求飞着：点「发送」立刻转圈，回来再还原。</summary>
        private bool _isBusy;
        public bool IsBusy
        {
            get => _isBusy;
            set
            {
                if (_isBusy == value) return;
                _isBusy = value;
                OnChanged(nameof(IsBusy));
                OnChanged(nameof(IsNotBusy));
            }
        }
        public bool IsNotBusy => !_isBusy;

        /// <summary>讨论线 —— 主回答 + 所有追问拼成一条完整 markdown，给表格面板用。</summary>
        public string ThreadMarkdown
        {
            get
            {
                // With no replies, the body is returned as is, without building a string.
                if (Replies.Count == 0) return _model.Body;
                var sb = new System.Text.StringBuilder(_model.Body);
                foreach (var r in Replies)
                {
                    // Replies with a blank body are skipped, e.g. a shell whose streamed answer
                    // has not arrived yet.
                    if (string.IsNullOrWhiteSpace(r.Body)) continue;
                    sb.Append(PdfAnnotator.Localization.Loc.T("\n\n---\n\n**追问：**"))
                      .Append(r.Question)
                      .Append("\n\n")
                      .Append(r.Body);
                }
                // The thread is rebuilt on every read. HasMultipleTables re-extracts tables from
                // it each time, and nothing listens to Replies or reply Body changes, so the
                // caller invokes RefreshTables after a reply grows.
                return sb.ToString();
            }
        }

        /// <summary>讨论线里是不是真有 ≥ 2 个表格 —— 决定要不要给这张卡片挂「表格」按鈕。</summary>
        public bool HasMultipleTables =>
            MarkdownRenderer.ExtractTables(ThreadMarkdown).Count > 1;

        /// <summary>回答又长出了一段（追问）：通知表格状态需要重算。</summary>
        public void RefreshTables() => OnChanged(nameof(HasMultipleTables));

        /// <summary>收藏（薄记录）。</summary>
        public bool IsFavorite
        {
            get => _model.Favorite;
            set
            {
                // Writes straight into the model with no equality check. Persisting the model is
                // left to the caller.
                _model.Favorite = value;
                OnChanged(nameof(IsFavorite));
                OnChanged(nameof(FavoriteLabel));
                OnChanged(nameof(FavoriteFill));
            }
        }

        /// <summary>
        /// The star fill below creates a new amber brush on every read while the card is favorited,
        /// and uses the shared transparent brush otherwise.
        /// </summary>
        public string FavoriteLabel => _model.Favorite
            ? PdfAnnotator.Localization.Loc.T("已收藏")
            : PdfAnnotator.Localization.Loc.T("收藏");

        /// <summary>星标实心 / 空心。</summary>
        public System.Windows.Media.Brush FavoriteFill => _model.Favorite
            ? new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(245, 179, 1))
            : System.Windows.Media.Brushes.Transparent;

        public event PropertyChangedEventHandler? PropertyChanged;
        private void OnChanged(string n) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
    }

    /// <summary>
    /// 卡片下的一次追问：问 + 答。
    /// 薄 VM —— 只包 SavedCard。
    /// Body 暴露为可写 INPC 属性：先建空壳、后流填。
    /// </summary>
    public sealed class FollowUpRow : INotifyPropertyChanged
    {
        /// <summary>DB 主键。新建空壳时为 0。</summary>
        public long Id { get; set; }
        public string Question { get; }

        private string _body;
        public string Body
        {
            get => _body;
            set
            {
                // Streaming can set Body many times; identical values are ignored so the view
                // updates only on real change.
                if (_body == value) return;
                _body = value;
                OnChanged(nameof(Body));
            }
        }

        public FollowUpRow(SavedCard model)
        {
            // The reply's question is taken from the model's UserContent, not its Question field,
            // and the model's Id is copied.
            Id = model.Id;
            Question = model.UserContent ?? string.Empty;
            _body = model.Body;
        }

        /// <summary>新建空壳（等流式填 Body 再落库）。</summary>
        public FollowUpRow(string question)
        {
            // Id stays 0 until the caller assigns the key after saving.
            Question = question;
            _body = string.Empty;
        }

        public event PropertyChangedEventHandler? PropertyChanged;
        private void OnChanged(string n) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
    }
}
