using PdfAnnotator.Engine;

namespace PdfAnnotator;

/// <summary>表单域的种类。</summary>
public enum PdfFormFieldKind { Unknown, Text, CheckBox, RadioButton, ComboBox, ListBox, PushButton, Signature }

/// <summary>
/// 一页上的一个表单控件（widget）。同名的单选 / 复选控件按 ControlIndex 区分；
/// Bounds 为页面显示坐标（点，左上角为原点）。
/// </summary>
public sealed class PdfFormField
{
    /// <summary>完整域名（/Parent 链上的 /T 用点连接）。</summary>
    public string Name { get; init; } = "";
    public PdfFormFieldKind Kind { get; init; }
    /// <summary>这一控件在页面 /Annots 里的序号。</summary>
    public int AnnotIndex { get; init; }
    /// <summary>同名域里的第几个控件。</summary>
    public int ControlIndex { get; init; }
    public PdfBox Bounds { get; init; }
    /// <summary>/Ff 标志位。</summary>
    public int Flags { get; init; }
    /// <summary>文字域 / 单选列表的当前值。</summary>
    public string Value { get; init; } = "";
    /// <summary>复选 / 单选控件选中时的导出值。</summary>
    public string ExportValue { get; init; } = "";
    public bool IsChecked { get; init; }
    /// <summary>列表 / 组合框的选项（显示文字）。</summary>
    public IReadOnlyList<string> Options { get; init; } = Array.Empty<string>();
    /// <summary>选中的选项下标。</summary>
    public IReadOnlyList<int> Selected { get; init; } = Array.Empty<int>();
    /// <summary>/DA 的字号；0 = 自动。</summary>
    public double FontSize { get; init; }
    /// <summary>/Q：0 左，1 中，2 右。</summary>
    public int Alignment { get; init; }
    public int MaxLength { get; init; }
    public bool IsMultiline { get; init; }
    public bool IsComb { get; init; }
    public string? Tooltip { get; init; }

    /// <summary>能在页面上填的：文字、复选、单选、组合框、列表，且没有只读标志（/Ff 第 1 位）。</summary>
    public bool IsFillable => (Kind is PdfFormFieldKind.Text or PdfFormFieldKind.CheckBox or PdfFormFieldKind.RadioButton
        or PdfFormFieldKind.ComboBox or PdfFormFieldKind.ListBox) && (Flags & 1) == 0;
}
