/*
 * Holds the interface state of one outline tree row around a PdfOutlineNode, plus a Parent link
 * and a Children collection that the code building the tree fills. Title and PageIndex read
 * straight from the node and raise no change notice, while the expand, select, edit, menu and
 * drop-hint flags go through Set.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace PdfAnnotator
{
    /// <summary>拖拽时条目上的插入提示：插到上方、下方，或作为子书签。</summary>
    public enum OutlineDropIndicator { None, Above, Below, Inside }

    /// <summary>
    /// 大纲面板 TreeView 的一行：包着一个 <see cref="PdfOutlineNode"/>，另带展开、选中、重命名、拖拽提示等界面状态。
    /// </summary>
    public sealed class OutlineItemViewModel : INotifyPropertyChanged
    {
        public OutlineItemViewModel(PdfOutlineNode node, OutlineItemViewModel? parent)
        {
            Node = node;
            Parent = parent;
        }

        public PdfOutlineNode Node { get; }
        public OutlineItemViewModel? Parent { get; }
        public ObservableCollection<OutlineItemViewModel> Children { get; } = new();

        public string Title => Node.Title;
        public int PageIndex => Node.PageIndex;

        private bool _isExpanded, _isSelected, _isEditing, _isContextMenuOpen;
        private string _editText = string.Empty;
        private OutlineDropIndicator _dropIndicator;

        public bool IsExpanded { get => _isExpanded; set => Set(ref _isExpanded, value); }
        public bool IsSelected { get => _isSelected; set => Set(ref _isSelected, value); }
        public bool IsEditing { get => _isEditing; set => Set(ref _isEditing, value); }
        public bool IsContextMenuOpen { get => _isContextMenuOpen; set => Set(ref _isContextMenuOpen, value); }
        public string EditText { get => _editText; set => Set(ref _editText, value); }
        public OutlineDropIndicator DropIndicator { get => _dropIndicator; set => Set(ref _dropIndicator, value); }

        public event PropertyChangedEventHandler? PropertyChanged;

        private void Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
        {
            // Raises PropertyChanged only when the value actually differs, with the calling
            // property's name, so writing the same value twice causes no extra refresh.
            if (Equals(field, value)) return;
            field = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
