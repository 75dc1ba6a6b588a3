using System.ComponentModel;
using System.Threading;
using System.Windows.Controls;

namespace PdfAnnotator.Learning;

/// <summary>「问 AI」历史列表的一行：一段保存下来的对话（起点卡）。改名时在行内编辑 <see cref="EditText"/>。</summary>
public sealed class HistoryRow : INotifyPropertyChanged
{
    public HistoryRow(SavedCard card) { Card = card; }

    public SavedCard Card { get; }
    public string Title { get; set; } = "";
    public string ToolTip { get; set; } = "";
    /// <summary>这段对话正显示在面板里。</summary>
    public bool IsOpenFile { get; set; }

    private bool _isEditing;
    public bool IsEditing { get => _isEditing; set { _isEditing = value; Notify(nameof(IsEditing)); } }

    private string _editText = "";
    public string EditText { get => _editText; set { _editText = value; Notify(nameof(EditText)); } }

    private bool _isContextMenuOpen;
    /// <summary>行的菜单开着（「更多」按钮保持可见）。</summary>
    public bool IsContextMenuOpen { get => _isContextMenuOpen; set { _isContextMenuOpen = value; Notify(nameof(IsContextMenuOpen)); } }

    public event PropertyChangedEventHandler? PropertyChanged;
    private void Notify(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}

/// <summary>消息区里的一轮：提问气泡、回答气泡与回答下的复制 / 删除 / 用量。</summary>
internal sealed class TurnView
{
    public AskTurn? Turn { get; set; }
    public System.Windows.Controls.Border? UserBubble { get; set; }
    public System.Windows.Controls.Border AnswerBubble { get; set; } = null!;
    public Button Copy { get; set; } = null!;
    public Button Delete { get; set; } = null!;
    public TextBlock Usage { get; set; } = null!;
}

/// <summary>正在读取的引用页（附件栏里显示进度，可点 ✕ 取消）。</summary>
internal sealed class PendingLoad
{
    public string Label { get; set; } = "";
    public string Progress { get; set; } = "";
    public CancellationTokenSource Cts { get; } = new();
}
