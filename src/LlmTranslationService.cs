/*
 * Translates text into Simplified Chinese through an OpenAI-compatible chat/completions endpoint.
 * The interface's default batch method loops over `Translate`, while `LlmTranslationService` sends
 * the whole batch in one request with `[[n]]` markers and parses the numbered reply. Any segment
 * the parse misses falls back to its own single request. Every request goes through
 * `SendWithThinkFallbackAsync` and then `SendChatAsync`, which share two pieces of session state:
 * a sticky fatal error and a flag recording that the provider rejected the no-thinking parameters.
 * The synchronous methods block on their async counterparts.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace PdfAnnotator
{
    /// <summary>
    /// Engine contract; callers can dispose it to release what the implementation holds.
    /// </summary>
    public interface ITranslationEngine : IDisposable
    {
        /// <summary>写入注释 F6 处，用于标记译文来源，例如 "llm:gpt-4o-mini"。</summary>
        string ModelTag { get; }

        string Translate(string text, CancellationToken token);

        /// <summary>批量翻译，返回长度与输入一致的结果列表。
        /// 默认实现逐条调用 Translate；支持批量的实现（LLM）可覆盖以一次请求翻译多段。</summary>
        List<string> TranslateBatch(IReadOnlyList<string> texts, CancellationToken token)
        {
            // Default batching makes one sequential `Translate` call per item and keeps input
            // order, so the result count equals the input count; an exception from any item
            // propagates and the partial list is discarded.
            var results = new List<string>(texts.Count);
            foreach (var t in texts)
                results.Add(Translate(t, token));
            return results;
        }
    }

    /// <summary>基于 OpenAI 兼容 chat/completions 接口的大模型翻译服务</summary>
    public class LlmTranslationService : ITranslationEngine
    {
        /// <summary>
        /// Set once in the constructor as "llm:" plus the model name.
        /// </summary>
        public string ModelTag { get; }

        /// <summary>API Key / 模型名 / 端点等致命错误：翻译会话内一旦出现即终止，不再重试</summary>
        public class FatalApiException : Exception
        {
            public FatalApiException(string message) : base(message) { }
        }

        /// <summary>
        /// Used for single texts, for one-item batches and for every per-segment fallback request.
        /// </summary>
        private const string SystemPrompt =
            "你是专业的翻译引擎。将用户提供的文本翻译成简体中文，只输出译文本身，" +
            "不要任何解释、注释、引号或前后缀。保留数字、公式和专有名词的原始形式。" +
            "如果文本已经是中文或没有可翻译的内容，原样输出。";

        /// <summary>
        /// The marker format this prompt asks for must match what `TranslateBatchAsync` builds and
        /// what `BatchMarker` parses.
        /// </summary>
        private const string BatchSystemPrompt =
            "你是专业的翻译引擎。用户会给出多段文本，每段以独立一行的标记 [[编号]] 开头。" +
            "请把每一段翻译成简体中文，按相同的编号和顺序输出：每段译文前保留它的 [[编号]] 标记并独立成行，" +
            "段落数量与编号必须和输入完全一致。只输出带编号的译文，不要原文、解释、引号或其它内容。" +
            "保留数字、公式和专有名词。某段已是中文或无需翻译就原样输出该段内容。";

        /// <summary>
        /// Tolerates spaces inside the brackets, so "[[ 3 ]]" captures "3".
        /// </summary>
        private static readonly Regex BatchMarker = new Regex(@"\[\[\s*(\d+)\s*\]\]", RegexOptions.Compiled);

        /// <summary>
        /// Owned by this instance, carries the bearer header for every request and is released in
        /// `Dispose`.
        /// </summary>
        private readonly HttpClient _http;
        private readonly string _endpoint;
        private readonly string _model;
        private readonly bool _disableThinking;

        /// <summary>致命错误（多为 API Key 无权限）一旦出现，本会话后续直接快速失败，避免对每行文本发请求再重试</summary>
        private string _fatalError;

        /// <summary>服务商一次返回 400（不支持关闭思考的参数）后，本会话后续不再携带这些参数</summary>
        private bool _noThinkParamRejected;

        /// <summary>构建 chat/completions 端点：规范化末尾斜杠，并补全路径</summary>
        internal static string BuildEndpoint(string baseUrl)
        {
            var url = (baseUrl ?? string.Empty).Trim().TrimEnd('/');
            if (url.EndsWith("/chat/completions", StringComparison.OrdinalIgnoreCase))
                return url;
            return url + "/chat/completions";
        }

        public LlmTranslationService(string baseUrl, string apiKey, string model, bool disableThinking = true)
        {
            _model = model;
            _disableThinking = disableThinking;
            _endpoint = BuildEndpoint(baseUrl);
            ModelTag = "llm:" + model;
            // The timeout applies to each request; on expiry the exception is not tied to the
            // caller's token, so it is wrapped as an `HttpRequestException` in `SendChatAsync`.
            _http = new HttpClient { Timeout = TimeSpan.FromSeconds(60) };
            // With an empty or null key no Authorization header is sent.
            if (!string.IsNullOrEmpty(apiKey))
                _http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", apiKey);
        }

        public string Translate(string text, CancellationToken token)
        {
            // Blocks the calling thread; the inner awaits use `ConfigureAwait(false)`, so their
            // continuations do not need the caller's synchronization context.
            return TranslateAsync(text, token).GetAwaiter().GetResult();
        }

        public async Task<string> TranslateAsync(string text, CancellationToken token)
        {
            return await SendWithThinkFallbackAsync(SystemPrompt, text, token).ConfigureAwait(false);
        }

        public List<string> TranslateBatch(IReadOnlyList<string> texts, CancellationToken token)
        {
            return TranslateBatchAsync(texts, token).GetAwaiter().GetResult();
        }

        /// <summary>
        /// 把多段文本合并到一次请求中，用 [[编号]] 标记分段。返回结果中缺漏的段落
        /// 退化为逐条请求。
        /// </summary>
        public async Task<List<string>> TranslateBatchAsync(IReadOnlyList<string> texts, CancellationToken token)
        {
            // An empty batch sends no request; a single item skips the markers and uses the plain
            // prompt.
            if (texts.Count == 0)
                return new List<string>();
            if (texts.Count == 1)
                return new List<string> { await SendWithThinkFallbackAsync(SystemPrompt, texts[0], token).ConfigureAwait(false) };

            var sb = new StringBuilder();
            // Numbers are 1-based; ["A","B"] becomes "[[1]]\nA\n\n[[2]]\nB\n\n".
            for (int i = 0; i < texts.Count; i++)
                sb.Append("[[").Append(i + 1).Append("]]\n").Append(texts[i]).Append("\n\n");

            string content = await SendWithThinkFallbackAsync(BatchSystemPrompt, sb.ToString(), token).ConfigureAwait(false);

            // The map is keyed 0-based. Numbers outside the input range are ignored, so the output
            // length always equals the input length.
            var map = ParseNumbered(content);
            var result = new List<string>(texts.Count);
            for (int i = 0; i < texts.Count; i++)
            {
                // A missing or blank segment costs one extra request, so a batch of n can take up
                // to n+1 requests.
                if (map.TryGetValue(i, out var t) && !string.IsNullOrWhiteSpace(t))
                    result.Add(t.Trim());
                else
                    result.Add(await SendWithThinkFallbackAsync(SystemPrompt, texts[i], token).ConfigureAwait(false));
            }
            return result;
        }

        private static Dictionary<int, string> ParseNumbered(string content)
        {
            var raw = new Dictionary<int, string>();
            var matches = BatchMarker.Matches(content);
            for (int m = 0; m < matches.Count; m++)
            {
                // Converts the reply's 1-based number to a list index; a segment spans from the
                // end of its marker to the next marker or to the end of the content.
                int idx = int.Parse(matches[m].Groups[1].Value) - 1;
                int start = matches[m].Index + matches[m].Length;
                int end = m + 1 < matches.Count ? matches[m + 1].Index : content.Length;
                // Adjacent markers with nothing between them are skipped; a repeated number keeps
                // the later segment.
                if (end > start)
                    raw[idx] = content.Substring(start, end - start).Trim();
            }

            return raw;
        }

        private async Task<string> SendWithThinkFallbackAsync(string systemPrompt, string userContent, CancellationToken token)
        {
            // Once a 401/403/404 has been seen, every later call fails here without touching the
            // network.
            if (_fatalError != null)
                throw new FatalApiException(_fatalError);
            // The thinking parameters are sent only if requested and not yet rejected by this
            // provider in this session.
            bool withNoThink = _disableThinking && !_noThinkParamRejected;
            try
            {
                return await SendChatAsync(systemPrompt, userContent, withNoThink, token).ConfigureAwait(false);
            }
            catch (HttpRequestException) when (withNoThink && _noThinkParamRejected)
            {
                return await SendChatAsync(systemPrompt, userContent, false, token).ConfigureAwait(false);
            }
        }

        // 网络/协议异常包装为 HttpRequestException；致命错误抛 FatalApiException（会话内不再重试）；
        // 400 退化为可重试的 HttpRequestException。
        private async Task<string> SendChatAsync(string systemPrompt, string userContent, bool withNoThink, CancellationToken token)
        {
            var body = new Dictionary<string, object>
            {
                ["model"] = _model,
                ["messages"] = new object[]
                {
                    new { role = "system", content = systemPrompt },
                    new { role = "user", content = userContent }
                },
                ["stream"] = false
            };
            // Adds the provider-specific no-thinking fields when requested.
            if (withNoThink) AddNoThinkParams(body);

            using var request = new HttpRequestMessage(HttpMethod.Post, _endpoint)
            {
                Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json")
            };

            HttpResponseMessage response;
            try
            {
                response = await _http.SendAsync(request, token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
                throw;  // 用户取消：保持 OperationCanceledException 语义
            }
            catch (Exception ex)
            {
                throw new HttpRequestException(Localization.Loc.F("请求大模型 API 失败: {0}", ex.Message), ex);
            }

            using (response)
            {
                // The body is read before the status check so error responses can supply their
                // detail text.
                var json = await response.Content.ReadAsStringAsync(token).ConfigureAwait(false);
                if (!response.IsSuccessStatusCode)
                {
                    string detail = ExtractErrorMessage(json);
                    int status = (int)response.StatusCode;
                    switch (status)
                    {
                        // These statuses are treated as configuration errors; storing the message
                        // makes the whole session fail fast.
                        case 401:
                        case 403:
                        case 404:
                            // 认证 / 权限 / 端点错误：配置问题，会话内不可恢复，直接失败
                            _fatalError = Localization.Loc.F(
                                "大模型 API 返回 {0}：{1}\n请检查「大模型 API 设置」中的 BaseURL、API Key 和模型名。",
                                status, detail);
                            throw new FatalApiException(_fatalError);
                        // A 400 without the parameters falls to the default case and is not
                        // retried.
                        case 400 when withNoThink:
                            // 某些服务商不支持这些参数时会返回 400，本会话后续去掉后重试
                            _noThinkParamRejected = true;
                            Logger.Log("[翻译] 服务商不支持关闭思考参数，已自动去除重试: " + detail);
                            throw new HttpRequestException(Localization.Loc.F("大模型 API 返回 {0}：{1}", status, detail));
                        default:
                            throw new HttpRequestException(Localization.Loc.F("大模型 API 返回 {0}：{1}", status, detail));
                    }
                }

                // Expects `choices[0].message.content`; a missing property or malformed JSON
                // throws from here unwrapped.
                using var doc = JsonDocument.Parse(json);
                string content = doc.RootElement
                    .GetProperty("choices")[0]
                    .GetProperty("message")
                    .GetProperty("content")
                    .GetString() ?? string.Empty;
                return StripThinkTags(content);
            }
        }

        private void AddNoThinkParams(Dictionary<string, object> body)
        {
            // 不同服务商关闭思考/推理的参数各不相同
            bool qwen = _endpoint.Contains("dashscope", StringComparison.OrdinalIgnoreCase) ||
                        _model.StartsWith("qwen", StringComparison.OrdinalIgnoreCase);
            bool glm = _endpoint.Contains("bigmodel", StringComparison.OrdinalIgnoreCase) ||
                       _model.StartsWith("glm", StringComparison.OrdinalIgnoreCase);
            bool deepseek = _endpoint.Contains("deepseek", StringComparison.OrdinalIgnoreCase) ||
                            _model.StartsWith("deepseek", StringComparison.OrdinalIgnoreCase);

            if (qwen)
                body["enable_thinking"] = false;
            else if (glm || deepseek)
                body["thinking"] = new { type = "disabled" };
        }

        /// <summary>去除推理模型输出中的 <think>...</think> 思考过程；缺少闭合标签时去除其后全部内容</summary>
        internal static string StripThinkTags(string s)
        {
            // Example: "<think>abc</think> Hi" loses its block and trims to "Hi"; "X<think>..."
            // with no closing tag becomes "X". The loop removes every closed block in turn.
            int start;
            while ((start = s.IndexOf("<think>", StringComparison.OrdinalIgnoreCase)) >= 0)
            {
                int end = s.IndexOf("</think>", start, StringComparison.OrdinalIgnoreCase);
                if (end < 0)
                {
                    s = s.Substring(0, start);
                    break;
                }
                s = s.Remove(start, end + "</think>".Length - start);
            }
            return s.Trim();
        }

        private static string ExtractErrorMessage(string json)
        {
            // OpenAI 兼容服务返回的错误体: {"error":{"message":"..."}} 或 {"error":"..."}
            try
            {
                using var doc = JsonDocument.Parse(json);
                if (doc.RootElement.TryGetProperty("error", out var err))
                {
                    // `{"error":{"message":"m"}}` gives "m", and a string error gives its text.
                    // Non-JSON bodies or bodies without an error field fall through to the raw
                    // text below.
                    if (err.ValueKind == JsonValueKind.Object && err.TryGetProperty("message", out var m))
                        return m.GetString() ?? json;
                    return err.ToString();
                }
            }
            catch { }
            // Raw text is capped at 300 characters to keep the message short.
            return json.Length > 300 ? json.Substring(0, 300) : json;
        }

        public void Dispose()
        {
            _http.Dispose();
        }
    }
}
