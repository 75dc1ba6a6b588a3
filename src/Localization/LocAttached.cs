/*
 * Attached string properties Text, Content and ToolTip that turn a key set in XAML into a one-way
 * binding on the matching element property, keyed by the source text. Changing the key rebuilds
 * the binding, and setting it back to null removes it.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace PdfAnnotator.Localization;

/// <summary>
/// XAML 里的 loc:Loc.Text / loc:Loc.Content / loc:Loc.ToolTip="原文"：把元素的这项属性绑到
/// TranslationSource 的索引器上，切换语言时跟着刷新（和 {loc:Loc Key} 一样）。
/// </summary>
public static partial class Loc
{
    /// <summary>
    /// On a TextBox the binding targets TextBox.Text; on any other element it targets
    /// TextBlock.Text. The callback runs on every new value, so each change of key replaces the
    /// binding.
    /// </summary>
    public static readonly DependencyProperty TextProperty = DependencyProperty.RegisterAttached(
        "Text", typeof(string), typeof(Loc),
        new PropertyMetadata(null, (d, e) => Bind(d, d is TextBox ? TextBox.TextProperty : TextBlock.TextProperty, e.NewValue as string)));

    public static readonly DependencyProperty ContentProperty = DependencyProperty.RegisterAttached(
        "Content", typeof(string), typeof(Loc),
        new PropertyMetadata(null, (d, e) => Bind(d, ContentControl.ContentProperty, e.NewValue as string)));

    public static readonly DependencyProperty ToolTipProperty = DependencyProperty.RegisterAttached(
        "ToolTip", typeof(string), typeof(Loc),
        new PropertyMetadata(null, (d, e) => Bind(d, FrameworkElement.ToolTipProperty, e.NewValue as string)));

    public static string? GetText(DependencyObject d) => (string?)d.GetValue(TextProperty);
    public static void SetText(DependencyObject d, string? value) => d.SetValue(TextProperty, value);
    public static string? GetContent(DependencyObject d) => (string?)d.GetValue(ContentProperty);
    public static void SetContent(DependencyObject d, string? value) => d.SetValue(ContentProperty, value);
    public static string? GetToolTip(DependencyObject d) => (string?)d.GetValue(ToolTipProperty);
    public static void SetToolTip(DependencyObject d, string? value) => d.SetValue(ToolTipProperty, value);

    private static void Bind(DependencyObject d, DependencyProperty target, string? key)
    {
        // The path "[key]" calls the indexer of TranslationSource.Instance with the key; for
        // example, key 关闭 becomes path [关闭]. OneWay is used because the translated text is only
        // read, never written back.
        if (key == null) BindingOperations.ClearBinding(d, target);
        else BindingOperations.SetBinding(d, target,
            new Binding($"[{key}]") { Source = TranslationSource.Instance, Mode = BindingMode.OneWay });
    }
}
