using PdfAnnotator.Engine;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Pdf.IO;

namespace PdfAnnotator.Forms;

/// <summary>
/// 读出一页上的表单控件（AcroForm 的 widget）：域名、种类、值、选项、/DA 字号等，
/// 位置换成显示方向的页面坐标（点，左上角为原点，按 /Rotate 转过）。
/// </summary>
public static class PdfFormReader
{
    public static IReadOnlyList<PdfFormField> Read(string path, int pageIndex)
    {
        var list = new List<PdfFormField>();
        using var doc = PdfReader.Open(path, PdfPasswords.Get(path) ?? "", PdfDocumentOpenMode.Import);
        if (pageIndex < 0 || pageIndex >= doc.PageCount) return list;
        var acroForm = ((PdfDictionary)doc.Internals.Catalog).Elements.GetDictionary("/AcroForm");
        if (acroForm == null) return list;
        var page = doc.Pages[pageIndex];
        var annots = page.Elements.GetObject("/Annots") as PdfArray;
        if (annots == null) return list;

        var (left, bottom, right, top) = PdfSharpUtil.CropBox(page);
        int rotation = PdfSharpUtil.NormalizeRotation(page.Rotate);
        (float X, float Y) Map(double x, double y) => rotation switch
        {
            90 => ((float)(y - bottom), (float)(x - left)),
            180 => ((float)(right - x), (float)(y - bottom)),
            270 => ((float)(top - y), (float)(right - x)),
            _ => ((float)(x - left), (float)(top - y)),
        };

        // 同名域的控件序号按它在域的 /Kids 里的位置
        for (int i = 0; i < annots.Elements.Count; i++)
        {
            if ((annots.Elements[i] is PdfReference r ? r.Value : annots.Elements[i]) is not PdfDictionary w) continue;
            if (w.Elements.GetName("/Subtype") != "/Widget") continue;
            // 控件和域合在一个字典里，或者控件是域的一个 /Kids
            var field = w.Elements.ContainsKey("/T") ? w : w.Elements.GetDictionary("/Parent");
            if (field == null) continue;
            string name = FullName(field);
            string ft = Inherited(field, "/FT") is PdfName n ? n.Value : "";
            int ff = (Inherited(field, "/Ff") as PdfInteger)?.Value ?? 0;
            var kind = ft switch
            {
                "/Tx" => PdfFormFieldKind.Text,
                "/Btn" => (ff & (1 << 16)) != 0 ? PdfFormFieldKind.PushButton
                        : (ff & (1 << 15)) != 0 ? PdfFormFieldKind.RadioButton : PdfFormFieldKind.CheckBox,
                "/Ch" => (ff & (1 << 17)) != 0 ? PdfFormFieldKind.ComboBox : PdfFormFieldKind.ListBox,
                "/Sig" => PdfFormFieldKind.Signature,
                _ => PdfFormFieldKind.Unknown,
            };

            var rect = w.Elements.GetArray("/Rect");
            PdfBox bounds = default;
            if (rect != null && rect.Elements.Count >= 4)
            {
                var a = Map(rect.Elements.GetReal(0), rect.Elements.GetReal(1));
                var b = Map(rect.Elements.GetReal(2), rect.Elements.GetReal(3));
                bounds = new PdfBox(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), Math.Max(a.X, b.X), Math.Max(a.Y, b.Y));
            }

            int control = 0;
            if (field != w && field.Elements.GetArray("/Kids") is { } kids)
                for (int k = 0; k < kids.Elements.Count; k++)
                    if (ReferenceEquals(kids.Elements.GetDictionary(k), w)) { control = k; break; }

            var v = Inherited(field, "/V");
            string value = v is PdfString s ? s.Value : v is PdfName vn ? vn.Value.TrimStart('/') : "";
            string export = kind is PdfFormFieldKind.CheckBox or PdfFormFieldKind.RadioButton ? OnState(w) : "";
            string state = w.Elements.GetName("/AS");
            bool isChecked = export.Length > 0 && (state.Length > 0 ? state.TrimStart('/') == export : value == export);

            var options = new List<string>();
            var exports = new List<string>();
            if (Inherited(field, "/Opt") is PdfArray opt)
                for (int k = 0; k < opt.Elements.Count; k++)
                {
                    var item = opt.Elements[k] is PdfReference or ? or.Value : opt.Elements[k];
                    if (item is PdfArray pair && pair.Elements.Count >= 2)
                    { exports.Add(pair.Elements.GetString(0)); options.Add(pair.Elements.GetString(1)); }
                    else { var t = (item as PdfString)?.Value ?? ""; exports.Add(t); options.Add(t); }
                }
            var selected = new List<int>();
            if (Inherited(field, "/I") is PdfArray idx)
                for (int k = 0; k < idx.Elements.Count; k++) selected.Add(idx.Elements.GetInteger(k));
            else if (options.Count > 0)
            {
                var values = v is PdfArray va ? Enumerable.Range(0, va.Elements.Count).Select(k => va.Elements.GetString(k)).ToList()
                                              : new List<string> { value };
                for (int k = 0; k < exports.Count; k++) if (values.Contains(exports[k])) selected.Add(k);
            }

            string da = (Inherited(field, "/DA") ?? acroForm.Elements["/DA"]) is PdfString das ? das.Value : "";
            var size = System.Text.RegularExpressions.Regex.Match(da, @"([0-9.]+)\s+Tf");
            list.Add(new PdfFormField
            {
                Name = name, Kind = kind, AnnotIndex = i, ControlIndex = control, Bounds = bounds, Flags = ff,
                Value = value, ExportValue = export, IsChecked = isChecked, Options = options, Selected = selected,
                FontSize = size.Success && double.TryParse(size.Groups[1].Value, System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out var fs) ? fs : 0,
                Alignment = (Inherited(field, "/Q") as PdfInteger)?.Value ?? (acroForm.Elements["/Q"] as PdfInteger)?.Value ?? 0,
                MaxLength = (Inherited(field, "/MaxLen") as PdfInteger)?.Value ?? 0,
                IsMultiline = kind == PdfFormFieldKind.Text && (ff & (1 << 12)) != 0,
                IsComb = kind == PdfFormFieldKind.Text && (ff & (1 << 24)) != 0,
                Tooltip = Inherited(field, "/TU") is PdfString tu ? tu.Value : null,
            });
        }
        return list;
    }

    /// <summary>/T 沿 /Parent 用点连起来。</summary>
    private static string FullName(PdfDictionary field)
    {
        var parts = new List<string>();
        for (var d = field; d != null && parts.Count < 32; d = d.Elements.GetDictionary("/Parent"))
            if (d.Elements.GetString("/T") is { Length: > 0 } t) parts.Insert(0, t);
        return string.Join(".", parts);
    }

    private static PdfItem? Inherited(PdfDictionary d, string key)
    {
        for (int guard = 0; d != null && guard < 32; d = d.Elements.GetDictionary("/Parent"), guard++)
            if (d.Elements.ContainsKey(key))
                return d.Elements[key] is PdfReference r ? r.Value : d.Elements[key];
        return null;
    }

    /// <summary>控件的「选中」状态名：/AP /N 里不是 /Off 的那个键。</summary>
    private static string OnState(PdfDictionary widget)
    {
        var ap = widget.Elements.GetDictionary("/AP");
        foreach (var n in new[] { "/N", "/D" })
            if (ap?.Elements.GetDictionary(n) is { } d)
                foreach (var key in d.Elements.Keys)
                    if (key != "/Off") return key.TrimStart('/');
        return "Yes";
    }
}
