/*
 * Finds signature dictionaries by scanning the raw file bytes and compares a signed revision with
 * the current file. ReadSignatures regex-matches every /ByteRange, walks back with DictStart to
 * the enclosing dictionary and parses one level of it with ReadDict. ReadDict relies on SkipValue,
 * SkipWs and IsDelim to step over nested values, and HexBytes and PdfString decode /Contents and
 * text entries. Compare opens both versions with PdfSharp and checks each page's joined content
 * bytes and annotation counts through ContentBytes and CountAnnots. Parsing works on Latin-1 text,
 * so every character index equals a byte offset.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Pdf.IO;

namespace PdfAnnotator.Engine;

/// <summary>签名的字节是否完好。</summary>
public enum SignatureIntegrity { Valid, Invalid, Unsupported }

/// <summary>签名证书能否确认签名人。</summary>
public enum SignatureTrust { Unknown, Trusted, SelfSigned, Untrusted, UntrustedRoot, Error }

/// <summary>签名状态的总评，决定图标和颜色。</summary>
public enum SignatureLevel { Unknown, Good, IdentityUnknown, Warn, Bad }

public static partial class PdfSignatureVerifier
{
    /// <summary>/DocMDP 的 /P：1 不许改，2 只许填表和签名，3 另许批注。</summary>
    public const int DocMdpNoChanges = 1;
    public const int DocMdpFormsSignaturesOnly = 2;
    public const int DocMdpFormsSignaturesAnnotations = 3;

    /// <summary>
    /// Matches /ByteRange followed by any count of integers in brackets; group 1 is the inner
    /// number list.
    /// </summary>
    private static readonly Regex ByteRangeRx = new(
        @"/ByteRange\s*\[\s*((?:\d+\s+)*\d+)\s*\]", RegexOptions.Compiled);

    /// <summary>在原始字节里找出每个带 /ByteRange 的签名字典（签名字典不会放进对象流）。</summary>
    private static List<RawSig> ReadSignatures(byte[] bytes)
    {
        // Latin-1 maps each byte to exactly one char, so match positions are byte offsets and no
        // byte is lost.
        var text = Encoding.Latin1.GetString(bytes);
        var list = new List<RawSig>();
        var seen = new HashSet<long>();
        foreach (Match m in ByteRangeRx.Matches(text))
        {
            // A null separator array splits on any whitespace.
            var nums = m.Groups[1].Value.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)
                .Select(s => long.Parse(s, CultureInfo.InvariantCulture)).ToList();
            // An odd-length or too-short list cannot form (offset, length) pairs and is skipped.
            if (nums.Count < 4 || nums.Count % 2 != 0) continue;
            var raw = new RawSig();
            // [0 100 300 50] gives (0,100) and (300,50); the dedup key below is 0+100 = 100, the
            // offset where the first range ends.
            for (int i = 0; i < nums.Count; i += 2) raw.Ranges.Add((nums[i], nums[i + 1]));
            // 增量更新里同一份签名字典可能出现多次：按 /Contents 的位置去重
            if (!seen.Add(raw.Ranges[0].off + raw.Ranges[0].len)) continue;

            // The dictionary start is found by scanning back from the match; -1 means none was
            // found and the entry is skipped.
            int start = DictStart(text, m.Index);
            if (start < 0) continue;
            // Values are kept as raw text and decoded per key below.
            var dict = ReadDict(text, start, out _);
            if (dict.TryGetValue("/Contents", out var contents)) raw.Contents = HexBytes(contents);
            // /SubFilter is stored without its leading slash.
            if (dict.TryGetValue("/SubFilter", out var sf)) raw.SubFilter = sf.TrimStart('/');
            if (dict.TryGetValue("/Reason", out var reason)) raw.Reason = PdfString(reason);
            if (dict.TryGetValue("/M", out var time)) raw.Time = PdfString(time);
            if (dict.TryGetValue("/Reference", out var reference))
            {
                // Takes the first digit after /P that follows /DocMDP, across line breaks thanks
                // to Singleline; a /DocMDP without a readable /P falls back to level 2.
                var p = Regex.Match(reference, @"/DocMDP.*?/P\s+(\d)", RegexOptions.Singleline);
                if (p.Success) raw.DocMdp = p.Groups[1].Value[0] - '0';
                else if (reference.Contains("/DocMDP")) raw.DocMdp = DocMdpFormsSignaturesOnly;
            }
            // Index is the position in the returned list and counts only the signatures kept.
            raw.Index = list.Count;
            list.Add(raw);
        }
        return list;
    }

    /// <summary>从 pos 往回找包住它的那个 &lt;&lt;。</summary>
    private static int DictStart(string t, int pos)
    {
        // Scanning backwards, each ">>" passed opens a nested dictionary to skip, so the first
        // "<<" met at depth 0 is the enclosing one; in "<</A <</B 1>> /ByteRange" the inner pair
        // cancels out.
        int depth = 0;
        // The loop stops above index 0 because each test also reads t[i-1].
        for (int i = pos - 1; i > 0; i--)
        {
            if (t[i] == '>' && t[i - 1] == '>') { depth++; i--; }
            else if (t[i] == '<' && t[i - 1] == '<')
            {
                // Returns the index of the first '<' of the pair.
                if (depth == 0) return i - 1;
                depth--; i--;
            }
        }
        return -1;
    }

    /// <summary>读一层字典：键 → 值的原文（子字典、数组、字符串原样保留）。</summary>
    private static Dictionary<string, string> ReadDict(string t, int start, out int end)
    {
        var d = new Dictionary<string, string>();
        // Parsing starts just after the opening "<<".
        int i = start + 2;
        while (i < t.Length)
        {
            i = SkipWs(t, i);
            // ">>" closes this level, and end points just past it.
            if (i + 1 < t.Length && t[i] == '>' && t[i + 1] == '>') { end = i + 2; return d; }
            // Anything that does not start a key is stepped over one char at a time.
            if (t[i] != '/') { i++; continue; }
            int k = i + 1;
            while (k < t.Length && !IsDelim(t[k])) k++;
            var key = t[i..k];
            int v = SkipWs(t, k);
            int ve = SkipValue(t, v);
            // A repeated key keeps its last value.
            d[key] = t[v..ve].Trim();
            i = ve;
        }
        // A dictionary with no closing ">>" runs to the end of the text and returns whatever was
        // read.
        end = t.Length;
        return d;
    }

    private static int SkipValue(string t, int i)
    {
        if (i >= t.Length) return i;
        char c = t[i];
        // A nested dictionary is skipped by parsing it recursively and taking its end.
        if (c == '<' && i + 1 < t.Length && t[i + 1] == '<') { ReadDict(t, i, out int e); return e; }
        // A hex string ends at the first '>'.
        if (c == '<') { int e = t.IndexOf('>', i); return e < 0 ? t.Length : e + 1; }
        if (c == '(')
        {
            int depth = 0;
            for (int k = i; k < t.Length; k++)
            {
                // An escaped character is skipped, so "\(" does not count toward nesting.
                if (t[k] == '\\') { k++; continue; }
                // depth starts at 0 and the opening '(' raises it to 1; the string ends when depth
                // returns to 0.
                if (t[k] == '(') depth++;
                else if (t[k] == ')' && --depth == 0) return k + 1;
            }
            return t.Length;
        }
        if (c == '[')
        {
            int k = i + 1;
            // Each element is skipped as a whole value, so a string or dictionary holding ']' does
            // not end the array early.
            while (k < t.Length && t[k] != ']') { k = SkipWs(t, k); if (k < t.Length && t[k] != ']') k = SkipValue(t, k); }
            return Math.Min(k + 1, t.Length);
        }
        if (c == '/') { int k = i + 1; while (k < t.Length && !IsDelim(t[k])) k++; return k; }
        // 数字、布尔、间接引用（"12 0 R"）
        var m = Regex.Match(t.Substring(i, Math.Min(40, t.Length - i)), @"^\d+\s+\d+\s+R");
        // Only the first 40 chars are tested, enough for an indirect reference such as "12 0 R",
        // which contains spaces and so must be consumed whole.
        if (m.Success) return i + m.Length;
        int j = i;
        while (j < t.Length && !IsDelim(t[j])) j++;
        // At least one char is consumed, so callers always move forward.
        return Math.Max(j, i + 1);
    }

    /// <summary>
    /// NUL counts as whitespace as well.
    /// </summary>
    private static int SkipWs(string t, int i)
    {
        while (i < t.Length && (char.IsWhiteSpace(t[i]) || t[i] == '\0')) i++;
        return i;
    }

    /// <summary>
    /// NUL and the PDF bracket characters end a token, just as whitespace does.
    /// </summary>
    private static bool IsDelim(char c) => char.IsWhiteSpace(c) || c is '/' or '<' or '>' or '[' or ']' or '(' or ')' or '\0';

    private static byte[] HexBytes(string s)
    {
        var hex = new StringBuilder();
        foreach (var c in s) if (Uri.IsHexDigit(c)) hex.Append(c);
        // An odd digit count is padded with a trailing 0, so "ABC" becomes the bytes AB C0.
        if (hex.Length % 2 == 1) hex.Append('0');
        return Convert.FromHexString(hex.ToString());
    }

    /// <summary>PDF 字符串（字面或十六进制；UTF-16BE 带 BOM 的按 Unicode 读）。</summary>
    private static string? PdfString(string v)
    {
        byte[] b;
        if (v.StartsWith('<')) b = HexBytes(v);
        else if (v.StartsWith('('))
        {
            var ms = new MemoryStream();
            // The loop runs between the outer parentheses.
            for (int i = 1; i < v.Length - 1; i++)
            {
                char c = v[i];
                // Unescaped chars are cut to one byte, which matches the Latin-1 text they came
                // from.
                if (c != '\\') { ms.WriteByte((byte)c); continue; }
                // A backslash just before the closing parenthesis ends the loop.
                if (++i >= v.Length - 1) break;
                c = v[i];
                switch (c)
                {
                    case 'n': ms.WriteByte(10); break;
                    case 'r': ms.WriteByte(13); break;
                    case 't': ms.WriteByte(9); break;
                    case 'b': ms.WriteByte(8); break;
                    case 'f': ms.WriteByte(12); break;
                    // A backslash before a line break is a continuation and writes nothing; CR LF
                    // counts as one break.
                    case '\r': if (i + 1 < v.Length && v[i + 1] == '\n') i++; break;
                    case '\n': break;
                    default:
                        if (c is >= '0' and <= '7')
                        {
                            int n = 0, k = 0;
                            // Up to three octal digits are read, so "\101" writes 65.
                            while (k < 3 && i < v.Length - 1 && v[i] is >= '0' and <= '7') { n = n * 8 + (v[i] - '0'); i++; k++; }
                            // Steps back one because the for loop will increment i again.
                            i--;
                            ms.WriteByte((byte)n);
                        }
                        else ms.WriteByte((byte)c);
                        break;
                }
            }
            b = ms.ToArray();
        }
        else return null;
        // An FE FF prefix means UTF-16BE, and the two mark bytes are dropped.
        if (b.Length >= 2 && b[0] == 0xFE && b[1] == 0xFF) return Encoding.BigEndianUnicode.GetString(b, 2, b.Length - 2);
        // An EF BB BF prefix means UTF-8 and is dropped likewise.
        if (b.Length >= 3 && b[0] == 0xEF && b[1] == 0xBB && b[2] == 0xBF) return Encoding.UTF8.GetString(b, 3, b.Length - 3);
        // Anything else is read byte for byte as Latin-1.
        return Encoding.Latin1.GetString(b);
    }

    /// <summary>
    /// 签名时的版本和现在的文件逐页比对：内容流变了的页、非表单批注有增减的页、新增的表单控件数。
    /// </summary>
    private static PostSignChanges Compare(byte[] signedRevision, byte[] current, CancellationToken ct)
    {
        // Both versions are opened from memory in Import mode for reading.
        using var before = PdfReader.Open(new MemoryStream(signedRevision), PdfDocumentOpenMode.Import);
        using var after = PdfReader.Open(new MemoryStream(current), PdfDocumentOpenMode.Import);
        var c = new PostSignChanges { PagesBefore = before.PageCount, PagesAfter = after.PageCount };
        // Only pages present in both versions are compared; added or removed pages show up only in
        // the page counts.
        int n = Math.Min(before.PageCount, after.PageCount);
        // 页太多时只比前面那些，结果记为不完整
        if (n > MaxComparePages) { c.Incomplete = true; n = MaxComparePages; }
        for (int i = 0; i < n; i++)
        {
            // Cancellation is checked once per page.
            ct.ThrowIfCancellationRequested();
            PdfPage pb = before.Pages[i], pa = after.Pages[i];
            // Any byte difference in the joined content streams marks the page.
            if (!ContentBytes(pb).AsSpan().SequenceEqual(ContentBytes(pa))) c.ContentPages.Add(i);
            var (wb, ob) = CountAnnots(pb);
            var (wa, oa) = CountAnnots(pa);
            // Only the number of non-widget annotations is compared.
            if (ob != oa) c.AnnotPages.Add(i);
            // Only widget increases are summed; a page that lost widgets adds nothing.
            if (wa > wb) c.WidgetsAdded += wa - wb;
        }
        return c;
    }

    private static byte[] ContentBytes(PdfPage page)
    {
        var ms = new MemoryStream();
        // /Contents may be one stream or an array of streams; both are joined in order.
        var contents = page.Elements.GetObject("/Contents");
        var items = new List<PdfItem>();
        if (contents is PdfArray arr) items.AddRange(arr.Elements);
        else if (contents != null) items.Add(contents);
        foreach (var it in items)
        {
            // References are resolved to the objects they point at.
            var obj = it is PdfReference r ? r.Value : it;
            if (obj is PdfDictionary { Stream: not null } d)
            {
                // Decoded bytes are used when available, otherwise the stored bytes.
                var data = d.Stream.UnfilteredValue ?? d.Stream.Value;
                ms.Write(data);
            }
        }
        return ms.ToArray();
    }

    private static (int Widgets, int Others) CountAnnots(PdfPage page)
    {
        int w = 0, o = 0;
        if (page.Elements.GetObject("/Annots") is PdfArray annots)
            foreach (var it in annots.Elements)
            {
                var a = (it is PdfReference r ? r.Value : it) as PdfDictionary;
                if (a == null) continue;
                // Widgets are form controls; every other subtype counts toward Others.
                if (a.Elements.GetName("/Subtype") == "/Widget") w++; else o++;
            }
        return (w, o);
    }
}
