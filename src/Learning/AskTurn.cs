/*
 * Holds the data for one AI question-and-answer round, and the bindable menu option that picks a
 * page range and its attachment format. AskTurn gathers texts, files, images and source pages.
 * WithAttachmentsOf appends another turn's attachments onto this one and returns this turn, so
 * calls can be chained. MentionOption keeps text or image (or both) selected, and allows image
 * only when ImageEnabled. Refused sets still raise PropertyChanged, so a bound check box snaps
 * back.
 */
using System.Collections.Generic;

namespace PdfAnnotator.Learning;

/// <summary>向 AI 提问时附带的图片。</summary>
public sealed record AskImage(byte[] Data, string Label);

/// <summary>向 AI 提问时附带的文件；Truncated 表示内容已被截断。</summary>
public sealed record AskFile(string Name, string Content, bool Truncated);

/// <summary>单轮问答：问题、回答以及本轮的附件（文本、文件、图片、来源页）。</summary>
public sealed class AskTurn
{
    public bool Standalone { get; set; }
    public List<string> Texts { get; } = new();
    public List<AskFile> Files { get; } = new();
    public string Question { get; set; } = string.Empty;
    public string Source { get; set; } = string.Empty;
    public int? AnchorPage { get; set; }
    public List<int> SourcePages { get; } = new();
    public List<AskImage> Images { get; } = new();
    public string? Answer { get; set; }
    public long? SavedId { get; set; }
    public string? DisplayQuestion { get; set; }
    public string? DisplayNote { get; set; }

    /// <summary>发送瞬间的估算消耗。</summary>
    public int? EstInputTokens { get; set; }
    public int? EstOutputTokens { get; set; }
    public int? UsageInput { get; set; }
    public int? UsageOutput { get; set; }

    public AskTurn WithAttachmentsOf(AskTurn other)
    {
        // Appends rather than replaces, so this turn's own attachments stay first, followed by the
        // other turn's in their original order.
        Texts.AddRange(other.Texts);
        Images.AddRange(other.Images);
        Files.AddRange(other.Files);
        SourcePages.AddRange(other.SourcePages);
        return this;
    }
}

/// <summary>AI 输入框绑定的菜单选项：章节标签页 / 当前页。</summary>
public sealed class MentionOption : System.ComponentModel.INotifyPropertyChanged
{
    public string Title { get; init; } = "";
    public string Hint { get; init; } = "";
    public System.Windows.Media.Geometry? Icon { get; init; }
    public System.Windows.Thickness Indent { get; init; }
    public string Label { get; init; } = "";
    /// <summary>页范围选项 —— 点它让用户输入任意页码范围；From/To 留空。</summary>
    public bool IsPages { get; init; }
    public bool Selectable { get; init; } = true;
    public int From { get; init; }
    public int To { get; init; }
    /// <summary>是否允许勾选图片 —— 仅当当前模型带视觉能力时为真。</summary>
    public bool ImageEnabled { get; init; }
    public string ImageTip => ImageEnabled
        ? PdfAnnotator.Localization.Loc.T("发送整页截图（适用于公式、图表和扫描页）")
        : PdfAnnotator.Localization.Loc.T("需要在 AI 设置中启用看图模型");
    private bool _wantText = true;
    /// <summary>附件格式是否包含 PDF 文本。图片和文本可以同时选；都取消时恢复为文本。</summary>
    public bool WantText
    {
        get => _wantText;
        set
        {
            // Clearing text while image is off is refused, but the change is still raised so the
            // UI re-reads true.
            if (!value && !_wantImage) { Notify(nameof(WantText)); return; }
            _wantText = value;
            Notify(nameof(WantText));
        }
    }
    private bool _wantImage;
    public bool WantImage
    {
        get => _wantImage;
        set
        {
            // Image can only be switched on when ImageEnabled. As with WantText, clearing it is
            // refused when text is already off.
            if (value && !ImageEnabled) { Notify(nameof(WantImage)); return; }
            if (!value && !_wantText) { Notify(nameof(WantImage)); return; }
            _wantImage = value;
            Notify(nameof(WantImage));
        }
    }

    /// <summary>整页附件的唯一格式切换：文字 -> 图片 -> 文字和图片 ->（都无时退回）文字。</summary>
    public void CycleFormat()
    {
        // Without image support the format stays as it is. Example cycle: text only becomes image
        // only, then text and image, then text only again.
        if (!ImageEnabled) return;
        if (_wantText && !_wantImage) { _wantImage = true; _wantText = false; }
        else if (!_wantText && _wantImage) { _wantText = true; }
        else { _wantImage = false; _wantText = true; }
        // The fields are set directly, bypassing the setter guards, so both names are raised to
        // refresh bindings.
        Notify(nameof(WantText));
        Notify(nameof(WantImage));
    }

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
    private void Notify(string name)
        => PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name));
}
