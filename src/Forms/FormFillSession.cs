using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Threading;
using PdfAnnotator.Engine;

namespace PdfAnnotator.Forms;

/// <summary>
/// One open, fillable PDF. Caches the fillable widgets per page and keeps fill
/// edits apart from the shared <see cref="AppPdfDocument"/>: a field is pending
/// only while its value differs from what the file holds.
/// While <see cref="FormFillSession.BlockReason"/> is set, no value is taken.
/// </summary>
public sealed class FormFillSession
{
    readonly Dictionary<int, IReadOnlyList<PdfFormField>> _pages = new();
    /// <summary>
    /// Keyed by field name, so every widget of a group shares one captured value and one pending
    /// value.
    /// </summary>
    readonly Dictionary<string, FormValue> _original = new(StringComparer.Ordinal);
    readonly Dictionary<string, FormValue> _pending = new(StringComparer.Ordinal);
    bool _stylesRequested;
    IReadOnlyDictionary<string, char>? _buttonStyles;

    public FormFillSession(AppPdfDocument document, string filePath)
    {
        Document = document;
        FilePath = filePath;
    }

    public AppPdfDocument Document { get; }
    public string FilePath { get; }

    /// <summary>Why the session takes no values; null while filling is allowed.</summary>
    public string? BlockReason { get; set; }

    /// <summary>Every change of the pending set: the name of the changed field,
    /// or null when more than one field may have changed.</summary>
    public event Action<string?>? Changed;

    /// <summary>
    /// The style byte per widget button control (FormFillWriter.ControlKey ->
    /// style character), as read from the file.
    /// </summary>
    public void SetButtonStyles(IReadOnlyDictionary<string, char> styles)
    {
        _buttonStyles = styles;
        if (_pending.Count > 0)
            Changed?.Invoke(null);
    }

    /// <summary>The style character of a widget button, or null when none is
    /// known for it.</summary>
    public char? ButtonStyle(PdfFormField f) =>
        _buttonStyles?.TryGetValue(FormFillWriter.ControlKey(f.Name, f.ControlIndex),
            out var c) == true ? c : null;

    /// <summary>True while any field has changes that differ from the file value.</summary>
    public bool IsDirty => _pending.Count > 0;
    public int PendingCount => _pending.Count;

    public IReadOnlyDictionary<string, FormValue> Pending => _pending;

    /// <summary>The fillable widgets of a page, ordered by annotation index.
    /// Cached per page, so GetFormFields runs once for each page.</summary>
    public IReadOnlyList<PdfFormField> FieldsOn(int pageIndex)
    {
        if (_pages.TryGetValue(pageIndex, out var fields))
            return fields;

        // Materialized once so the cached list stays fixed even if the page is asked for again.
        fields = [.. Document.GetFormFields(pageIndex)
            .Where(f => f.IsFillable)
            .OrderBy(f => f.AnnotIndex)];
        _pages[pageIndex] = fields;

        // Kicked lazily, on the first page that holds a checkbox or radio button.
        // Task.Run keeps the file parse off the UI thread; the result is handed
        // back on the dispatcher that asked for it.
        if (!_stylesRequested && fields.Any(f => f.Kind is PdfFormFieldKind.CheckBox or PdfFormFieldKind.RadioButton))
        {
            // Set before the read starts so later pages never start a second one. A failed read
            // runs no continuation, so it is not retried and ButtonStyle keeps returning null.
            _stylesRequested = true;
            // Captured on the calling thread so SetButtonStyles and the Changed handlers run back
            // on that thread.
            Dispatcher dp = Dispatcher.CurrentDispatcher;
            string path = FilePath;
            Task.Run(() => FormFillWriter.ReadButtonStyles(path))
                .ContinueWith(t => dp.BeginInvoke(() => SetButtonStyles(t.Result)),
                    TaskContinuationOptions.OnlyOnRanToCompletion);
        }

        // An unchecked widget only fills a name not seen yet, and a checked one always overwrites.
        // So a group spread over pages ends up holding its checked widget whatever order the pages
        // load in.
        foreach (var f in fields)
            if (!_original.ContainsKey(f.Name) || f.IsChecked)
                _original[f.Name] = FileValue(f);
        return fields;
    }

    /// <summary>
    /// An unchecked box or button carries no export value and ControlIndex 0. A list field keeps
    /// its text only when nothing is selected.
    /// </summary>
    static FormValue FileValue(PdfFormField f) =>
        f.Kind switch
        {
            PdfFormFieldKind.CheckBox or PdfFormFieldKind.RadioButton => f.IsChecked
                ? new(f.Kind, f.ExportValue, Checked: true, f.ControlIndex)
                : new(f.Kind, ""),
            PdfFormFieldKind.ComboBox or PdfFormFieldKind.ListBox =>
                new(f.Kind, f.Selected.Count == 0 ? f.Value : "",
                    Selected: f.Selected.ToArray()),
            _ => new(f.Kind, f.Value),
        };

    /// <summary>The effective value - the pending one, else what the file holds.</summary>
    public FormValue ValueOf(PdfFormField f) =>
        _pending.TryGetValue(f.Name, out var v) ? v :
        _original.TryGetValue(f.Name, out var o) ? o : FileValue(f);

    public bool IsPending(string name) => _pending.ContainsKey(name);

    /// <summary>True when the file holds anything for the widget. Compared
    /// against the captured file value rather than the live page.</summary>
    public bool HadContent(PdfFormField f)
    {
        // Falls back to the live widget when its page has not been loaded through FieldsOn.
        var o = _original.TryGetValue(f.Name, out var v) ? v : FileValue(f);
        return f.Kind switch
        {
            PdfFormFieldKind.CheckBox or PdfFormFieldKind.RadioButton => IsControlChecked(f, o),
            PdfFormFieldKind.ComboBox or PdfFormFieldKind.ListBox =>
                o.Selected?.Count > 0 || o.Text.Length > 0,
            _ => o.Text.Length > 0,
        };
    }

    /// <summary>
    /// Also true for every widget sharing the checked export value, so two widgets exporting the
    /// same value both count as checked.
    /// </summary>
    public static bool IsControlChecked(PdfFormField f, FormValue v) =>
        v.Checked && (f.ControlIndex == v.ControlIndex ||
                      v.Text.Length > 0 && f.ExportValue == v.Text);

    /// <summary>
    /// Sets a field's value. A value equal to what the file holds clears the
    /// pending state instead of adding an edit that saves nothing.
    /// Ignored while <see cref="BlockReason"/> is set.
    /// </summary>
    public void SetValue(PdfFormField f, FormValue value)
    {
        if (BlockReason != null)
            return;

        // A field whose page was never loaded has no captured value, so any value for it goes
        // pending.
        if (_original.TryGetValue(f.Name, out var fileValue) && SameValue(fileValue, value))
            _pending.Remove(f.Name);
        else
            _pending[f.Name] = value;
        // Raised on every unblocked call, even when the pending set did not change.
        Changed?.Invoke(f.Name);
    }

    /// <summary>Drops every pending value - the file still holds its own.</summary>
    public void DiscardAll()
    {
        if (_pending.Count == 0)
            return;
        _pending.Clear();
        Changed?.Invoke(null);
    }

    static bool SameValue(FormValue a, FormValue b)
    {
        if (a.Kind != b.Kind) return false;
        // Two unchecked values are equal whatever their index or text. List selections must match
        // in order, and a null selection counts as empty.
        return a.Kind switch
        {
            PdfFormFieldKind.CheckBox or PdfFormFieldKind.RadioButton =>
                a.Checked == b.Checked && (!a.Checked || a.ControlIndex == b.ControlIndex ||
                    a.Text.Length > 0 && a.Text == b.Text),
            PdfFormFieldKind.ComboBox or PdfFormFieldKind.ListBox =>
                (a.Selected ?? []).SequenceEqual(b.Selected ?? []) && a.Text == b.Text,
            _ => a.Text == b.Text,
        };
    }

}

/// <summary>A widget's captured value. ControlIndex names the checked widget of a
/// checkbox or radio group; Selected holds the picked entries of a list field.</summary>
public sealed record FormValue(
    PdfFormFieldKind Kind,
    string Text = "",
    bool Checked = false,
    int ControlIndex = 0,
    IReadOnlyList<int>? Selected = null);
