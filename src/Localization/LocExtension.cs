/*
 * Lets XAML show a translation key through a one-way binding to the TranslationSource indexer, so
 * the text updates when the language changes.
 */
using System.Windows.Data;
using System.Windows.Markup;

namespace PdfAnnotator.Localization;

/// <summary>XAML 里的 {loc:Loc Key}：绑定到 TranslationSource 的索引器，切换语言时界面跟着刷新</summary>
public class LocExtension : MarkupExtension
{
    public string Key { get; set; }

    public LocExtension() => Key = string.Empty;

    public LocExtension(string key) => Key = key;

    public override object ProvideValue(IServiceProvider serviceProvider) =>
        new Binding($"[{Key}]")
        {
            Source = TranslationSource.Instance,
            Mode = BindingMode.OneWay,
        }.ProvideValue(serviceProvider);
}
