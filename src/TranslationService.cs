/*
 * Translates text through an OpenAI-compatible chat-completions endpoint behind a generic engine
 * interface, whose default batch method translates one item at a time. The constructor picks
 * Chinese or templated English prompts from the target language. Every request then goes through
 * SendWithThinkFallbackAsync and SendChatAsync, which add provider-specific parameters that switch
 * off reasoning. If a request sent with those parameters gets a 400, it is retried once without
 * them, and the parameters stay off for the rest of the instance's life. Batch calls join passages
 * under [[n]] markers into one request, split the reply by those markers, and translate any
 * missing passage on its own. All calls on an instance share two mutable fields, _fatalError and
 * _noThinkParamRejected, which SendChatAsync sets.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using PdfAnnotator.Licensing;
using PdfAnnotator.Localization;

namespace PdfAnnotator
{
    /// <summary>翻译引擎抽象：离线/在线/大模型 三种实现统一挂在这个接口上。</summary>
    public interface ITranslationEngine : IDisposable
    {
        /// <summary>引擎坐标标记（含模型名）；用于缓存隔离，切换后不会命中旧模型的译文。</summary>
        string ModelTag { get; }

        /// <summary>目标语言（规范化标签），供译文记忆按语言分库；默认简体中文。</summary>
        string TargetLanguage => "zh-Hans";

        /// <summary>
        /// Translates one passage; the default TranslateBatch below calls it once per item, in
        /// input order.
        /// </summary>
        string Translate(string text, CancellationToken token);

        /// <summary>批量翻译多段文本。默认逐段翻译；大模型引擎一次请求合并多段以明显提速。
        /// 返回与输入等长的译文列表（失败的段原文回退）。</summary>
        List<string> TranslateBatch(IReadOnlyList<string> texts, CancellationToken token)
        {
            // Capacity is preset to the input count; an exception from any Translate call ends the
            // batch and propagates.
            var list = new List<string>(texts.Count);
            foreach (var t in texts) list.Add(Translate(t, token));
            return list;
        }
    }

    /// <summary>OpenAI 兼容 API 的 LLM 翻译服务。
    /// 系统提示为翻译指令，待翻译文本作为 user 消息。
    /// baseUrl 末尾带 "/chat/completions" 或不带均可。
    /// 默认向支持的服务商发送「关闭思考/推理模式」参数——翻译是无需推理的简单任务；
    /// 不支持该参数的服务商会返回 400，之后本实例自动去掉参数重试，并一直生效。</summary>
    public class LlmTranslationService : ITranslationEngine
    {
        // 中文目标语言用固定提示词；其它目标语言用模板替换目标名。
        private const string ChineseSystemPrompt =
            "你是专业的翻译引擎。将用户提供的文本翻译成简体中文，只输出译文本身，不要任何解释、注释、引号或前后缀。" +
            "保留数字、公式和专有名词的原始形式。如果文本已经是中文或没有可翻译的内容，原样输出。";

        private const string ChineseBatchSystemPrompt =
            "你是专业的翻译引擎。用户会给出多段文本，每段以独立一行的标记 [[编号]] 开头。" +
            "请把每一段翻译成简体中文，按相同的编号和顺序输出：每段译文前保留它的 [[编号]] 标记并独立成行，段落数量与编号必须和输入完全一致。" +
            "只输出带编号的译文，不要原文、解释、引号或其它内容。保留数字、公式和专有名词。" +
            "某段已是中文或无需翻译就原样输出该段内容。";

        /// <summary>
        /// Chosen once in the constructor and reused for every request on this instance.
        /// </summary>
        private readonly string _singlePrompt;
        private readonly string _batchPrompt;

        /// <summary>
        /// One client per instance, with a 60-second timeout and an optional bearer header; it is
        /// released only by Dispose.
        /// </summary>
        private readonly HttpClient _http;
        private readonly string _endpoint;
        private readonly string _model;
        private readonly bool _disableThinking;
        private string? _fatalError;        // 401/403/404 等无法通过重试自愈的配置类错误
        private bool _noThinkParamRejected; // 服务商不支持关思考参数 → 之后的请求一律不带

        /// <summary>
        /// Template for every target other than zh-Hans, with lang being the display name from
        /// TranslationLanguages.PromptName.
        /// </summary>
        private static string SinglePrompt(string lang) =>
            "You are a professional translation engine. Translate the user's text into " + lang +
            ". Output only the translation, with no explanations, notes, quotes, prefixes or suffixes. " +
            "Keep numbers, formulas and proper nouns in their original form. " +
            "If the text is already in " + lang + " or has nothing to translate, output it unchanged.";

        /// <summary>
        /// Describes the same [[n]] layout that TranslateBatchAsync builds and that BatchMarker
        /// parses back.
        /// </summary>
        private static string BatchPrompt(string lang) =>
            "You are a professional translation engine. The user gives several passages, each starting with a marker [[n]] on its own line. " +
            "Translate every passage into " + lang + " and output them with the same numbers in the same order: keep each passage's [[n]] marker on its own line before its translation. " +
            "The number of passages and their numbers must match the input exactly. " +
            "Output only the numbered translations, with no source text, explanations, quotes or anything else. " +
            "Keep numbers, formulas and proper nouns. " +
            "If a passage is already in " + lang + " or needs no translation, output it unchanged.";

        public string ModelTag { get; }

        public string TargetLanguage { get; }

        /// <summary>disableThinking：向支持的服务商（DeepSeek/GLM/DashScope 等）发送关闭思考参数。
        /// targetLanguage：目标语言（规范化标签）；默认简体中文。</summary>
        public LlmTranslationService(string baseUrl, string apiKey, string model, bool disableThinking = true,
            string? targetLanguage = null)
        {
            // A null or empty tag falls back to zh-Hans; only the exact, case-sensitive string
            // "zh-Hans" selects the Chinese prompts.
            TargetLanguage = string.IsNullOrEmpty(targetLanguage) ? "zh-Hans" : targetLanguage;
            bool zh = TargetLanguage == "zh-Hans";
            string lang = TranslationLanguages.PromptName(TargetLanguage);
            _singlePrompt = zh ? ChineseSystemPrompt : SinglePrompt(lang);
            _batchPrompt = zh ? ChineseBatchSystemPrompt : BatchPrompt(lang);
            _model = model;
            _disableThinking = disableThinking;
            _endpoint = BuildEndpoint(baseUrl);
            // 译文记忆按模型隔离键：中文目标语言不加尾缀，其它语言加目标语言尾缀。
            ModelTag = zh ? "llm:" + model : "llm:" + model + "|to=" + TargetLanguage;
            _http = new HttpClient { Timeout = TimeSpan.FromSeconds(60) };
            // With an empty key, requests go out with no Authorization header.
            if (!string.IsNullOrEmpty(apiKey))
                _http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", apiKey);
        }

        /// <summary>已含 /chat/completions 则原样使用，否则自动补全（不重复拼接）。</summary>
        internal static string BuildEndpoint(string baseUrl)
        {
            var b = (baseUrl ?? string.Empty).Trim().TrimEnd('/');
            if (b.EndsWith("/chat/completions", StringComparison.OrdinalIgnoreCase)) return b;
            return b + "/chat/completions";
        }

        /// <summary>
        /// Blocks the calling thread until the async path finishes; the awaits inside use
        /// ConfigureAwait(false) and do not resume on the caller's context.
        /// </summary>
        public string Translate(string text, CancellationToken token) =>
            TranslateAsync(text, token).GetAwaiter().GetResult();

        public async Task<string> TranslateAsync(string text, CancellationToken token) =>
            await SendWithThinkFallbackAsync(_singlePrompt, text, token).ConfigureAwait(false);

        /// <summary>批量：多段用编号标记合并为一次请求（一次网络往返），按编号拆回；
        /// 缺段少段/格式不齐时对缺失段单独再翻一次，保证返回与输入等长。</summary>
        public List<string> TranslateBatch(IReadOnlyList<string> texts, CancellationToken token) =>
            TranslateBatchAsync(texts, token).GetAwaiter().GetResult();

        /// <summary>批量翻译的异步版本。</summary>
        public async Task<List<string>> TranslateBatchAsync(IReadOnlyList<string> texts, CancellationToken token)
        {
            // An empty input sends no request; a single passage uses the single prompt with no
            // markers.
            if (texts.Count == 0) return new List<string>();
            if (texts.Count == 1)
                return new List<string> { await SendWithThinkFallbackAsync(_singlePrompt, texts[0], token).ConfigureAwait(false) };

            var sb = new StringBuilder();
            // Markers are 1-based; for ["A","B"] the user message is "[[1]]\nA\n\n[[2]]\nB\n\n".
            for (int i = 0; i < texts.Count; i++)
                sb.Append("[[").Append(i + 1).Append("]]\n").Append(texts[i]).Append("\n\n");

            string content = await SendWithThinkFallbackAsync(_batchPrompt, sb.ToString(), token).ConfigureAwait(false);
            // Keys in the map are 0-based, so they line up with indexes into texts.
            var map = ParseNumbered(content);
            var result = new List<string>(texts.Count);
            for (int i = 0; i < texts.Count; i++)
            {
                // A missing or blank section costs one extra single-passage request, so a
                // malformed reply can trigger up to texts.Count more calls; if any of them throws,
                // the whole batch throws.
                if (map.TryGetValue(i, out var t) && !string.IsNullOrWhiteSpace(t))
                    result.Add(t.Trim());
                else  // 缺格式/缺段：单段回退，不影响其它段
                    result.Add(await SendWithThinkFallbackAsync(_singlePrompt, texts[i], token).ConfigureAwait(false));
            }
            return result;
        }

        /// <summary>
        /// Tolerates spaces inside the brackets, e.g. "[[ 3 ]]".
        /// </summary>
        private static readonly Regex BatchMarker = new Regex(@"\[\[\s*(\d+)\s*\]\]", RegexOptions.Compiled);

        /// <summary>按 [[编号]] 切分模型回包；返回 编号(0 起) → 译文。</summary>
        private static Dictionary<int, string> ParseNumbered(string content)
        {
            var dict = new Dictionary<int, string>();
            var matches = BatchMarker.Matches(content);
            for (int i = 0; i < matches.Count; i++)
            {
                // The marker number is shifted to a 0-based key below.
                int num = int.Parse(matches[i].Groups[1].Value);
                int contentStart = matches[i].Index + matches[i].Length;
                // A section runs from the end of this marker to the start of the next marker, or
                // to the end of the reply.
                int contentEnd = i + 1 < matches.Count ? matches[i + 1].Index : content.Length;
                // Adjacent markers with nothing between them leave that key absent, which sends
                // the passage to the single fallback.
                if (contentEnd <= contentStart) continue;
                // A repeated number overwrites the earlier section, and numbers outside 1..count
                // are stored but never read. Example: "[[1]] 你好 [[2]] 世界" gives {0:"你好", 1:"世界"}.
                dict[num - 1] = content.Substring(contentStart, contentEnd - contentStart).Trim();
            }
            return dict;
        }

        private async Task<string> SendWithThinkFallbackAsync(string systemPrompt, string userContent, CancellationToken token)
        {
            // 401/403/404 这类重试也救不回来的错误：第一次之后直接抛，不再重复发送
            if (_fatalError != null)
                throw new FatalApiException(_fatalError);
            // Captured before the call because SendChatAsync may flip _noThinkParamRejected during
            // it.
            bool withNoThink = _disableThinking && !_noThinkParamRejected;
            try
            {
                // The catch filter reads the flag after the failed call. Only a 400 sent with the
                // parameters satisfies it, so every other failure propagates unchanged, and a
                // failure of the retry propagates too.
                return await SendChatAsync(systemPrompt, userContent, withNoThink, token).ConfigureAwait(false);
            }
            catch (HttpRequestException) when (withNoThink && _noThinkParamRejected)
            {
                // 刚识别出「不支持该参数」（400）→ 去掉参数重试一次，之后的请求也不再带
                return await SendChatAsync(systemPrompt, userContent, withNoThink: false, token).ConfigureAwait(false);
            }
        }

        private async Task<string> SendChatAsync(string systemPrompt, string userContent, bool withNoThink, CancellationToken token)
        {
            // stream is false, so the whole answer arrives as one JSON document.
            var body = new Dictionary<string, object?>
            {
                ["model"] = _model,
                ["messages"] = new object[]
                {
                    new { role = "system", content = systemPrompt },
                    new { role = "user", content = userContent },
                },
                ["stream"] = false,
            };
            if (withNoThink) AddNoThinkParams(body);

            using var request = new HttpRequestMessage(HttpMethod.Post, _endpoint)
            {
                Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json"),
            };
            HttpResponseMessage response;
            try
            {
                // A cancelled token is rethrown as is. Any other failure, including the client's
                // own 60-second timeout, is wrapped in an HttpRequestException with a localized
                // message.
                response = await _http.SendAsync(request, token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
                throw; // 调用方取消：原样上抛，不是 API 故障
            }
            catch (Exception ex)
            {
                throw new HttpRequestException(Loc.F("请求大模型 API 失败: {0}", ex.Message), ex);
            }
            using (response)
            {
                // The body is read before the status check, so error responses can supply their
                // message text.
                var body1 = await response.Content.ReadAsStringAsync(token).ConfigureAwait(false);
                if (!response.IsSuccessStatusCode)
                {
                    var err = ExtractErrorMessage(body1);
                    int status = (int)response.StatusCode;
                    // On the official endpoint only 401 and 403 are fatal. 404 and 400 fail just
                    // this call and never set the no-think flag, so no retry without the
                    // parameters happens there.
                    if (OfficialAi.IsOfficialEndpoint(_endpoint))
                    {
                        // 官方服务器的错误文本直接使用，不套「大模型 API 返回」的技术前缀。
                        string msg = OfficialAi.ErrorText(status, body1);
                        if (status == 401 || status == 403)
                        {
                            // Stored so that every later call on this instance throws at once
                            // without sending anything.
                            _fatalError = msg;
                            throw new FatalApiException(_fatalError);
                        }
                        throw new HttpRequestException(msg); // 其它状态视为本次失败
                    }
                    // Configuration errors on other endpoints, including 404, are treated as
                    // permanent for this instance.
                    if (status is 401 or 403 or 404)
                    {
                        _fatalError = Loc.F("大模型 API 返回 {0}：{1}\n请检查「大模型 API 设置」中的 BaseURL、API Key 和模型名。", status, err);
                        throw new FatalApiException(_fatalError);
                    }
                    // Set only when the parameters were actually sent; the HttpRequestException
                    // thrown next is what the filter in SendWithThinkFallbackAsync retries.
                    if (status == 400 && withNoThink)
                    {
                        _noThinkParamRejected = true;
                        Logger.Log("[翻译] 服务商不支持关闭思考参数，已自动去除重试: " + err);
                    }
                    throw new HttpRequestException(Loc.F("大模型 API 返回 {0}：{1}", status, err));
                }
                // Expects choices[0].message.content; a reply without that path throws rather than
                // returning empty, and a null content becomes an empty string.
                using var doc = JsonDocument.Parse(body1);
                var raw = doc.RootElement.GetProperty("choices")[0].GetProperty("message").GetProperty("content").GetString();
                return StripThinkTags(raw ?? string.Empty);
            }
        }

        /// <summary>按服务商分别处理：DashScope、GLM、DeepSeek 的关闭参数不同，都发会让不识别的一方 400。</summary>
        private void AddNoThinkParams(Dictionary<string, object?> body)
        {
            // Providers are matched by endpoint substring or model prefix and checked in order, so
            // DashScope wins when several match. Example: model "qwen-plus" on any endpoint gets
            // enable_thinking=false.
            bool dashScope = _endpoint.Contains("dashscope", StringComparison.OrdinalIgnoreCase)
                             || _model.StartsWith("qwen", StringComparison.OrdinalIgnoreCase);
            bool glm = _endpoint.Contains("bigmodel", StringComparison.OrdinalIgnoreCase)
                       || _model.StartsWith("glm", StringComparison.OrdinalIgnoreCase);
            bool deepSeek = _endpoint.Contains("deepseek", StringComparison.OrdinalIgnoreCase)
                            || _model.StartsWith("deepseek", StringComparison.OrdinalIgnoreCase);
            if (dashScope)
            {
                body["enable_thinking"] = false;
            }
            else if (glm || deepSeek)
            {
                body["thinking"] = new { type = "disabled" };
            }
            // 其它 OpenAI 兼容服务商不发送这些字段，保持默认。
        }

        /// <summary>去掉推理模型可能输出的 &lt;think&gt;...&lt;/think&gt; 块；未闭合的思考块视为未产出译文。</summary>
        internal static string StripThinkTags(string s)
        {
            int start;
            // Matching is case-insensitive. Example: "<think>x</think>Hi" gives "Hi", and
            // "A<think>unfinished" gives "A".
            while ((start = s.IndexOf("<think>", StringComparison.OrdinalIgnoreCase)) >= 0)
            {
                int end = s.IndexOf("</think>", start, StringComparison.OrdinalIgnoreCase);
                if (end < 0)
                {
                    s = s.Substring(0, start);
                    break;
                }
                // Removes the block together with its closing tag, then searches again from the
                // start for further blocks.
                s = s.Remove(start, end + "</think>".Length - start);
            }
            return s.Trim();
        }

        private static string ExtractErrorMessage(string json)
        {
            try
            {
                // Parse failures are swallowed, so a non-JSON body such as an HTML page falls
                // through to the truncated raw text.
                using var doc = JsonDocument.Parse(json);
                if (doc.RootElement.TryGetProperty("error", out var err))
                {
                    if (err.ValueKind == JsonValueKind.Object && err.TryGetProperty("message", out var msg))
                        return msg.GetString() ?? json;
                    return err.ToString();
                }
            }
            catch { }
            return json.Length > 300 ? json[..300] : json;
        }

        /// <summary>
        /// Releases the shared client; the instance cannot send requests afterwards.
        /// </summary>
        public void Dispose() => _http.Dispose();

        /// <summary>401/403/404 这类配置类错误。</summary>
        public class FatalApiException : Exception
        {
            /// <summary>
            /// Derives from Exception rather than HttpRequestException, so the retry filter in
            /// SendWithThinkFallbackAsync never catches it.
            /// </summary>
            public FatalApiException(string message) : base(message) { }
        }
    }
}
