/*
 * Wraps saved cards, reading notes and chapters as bindable rows for the reading-summary and
 * chapter panels. SavedCardRow mirrors a SavedCard and keeps its follow-up replies as FollowUpRow
 * items, folding them into one Markdown thread for table counting. NoteRow is a read-only
 * projection of a ReadingNote. ChapterRow tracks page progress, mind-map state, page changes and
 * pending text recognition. Every derived property is recomputed on read, so each setter raises
 * change notifications for all the properties that depend on it.
 */
using System.Collections.ObjectModel;
using System.Windows;
using PdfAnnotator.Model;
using PdfAnnotator.Localization;
using PdfAnnotator.Notes;
using PdfAnnotator.Views;

namespace PdfAnnotator.Learning;

/// <summary>左栏阅读摘要的内容板：文章段落，每段下面接它归在文章之下的阅读卡和发问输入框</summary>
public sealed class SavedCardRow : System.ComponentModel.INotifyPropertyChanged
{
    readonly SavedCard _model;
    /// <summary>
    /// Each saved reply becomes a FollowUpRow in the order given; a null sequence leaves Replies
    /// empty.
    /// </summary>
    public SavedCardRow(SavedCard model, IEnumerable<SavedCard>? replies = null)
    {
        _model = model;
        if (replies != null)
            foreach (var r in replies) Replies.Add(new FollowUpRow(r));
    }
    /// <summary>背后的卡片（删除 / 复制要用它的 Id）</summary>
    public SavedCard Model => _model;
    public long Id => _model.Id;
    public string SourceLabel => _model.SourceLabel;
    /// <summary>顶部来源标签里的第 N 页，与正文同位置的页码随这头一起去掉 = 阅读页里读薄一向的样子</summary>
    public string SourceCaption => SourceLabel.StartsWith(Loc.F("第 {0} 页", Page + 1)) ? "" : SourceLabel;
    public string Body => _model.Body;
    /// <summary>用户原始问题 / 划线（贴图配文等自动卡为空）——阅读摘要里
    /// 这张卡下方的用户块直接用，省一次去书架卡拿同一句话再拼一份</summary>
    public string UserContent => _model.UserContent;
    /// <summary>生成时间，卡片底栏右端用；老卡没盖过时间就不显示（不编造）</summary>
    public string TimeText => _model.CreatedAt == DateTime.MinValue ? "" : _model.CreatedAt.ToString("MM-dd HH:mm");
    /// <summary>所属页，给展开后的整屏/剪藏头部用</summary>
    public int Page => _model.Page;
    public DateTime CreatedAt => _model.CreatedAt;
    /// <summary>
    /// When TimeText is empty, only the page part is shown, so no dangling separator appears.
    /// </summary>
    public string Meta => string.IsNullOrEmpty(TimeText)
        ? Loc.F("第 {0} 页", Page + 1)
        : Loc.F("第 {0} 页 · {1}", Page + 1, TimeText);
    /// <summary>这张笔记的发问（划线允许为空：整块图 / 一条收藏）——追问卡打开时写进输入框</summary>
    public string QuestionText => _model.Question?.Trim() ?? "";
    public bool HasQuestion => QuestionText.Length > 0;

    /// <summary>这张卡下的追问块；刚发出去还没回复的那条由读薄壳在这里插一个占位块并转圈</summary>
    public ObservableCollection<FollowUpRow> Replies { get; } = new();

    /// <summary>载入（或刚追问）完成后由读薄壳按最新的 Ai 块重算表格格数：
    /// 只影响底栏"N个数据表格"按钮显否，不阻塞正文渲染</summary>
    public void RefreshTables() => OnChanged(nameof(HasMultipleTables));

    bool _isAskOpen;
    public bool IsAskOpen { get => _isAskOpen; set { if (_isAskOpen == value) return; _isAskOpen = value; OnChanged(nameof(IsAskOpen)); } }
    bool _isBusy;
    /// <summary>
    /// IsNotBusy is derived from the same field, so both names are raised together or a binding to
    /// IsNotBusy would go stale.
    /// </summary>
    public bool IsBusy { get => _isBusy; set { if (_isBusy == value) return; _isBusy = value; OnChanged(nameof(IsBusy)); OnChanged(nameof(IsNotBusy)); } }
    public bool IsNotBusy => !_isBusy;
    public string ThreadMarkdown
    {
        get
        {
            // With no replies, the thread is just the card body.
            if (Replies.Count == 0) return _model.Body;
            var sb = new System.Text.StringBuilder(_model.Body);
            foreach (var reply in Replies)
            {
                // Replies with a blank body, such as a placeholder still waiting for its answer,
                // are left out of the thread.
                if (string.IsNullOrWhiteSpace(reply.Body)) continue;
                sb.Append(Loc.T("\n\n---\n\n**追问：**")).Append(reply.Question).Append("\n\n")
                  .Append(reply.Body);
            }
            return sb.ToString();
        }
    }
    /// <summary>
    /// The whole thread is parsed on every read, and nothing raises this when a reply's Body
    /// changes, so RefreshTables must be called after replies settle.
    /// </summary>
    public bool HasMultipleTables => MarkdownRenderer.ExtractTables(ThreadMarkdown).Count > 1;
    public bool IsFavorite
    {
        get => _model.Favorite;
        // The value is written straight into the model with no equality check, and both IsFavorite
        // and FavoriteLabel are always raised.
        set { _model.Favorite = value; OnChanged(nameof(IsFavorite)); OnChanged(nameof(FavoriteLabel)); }
    }
    public string FavoriteLabel => _model.Favorite ? Loc.T("已收藏") : Loc.T("收藏");
    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
    void OnChanged(string n) => PropertyChanged?.Invoke(this, new(n));
}

/// <summary>一张阅读卡下的一条追问块：问题是你发的那句（右对齐、app 绿），回复是正在盖的或已盖好的</summary>
public sealed class FollowUpRow : System.ComponentModel.INotifyPropertyChanged
{
    /// <summary>新发出去、进度块盖着的追问：还没回复，回复位等 Html 落下来赋值</summary>
    public FollowUpRow(string question)
    {
        Question = question;
        // The body starts empty, so ThreadMarkdown skips this reply until Body is assigned.
        _body = "";
    }

    /// <summary>已载入 / 刚盖好的一条：载入例外追问和刚盖好的那条在渲染上没有区别</summary>
    public FollowUpRow(SavedCard model)
    {
        Id = model.Id;
        // The question is taken from the saved card's UserContent, with null treated as empty.
        Question = model.UserContent ?? "";
        _body = model.Body;
    }

    /// <summary>
    /// Rows built from only a question keep the default Id of 0 until a caller sets it.
    /// </summary>
    public long Id { get; set; }
    public string Question { get; }
    string _body;
    public string Body { get => _body; set { if (_body == value) return; _body = value; OnChanged(nameof(Body)); } }

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
    void OnChanged(string n) => PropertyChanged?.Invoke(this, new(n));
}
/// <summary>论文读畅笔记抽屉的一行：一条划线来源（AI 章节"划线笔记"类）</summary>
public sealed class NoteRow
{
    public NoteRow(ReadingNote n) { Source = n; }
    public ReadingNote Source { get; }
    /// <summary>段落摘录（最多 140 字）</summary>
    public string QuoteShort => Source.QuoteOrLabel.Length > 140 ? Source.QuoteOrLabel[..140] + "…" : Source.QuoteOrLabel;
    public string Note => Source.Note;
    /// <summary>发问或摘录/批注没有文字时，整个笔记右下那一格不占位（留给下面独立的AI笔记）</summary>
    public Visibility NoteVisibility => string.IsNullOrWhiteSpace(Source.Note) ? Visibility.Collapsed : Visibility.Visible;
    /// <summary>页码 + 日期（"第 2 页 · 今天 22:30"）放在时间角上面一行，
    /// 不让时间独占一行留白</summary>
    public string Meta => Loc.F("第 {0} 页 · {1}", Source.Page + 1, PdfAnnotator.Notes.NoteEditor.FormatDate(Source.CreatedAt));
}

/// <summary>AI 自动整理一章的一行：三态 = 未读 / 读了一部分 / 读完了</summary>
public sealed class ChapterRow : System.ComponentModel.INotifyPropertyChanged
{
    /// <summary>本章内容有变化的页</summary>
    public IReadOnlyList<int> ChangedPages { get; private set; } = Array.Empty<int>();

    /// <summary>
    /// Page numbers are zero-based; every label adds one when it displays them.
    /// </summary>
    public ChapterRow(string title, int startPage, int endPage, double yFraction)
    {
        Title = title; StartPage = startPage; EndPage = endPage; YFraction = yFraction;
    }
    public string Title { get; }
    public int StartPage { get; }
    public int EndPage { get; }
    /// <summary>在进度条侧区上的比例位置（标尺按这个放节点 / 刻线，和滚动条永远对得上）</summary>
    public double YFraction { get; }

    string? _mindmapMarkdown;
    /// <summary>AI 生成的本章思维导图（空 = 还没生成）</summary>
    public string? MindmapMarkdown { get => _mindmapMarkdown; set { _mindmapMarkdown = value; OnChanged(nameof(MindmapMarkdown)); OnChanged(nameof(HasMindmap)); OnChanged(nameof(SubLabel)); OnChanged(nameof(ButtonLabel)); OnChanged(nameof(ButtonHint)); OnChanged(nameof(MergeVisibility)); OnChanged(nameof(CanGrow)); } }
    public bool HasMindmap => !string.IsNullOrWhiteSpace(_mindmapMarkdown);
    string PagesLabel => StartPage == EndPage ? Loc.F("第 {0} 页", StartPage + 1) : Loc.F("第 {0}–{1} 页", StartPage + 1, EndPage + 1);
    public string SubLabel => PagesLabel + " · " + ProgressLabel + (HasMindmap ? Loc.T(" · 已生成导图") : "");

    /// <summary>已推进页数（进度条分子）。</summary>
    int _readPages;
    public int ReadPages => _readPages;
    /// <summary>
    /// The range is inclusive and never below 1: pages 4 to 7 give 4, and an EndPage before
    /// StartPage gives 1, which avoids division by zero.
    /// </summary>
    public int TotalPages => Math.Max(1, EndPage - StartPage + 1);
    /// <summary>
    /// ReadPages above TotalPages is clamped to full progress.
    /// </summary>
    public double Progress => Math.Min(1.0, (double)_readPages / TotalPages);
    /// <summary>推进到 80% 才算读完。</summary>
    public bool IsDone => Progress >= 0.8;

    bool _isGenerating;
    /// <summary>本章的导图分支正在由 AI 生成</summary>
    public bool IsGenerating
    {
        get => _isGenerating;
        // Generating changes CanGrow and MapStatusText, so it shares the progress notification
        // set.
        set { if (_isGenerating == value) return; _isGenerating = value; OnProgressChanged(); }
    }
    /// <summary>可生长：读完了、还没分支、没在生成</summary>
    public bool CanGrow => IsDone && !HasMindmap && !_isGenerating;

    /// <summary>
    /// Under the threshold, any nonzero count shows a rounded percentage, so 1 of 3 pages shows
    /// 33%; zero shows the unread text.
    /// </summary>
    string ProgressLabel => !IsDone ? (_readPages != 0 ? Loc.F("已读 {0}%", (int)Math.Round(Progress * 100)) : Loc.T("未读")) : Loc.T("读完了");
    /// <summary>导图卡里小节那一行：页码 · 进度 / 正在生成中</summary>
    public string MapStatusText => _isGenerating ? Loc.T("正在生成分支") : PagesLabel + " · " + ProgressLabel;
    /// <summary>
    /// No clamping happens here; Progress does the clamping.
    /// </summary>
    public void SetReadPages(int n)
    {
        if (_readPages == n) return;
        _readPages = n;
        OnProgressChanged();
    }
    void OnProgressChanged() { OnChanged(nameof(ReadPages)); OnChanged(nameof(Progress)); OnChanged(nameof(IsDone)); OnChanged(nameof(IsGenerating)); OnChanged(nameof(CanGrow)); OnChanged(nameof(SubLabel)); OnChanged(nameof(MapStatusText)); }
    /// <summary>本章内容变化的说明</summary>
    public string? ChangeSummary { get; private set; }
    public bool HasPageChanges => ChangeSummary != null;
    /// <summary>
    /// A null summary clears the change state and also resets the pending count to 0; null pages
    /// become an empty list.
    /// </summary>
    public void SetPageChanges(string? summary, IReadOnlyList<int> pages)
    {
        ChangeSummary = summary;
        ChangedPages = pages ?? Array.Empty<int>();
        if (summary == null) _pendingOcr = 0;
        OnChanged(nameof(ChangeSummary)); OnChanged(nameof(HasPageChanges)); OnChanged(nameof(ChangeVisibility));
        OnChanged(nameof(PendingOcr)); OnChanged(nameof(CanUpdate)); OnChanged(nameof(PendingText)); OnChanged(nameof(PendingVisibility));
    }
    int _pendingOcr;
    /// <summary>待补的正文数：-1 表示还没查完（先留位，不露 0）</summary>
    public int PendingOcr { get => _pendingOcr; set { if (_pendingOcr == value) return; _pendingOcr = value; OnChanged(nameof(PendingOcr)); OnChanged(nameof(CanUpdate)); OnChanged(nameof(PendingText)); OnChanged(nameof(PendingVisibility)); } }
    /// <summary>
    /// Updating is allowed only at exactly 0, so the -1 still-checking state also blocks it.
    /// </summary>
    public bool CanUpdate => _pendingOcr == 0;
    public string PendingText => _pendingOcr < 0 ? Loc.T("正在检查哪些页需要文字识别") : Loc.F("需先识别 {0} 页文字", _pendingOcr);
    public Visibility ChangeVisibility => HasPageChanges ? Visibility.Visible : Visibility.Collapsed;
    /// <summary>
    /// The pending line shows while changes exist and the count is nonzero, including the -1
    /// checking state.
    /// </summary>
    public Visibility PendingVisibility => HasPageChanges && _pendingOcr != 0 ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// The merge control only appears once a mind map has been generated.
    /// </summary>
    public Visibility MergeVisibility => !HasMindmap ? Visibility.Collapsed : Visibility.Visible;
    /// <summary>按钮文案：还没分支显示"生成导图"，分支生出来变"思维导图"</summary>
    public string ButtonLabel => !HasMindmap ? Loc.T("生成导图") : Loc.T("思维导图");
    public string ButtonHint => !HasMindmap ? Loc.T("由 AI 生成本章思维导图") : Loc.T("在全文导图中查看本章");

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
    void OnChanged(string n) => PropertyChanged?.Invoke(this, new(n));
}
