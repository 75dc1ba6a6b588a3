/*
 * Translates English text into Chinese offline with an ONNX encoder-decoder model. Translate
 * normalises the text, splits it into sentence-sized chunks, and translates each chunk on its own.
 * Each chunk is tokenised, encoded once, and then decoded greedily one token at a time. The first
 * decoding step always uses the full decoder; later steps use the cached-state decoder when it was
 * loaded, and that decoder updates a shared dictionary of past tensors. The sessions are created
 * only through TryCreate, which returns null instead of throwing, and Dispose releases them.
 */
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;
using Loc = PdfAnnotator.Localization.Loc;
namespace PdfAnnotator;

/// <summary>
/// 英→中本地翻译引擎.
/// 模型: Helsinki-NLP/opus-mt-en-zh (MarianMT), ONNX 版
/// 推理: ONNX Runtime (encoder-decoder, 贪婪解码, 可选 KV 缓存)
/// 分词: 纯 C# 实现 SentencePiece unigram
/// 模型文件: %APPDATA%\OrchidNote\models\opus-mt-en-zh\... 或 exe\models\...
/// </summary>
public class TranslationService : ITranslationEngine
{
    public const string DefaultModelName = "opus-mt-en-zh";

    /// <summary>
    /// Source pieces beyond this count are dropped, so a chunk's input holds at most 384 pieces
    /// plus the end token.
    /// </summary>
    private const int MaxSourceTokens = 384;
    /// <summary>
    /// Character budget per chunk: a longer sentence is cut at the last space within this limit.
    /// </summary>
    private const int MaxChunkChars = 500;

    /// <summary>
    /// Splits on the whitespace after '.', '!', '?' or their full-width forms, which may be
    /// followed by one closing quote or parenthesis, but only when the next character is a capital,
    /// a digit, an opening quote or a parenthesis.
    /// </summary>
    private static readonly Regex SentenceEnd = new(
        @"(?<=[.!?。！？][""'”’)]?)\s+(?=[A-Z0-9""'“‘(])", RegexOptions.Compiled);
    // 句末点号后若紧跟这些内容,视为缩写或列表编号,不断句
    private static readonly Regex NotSentenceEnd = new(
        @"(?:(?:[A-Za-z]\.){2,}|(?:^|[\s(""“])(?:[A-Z]|Mr|Mrs|Ms|Dr|Prof|Sr|Jr|St|Mt|No|Nos|Vol|Fig|Figs|Eq|Ch|Sec|pp|vs|etc|e\.g|i\.e|cf|al|Inc|Ltd|Co|Corp|Jan|Feb|Mar|Apr|Jun|Jul|Aug|Sep|Sept|Oct|Nov|Dec)\.)$",
        RegexOptions.Compiled);
    /// <summary>
    /// Matches a phrase that starts with a CJK ideograph, is at least two characters long and
    /// repeats right after itself, for example "我们我们我们", which CollapseRepeats reduces to "我们".
    /// </summary>
    private static readonly Regex RepeatedPhrase = new(@"(\p{IsCJKUnifiedIdeographs}.+?)\1+", RegexOptions.Compiled);

    private readonly SpmUnigramTokenizer _sourceTokenizer;
    private readonly Dictionary<string, int> _vocab;
    /// <summary>
    /// Reverse of _vocab indexed by id; ids that no vocab entry uses stay null and are skipped when
    /// output is rebuilt.
    /// </summary>
    private readonly string[] _idToToken;
    private readonly InferenceSession _encoder;
    private readonly InferenceSession _decoder;
    /// <summary>
    /// Null when the cached-state decoder file is missing or fails to load; decoding then reruns
    /// the full decoder over the whole prefix at every step.
    /// </summary>
    private readonly InferenceSession? _decoderWithPast;
    private readonly int _eosId, _padId, _unkId;
    private bool _disposed;

    /// <summary>本地模型显示名(便签角标用)。</summary>
    public string ModelTag { get; }

    private TranslationService(string modelDir)
    {
        // Trailing separators are trimmed first so that GetFileName returns the folder name rather
        // than an empty string.
        ModelTag = Path.GetFileName(modelDir.TrimEnd('\\', '/'));
        _sourceTokenizer = new SpmUnigramTokenizer(Path.Combine(modelDir, "source.spm"));

        string vocabJson = File.ReadAllText(Path.Combine(modelDir, "vocab.json"));
        _vocab = JsonSerializer.Deserialize<Dictionary<string, int>>(vocabJson)
                 ?? throw new InvalidDataException(Loc.T("vocab.json 解析失败"));
        // An empty vocab makes Max throw here; TryCreate catches that and returns null.
        int maxId = _vocab.Values.Max();
        _idToToken = new string[maxId + 1];
        foreach (var kv in _vocab)
            if (kv.Value >= 0 && kv.Value <= maxId) _idToToken[kv.Value] = kv.Key;
        _eosId = _vocab.TryGetValue("</s>", out int e) ? e : 0;
        // A missing pad entry falls back to the highest id. Pad is also the decoder start token
        // and is never chosen by ArgmaxLastPosition.
        _padId = _vocab.TryGetValue("<pad>", out int p) ? p : maxId;
        _unkId = _vocab.TryGetValue("<unk>", out int u) ? u : 1;

        var so = new SessionOptions
        {
            GraphOptimizationLevel = GraphOptimizationLevel.ORT_ENABLE_ALL,
            IntraOpNumThreads = Math.Max(1, Environment.ProcessorCount / 2),
        };
        _encoder = new InferenceSession(FindModelFile(modelDir, "encoder_model"), so);
        _decoder = new InferenceSession(FindModelFile(modelDir, "decoder_model"), so);
        // Any failure here, not only a missing file, leaves _decoderWithPast null and keeps the
        // service usable.
        try
        {
            string decPastPath = FindModelFile(modelDir, "decoder_with_past_model");
            _decoderWithPast = new InferenceSession(decPastPath, so);
        }
        catch
        {
            _decoderWithPast = null;   // 回退到无缓存解码（较慢）
            Logger.Log("[翻译] 未找到 decoder_with_past 模型，使用慢速解码路径");
        }
    }

    /// <summary>在 %APPDATA%\OrchidNote\models 与 exe\models 下查找翻译模型目录。</summary>
    public static string? FindModelDirectory(string modelName = DefaultModelName)
    {
        // The user data folder is checked before the executable folder, and the first complete
        // candidate wins.
        string[] candidates =
        {
            Path.Combine(AppPaths.DataDir, "models", modelName),
            Path.Combine(AppContext.BaseDirectory, "models", modelName),
        };
        foreach (var dir in candidates)
        {
            if (!Directory.Exists(dir)) continue;
            bool hasTokenizer = File.Exists(Path.Combine(dir, "source.spm")) && File.Exists(Path.Combine(dir, "vocab.json"));
            // The cached-state decoder is not required for a folder to count as a model directory.
            bool hasEncoder = HasModelFile(dir, "encoder_model") && HasModelFile(dir, "decoder_model");
            if (hasTokenizer && hasEncoder) return dir;
        }
        return null;
    }

    private static bool HasModelFile(string dir, string baseName)
    {
        try { FindModelFile(dir, baseName); return true; }
        catch { return false; }
    }

    /// <summary>优先 onnx/ 量化版,回退 onnx/ 完整版,再回退目录根部。</summary>
    private static string FindModelFile(string dir, string baseName)
    {
        string[] candidates =
        {
            Path.Combine(dir, "onnx", baseName + "_quantized.onnx"),
            Path.Combine(dir, "onnx", baseName + ".onnx"),
            Path.Combine(dir, baseName + "_quantized.onnx"),
            Path.Combine(dir, baseName + ".onnx"),
        };
        foreach (var c in candidates)
            if (File.Exists(c)) return c;
        // The reported path is the plain root .onnx name, even though four locations were tried.
        throw new FileNotFoundException(Loc.F("模型文件不存在: {0}", baseName), Path.Combine(dir, baseName + ".onnx"));
    }

    /// <summary>
    /// Returns null both when no model folder exists and when loading throws; in both cases the
    /// reason goes only to the log.
    /// </summary>
    public static TranslationService? TryCreate(string modelName = DefaultModelName)
    {
        try
        {
            string? dir = FindModelDirectory(modelName);
            if (dir == null) return null;
            var svc = new TranslationService(dir);
            Logger.Log($"[翻译] 模型已加载: {dir}（KV缓存: {(svc._decoderWithPast != null ? Loc.T("是") : Loc.T("否"))}）");
            return svc;
        }
        catch (Exception ex)
        {
            Logger.Log("[翻译] 模型加载失败: " + ex.Message);
            return null;
        }
    }

    public string Translate(string text, CancellationToken token = default)
    {
        if (_disposed) throw new ObjectDisposedException(nameof(TranslationService));
        // Null, empty and whitespace-only input return an empty string before any model work.
        if (string.IsNullOrWhiteSpace(text)) return string.Empty;

        var sb = new StringBuilder();
        foreach (string chunk in SplitIntoChunks(text))
        {
            token.ThrowIfCancellationRequested();
            string piece = TranslateChunk(chunk, token);
            // Chunk translations are joined with no separator, since the target text is Chinese.
            if (piece.Length > 0) sb.Append(piece);
        }
        return sb.ToString().Trim();
    }

    internal static IEnumerable<string> SplitIntoChunks(string text)
    {
        // Collapses every whitespace run, including line breaks, into a single space so that the
        // sentence regexes see one line.
        text = Regex.Replace(text, @"\s+", " ").Trim();
        if (text.Length == 0) yield break;
        var current = new StringBuilder();
        foreach (string sentence in SentenceEnd.Split(text))
        {
            if (current.Length > 0) current.Append(' ');
            current.Append(sentence);
            // A piece ending in an abbreviation is held back and joined to the next one. "Dr.
            // Smith arrived. He left." splits into "Dr.", "Smith arrived." and "He left."; "Dr."
            // matches, so the chunks become "Dr. Smith arrived." and "He left.".
            if (NotSentenceEnd.IsMatch(sentence)) continue;
            foreach (string chunk in HardSplit(current.ToString())) yield return chunk;
            current.Clear();
        }
        // Flushes a held abbreviation piece when it is the last piece of the text.
        if (current.Length > 0) foreach (string chunk in HardSplit(current.ToString())) yield return chunk;
    }

    private static IEnumerable<string> HardSplit(string sentence)
    {
        while (sentence.Length > MaxChunkChars)
        {
            // Searches backward from index 500. A space at index 0, or no space at all, forces a
            // hard cut at 500: a 1200-character run without spaces yields 500, 500 and 200
            // characters.
            int cut = sentence.LastIndexOf(' ', MaxChunkChars);
            if (cut <= 0) cut = MaxChunkChars;
            yield return sentence[..cut];
            sentence = sentence[cut..].TrimStart();
        }
        if (sentence.Length > 0) yield return sentence;
    }

    private string TranslateChunk(string text, CancellationToken token)
    {
        List<string> pieces = _sourceTokenizer.Tokenize(text);
        if (pieces.Count == 0) return string.Empty;
        if (pieces.Count > MaxSourceTokens)
            pieces = pieces.Take(MaxSourceTokens).ToList();

        // One extra slot holds the end-of-sentence id that the encoder input needs; unknown pieces
        // map to the unk id.
        var inputIds = new long[pieces.Count + 1];
        for (int i = 0; i < pieces.Count; i++)
            inputIds[i] = _vocab.TryGetValue(pieces[i], out int id) ? id : _unkId;
        inputIds[pieces.Count] = _eosId;

        int seqLen = inputIds.Length;
        var inputTensor = new DenseTensor<long>(inputIds, new[] { 1, seqLen });
        // Every position is real text, so the attention mask is all ones. The same mask is later
        // passed to the decoder as the encoder attention mask.
        var maskTensor = new DenseTensor<long>(Enumerable.Repeat(1L, seqLen).ToArray(), new[] { 1, seqLen });

        // ① 编码器
        DenseTensor<float> encoderHidden;
        // The hidden states are copied out because encResult is disposed at the end of this
        // statement, while every decoder step still needs them.
        using (var encResult = _encoder.Run(new[] { NamedOnnxValue.CreateFromTensor("input_ids", inputTensor),
                                                    NamedOnnxValue.CreateFromTensor("attention_mask", maskTensor) }))
            encoderHidden = CloneTensor(encResult.First(v => v.Name == "last_hidden_state").AsTensor<float>());

        // The output budget scales with the input and is capped at 512. Ten pieces plus the end
        // token give seqLen 11, so 11*3+24 = 57 new tokens.
        int maxNew = Math.Min(512, seqLen * 3 + 24);
        var generated = new List<long> { _padId };   // 解码以 pad(=decoder_start) 开头
        var resultIds = new List<long>();
        Dictionary<string, DenseTensor<float>>? past = null;
        int sameStreak = 0;
        long lastToken = -1;

        for (int step = 0; step < maxNew; step++)
        {
            token.ThrowIfCancellationRequested();
            long next;
            // The cached path needs step > 0 and a past dictionary. If the first full run produced
            // no present outputs, past stays null and every step reruns the full decoder.
            if (step > 0 && past != null && _decoderWithPast != null)
            {
                // ② 解码一步(用缓存)
                next = RunDecoderStepWithPast(generated, maskTensor, encoderHidden, past);
            }
            else
            {
                // 首步: 导出带缓存版时, 用无缓存模型只做一次编码状态采集
                next = RunDecoderFull(generated, maskTensor, encoderHidden, collectPast: _decoderWithPast != null, ref past);
            }

            if (next == _eosId) break;
            // Trace: the first X resets the streak and is kept, and the next five repeats raise it
            // to 5 and are kept. The seventh consecutive X reaches 6 and stops decoding, so at
            // most six identical tokens in a row survive.
            if (next == lastToken)
            {
                if (++sameStreak >= 6) break;   // 罕见死循环保护
            }
            else { sameStreak = 0; lastToken = next; }

            // generated keeps the leading start token and is the decoder input; resultIds holds
            // only the output tokens.
            generated.Add(next);
            resultIds.Add(next);
        }

        var pieceList = new List<string>(resultIds.Count);
        // Out-of-range ids, unused ids and the unk token are left out of the text.
        foreach (long id in resultIds)
            if (id >= 0 && id < _idToToken.Length && _idToToken[id] != null && id != _unkId)
                pieceList.Add(_idToToken[id]!);

        return CollapseRepeats(SpmUnigramTokenizer.PiecesToText(pieceList));
    }

    /// <summary>少数样本会在贪婪解码尾部复读同一短语，压缩 2 次及以上的重复。</summary>
    internal static string CollapseRepeats(string text) => RepeatedPhrase.Replace(text, "$1");

    /// <summary>无缓存解码一步(首步或没有 decoder_with_past 模型时使用)。</summary>
    private long RunDecoderFull(List<long> generated, DenseTensor<long> encoderAttentionMask, DenseTensor<float> encoderHidden,
                                bool collectPast, ref Dictionary<string, DenseTensor<float>>? past)
    {
        var decInput = new DenseTensor<long>(generated.ToArray(), new[] { 1, generated.Count });
        var feeds = new List<NamedOnnxValue>();
        // Feeds are built from the model's declared inputs, so an exported graph that lacks one of
        // these names still runs, and inputs named otherwise get no feed.
        foreach (string name in _decoder.InputMetadata.Keys)
        {
            switch (name)
            {
                case "input_ids": feeds.Add(NamedOnnxValue.CreateFromTensor("input_ids", decInput)); break;
                case "encoder_hidden_states": feeds.Add(NamedOnnxValue.CreateFromTensor("encoder_hidden_states", encoderHidden)); break;
                case "encoder_attention_mask" or "attention_mask": feeds.Add(NamedOnnxValue.CreateFromTensor(name, encoderAttentionMask)); break;
            }
        }

        using var res = _decoder.Run(feeds);
        // Only the last position's logits matter, because earlier positions repeat tokens that are
        // already chosen.
        long token = ArgmaxLastPosition(res.First(v => v.Name == "logits").AsTensor<float>());
        if (collectPast)
        {
            past = new Dictionary<string, DenseTensor<float>>();
            foreach (var v in res)
                if (v.Name.StartsWith("present.", StringComparison.Ordinal))
                {
                    // Renames each output from "present.X" to "past_key_values.X" so that it
                    // matches the input names the cached-state decoder expects.
                    string key = "past_key_values." + v.Name["present.".Length..];
                    past[key] = CloneTensor(v.AsTensor<float>());
                }
            if (past.Count == 0) past = null;
        }
        return token;
    }

    /// <summary>带 KV 缓存的一步解码。</summary>
    private long RunDecoderStepWithPast(List<long> generated, DenseTensor<long> encoderAttentionMask,
                                        DenseTensor<float> encoderHidden,
                                        Dictionary<string, DenseTensor<float>> past)
    {
        // With the cache, only the newest token is fed; earlier tokens are represented by the past
        // tensors.
        var lastToken = new DenseTensor<long>(new[] { generated[^1] }, new[] { 1, 1 });
        var feeds = new List<NamedOnnxValue>();
        foreach (var input in _decoderWithPast!.InputMetadata)
        {
            string name = input.Key;
            switch (name)
            {
                case "input_ids":
                    feeds.Add(NamedOnnxValue.CreateFromTensor(name, lastToken));
                    break;
                case "encoder_attention_mask" or "attention_mask":
                    feeds.Add(NamedOnnxValue.CreateFromTensor(name, encoderAttentionMask));
                    break;
                case "encoder_hidden_states":
                    feeds.Add(NamedOnnxValue.CreateFromTensor(name, encoderHidden));
                    break;
                case "use_cache_branch":
                    // Sets the graph's cache-branch flag so that it reads the supplied past
                    // tensors.
                    feeds.Add(NamedOnnxValue.CreateFromTensor(name, new DenseTensor<bool>(new[] { true }, new[] { 1 })));
                    break;
                default:
                    // Past inputs with no entry in the dictionary are simply not fed.
                    if (past.TryGetValue(name, out var pastTensor))
                        feeds.Add(NamedOnnxValue.CreateFromTensor(name, pastTensor));
                    break;
            }
        }

        using var res = _decoderWithPast.Run(feeds);
        long next = ArgmaxLastPosition(res.First(v => v.Name == "logits").AsTensor<float>());

        foreach (var v in res)
            if (v.Name.StartsWith("present.", StringComparison.Ordinal) && v.Name.Contains(".decoder."))
            {
                string key = "past_key_values." + v.Name["present.".Length..];
                past[key] = CloneTensor(v.AsTensor<float>());
            }
        return next;
    }

    /// <summary>取序列最后一个位置的词汇 argmax (非 DenseTensor 走逐元素索引回退)。</summary>
    private long ArgmaxLastPosition(Tensor<float> logits)
    {
        // Expects logits shaped [batch, sequence, vocab] and reads batch 0.
        int seq = logits.Dimensions[1];
        int vocabSize = logits.Dimensions[2];
        int best = 0;
        float bestVal = float.NegativeInfinity;
        if (logits is DenseTensor<float> dense)
        {
            var span = dense.Buffer.Span;
            // Start of the last position in the flat buffer: with seq 3 and a vocab of 1000,
            // positions 2000 to 2999 are scanned.
            int off = (seq - 1) * vocabSize;
            for (int i = 0; i < vocabSize; i++)
            {
                if (i == _padId) continue;
                float v = span[off + i];
                // Strict comparison keeps the lowest index when several logits tie.
                if (v > bestVal) { bestVal = v; best = i; }
            }
        }
        else
        {
            for (int i = 0; i < vocabSize; i++)
            {
                if (i == _padId) continue;
                float v = logits[0, seq - 1, i];
                if (v > bestVal) { bestVal = v; best = i; }
            }
        }
        return best;
    }

    private static DenseTensor<float> CloneTensor(Tensor<float> tensor)
    {
        int[] dims = tensor.Dimensions.ToArray();
        if (tensor is DenseTensor<float> dense)
            return new DenseTensor<float>(dense.Buffer.ToArray(), dims);
        var data = new float[tensor.Length];
        int i = 0;
        foreach (float v in tensor) data[i++] = v;
        return new DenseTensor<float>(data, dims);
    }

    public void Dispose()
    {
        // A second call does nothing. After the first call, Translate throws
        // ObjectDisposedException.
        if (_disposed) return;
        _disposed = true;
        _encoder.Dispose();
        _decoder.Dispose();
        _decoderWithPast?.Dispose();
    }
}
