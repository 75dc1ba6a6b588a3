/*
 * Writes caller-supplied values into a PDF's AcroForm and saves the result under a new path. Apply
 * flattens the /Fields tree into a map of qualified names to terminal field dictionaries through
 * Collect. It then sends each value, by kind, to WriteText, WriteButton or WriteChoice, which
 * store /V (plus /I for choices, /AS for buttons). Text and choice writers build a new form
 * XObject per widget in BuildTextForm from /MK, /BS, /DA and /Q, and attach it with SetAppearance.
 * ReadButtonStyles reuses Collect, Widgets and Inherited read-only to report each button widget's
 * /MK /CA character.
 */
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Drawing;
using PdfAnnotator.Annotations;
using PdfAnnotator.Engine;

namespace PdfAnnotator.Forms;

/// <summary>
/// Fills AcroForm fields and saves the PDF through PDFsharp.
///
/// Every widget gets its own appearance stream (/AP /N) instead of relying on
/// /NeedAppearances: the field's fill and border colours are drawn, the /DA
/// font size and colour are applied, and /MK /R drives the form matrix.
/// </summary>
public static class FormFillWriter
{
    /// <summary>
    /// Returns how many values were written. Names missing from the file are logged and skipped,
    /// values of an unhandled kind are skipped silently, and a writer that throws is logged without
    /// stopping the remaining fields.
    /// </summary>
    public static int Apply(string source, string dest,
        IReadOnlyDictionary<string, FormValue> values, Action<string>? log)
    {
        // Runs first, before any XFont is constructed in BuildTextForm.
        FreeTextWriter.EnsureFontResolver();
        using var doc = PdfSharpUtil.OpenForModifyStrict(source);

        var catalog = (PdfDictionary)doc.Internals.Catalog;
        // A file without /AcroForm throws here, so nothing is saved to dest.
        var acroForm = catalog.Elements.GetDictionary("/AcroForm")
            ?? throw new InvalidOperationException(Localization.Loc.T("文件里没有表单"));

        // Ordinal comparison makes field lookup exact and case-sensitive.
        var map = new Dictionary<string, PdfDictionary>(StringComparer.Ordinal);
        var fields = acroForm.Elements.GetArray("/Fields");
        // Top-level entries that are not dictionaries are skipped, and each root starts with an
        // empty prefix.
        if (fields is not null)
            for (int i = 0; i < fields.Elements.Count; i++)
                if (fields.Elements.GetDictionary(i) is { } f)
                    Collect(f, "", map, 0);

        int applied = 0;
        foreach (var (name, value) in values)
        {
            // Keys are fully qualified names such as "parent.child", as built by Collect.
            if (!map.TryGetValue(name, out var field))
            {
                log?.Invoke($"[表单] 文件里找不到域「{name}」，跳过");
                continue;
            }
            try
            {
                switch (value.Kind)
                {
                    case PdfFormFieldKind.Text:
                        WriteText(doc, acroForm, field, value.Text);
                        break;
                    case PdfFormFieldKind.CheckBox:
                    case PdfFormFieldKind.RadioButton:
                        WriteButton(field, value);
                        break;
                    case PdfFormFieldKind.ComboBox:
                    case PdfFormFieldKind.ListBox:
                        WriteChoice(doc, acroForm, field, value);
                        break;
                    // continue skips the applied++ below, so unhandled kinds are not counted.
                    default: continue;
                }
                // Reached only when the writer returned normally. A writer that throws leaves
                // whatever it already changed on that field in place, since nothing is rolled
                // back.
                applied++;
            }
            catch (Exception ex) { log?.Invoke($"[表单] 写域「{name}」失败: {ex.Message}"); }
        }

        // Both removals make viewers use the appearance streams built here. Without
        // /NeedAppearances they have no reason to regenerate them, and without /XFA they show the
        // AcroForm rather than an XFA form.
        acroForm.Elements.Remove("/NeedAppearances");
        acroForm.Elements.Remove("/XFA");
        // Saved even when no value was applied.
        doc.Save(dest);
        return applied;
    }

    /// <summary>Walks the /Kids tree recording every terminal field under its
    /// dotted qualified name (partial /T joined with /Parent chains).</summary>
    private static void Collect(PdfDictionary f, string prefix, Dictionary<string, PdfDictionary> map, int depth)
    {
        // The depth cap stops recursion on cyclic or extremely deep /Kids chains.
        if (depth > 32) return;
        string t = f.Elements.GetString("/T");
        // Example: prefix "addr" and /T "city" give "addr.city". An empty prefix gives "city". An
        // empty /T keeps the prefix, so unnamed nodes never add a stray dot.
        string q = prefix.Length == 0 ? t : t.Length == 0 ? prefix : prefix + "." + t;

        bool hasNamedKids = false;
        var kids = f.Elements.GetArray("/Kids");
        if (kids is not null)
            for (int i = 0; i < kids.Elements.Count; i++)
                if (kids.Elements.GetDictionary(i) is { } kid && kid.Elements.ContainsKey("/T"))
                {
                    hasNamedKids = true;
                    Collect(kid, q, map, depth + 1);
                }

        // TryAdd keeps the first of duplicate qualified names, and a nameless root (q empty) is
        // never recorded.
        if (!hasNamedKids && q.Length > 0) map.TryAdd(q, f);
    }

    /// <summary>Composite key of a field name and a control index.</summary>
    internal static string ControlKey(string field, int control)
        => field + "\u0001" + control;

    /// <summary>/MK /CA of each button control ("S", "Q", "8"…), keyed the
    /// same way the fill panel keys its state menus.</summary>
    public static IReadOnlyDictionary<string, char> ReadButtonStyles(string path)
    {
        var dict = new Dictionary<string, char>(StringComparer.Ordinal);
        // Any failure while opening or walking the file ends the scan and returns whatever was
        // gathered so far.
        try
        {
            using var doc = PdfSharpUtil.OpenForImport(path);
            var fields = ((PdfDictionary)doc.Internals.Catalog).Elements
                .GetDictionary("/AcroForm")?.Elements.GetArray("/Fields");
            if (fields is null) return dict;
            var map = new Dictionary<string, PdfDictionary>(StringComparer.Ordinal);
            for (int i = 0; i < fields.Elements.Count; i++)
                if (fields.Elements.GetDictionary(i) is { } o) Collect(o, "", map, 0);
            foreach (var (name, fld) in map)
            {
                // /FT is looked up on the field and its parents only, with no AcroForm fallback.
                // Only /Btn fields (checkboxes, radios, push buttons) are reported.
                if (Inherited(fld, "/FT", null) is not PdfName { Value: "/Btn" }) continue;
                var widgets = Widgets(fld);
                for (int i = 0; i < widgets.Count; i++)
                {
                    // Only the first character of /CA is kept. Widgets with no caption are absent
                    // from the result.
                    string ca = widgets[i].Elements.GetDictionary("/MK")?.Elements.GetString("/CA") ?? "";
                    if (ca.Length > 0) dict[ControlKey(name, i)] = ca[0];
                }
            }
        }
        catch { }
        return dict;
    }

    /// <summary>/Kids widgets, or the field itself when it is a merged
    /// single widget.</summary>
    private static List<PdfDictionary> Widgets(PdfDictionary field)
    {
        // A field whose /Kids is missing or empty is its own widget. Non-dictionary kids are
        // dropped, so indexes count dictionary kids only.
        var list = new List<PdfDictionary>();
        var kids = field.Elements.GetArray("/Kids");
        if (kids is not null && kids.Elements.Count > 0)
        {
            for (int i = 0; i < kids.Elements.Count; i++)
                if (kids.Elements.GetDictionary(i) is { } k) list.Add(k);
        }
        else list.Add(field);
        return list;
    }

    /// <summary>Inheritable lookup: field, then its /Parent chain, then the
    /// AcroForm dictionary (/DA, /Q defaults live there).</summary>
    private static PdfItem? Inherited(PdfDictionary d, string key, PdfDictionary? acroForm)
    {
        // Walks at most 32 levels up /Parent and returns the nearest dictionary that has the key.
        // When GetValue yields null it falls back to the raw entry.
        for (int guard = 0; d is not null && guard < 32; d = d.Elements.GetDictionary("/Parent"), guard++)
            if (d.Elements.ContainsKey(key)) return d.Elements.GetValue(key) ?? d.Elements[key];
        // The AcroForm is consulted only when passed in. The /Ff, /MaxLen, /Opt and /FT lookups
        // pass null, so those keys never come from form defaults.
        return acroForm?.Elements.ContainsKey(key) == true
            ? acroForm.Elements.GetValue(key) ?? acroForm.Elements[key] : null;
    }

    /// <summary>PDFString in DocEncoding when the text is plain Latin; Unicode
    /// (UTF-16BE with BOM) otherwise — DocEncoding silently corrupts CJK.</summary>
    private static PdfString MakeString(PdfDocument doc, string s)
    {
        // Only printable ASCII 0x20–0x7E plus newline, CR and tab counts as plain. "café" fails
        // because é is above '~', so any accented text is stored as UTF-16, not just CJK.
        bool latin = s.All(c => c is <= '~' and >= (char)0x20 or '\n' or '\r' or '\t');
        return latin ? new PdfString(s) : new PdfString(s, PdfStringEncoding.Unicode);
    }

    // ---- /V storage ------------------------------------------------------

    private static void WriteText(PdfDocument doc, PdfDictionary acroForm, PdfDictionary field, string text)
    {
        // A missing /Ff or /MaxLen reads as 0, meaning no flags and no length limit.
        int ff = (Inherited(field, "/Ff", null) as PdfInteger)?.Value ?? 0;
        int maxLen = (Inherited(field, "/MaxLen", null) as PdfInteger)?.Value ?? 0;
        // Truncation counts UTF-16 chars. Example: MaxLen 5 and "Hello world" store "Hello".
        if (maxLen > 0 && text.Length > maxLen) text = text[..maxLen];
        // Empty text removes /V instead of storing an empty string. The widgets still get a
        // rebuilt appearance showing only fill and border.
        if (text.Length == 0) field.Elements.Remove("/V");
        else field.Elements["/V"] = MakeString(doc, text);

        // 1 << 12 is 4096, which is flag bit 13 counted from 1.
        bool multiline = (ff & (1 << 12)) != 0;   // Ff bit 13
        // Comb layout needs a positive MaxLen and no multiline flag. The cell count passed on is
        // MaxLen itself.
        bool comb = (ff & (1 << 24)) != 0 && maxLen > 0 && !multiline;   // Ff bit 25

        // Appearances are drawn from the truncated text, so the displayed value matches the stored
        // /V.
        foreach (var widget in Widgets(field))
            SetAppearance(widget, BuildTextForm(doc, acroForm, field, widget, text, multiline, comb ? maxLen : 0));
    }

    private static void WriteChoice(PdfDocument doc, PdfDictionary acroForm, PdfDictionary field, FormValue value)
    {
        var opts = Options(Inherited(field, "/Opt", null) as PdfArray);
        // Out-of-range and repeated indexes are dropped and the rest sorted. Example: Selected
        // [3,1,1,9] with 4 options gives [1,3].
        var sel = (value.Selected ?? Array.Empty<int>())
            .Where(i => i >= 0 && i < opts.Count).Distinct().OrderBy(i => i).ToList();
        bool listBox = value.Kind == PdfFormFieldKind.ListBox;

        string appText;
        // With no valid pick but free text, as in an editable combo, the text itself becomes /V
        // and /I is cleared.
        if (sel.Count == 0 && !string.IsNullOrEmpty(value.Text))
        {
            field.Elements["/V"] = MakeString(doc, value.Text);
            field.Elements.Remove("/I");
            appText = value.Text;
        }
        else if (sel.Count == 0)
        {
            // Neither a pick nor text: the value is cleared completely.
            field.Elements.Remove("/V");
            field.Elements.Remove("/I");
            appText = "";
        }
        else
        {
            // /V holds the export values; /I the 0-based option indexes.
            // Multiple picks => /V an array.
            if (sel.Count == 1) field.Elements["/V"] = MakeString(doc, opts[sel[0]].val);
            else
            {
                var arr = new PdfArray(doc);
                foreach (int i in sel) arr.Elements.Add(MakeString(doc, opts[i].val));
                field.Elements["/V"] = arr;
            }
            var idx = new PdfArray(doc);
            foreach (int i in sel) idx.Elements.Add(new PdfInteger(i));
            field.Elements["/I"] = idx;
            // A combo shows the display text of the lowest selected index.
            appText = opts[sel[0]].disp;
        }

        // List boxes draw every option with the selected rows highlighted and ignore appText.
        // Combos draw appText as a single line.
        foreach (var widget in Widgets(field))
            SetAppearance(widget, listBox
                ? BuildTextForm(doc, acroForm, field, widget, "", true, 0, items: opts.Select(o => o.disp).ToList(), highlight: sel)
                : BuildTextForm(doc, acroForm, field, widget, appText, false, 0));
    }

    private static List<(string val, string disp)> Options(PdfArray? opt)
    {
        var list = new List<(string, string)>();
        if (opt is null) return list;
        for (int i = 0; i < opt.Elements.Count; i++)
        {
            // Indirect entries are resolved before the type test.
            var item = opt.Elements[i] is PdfReference r ? r.Value : opt.Elements[i];
            // A two-element pair is (export, display), a plain string is both, and anything else
            // becomes ("", ""). Unreadable entries are not skipped, so list positions stay aligned
            // with /I indexes.
            if (item is PdfArray pair && pair.Elements.Count >= 2)
                list.Add((pair.Elements.GetString(0), pair.Elements.GetString(1)));
            else if (item is PdfString ps) list.Add((ps.Value, ps.Value));
            else list.Add(("", ""));
        }
        return list;
    }

    private static void WriteButton(PdfDictionary field, FormValue value)
    {
        var widgets = Widgets(field);
        // on is set only when the value is checked and ControlIndex names an existing widget.
        // Otherwise every widget and /V become /Off.
        string? on = value.Checked && value.ControlIndex >= 0 && value.ControlIndex < widgets.Count
            ? OnState(widgets[value.ControlIndex]) : null;
        // Every off widget must be explicitly /Off: with per-widget appearances
        // the viewer reads its own widget's /AS, so leaving siblings alone would
        // keep every radio / same-named checkbox in the group lit.
        foreach (var w in widgets) w.Elements["/AS"] = new PdfName(on != null && OnState(w) == on ? on : "/Off");
        // Buttons keep their existing /AP state dictionaries; only /AS and /V change.
        field.Elements["/V"] = new PdfName(on ?? "/Off");
    }

    /// <summary>The widget's on-state name — any /AP /N (or /D) key but /Off.</summary>
    private static string OnState(PdfDictionary widget)
    {
        // Searches /N first, then /D, and returns the first key other than /Off. A widget with no
        // appearance states, or only /Off, defaults to /Yes.
        var ap = widget.Elements.GetDictionary("/AP");
        foreach (string n in new[] { "/N", "/D" })
        {
            var d = ap?.Elements.GetDictionary(n);
            if (d is null) continue;
            foreach (var key in d.Elements.Keys)
                if (key != "/Off") return key;
        }
        return "/Yes";
    }

    /// <summary>Attaches the form XObject as the widget's normal appearance,
    /// with the value already baked in, so it renders without the viewer ever
    /// applying /NeedAppearances.</summary>
    private static void SetAppearance(PdfDictionary widget, PdfFormXObject form)
    {
        // The widget's owning document is where the XObject gets registered.
        var doc = widget.Owner;
        // /N must point to an indirect object, so the form is registered only when it has no
        // reference yet.
        if (form.Reference is null) doc.Internals.AddObject(form);
        var ap = new PdfDictionary(doc);
        ap.Elements["/N"] = form.Reference;
        // The whole /AP is replaced, which drops any existing /D or /R appearances.
        widget.Elements["/AP"] = ap;
        // /AS is removed because /N is now a single stream rather than a dictionary of states.
        widget.Elements.Remove("/AS");
    }

    private static PdfFormXObject BuildTextForm(PdfDocument doc, PdfDictionary acroForm, PdfDictionary field,
        PdfDictionary widget, string text, bool multiline, int combCells,
        List<string>? items = null, IReadOnlyList<int>? highlight = null)
    {
        var rect = widget.Elements.GetArray("/Rect");
        // Absolute differences tolerate reversed corners. Without /Rect, both sizes are 0 and are
        // clamped to 1 below.
        double w0 = rect is null ? 0 : Math.Abs(rect.Elements.GetReal(2) - rect.Elements.GetReal(0));
        double h0 = rect is null ? 0 : Math.Abs(rect.Elements.GetReal(3) - rect.Elements.GetReal(1));
        var mk = widget.Elements.GetDictionary("/MK");
        // Normalises any integer into 0–359. Example: -90 becomes 270 and 450 becomes 90.
        int rot = ((mk?.Elements.GetInteger("/R") ?? 0) % 360 + 360) % 360;

        // The form's own space is the annotation's *unrotated* space; the /MK
        // /R rotation (0/90/180/270, counter-clockwise) is an extra /Matrix.
        bool turned = rot is 90 or 270;
        // Example: a 200×20 widget with /R 90 gets a form 20 wide and 200 tall.
        double formW = turned ? h0 : w0;
        double formH = turned ? w0 : h0;
        // Keeps the XForm from ever having a zero dimension.
        formW = Math.Max(formW, 1);
        formH = Math.Max(formH, 1);

        var bs = widget.Elements.GetDictionary("/BS");
        var stroke = Color(mk?.Elements.GetArray("/BC"));
        var fill = Color(mk?.Elements.GetArray("/BG"));
        // Without /BC there is no border and the width is 0. With /BC but no /BS /W, the width
        // defaults to 1.
        double bw = stroke is null ? 0 : bs?.Elements.ContainsKey("/W") == true ? bs.Elements.GetReal("/W") : 1;
        string bstyle = bs?.Elements.GetName("/S") ?? "/S";

        // The widget's own /DA wins over the field chain and the AcroForm default. If none exists,
        // "" makes ParseDa return no font, size 0 and black.
        string? da = widget.Elements.ContainsKey("/DA") ? widget.Elements.GetString("/DA") : null;
        if (da is null) da = (Inherited(field, "/DA", acroForm) as PdfString)?.Value ?? "";
        var (faceRaw, fontSize, color) = ParseDa(da);
        // /Q 0=left 1=center 2=right.
        int quadding = (widget.Elements.ContainsKey("/Q") ? (int?)widget.Elements.GetInteger("/Q") : null)
            ?? (Inherited(field, "/Q", acroForm) as PdfInteger)?.Value ?? 0;

        var frm = new XForm(doc, new XRect(0, 0, formW, formH));
        using (var gfx = XGraphics.FromForm(frm))
        {
            // Fill is drawn before the border so the stroke sits on top.
            if (fill is not null)
                gfx.DrawRectangle(new XSolidBrush(fill.Value), 0, 0, formW, formH);
            if (stroke is not null && bw > 0)
            {
                var pen = new XPen(stroke.Value, bw);
                if (bstyle == "/D") pen.DashStyle = XDashStyle.Dash;
                // XGraphics has a top-left origin, so formH - bw/2 is the bottom edge for the
                // underline style. Other styles inset the rectangle by half the pen width to keep
                // the stroke inside.
                if (bstyle == "/U") gfx.DrawLine(pen, 0, formH - bw / 2, formW, formH - bw / 2);
                else gfx.DrawRectangle(pen, bw / 2, bw / 2, formW - bw, formH - bw);
            }

            double margin = FormTextLayout.Padding(bw);
            // Text is clipped to the area inside the border, with sizes clamped at zero for tiny
            // boxes.
            gfx.IntersectClip(new XRect(bw, bw, Math.Max(0, formW - 2 * bw), Math.Max(0, formH - 2 * bw)));
            var colorBrush = new XSolidBrush(color);

            // The family is chosen from all text to be drawn, so a list box uses one family for
            // every option.
            string allForFamily = items is not null ? string.Concat(items) : text;
            string family = FormTextLayout.FontFamilyFor(allForFamily, faceRaw);
            // Caches one XFont per size, since the comb and multiline paths request the same size
            // repeatedly.
            var fonts = new Dictionary<double, XFont>();
            XFont F(double size) => fonts.TryGetValue(size, out var f)
                ? f : fonts[size] = new XFont(family, size, XFontStyleEx.Regular,
                    new XPdfFontOptions(PdfFontEncoding.Unicode));
            double W(string s, double size) => s.Length == 0 ? 0 : gfx.MeasureString(s, F(size)).Width;

            if (items is not null)
            {
                // List box: one row per option, selected rows highlighted.
                double desiredSize = fontSize > 0 ? fontSize : 12;
                // A /DA size of 0 means 12 for list rows. Example: size 10 gives rows 11.5 high.
                double rowH = desiredSize * 1.15;
                var hilite = new XSolidBrush(XColor.FromArgb(153, 193, 218));
                for (int k = 0; k < items.Count; k++)
                {
                    double yy = bw + k * rowH;
                    // Rows that start below the form stop the loop; a partly visible last row is
                    // clipped.
                    if (yy > formH) break;
                    if (highlight is not null && highlight.Contains(k))
                        gfx.DrawRectangle(hilite, bw, yy, formW - 2 * bw, rowH);
                    gfx.DrawString(items[k], F(desiredSize), colorBrush,
                        margin, yy + Baseline(desiredSize, rowH), XStringFormats.BaseLineLeft);
                }
            }
            else if (text.Length > 0 && combCells > 0)
            {
                // One glyph per cell, horizontally centred in the cell.
                double size = FormTextLayout.SingleLineSize("W", fontSize, formW / combCells, formH, 0, W);
                double cell = formW / combCells;
                // Vertically centres using 0.72 × size as glyph height. Example: formH 20 and size
                // 10 give a baseline at 13.6.
                double baseline = (formH + size * 0.72) / 2;
                // Characters beyond the cell count are not drawn.
                for (int k = 0; k < text.Length && k < combCells; k++)
                {
                    string ch = text[k].ToString();
                    // Example: cell 20, glyph width 6, k = 2 gives x = 40 + 7 = 47.
                    gfx.DrawString(ch, F(size), colorBrush, k * cell + (cell - W(ch, size)) / 2, baseline,
                        XStringFormats.BaseLineLeft);
                }
            }
            else if (text.Length > 0 && multiline)
            {
                var (size, lines) = FormTextLayout.Multiline(text, fontSize, formW, formH, margin, W);
                double lineH = size * 1.15;
                for (int k = 0; k < lines.Count; k++)
                {
                    // Each line is centred in its own band of lineH, starting at the top margin.
                    double baseline = margin + k * lineH + Baseline(size, lineH);
                    gfx.DrawString(lines[k], F(size), colorBrush,
                        AlignX(quadding, formW, margin, W(lines[k], size)), baseline, XStringFormats.BaseLineLeft);
                }
            }
            else if (text.Length > 0)
            {
                // Line breaks become spaces so a single-line field never wraps.
                string single = text.Replace("\r", " ").Replace("\n", " ");
                double size = FormTextLayout.SingleLineSize(single, fontSize, formW, formH, margin, W);
                double baseline = (formH + size * 0.72) / 2;
                gfx.DrawString(single, F(size), colorBrush,
                    AlignX(quadding, formW, margin, W(single, size)), baseline, XStringFormats.BaseLineLeft);
            }
        }

        // The drawn XForm is converted into the form XObject that the /Matrix below is set on.
        var form = FreeTextWriter.GetPdfForm(frm);

        // /MK /R as the content matrix: rotate counter-clockwise, then
        // translate the rotated form back into the widget box.
        if (rot != 0)
        {
            double theta = rot * Math.PI / 180;
            // Rounding yields exact 0 or ±1. For 90 the matrix is [0 1 -1 0 formH 0], which maps
            // form corner (0,0) to (formH,0) and (formW,formH) to (0,formW), filling the unrotated
            // widget box.
            double a = Math.Round(Math.Cos(theta)), b = Math.Round(Math.Sin(theta));
            var (tx, ty) = rot switch
            {
                90 => (formH, 0.0),
                180 => (formW, formH),
                270 => (0.0, formW),
                _ => (0.0, 0.0),
            };
            var m = new PdfArray(doc);
            foreach (double v in new[] { a, b, -b, a, tx, ty })
                m.Elements.Add(new PdfReal(Math.Round(v, 3)));
            form.Elements["/Matrix"] = m;
        }
        return form;
    }

    /// <summary>
    /// Centres glyphs in a band. Example: band 11.5, size 10 gives (11.5 + 7.2) / 2 = 9.35.
    /// </summary>
    private static double Baseline(double size, double lineH) => (lineH + size * 0.72) / 2;

    /// <summary>
    /// Centring ignores padding, right alignment subtracts it, and any other /Q value aligns left.
    /// Example: w 100, textW 40, pad 2 gives 30 centred and 58 right.
    /// </summary>
    private static double AlignX(int q, double w, double pad, double textW) => q switch
    {
        1 => (w - textW) / 2,
        2 => w - pad - textW,
        _ => pad,
    };

    private static XColor? Color(PdfArray? a)
    {
        if (a is null) return null;
        // One entry is gray, three are RGB, four are CMYK converted naively. Any other count,
        // including an empty array, gives null, which means no fill or no border.
        return a.Elements.Count switch
        {
            1 => XColor.FromArgb((int)(V(0) * 255), (int)(V(0) * 255), (int)(V(0) * 255)),
            3 => XColor.FromArgb((int)(V(0) * 255), (int)(V(1) * 255), (int)(V(2) * 255)),
            4 => XColor.FromArgb(
                (int)((1 - V(0)) * (1 - V(3)) * 255),
                (int)((1 - V(1)) * (1 - V(3)) * 255),
                (int)((1 - V(2)) * (1 - V(3)) * 255)),
            _ => (XColor?)null,
        };

        // Components are clamped to 0–1 before scaling to 0–255.
        double V(int i) => Math.Clamp(a.Elements.GetReal(i), 0, 1);
    }

    /// <summary>Extracts the font family resource name, size and non-stroke
    /// colour from a /DA default appearance string ("Helv 0 Tf 0 g").</summary>
    internal static (string? font, double size, XColor color) ParseDa(string da)
    {
        // Tokens are split on whitespace only, so operands must be separated from operators by
        // spaces.
        var t = da.Split(new[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
        string? font = null;
        double size = 0;
        var color = XColors.Black;
        double N(string s) => double.TryParse(s, System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : 0;
        int B(double v) => (int)Math.Round(Math.Clamp(v, 0, 1) * 255);
        // Every token is scanned, so a later operator of the same kind overrides an earlier one.
        for (int i = 0; i < t.Length; i++)
        {
            switch (t[i])
            {
                case "Tf" when i >= 2:
                    // "/Helv 0 Tf" gives font "Helv" and size 0, which callers treat as auto-size.
                    // Negative sizes also become 0.
                    font = t[i - 2].TrimStart('/');
                    size = Math.Max(0, N(t[i - 1]));
                    break;
                case "g" when i >= 1:
                    // Unparseable numbers read as 0. Example: "0.5 g" gives 128 for each channel,
                    // since 127.5 rounds to even.
                    color = XColor.FromArgb(B(N(t[i - 1])), B(N(t[i - 1])), B(N(t[i - 1])));
                    break;
                case "rg" when i >= 3:
                    color = XColor.FromArgb(B(N(t[i - 3])), B(N(t[i - 2])), B(N(t[i - 1])));
                    break;
                case "k" when i >= 4:
                    // CMYK uses the same naive conversion as Color: each channel is (1 -
                    // component) × (1 - K).
                    double K = N(t[i - 1]);
                    color = XColor.FromArgb(
                        B((1 - N(t[i - 4])) * (1 - K)), B((1 - N(t[i - 3])) * (1 - K)),
                        B((1 - N(t[i - 2])) * (1 - K)));
                    break;
            }
        }
        return (font, size, color);
    }
}
