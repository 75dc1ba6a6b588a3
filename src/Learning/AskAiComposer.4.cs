/*
 * Holds the types that the ask-AI panel and its turns share: a nested chapter range record, two
 * enums for the history list and the quick scope, the attachment records, the per-turn data and
 * the @ menu option. A turn collects texts, images and files, and then keeps the answer, the saved
 * card id and token counts. MentionOption keeps its text and image flags so that at least one
 * stays on, and it raises PropertyChanged even when it refuses a change, so a bound toggle snaps
 * back to the stored value.
 */
using System.Windows.Media.Animation;
using PdfAnnotator.Localization;
using WinMessageBox = global::System.Windows.MessageBox;
using WinButton = global::System.Windows.Controls.Button;
using WinTextBox = global::System.Windows.Controls.TextBox;
using WinPanel = global::System.Windows.Controls.Panel;
using WinListBox = global::System.Windows.Controls.ListBox;
using WinListBoxItem = global::System.Windows.Controls.ListBoxItem;
using WinColumnDefinition = global::System.Windows.Controls.ColumnDefinition;
namespace PdfAnnotator.Learning;

/// <summary>
/// 浮在窗口上的「问 AI」面板：键入问题交给 LearningPanel 的会话，可用 @ 引用页码或章节，
/// 可带图片与文件附件；答案按 Markdown 渲染，可复制、可落库。
/// 面板可最小化、最大化；最大化时列出历史会话（当前文档 / 全部 / 收藏 / 分组）。
/// </summary>
public partial class AskAiComposer : System.Windows.Controls.UserControl
{
    private sealed partial record ChapterRange(string Title, int Depth, int From, int To);

    private enum HistoryPlace
    {
        Doc,
        All,
        Favorites,
        Group,
    }

    private enum QuickScope
    {
        None,
        Page,
        Chapter,
        All,
    }
}

public sealed record AskImage(byte[] Data, string Label);

/// <summary>随轮带上的文件附件。</summary>
public sealed record AskFile(string Name, string Content, bool Truncated);

public sealed class AskTurn
{
    /// <summary>
    /// These collections are get-only and start empty, so callers fill them in place rather than
    /// replace them.
    /// </summary>
    public List<string> Texts { get; } = new();
    public List<AskImage> Images { get; } = new();
    public List<AskFile> Files { get; } = new();

    public string Question { get; set; } = string.Empty;
    public bool Companion { get; set; }
    public bool Standalone { get; set; }
    public string Source { get; set; } = string.Empty;
    public List<int> SourcePages { get; } = new();
    public string? Answer { get; set; }
    /// <summary>已落库的卡片 id。</summary>
    public long? SavedId { get; set; }

    /// <summary>显示用的问题/备注（Question 仍是发给模型的原文）。</summary>
    public string? DisplayQuestion { get; set; }
    public string? DisplayNote { get; set; }

    /// <summary>本轮输入/输出的估算 token 数。</summary>
    public int? EstInputTokens { get; set; }
    public int? EstOutputTokens { get; set; }

    /// <summary>服务端真实统计（有就取它，覆盖上面的估算）。</summary>
    public int? UsageInput { get; set; }
    public int? UsageOutput { get; set; }
}

/// <summary>问 AI 的 @ 菜单选项（页码、章节等）。
/// 格式按钮有几种组合：仅文本 / 仅图片 / 都要。</summary>
public sealed class MentionOption : System.ComponentModel.INotifyPropertyChanged
{
    public string Title { get; init; } = "";
    public string Hint { get; init; } = "";
    public System.Windows.Media.Geometry? Icon { get; init; }
    public System.Windows.Thickness Indent { get; init; }
    public bool Selectable { get; init; } = true;
    public string Label { get; init; } = "";
    public int From { get; init; }
    public int To { get; init; }
    public bool ImageEnabled { get; init; }
    /// <summary>
    /// ImageEnabled is init-only, so this tip is fixed for the option's life and needs no change
    /// notification.
    /// </summary>
    public string ImageTip => ImageEnabled ? Loc.T("发整页截图（公式、图表、扫描页也能看到）")
                                            : Loc.T("需要在「设置」里启用 vision 模型");

    // 至少保留一种格式。
    private bool _wantText = true;
    private bool _wantImage;
    public bool WantText
    {
        get => _wantText;
        set
        {
            // Clearing text while image is off is refused, but the notification still fires so a
            // two-way binding rereads true.
            if (!value && !_wantImage) { Notify(nameof(WantText)); return; }
            _wantText = value;
            Notify(nameof(WantText));
        }
    }
    public bool WantImage
    {
        get => _wantImage;
        set
        {
            // For example, with ImageEnabled false, setting WantImage true keeps it false and only
            // re-notifies.
            if (value && !ImageEnabled) { Notify(nameof(WantImage)); return; } // 没启用 vision 时不能选图片
            if (!value && !_wantText) { Notify(nameof(WantImage)); return; }
            _wantImage = value;
            Notify(nameof(WantImage));
        }
    }

    /// <summary>单键循环：文本 → 图片 → 都要 → 文本。</summary>
    public void CycleFormat()
    {
        // Without vision the cycle does nothing and raises no notification, so the format stays
        // text only.
        if (!ImageEnabled) return;
        // Trace: text only becomes image only, image only becomes both, and both (or any other
        // state) falls to the last branch and becomes text only.
        if (_wantText && !_wantImage) { _wantImage = true; _wantText = false; }
        else if (!_wantText && _wantImage) { _wantText = true; }
        else { _wantImage = false; _wantText = true; }
        // The fields were written directly, bypassing the setter guards, so both names are raised
        // here by hand.
        Notify(nameof(WantText));
        Notify(nameof(WantImage));
    }

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
    private void Notify(string name)
        => PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name));
}
