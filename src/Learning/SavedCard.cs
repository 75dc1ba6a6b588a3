using System;

namespace PdfAnnotator.Learning;

/// <summary>已保存的卡片：生词卡（有 Question）、文本卡（有 Body）或 AI 回复原文（有 Source）。</summary>
public class SavedCard
{
    public long Id { get; set; }
    /// <summary>
    /// Has no default, so it stays null unless set; SourceLabel and Body default to empty strings.
    /// </summary>
    public string BookHash { get; set; }
    public int Page { get; set; }                       // 0 起
    public string SourceLabel { get; set; } = "";
    public string Body { get; set; } = "";
    /// <summary>
    /// SystemPrompt, UserContent, Question, Source and Title have no defaults and may be null, so
    /// readers must check them.
    /// </summary>
    public string SystemPrompt { get; set; }
    public string UserContent { get; set; }
    public DateTime CreatedAt { get; set; }
    /// <summary>是否收藏（置顶、不被清理）。</summary>
    public bool Favorite { get; set; }
    /// <summary>父卡片 Id，null 表示顶层对话，否则为追问产生的子卡。</summary>
    public long? ParentId { get; set; }
    /// <summary>生词卡：选中的原文。</summary>
    public string Question { get; set; }
    /// <summary>卡片来源，如 "划线/划选"。</summary>
    public string Source { get; set; }
    /// <summary>对话分组 Id（null 为未分组）。</summary>
    public long? GroupId { get; set; }
    /// <summary>新卡片/新对话标题（可选）；为空时 UI 退回按 Question 展示。</summary>
    public string Title { get; set; }

    /// <summary>全局搜索用：所属书的展示名（书已删除时可能为空）。</summary>
    public string BookTitle { get; set; }
}
