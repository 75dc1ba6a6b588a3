/*
 * Reads the pieces of a SentencePiece model file by walking the protobuf bytes by hand, and keeps
 * a score for each piece. ParseModelProto walks the top-level fields and hands each pieces
 * sub-message to ParseSentencePiece. ReadVarint and SkipField move a shared position through the
 * byte array. The constructor then derives the longest piece length and the lowest score. Tokenize
 * uses both: it marks spaces with ▁, finds the highest-scoring split with dynamic programming, and
 * falls back to single characters where no piece matches. PiecesToText reverses the marking.
 */
using System.IO;
using System.Text;
using PdfAnnotator.Localization;

namespace PdfAnnotator;

/// <summary>
/// 读取 SentencePiece 模型（<c>tokenizer.model</c>）并按 Unigram 做分词。
/// 只需要两样：每个词片的 log-prob 分数，和预分词规则 ——
/// 空格变成 ▁，并且序列开头总有一个 ▁（"a b" → [▁a, ▁b]）。
/// </summary>
public class SpmUnigramTokenizer
{
    private const char SpmSpace = '\u2581';        // ▁

    // 词片 → 分数；只收 NORMAL 和 USER_DEFINED 两类词片
    private readonly Dictionary<string, double> _pieces = new(StringComparer.Ordinal);
    /// <summary>
    /// This is the longest piece, counted in UTF-16 chars, and it bounds how far Tokenize looks
    /// ahead from each position.
    /// </summary>
    private readonly int _maxPieceLength;
    /// <summary>
    /// This starts from 0, so it is never above 0 even if every score is positive.
    /// </summary>
    private readonly double _minScore;

    public SpmUnigramTokenizer(string spmFilePath)
    {
        byte[] data = File.ReadAllBytes(spmFilePath);
        ParseModelProto(data);
        if (_pieces.Count == 0)
            throw new InvalidDataException(Loc.F("SentencePiece 模型中没有词片: {0}", spmFilePath));

        // Starting at 1 guarantees that the lookahead tries at least one character.
        int maxLen = 1;
        double minScore = 0;
        foreach (var kv in _pieces)
        {
            if (kv.Key.Length > maxLen) maxLen = kv.Key.Length;
            if (kv.Value < minScore) minScore = kv.Value;
        }
        _maxPieceLength = maxLen;
        _minScore = minScore;
    }

    public int PieceCount => _pieces.Count;

    /// <summary>最大化总 log-prob 之和的分词，按 ▁ 规则预处理（没有词片覆盖的字符逐字符兜底）。</summary>
    public List<string> Tokenize(string text)
    {
        var result = new List<string>();
        // Null, empty or all-whitespace input gives an empty list.
        if (string.IsNullOrWhiteSpace(text)) return result;

        // ▁ 规则：连续空白合并成单个 ▁，序列开头总是一个 ▁，末尾的 ▁ 去掉。
        var marked = new StringBuilder(text.Length + 1);
        bool pendingSpace = true;   // 序列开头已经相当于一个空格
        foreach (char ch in text)
        {
            if (char.IsWhiteSpace(ch))
            {
                if (!pendingSpace)
                {
                    marked.Append(SpmSpace);
                    pendingSpace = true;
                }
            }
            else
            {
                // Only the very first non-space character gets a leading ▁. Later runs of
                // whitespace were already marked in the branch above.
                if (pendingSpace && marked.Length == 0) marked.Append(SpmSpace);
                marked.Append(ch);    // SP 规则下直接出现的 ▁ 就当它本来的样子
                pendingSpace = false;
            }
        }
        // Trace: "  a  b " gives "▁a▁b". The leading spaces are swallowed because pendingSpace
        // starts true, the inner run becomes one ▁, and the trailing ▁ is trimmed here.
        string s = marked.ToString().TrimEnd(SpmSpace);
        if (s.Length == 0) return result;

        int n = s.Length;
        // best[i] is the highest total score for the first i characters, and prev[i] is where the
        // last piece of that split starts. best[0] keeps its default 0.
        double[] best = new double[n + 1];
        int[] prev = new int[n + 1];
        for (int i = 1; i <= n; i++) best[i] = double.NegativeInfinity;

        // Subtracting 10 from the lowest score makes a fallback character cost more than any real
        // piece.
        double unk = _minScore - 10.0;   // 逐字符兜底的代价，比任何真实词片都差

        for (int start = 0; start < n; start++)
        {
            // A position nothing can reach cannot start a piece.
            if (double.IsNegativeInfinity(best[start])) continue;
            int maxEnd = Math.Min(_maxPieceLength, n - start);
            bool advanced = false;
            for (int len = 1; len <= maxEnd; len++)
            {
                string frag = s.Substring(start, len);
                if (!_pieces.TryGetValue(frag, out double score)) continue;
                advanced = true;
                double cand = best[start] + score;
                // The comparison is strict and starts are visited in ascending order, so on a tie
                // the piece found first (the longer one, from the earlier start) is kept.
                if (cand > best[start + len])
                {
                    best[start + len] = cand;
                    prev[start + len] = start;
                }
            }
            // 没有词片从这里起步，或下一个位置还到不了时，单个字符兜底
            if (!advanced || best[start + 1] == double.NegativeInfinity)
            {
                // This ensures best[start+1] is finite after every start, so every position
                // becomes reachable and the backtrack below always gets back to 0. An unmatched
                // character is emitted as a token on its own.
                double cand = best[start] + unk;
                if (cand > best[start + 1])
                {
                    best[start + 1] = cand;
                    prev[start + 1] = start;
                }
            }
        }

        // Example: for s="▁ab" with pieces ▁=-1, ▁a=-2, ab=-5, b=-1, we get best[3]=max(-1-5,
        // -2-1)=-3 with prev[3]=2. The cuts are then [0,2,3], which gives ["▁a","b"].
        var cuts = new List<int>();
        int pos = n;
        while (pos > 0)
        {
            cuts.Add(pos);
            pos = prev[pos];
        }
        cuts.Add(0);
        cuts.Reverse();

        for (int i = 0; i + 1 < cuts.Count; i++)
            result.Add(s.Substring(cuts[i], cuts[i + 1] - cuts[i]));
        return result;
    }

    /// <summary>把各词片拼回文本（把 ▁ 变回空格）。</summary>
    public static string PiecesToText(IEnumerable<string> pieces)
    {
        var sb = new StringBuilder();
        foreach (var p in pieces) sb.Append(p);
        // Trim removes the space that came from the leading ▁ that Tokenize adds.
        return sb.Replace(SpmSpace, ' ').ToString().Trim();
    }

    // ---------------------------------------------------------------- protobuf 辅助函数

    private void ParseModelProto(byte[] data)
    {
        int pos = 0;
        while (pos < data.Length)
        {
            ulong tag = ReadVarint(data, ref pos);
            // Example: tag byte 0x0A gives field 1, wire type 2.
            int field = (int)(tag >> 3), wire = (int)(tag & 7);
            if (field == 1 && wire == 2)            // ModelProto.pieces（length-delimited）
            {
                int len = (int)ReadVarint(data, ref pos);
                // The sub-message occupies [pos, pos+len). The outer pos jumps past it whatever is
                // inside.
                ParseSentencePiece(data, pos, pos + len);
                pos += len;
            }
            else
            {
                SkipField(data, ref pos, wire);
            }
        }
    }

    private void ParseSentencePiece(byte[] data, int pos, int end)
    {
        string piece = null;
        double score = 0;
        // A piece without a type field counts as NORMAL.
        int type = 1;   // NORMAL
        while (pos < end)
        {
            ulong tag = ReadVarint(data, ref pos);
            int field = (int)(tag >> 3), wire = (int)(tag & 7);
            switch (field)
            {
                case 1 when wire == 2:              // piece（UTF-8）
                    int len = (int)ReadVarint(data, ref pos);
                    piece = Encoding.UTF8.GetString(data, pos, len);
                    pos += len;
                    break;
                case 2 when wire == 5:              // score（float）
                    // The score is a fixed 4-byte float, read with BitConverter at the current
                    // offset.
                    score = BitConverter.ToSingle(data, pos);
                    pos += 4;
                    break;
                case 3 when wire == 0:              // type（1 NORMAL，4 USER_DEFINED）
                    type = (int)ReadVarint(data, ref pos);
                    break;
                default:
                    SkipField(data, ref pos, wire);
                    break;
            }
        }
        // If a piece appears twice, the later score overwrites the earlier one.
        if (piece != null && (type == 1 || type == 4))  // CONTROL/BYTE/UNKNOWN 这些特殊片不做词法匹配
            _pieces[piece] = score;
    }

    private static ulong ReadVarint(byte[] data, ref int pos)
    {
        ulong result = 0;
        int shift = 0;
        // At the end of the data the loop stops quietly and returns the bits gathered so far.
        while (pos < data.Length)
        {
            byte b = data[pos++];
            // Each byte adds 7 bits, lowest group first. For example, bytes 0x96 0x01 give 0x16 |
            // (1<<7) = 150.
            result |= (ulong)(b & 0x7F) << shift;
            if ((b & 0x80) == 0) break;
            shift += 7;
            if (shift > 63) throw new InvalidDataException(Loc.T("varint 过长"));
        }
        return result;
    }

    private static void SkipField(byte[] data, ref int pos, int wireType)
    {
        switch (wireType)
        {
            case 0: ReadVarint(data, ref pos); break;
            // Wire type 1 is 8 fixed bytes and wire type 5 is 4. Type 2 carries its own length.
            // Group types 3 and 4 fall through to the exception.
            case 1: pos += 8; break;
            case 2: int len = (int)ReadVarint(data, ref pos); pos += len; break;
            case 5: pos += 4; break;
            default:
                throw new InvalidDataException(Loc.F("不支持的 wire type: {0} (offset {1})", wireType, pos));
        }
    }
}
