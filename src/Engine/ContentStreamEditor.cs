using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace PdfAnnotator.Engine;

/// <summary>
/// Minimal PDF content-stream tokenizer.  Not a general PDF lexer — it is just enough to find
/// operations (name + operand byte ranges) so we can excise or wrap single instances by byte
/// range, match the operation sequence against PDFium's page objects, and capture the text state
/// in effect at a text show.
/// </summary>
public sealed class ContentStreamEditor
{
    private sealed class Op
    {
        public string Name = "";
        /// <summary>Start of the operand tokens (or of the operator itself if there are none).</summary>
        public int OperandStart;
        /// <summary>One past the operator / inline-image end.</summary>
        public int End;
        /// <summary>1=text 2=path 3=image 4=shading 5=xobject 0=other</summary>
        public int Type;
        public bool EmptyText;
        public List<(int S, int E)> Operands = new();
    }

    public const int Text = 1, Path = 2, Image = 3, Shading = 4, Form = 5;

    private readonly byte[] _data;
    private readonly List<Op> _ops = new();

    private ContentStreamEditor(byte[] data)
    {
        _data = data;
        Parse();
    }

    public static ContentStreamEditor Parse(byte[] content) => new(content);

    /// <summary>
    /// Assign each Do operation a type from its XObject name (PDFium decides form/image from the
    /// XObject's Subtype; we take it from the resource dictionary), then verify that the operation
    /// type sequence matches pdfium's object type sequence exactly.  If it does, the i-th op is
    /// pdfium object i.  An empty text show (Tj/TJ with an empty string) is a real Tj but PDFium
    /// sometimes merges it into surrounding text or discards it; those are dropped from the op
    /// sequence in a second attempt if the first one fails.  Returns null on any mismatch.
    /// </summary>
    public int[]? MapObjects(IReadOnlyList<int> pdfiumTypes, Func<string, int> xobjectType)
    {
        // Do is typed by the resource lookup; a Do without a name operand gets 0 and drops out of
        // the match like any untyped op.
        foreach (var o in _ops)
            if (o.Name == "Do")
                o.Type = o.Operands.Count > 0 ? xobjectType(OperandText(o.Operands[^1]).TrimStart('/')) : 0;

        // The first pass keeps empty text shows; the second drops them, for pages where PDFium
        // merged or discarded them.
        foreach (var countEmpty in new[] { true, false })
        {
            var seq = _ops.Select((o, i) => (op: o, i))
                          .Where(t => t.op.Type != 0 && (countEmpty || !t.op.EmptyText))
                          .ToList();
            if (seq.Count != pdfiumTypes.Count)
                continue;
            bool ok = true;
            for (int i = 0; i < seq.Count && ok; i++)
                ok = seq[i].op.Type == pdfiumTypes[i];
            if (ok)
                return seq.Select(t => t.i).ToArray();
        }
        return null;
    }

    /// <summary>Remove the named operations (by their index into the op sequence) entirely.</summary>
    public byte[] Remove(IEnumerable<int> opIndexes) => Edit(opIndexes, new Dictionary<int, string>());

    /// <summary>
    /// Remove the named operations, and for those keyed in <paramref name="wraps"/> keep them but
    /// prepend the given matrix operands:
    /// image/form ops become <c>q &lt;m&gt; cm … Q</c> and path-paint ops are wrapped together with
    /// the path construction before them.  A removed text show that is directly followed by another
    /// show is kept but painted invisibly, so the following text stays where it was.
    /// Returns null when a wrap cannot be applied (other operations, or a path that sets a clip).
    /// </summary>
    public byte[] Edit(IEnumerable<int> removeOps, IReadOnlyDictionary<int, string> wraps) =>
        Edit(removeOps, wraps, Array.Empty<(int, string)>(), Array.Empty<(int Start, int End)>());

    /// <summary>
    /// <see cref="Edit(IEnumerable{int}, IReadOnlyDictionary{int, string})"/>, plus operators inserted
    /// in front of given ops (<paramref name="inserts"/>: op index, text) and whole op ranges cut out
    /// (<paramref name="blocks"/>, from <see cref="RemovableBlocks"/>).
    /// </summary>
    public byte[] Edit(IEnumerable<int> removeOps, IReadOnlyDictionary<int, string> wraps,
        IEnumerable<(int stream, string ops)> inserts, IEnumerable<(int Start, int End)> blocks)
    {
        var remove = new HashSet<int>(removeOps);
        // Edits as (start, endExclusive, replacement); inserts at the same spot are
        // ordered by the secondary key below.
        List<(int S, int E, string With)> edits = new();

        foreach (var (i, m) in wraps)
        {
            // The HashSet makes duplicate remove indexes harmless.
            if (remove.Contains(i)) continue;   // same range both ways: remove wins
            var o = _ops[i];
            int pos;
            if (o.Name is "Do" or "BI")
            {
                pos = o.OperandStart;
            }
            else if (o.Type == Path)
            {
                // Scan backwards over the path construction that this paint op paints and wrap
                // the whole group.  A clip inside the path would change the clip state outside
                // the wrap, so give up in that case.
                int j = i - 1;
                while (j >= 0 && (PathConstruction.Contains(_ops[j].Name) || _ops[j].Name is "W" or "W*"))
                {
                    if (_ops[j].Name is "W" or "W*")
                        return null!;
                    j--;
                }
                // A paint op with no path before it paints nothing of its own, so there is no
                // group to wrap.
                if (j == i - 1)   // no path construction before the paint op
                    return null!;
                // The wrap opens before the first construction op's operands, e.g. before "10 20
                // m" in "10 20 m 30 40 l S".
                pos = _ops[j + 1].OperandStart;
            }
            else
                return null!;
            edits.Add((pos, pos, $"q {m} cm "));
            edits.Add((o.End, o.End, " Q "));
        }

        foreach (int i in remove.OrderBy(i => i))
        {
            var o = _ops[i];
            switch (o.Name)
            {
                case "'":
                    // ' moves to the next line and then shows; T* keeps the line move so later
                    // text does not shift.
                    edits.Add((o.OperandStart, o.End, "T*"));
                    break;
                case "\"":
                    // Keep the word and character spacing the operator sets and the line move,
                    // drop the show.
                    edits.Add((o.OperandStart, o.End,
                               o.Operands.Count >= 3 ? $"{OperandText(o.Operands[0])} Tw {OperandText(o.Operands[1])} Tc T*" : "T*"));
                    break;
                case "Tj" or "TJ":
                    if (NextShowFollowsDirectly(i))
                    {
                        // The next show starts where this one leaves the pen: keep the advance,
                        // paint nothing (render mode 3), then restore the render mode.
                        string tr = CurrentTr(i);
                        // The Tr edits are inserts around the op, so the original show stays in
                        // the stream.
                        edits.Add((o.OperandStart, o.OperandStart, "3 Tr "));
                        edits.Add((o.End, o.End, $" {tr} Tr"));
                    }
                    else
                        edits.Add((o.OperandStart, o.End, ""));
                    break;
                case "Do" or "sh" or "BI":
                    edits.Add((o.OperandStart, o.End, ""));
                    break;
                default:
                    if (o.Type == Path)
                        edits.Add((o.End - o.Name.Length, o.End, "n"));  // n = end the path without painting
                    break;
            }
        }

        foreach (var (start, end) in blocks)
            edits.Add((_ops[start].OperandStart, _ops[end].End, ""));
        foreach (var (at, text) in inserts)
        {
            int pos = at < _ops.Count ? _ops[at].OperandStart : _data.Length;
            edits.Add((pos, pos, text));
        }

        // Sort by start, then end, with a wrap's opening "q" after other inserts at the same spot.
        var ordered = edits.OrderBy(e => e.S).ThenBy(e => e.E).ThenBy(e => e.With.StartsWith("q ") ? 1 : 0).ToList();
        var res = new List<byte>(_data.Length);
        int p = 0;
        foreach (var (s, e, with) in ordered)
        {
            // Edits that start inside an earlier replacement's range are dropped, so an op gets at
            // most one overlapping change.
            if (s < p) continue;  // overlapping edit – skip
            res.AddRange(new ArraySegment<byte>(_data, p, s - p));
            if (with.Length > 0)
                res.AddRange(Encoding.ASCII.GetBytes(with));
            p = e;
        }
        // p is always the end of the last applied edit, so the tail copy resumes exactly there.
        res.AddRange(new ArraySegment<byte>(_data, p, _data.Length - p));
        return res.ToArray();
    }

    private sealed record GState(
        string Font = "",
        string Size = "",
        string Tc = "0",
        string Tw = "0",
        string Tz = "100",
        string Tr = "0",
        string FillSpace = "",
        string FillColor = "",
        string StrokeSpace = "",
        string StrokeColor = "",
        string ExtGStates = "");

    public sealed class TextShow
    {
        public string Font = "";
        public string Size = "";
        public string Tc = "0";
        public string Tw = "0";
        public string Tz = "100";
        public string Tr = "0";
        public string FillSpace = "";
        public string FillColor = "";
        public string StrokeSpace = "";
        public string StrokeColor = "";
        public string ExtGStates = "";
        public string Operand = "";
        public bool IsArray;

        /// <summary>
        /// ExtGState and colour operators go inside q so the re-emitted text does not change the
        /// state of what follows it; Ts is forced to 0 and the position comes only from tm.
        /// </summary>
        public string Emit(string tm) =>
            $"q {ExtGStates}{FillSpace}{FillColor}{StrokeSpace}{StrokeColor}BT {Font} {Size} Tf " +
            $"{Tc} Tc {Tw} Tw {Tz} Tz {Tr} Tr 0 Ts {tm} Tm {(IsArray ? StripLeadingKerning(Operand) : Operand)} {(IsArray ? "TJ" : "Tj")} ET Q\n";

        private static string StripLeadingKerning(string array)
        {
            // For "[-120 (Ab) 5 (c)]" start is 1, end stops at '(' and the result is "[(Ab) 5
            // (c)]": the opening offset would otherwise move the first glyph away from tm.
            int start = array.IndexOf('[') + 1;
            int end = start;
            while (end < array.Length && array[end] is not '(' and not '<' and not ']')
                end++;
            // An operand without '[' or without any string keeps its original text.
            return start > 0 && end < array.Length ? "[" + array[end..] : array;
        }
    }

    /// <summary>
    /// Capture rendering details for chosen text show operations so they can be re-emitted at a new
    /// location: the current graphics state at the op (font/size/charspacing/wordspacing/hscale/render
    /// mode, fill/stroke colour operators and ExtGState operators) plus the shown operand, which for
    /// <c>TJ</c> is the whole kerning array.
    /// Returns null when some op is not a text show, has no font, or uses a clipping render mode.
    /// Graphics state is scoped by q/Q.
    /// </summary>
    public Dictionary<int, TextShow>? DescribeTextShows(IEnumerable<int> opIndexes)
    {
        // The raw bytes include the operator, so each captured colour or gs fragment can be
        // replayed as is; the trailing space keeps fragments apart when concatenated.
        string Raw(Op i) => Encoding.Latin1.GetString(_data, i.OperandStart, i.End - i.OperandStart) + " ";
        string Arg(Op o, int i) => i < o.Operands.Count ? OperandText(o.Operands[i]) : "0";

        var want = new HashSet<int>(opIndexes);
        var result = new Dictionary<int, TextShow>();
        if (want.Count == 0)
            return result;
        int last = want.Max();
        var stack = new Stack<GState>();
        var g = new GState();
        // Ops after the last wanted index cannot affect any result, so the walk stops there.
        for (int i = 0; i <= last && i < _ops.Count; i++)
        {
            var o = _ops[i];
            switch (o.Name)
            {
                case "q":
                    stack.Push(g);
                    break;
                case "Q":
                    // An unmatched Q is ignored rather than resetting the state.
                    if (stack.Count > 0) g = stack.Pop();
                    break;
                case "Tf" when o.Operands.Count >= 2:
                    g = g with { Font = OperandText(o.Operands[0]), Size = OperandText(o.Operands[1]) };
                    break;
                case "Tc":
                    g = g with { Tc = Arg(o, 0) };
                    break;
                case "Tw":
                    g = g with { Tw = Arg(o, 0) };
                    break;
                case "Tz":
                    g = g with { Tz = Arg(o, 0) };
                    break;
                case "Tr":
                    g = g with { Tr = Arg(o, 0) };
                    break;
                case "\"":
                    g = g with { Tw = Arg(o, 0), Tc = Arg(o, 1) };
                    break;
                case "rg" or "g" or "k":
                    // A device colour operator also sets the colour space, so any earlier cs
                    // capture is cleared.
                    g = g with { FillSpace = "", FillColor = Raw(o) };
                    break;
                case "RG" or "G" or "K":
                    g = g with { StrokeSpace = "", StrokeColor = Raw(o) };
                    break;
                case "cs":
                    // Setting a colour space resets the colour, so a later sc/scn must be captured
                    // to replay it.
                    g = g with { FillSpace = Raw(o), FillColor = "" };
                    break;
                case "CS":
                    g = g with { StrokeSpace = Raw(o), StrokeColor = "" };
                    break;
                case "sc" or "scn":
                    g = g with { FillColor = Raw(o) };
                    break;
                case "SC" or "SCN":
                    g = g with { StrokeColor = Raw(o) };
                    break;
                case "gs":
                    // gs fragments accumulate because each may set different parameters; q/Q still
                    // restores the earlier list.
                    g = g with { ExtGStates = g.ExtGStates + Raw(o) };
                    break;
            }
            if (want.Contains(i))
            {
                // Only text shows with a known font and a non-clipping render mode (0–3)
                // can be re-emitted on their own.
                if (o.Type != Text || o.Operands.Count == 0 || g.Font.Length == 0)
                    return null;
                // Modes 4 and up add to the clip path; a non-numeric Tr is also rejected.
                if (!int.TryParse(g.Tr, out int tr) || tr >= 4)
                    return null;
                result[i] = new TextShow
                {
                    Font = g.Font,
                    Size = g.Size,
                    Tc = g.Tc,
                    Tw = g.Tw,
                    Tz = g.Tz,
                    Tr = g.Tr,
                    FillSpace = g.FillSpace,
                    FillColor = g.FillColor,
                    StrokeSpace = g.StrokeSpace,
                    StrokeColor = g.StrokeColor,
                    ExtGStates = g.ExtGStates,
                    Operand = OperandText(o.Operands[^1]),
                    IsArray = o.Name == "TJ"
                };
            }
        }
        return result;
    }

    /// <summary>The state in effect at one op: CTM, clip box (page space), the enclosing BT and
    /// /DeftText marked-content block (op indices, -1 for none), and for text shows the show itself,
    /// its Tf size and rise.</summary>
    public sealed class OpState
    {
        public Affine Ctm = Affine.Identity;
        public PdfBox? Clip;
        public int Bt = -1;
        public int DeftBlock = -1;
        public TextShow? Show;
        public double TfSize;
        public double Rise;
    }

    /// <summary>Walk the stream once and record the <see cref="OpState"/> at every op.</summary>
    public List<OpState> Analyze()
    {
        static double Num(string t) => double.TryParse(t, System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : 0;
        var textOps = Enumerable.Range(0, _ops.Count).Where(i => _ops[i].Type == Text).ToList();
        var shows = DescribeTextShows(textOps)
            ?? textOps.Select(i => (i, s: DescribeTextShows(new[] { i }))).Where(t => t.s != null)
                      .ToDictionary(t => t.i, t => t.s![t.i]);

        var result = new List<OpState>(_ops.Count);
        var stack = new Stack<(Affine Ctm, PdfBox? Clip, double Rise)>();
        var marks = new Stack<int>();
        Affine ctm = Affine.Identity;
        PdfBox? clip = null;
        double rise = 0;
        int bt = -1;
        bool clipPending = false;
        var path = new List<(double X, double Y)>();
        for (int i = 0; i < _ops.Count; i++)
        {
            var o = _ops[i];
            double A(int k) => k < o.Operands.Count ? Num(OperandText(o.Operands[k])) : 0;
            switch (o.Name)
            {
                case "q": stack.Push((ctm, clip, rise)); break;
                case "Q": if (stack.Count > 0) (ctm, clip, rise) = stack.Pop(); break;
                case "cm": ctm = new Affine(A(0), A(1), A(2), A(3), A(4), A(5)) * ctm; break;
                case "Ts": rise = A(0); break;
                case "BT": bt = i; break;
                case "ET": bt = -1; break;
                case "BDC" or "BMC":
                    marks.Push(o.Operands.Count > 0 && OperandText(o.Operands[0]) == "/DeftText" ? i : -1);
                    break;
                case "EMC": if (marks.Count > 0) marks.Pop(); break;
                case "m" or "l": path.Add((A(0), A(1))); break;
                case "c": path.Add((A(0), A(1))); path.Add((A(2), A(3))); path.Add((A(4), A(5))); break;
                case "v" or "y": path.Add((A(0), A(1))); path.Add((A(2), A(3))); break;
                case "re":
                    path.Add((A(0), A(1)));
                    path.Add((A(0) + A(2), A(1) + A(3)));
                    break;
                case "W" or "W*": clipPending = true; break;
            }
            int block = marks.FirstOrDefault(m => m >= 0, -1);
            var st = new OpState { Ctm = ctm, Clip = clip, Bt = bt, DeftBlock = block, Rise = rise };
            if (o.Type == Text && shows.TryGetValue(i, out var show))
            {
                st.Show = show;
                st.TfSize = Num(show.Size);
            }
            result.Add(st);
            if (o.Type == Path || o.Name == "n")
            {
                if (clipPending && path.Count > 0)
                {
                    var pts = path.Select(p => ctm.Apply(p.X, p.Y)).ToList();
                    var box = new PdfBox((float)pts.Min(p => p.x), (float)pts.Min(p => p.y), (float)pts.Max(p => p.x), (float)pts.Max(p => p.y));
                    // An empty intersection keeps X0 > X1, which nothing fits into.
                    clip = clip is { } c
                        ? new PdfBox(Math.Max(c.X0, box.X0), Math.Max(c.Y0, box.Y0), Math.Min(c.X1, box.X1), Math.Min(c.Y1, box.Y1))
                        : box;
                }
                clipPending = false;
                path.Clear();
            }
        }
        return result;
    }

    /// <summary>/DeftText blocks (BDC … EMC, as op index ranges keyed by the BDC) whose text shows are all
    /// being removed: those go out whole, with the state operators and decorations around the text.</summary>
    public Dictionary<int, (int Start, int End)> RemovableBlocks(ISet<int> removeOps)
    {
        var result = new Dictionary<int, (int Start, int End)>();
        var open = new Stack<int>();
        for (int i = 0; i < _ops.Count; i++)
        {
            var n = _ops[i].Name;
            if (n is "BDC" or "BMC")
                open.Push(_ops[i].Operands.Count > 0 && OperandText(_ops[i].Operands[0]) == "/DeftText" ? i : -1);
            else if (n == "EMC" && open.Count > 0)
            {
                int start = open.Pop();
                if (start < 0) continue;
                var texts = Enumerable.Range(start, i - start).Where(k => _ops[k].Type == Text).ToList();
                if (texts.Count > 0 && texts.All(removeOps.Contains)) result[start] = (start, i);
            }
        }
        return result;
    }

    /// <summary>Where new operators can go in place of the op at <paramref name="op"/>: before the
    /// removable block holding it, else before its BT. Returns the op index to insert in front of and
    /// the op whose state applies there.</summary>
    public (int at, int state) InsertionPoint(int op, List<OpState> states, IReadOnlyDictionary<int, (int Start, int End)> blocks)
    {
        var st = states[op];
        if (st.DeftBlock >= 0 && blocks.ContainsKey(st.DeftBlock)) return (st.DeftBlock, st.DeftBlock);
        int at = st.Bt >= 0 ? st.Bt : op;
        return (at, at);
    }

    /// <summary>True when a later Tj/TJ follows the op at <paramref name="i"/> with no positioning
    /// operator in between — i.e. the text shown there takes the pen position this show leaves.</summary>
    private bool NextShowFollowsDirectly(int i)
    {
        // Show operators ' and " move to the next line, so they count as positioning, not as a
        // following show.
        for (int j = i + 1; j < _ops.Count; j++)
        {
            var n = _ops[j].Name;
            if (n is "Tj" or "TJ") return true;
            if (Positioning.Contains(n)) return false;
        }
        return false;
    }

    /// <summary>The render mode (Tr) in effect at op index <paramref name="i"/>,
    /// tracked through q/Q like the rest of the graphics state.</summary>
    private string CurrentTr(int i)
    {
        var stack = new Stack<string>();
        string tr = "0";
        for (int j = 0; j < i; j++)
        {
            var o = _ops[j];
            if (o.Name == "q")
                stack.Push(tr);
            else if (o.Name == "Q")
                tr = stack.Count > 0 ? stack.Pop() : "0";
            else if (o.Name == "Tr" && o.Operands.Count > 0)
                tr = OperandText(o.Operands[0]);
        }
        return tr;
    }

    private static readonly HashSet<string> PathConstruction = new() { "m", "l", "c", "v", "y", "h", "re" };
    private static readonly HashSet<string> Positioning = new() { "Td", "TD", "Tm", "T*", "'", "\"", "ET", "BT" };
    private static readonly HashSet<string> Shows = new() { "Tj", "TJ", "'", "\"" };

    private string OperandText((int S, int E) r) => Encoding.Latin1.GetString(_data, r.S, r.E - r.S);

    // ---------------- tokenizer ----------------

    private static bool IsWhite(byte c) => c is 0 or 9 or 10 or 12 or 13 or 32;
    private static bool IsDelim(byte c) => c is (byte)'(' or (byte)')' or (byte)'<' or (byte)'>' or (byte)'[' or (byte)']'
                                           or (byte)'{' or (byte)'}' or (byte)'/' or (byte)'%';

    private void Parse()
    {
        byte[] d = _data;
        int n = d.Length, i = 0;
        int operandStart = -1;
        var operands = new List<(int S, int E)>();
        int depth = 0;
        void AddOperand(int s, int e)
        {
            if (operandStart < 0) operandStart = s;
            if (depth == 0) operands.Add((s, e));
        }
        int inlineImageOpen = -1;   // start of the outermost open array or dictionary
        while (i < n)
        {
            byte c = d[i];
            if (IsWhite(c)) { i++; continue; }
            if (c == '%') { while (i < n && d[i] != '\n' && d[i] != '\r') i++; continue; }
            int s0 = i;

            if (c == '(')
            {
                // Nesting starts at 0 and the opening '(' itself raises it to 1, so the string
                // ends when the matching ')' brings it back to 0.
                int nesting = 0;
                while (i < n)
                {
                    // A backslash escapes the next byte, so an escaped parenthesis never changes
                    // the nesting count; i may step one past n here, which the loop condition
                    // absorbs.
                    if (d[i] == '\\') { i += 2; continue; }
                    if (d[i] == '(') nesting++;
                    else if (d[i] == ')') { if (--nesting == 0) { i++; break; } }
                    i++;
                }
                AddOperand(s0, i);
                continue;
            }
            if (c == '<' && i + 1 < n && d[i + 1] == '<')
            {
                if (depth == 0) inlineImageOpen = i;
                if (operandStart < 0) operandStart = i;
                depth++;
                i += 2;
                continue;
            }
            if (c == '>' && i + 1 < n && d[i + 1] == '>')
            {
                i += 2;
                // Only the outermost dictionary becomes one operand spanning from its "<<" to the
                // closing ">>"; nested tokens are skipped by AddOperand while depth > 0.
                if (--depth == 0) { operands.Add((inlineImageOpen, i)); }
                if (depth < 0) depth = 0;
                continue;
            }
            if (c == '<') { while (i < n && d[i] != '>') i++; i++; AddOperand(s0, i); continue; }
            if (c == '[')
            {
                if (depth == 0) inlineImageOpen = i;
                if (operandStart < 0) operandStart = i;
                depth++;
                i++;
                continue;
            }
            if (c == ']')
            {
                i++;
                // Same rule for arrays: a whole TJ kerning array is one operand, from the
                // outermost '[' to its ']'.
                if (--depth == 0) { operands.Add((inlineImageOpen, i)); }   // completed a bracketed operand
                if (depth < 0) depth = 0;
                continue;
            }
            if (c == '/')   // name operand
            {
                i++;
                while (i < n && !IsWhite(d[i]) && !IsDelim(d[i])) i++;
                AddOperand(s0, i);
                continue;
            }
            // number, boolean, null, or operator
            while (i < n && !IsWhite(d[i]) && !IsDelim(d[i])) i++;
            // A lone delimiter that no branch handled (such as a stray ')' or '}') would otherwise
            // loop forever; step over it.
            if (i == s0) { i++; continue; }
            string tok = Encoding.ASCII.GetString(d, s0, i - s0);

            // Any token inside an open array or dictionary is an operand, so names and keywords
            // there never end an operation.
            bool isOperand = depth > 0 || char.IsDigit(tok[0]) || tok[0] is '+' or '-' or '.' ||
                             tok == "true" || tok == "false" || tok == "null";
            if (isOperand) { AddOperand(s0, i); continue; }

            var op = new Op { Name = tok, OperandStart = operandStart >= 0 ? operandStart : s0, End = i, Operands = operands };

            if (tok == "BI")
            {
                // Inline image - data lives inside the op; find the next standalone "EI".
                int id = IndexOf(d, "ID", i);
                // Image data starts after "ID" and the single whitespace byte that follows it,
                // hence the +3.
                int j = id < 0 ? -1 : id + 3;
                while (j >= 0 && j < n - 1)
                {
                    // "EI" only counts when whitespace surrounds it, so the same two bytes inside
                    // binary image data are not taken as the end.
                    if (d[j] == 'E' && d[j + 1] == 'I' && IsWhite(d[j - 1]) && (j + 2 >= n || IsWhite(d[j + 2])))
                        break;
                    j++;
                }
                // Without a closing EI the inline image runs to the end of the stream.
                i = (j >= 0 && j < n - 1) ? j + 2 : n;
                op.End = i;
                op.Type = Image;
            }
            else
            {
                op.Type = tok switch { "Tj" or "TJ" or "'" or "\"" => Text,
                    "S" or "s" or "f" or "F" or "f*" or "B" or "B*" or "b" or "b*" => Path,
                    "sh" => Shading, _ => 0 };
                if (op.Type == Text)
                    op.EmptyText = IsEmptyShow(op);
            }
            _ops.Add(op);
            operandStart = -1;
            operands = new();
            // Each operation gets a fresh operand list; an unbalanced bracket cannot leak its
            // depth into the next operation.
            depth = 0;
        }
    }

    private bool IsEmptyShow(Op op)
    {
        if (op.Operands.Count == 0) return true;
        string txt = OperandText(op.Operands[^1]).Trim();
        if (txt == "()" || txt == "<>") return true;
        // A TJ array with no literal string and either no hex string or an empty "<>" shows
        // nothing, e.g. "[-250]" holds only a kerning number.
        return op.Name == "TJ" && !txt.Contains('(') && (!txt.Contains('<') || txt.Contains("<>"));
    }

    private static int IndexOf(byte[] d, string s, int from)
    {
        byte[] b = Encoding.ASCII.GetBytes(s);
        for (int i = from; i <= d.Length - b.Length; i++)
        {
            bool ok = true;
            for (int j = 0; j < b.Length && ok; j++) ok = d[i + j] == b[j];
            if (ok && (i == 0 || IsWhite(d[i - 1])) && (i + b.Length >= d.Length || IsWhite(d[i + b.Length])))
                return i;
        }
        return -1;
    }
}
