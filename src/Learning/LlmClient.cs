/*
 * Streams chat-completion replies from an OpenAI-style HTTP endpoint and turns server-sent events
 * into plain text deltas. The public entry points build a message array from a single prompt, a
 * multi-turn history, or text with images sent as base64 data URLs. They wrap the core stream in
 * RecordStream, so each exchange is reported through the static OnExchange hook, and delegate to
 * StreamMessagesCoreAsync, which sends the request, retries on HTTP 400 without optional
 * parameters, and turns failure statuses into exceptions. ReadSseAsync parses each data line,
 * captures token usage and strips think sections through ThinkStreamFilter. Per-instance flags
 * remember rejected parameters and fatal credential errors, so later calls on the same client skip
 * those parameters or fail at once.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Runtime.CompilerServices;
using System.Text.Json;
using PdfAnnotator.Licensing;
using PdfAnnotator.Localization;

namespace PdfAnnotator.Learning
{
    /// <summary>
    /// OpenAI <c>/chat/completions</c> 的多轮对话客户端（SSE 流式）。
    ///
    /// 思考模式：按构造参数决定是否补各家私有的「关闭思考」参数。
    /// 厂商拒绝这些参数（HTTP 400）时自动去掉重试一次，并记住该判断。
    /// </summary>
    public class LlmClient : IDisposable
    {
        /// <summary>大模型 API 不可恢复错误：凭证 / 路径 / 模型配置有误，应中止整批任务（与 <see cref="LlmTranslationService.FatalApiException"/> 同理）。</summary>
        public sealed class FatalApiException : LlmTranslationService.FatalApiException
        {
            public FatalApiException(string message, int? statusCode = null) : base(message)
            {
                StatusCode = statusCode;
            }
            /// <summary>
            /// Every construction in this class passes 401, 403 or 404, so callers can tell a bad
            /// key from a bad path or model name.
            /// </summary>
            public int? StatusCode { get; }
        }

        /// <summary>最近一次请求的 token 用量（API 返回；关闭流式用量或服务商不支持时为 null）。</summary>
        public sealed record LlmUsage(int Input, int Output);

        /// <summary>每次大模型往来结束时上报。全局、可空。</summary>
        public static Action<LlmExchange>? OnExchange;

        /// <summary>
        /// Owned by this instance and released in Dispose; its default Authorization header carries
        /// the key on every request.
        /// </summary>
        private readonly HttpClient _http;
        private readonly string _endpoint;
        private readonly string _model;
        private readonly bool _disableThinking;
        /// <summary>
        /// Once set by a 401/403/404 from a non-official endpoint, every later call on this
        /// instance throws FatalApiException before sending anything, and nothing clears it.
        /// </summary>
        private string? _fatalError;
        private int? _fatalStatus;
        /// <summary>
        /// Set by any 400 received while the parameter was being sent, whatever the real cause;
        /// like the field below, it lasts for the instance's lifetime.
        /// </summary>
        private bool _noThinkParamRejected;      // 服务商明确拒绝时记住，之后不再发送
        private bool _usageParamRejected;        // 同上：拒绝用量统计参数；之后不再发送

        public string Model => _model;
        /// <summary>最近一次请求的 token 用量（null 表示 API 未返回）。</summary>
        public LlmUsage? LastUsage { get; private set; }
        /// <summary>是否上报本客户端的往来（见 <see cref="OnExchange"/>）。</summary>
        public bool RecordExchanges { get; set; } = true;

        /// <summary>
        /// The timeout is infinite so HttpClient's default 100-second limit cannot cut off a long
        /// stream; only the cancellation token stops a hung request. An empty or null key sends no
        /// Authorization header.
        /// </summary>
        public LlmClient(string baseUrl, string apiKey, string model, bool disableThinking = true)
        {
            _model = model;
            _disableThinking = disableThinking;
            _endpoint = LlmTranslationService.BuildEndpoint(baseUrl);
            _http = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
            if (!string.IsNullOrEmpty(apiKey))
                _http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", apiKey);
        }

        /// <summary>按功能构造（用该功能配置的 API / 模型 / 思考开关）；没配置返回 null。</summary>
        public static LlmClient? ForFeature(AppSettings? settings, string featureKey)
        {
            // Returns null when settings is null or the feature resolves to no configuration.
            var c = settings?.ResolveLlm(featureKey);
            if (c is not { } r) return null;
            return new LlmClient(r.BaseUrl, r.ApiKey, r.Model, r.DisableThinking);
        }

        /// <summary>默认功能的客户端；没配置返回 null。</summary>
        public static LlmClient? FromSettings(AppSettings? settings) => ForFeature(settings, "");

        /// <summary>
        /// 识图用的客户端：绑在视觉模型配置上，始终不发关闭思考参数。
        /// 没配置视觉模型 / 没启用视觉时返回 null。
        /// </summary>
        public static LlmClient? FromSettingsVision(AppSettings? settings)
        {
            if (settings == null || !settings.LlmEnableVision) return null;
            var c = settings.ResolveLlm("vision");
            if (c is not { } r) return null;
            // Passes false for disableThinking whatever the resolved config says, so vision
            // requests never carry a no-think parameter.
            return new LlmClient(r.BaseUrl, r.ApiKey, r.Model, false);
        }

        /// <summary>
        /// 识图流式对话（OpenAI 视觉格式）：user 消息由文本 + 图像 url 组成。
        /// <paramref name="pngImage"/> 原样发送，不重编码（JPEG / PNG 自动按魔数选 MIME）。
        /// </summary>
        public IAsyncEnumerable<string> StreamChatVisionAsync(string systemPrompt, string userText, byte[] pngImage, CancellationToken token)
            => RecordStream(StreamChatVisionCoreAsync(systemPrompt, userText, pngImage, token), systemPrompt, userText, hasImage: true, token);

        private async IAsyncEnumerable<string> StreamChatVisionCoreAsync(
            string systemPrompt, string userText, byte[] pngImage, [EnumeratorCancellation] CancellationToken token)
        {
            // Because this is an async iterator, the check runs at the first MoveNextAsync inside
            // RecordStream, so a fatal state is recorded as an error exchange.
            if (_fatalError != null) throw new FatalApiException(_fatalError, _fatalStatus);
            var dataUrl = ImageDataUrl(pngImage);
            object[] messages =
            {
                new { role = "system", content = systemPrompt },
                new
                {
                    role = "user",
                    content = new object[]
                    {
                        new { type = "text", text = userText },
                        new { type = "image_url", image_url = new { url = dataUrl } },
                    },
                },
            };
            await foreach (var delta in StreamMessagesCoreAsync(messages, token).ConfigureAwait(false))
            {
                yield return delta;
            }
        }

        /// <summary>流式对话（单轮）。返回去除思考标签后的增量文本序列；整段对话请完整枚举完。
        /// 每个请求会顺带返回本次 token 用量（见 <see cref="LastUsage"/>）。</summary>
        public IAsyncEnumerable<string> StreamChatAsync(string systemPrompt, string userContent, CancellationToken token)
            => RecordStream(StreamChatCoreAsync(systemPrompt, userContent, token), systemPrompt, userContent, hasImage: false, token);

        /// <summary>核心流式对话（不记录往来；记录由 <see cref="StreamChatAsync"/> 委派的外壳做）。</summary>
        private async IAsyncEnumerable<string> StreamChatCoreAsync(
            string systemPrompt,
            string userContent,
            [EnumeratorCancellation] CancellationToken token)
        {
            object[] messages =
            {
                new { role = "system", content = systemPrompt },
                new { role = "user", content = userContent },
            };
            await foreach (var delta in StreamMessagesCoreAsync(messages, token).ConfigureAwait(false))
            {
                yield return delta;
            }
        }

        /// <summary>
        /// 多轮流式对话：system 消息放最前，user/assistant 交替随后。
        /// 带图的轮次 content 改成分段数组（含 image_url），OpenAI 视觉格式。
        /// </summary>
        public IAsyncEnumerable<string> StreamConversationAsync(
            string systemPrompt, IReadOnlyList<ChatTurn> turns, CancellationToken token)
        {
            // Unlike the other entry points, this builds the messages and encodes images eagerly
            // at call time; the fatal check waits until enumeration. A null or empty prompt adds
            // no system message.
            var messages = new List<object>();
            if (!string.IsNullOrEmpty(systemPrompt)) messages.Add(new { role = "system", content = systemPrompt });
            bool hasImage = false;
            if (turns != null)
                foreach (var t in turns)
                {
                    // Text-only turns keep plain string content; a turn with images becomes a part
                    // array with the text first and then each image in order.
                    if (t.Images == null || t.Images.Count == 0)
                        messages.Add(new { role = t.Role, content = t.Content });
                    else
                    {
                        hasImage = true;
                        var parts = new List<object> { new { type = "text", text = t.Content } };
                        foreach (var img in t.Images)
                            parts.Add(new { type = "image_url", image_url = new { url = ImageDataUrl(img) } });
                        messages.Add(new { role = t.Role, content = parts.ToArray() });
                    }
                }
            // 记录的往来取这轮最后一条用户发言。
            string lastUser = "";
            // Scans backward for the newest user turn; for user, assistant, user the third turn's
            // content is recorded. With no user turn the recorded content stays empty.
            if (turns != null)
                for (int i = turns.Count - 1; i >= 0; i--)
                    if (turns[i].Role == "user") { lastUser = turns[i].Content; break; }
            return RecordStream(StreamMessagesCoreAsync(messages.ToArray(), token), systemPrompt, lastUser, hasImage, token);
        }

        /// <summary>多轮对话的一轮发言。Images 非空时该轮带图（视觉格式：content 变成分段数组）。</summary>
        public readonly struct ChatTurn
        {
            /// <summary>
            /// No images, so the turn is sent with plain string content.
            /// </summary>
            public ChatTurn(string role, string content) : this(role, content, null)
            { }
            public ChatTurn(string role, string content, IReadOnlyList<byte[]>? images)
            { Role = role; Content = content; Images = images; }
            public string Role { get; }
            public string Content { get; }
            public IReadOnlyList<byte[]>? Images { get; }
        }

        /// <summary>发送消息并读取流：按需带关闭思考 / 用量参数，服务商以 400 拒绝时各去掉重试一次。</summary>
        private async IAsyncEnumerable<string> StreamMessagesCoreAsync(object[] messages, [EnumeratorCancellation] CancellationToken token)
        {
            if (_fatalError != null) throw new FatalApiException(_fatalError, _fatalStatus);
            // Cleared first so a request that never reports usage does not leave the previous
            // call's numbers in LastUsage.
            LastUsage = null;
            // Sent only when thinking should be disabled, the provider has not rejected it, and
            // NoThinkParam recognizes the provider; otherwise the body never carries it.
            bool withNoThink = _disableThinking && !_noThinkParamRejected && NoThinkParam().HasValue;
            bool withUsage = !_usageParamRejected;

            var response = await OpenStreamMessagesAsync(messages, withNoThink, withUsage, token).ConfigureAwait(false);
            // With both parameters on, a 400 triggers a retry without no-think; if that also
            // returns 400 the usage block below retries a third time without stream_options. A
            // first request that succeeds sends no retry.
            if (withNoThink && response.StatusCode == HttpStatusCode.BadRequest)
            {
                _noThinkParamRejected = true;
                Logger.Log("[学习] 请求返回 400，去掉关闭思考参数后重试一次。");
                response.Dispose();
                response = await OpenStreamMessagesAsync(messages, false, withUsage, token).ConfigureAwait(false);
                withNoThink = false;
            }
            // Checks whichever response is current, so it also sees the 400 from the no-think
            // retry above.
            if (withUsage && response.StatusCode == HttpStatusCode.BadRequest)
            {
                _usageParamRejected = true;
                Logger.Log("[学习] 请求返回 400，去掉 stream_options 后重试一次（这家不报用量）。");
                response.Dispose();
                response = await OpenStreamMessagesAsync(messages, withNoThink, false, token).ConfigureAwait(false);
            }

            // The response is disposed once the stream ends, an exception escapes, or the consumer
            // stops enumerating early.
            using (response)
            {
                if (!response.IsSuccessStatusCode)
                {
                    // ThrowForStatusAsync throws for every status that reaches it, so enumeration
                    // ends with an exception here.
                    await ThrowForStatusAsync(response, withNoThink, token).ConfigureAwait(false);
                    yield break;
                }
                await foreach (var delta in ReadSseAsync(response, token).ConfigureAwait(false))
                    yield return delta;
            }
        }

        /// <summary>非流式版本：枚举完整个流，返回拼接的全文。</summary>
        public async Task<string> ChatAsync(string systemPrompt, string userContent, CancellationToken token)
        {
            var sb = new StringBuilder();
            // Goes through StreamChatAsync, so the non-streaming call is recorded as an exchange
            // too.
            await foreach (var d in StreamChatAsync(systemPrompt, userContent, token).ConfigureAwait(false))
                sb.Append(d);
            return sb.ToString();
        }

        /// <summary>所有流式往来的统一记录外壳：在 <paramref name="inner"/> 原样转发 delta 的同时缓冲全文，
        /// 枚举结束（正常 / 报错 / 取消）触发 <see cref="OnExchange"/>。状态：ok / stopped / error。</summary>
        private async IAsyncEnumerable<string> RecordStream(
            IAsyncEnumerable<string> inner, string systemPrompt, string userContent, bool hasImage,
            [EnumeratorCancellation] CancellationToken token)
        {
            var sb = new StringBuilder();
            string status = "ok";
            string? error = null;
            // The enumerator is driven by hand because C# forbids yield return inside a try that
            // has a catch clause; only MoveNextAsync sits in the try/catch, so the status is
            // classified without wrapping the yield.
            var en = inner.GetAsyncEnumerator(token);
            try
            {
                while (true)
                {
                    try
                    {
                        if (!await en.MoveNextAsync().ConfigureAwait(false)) break;
                    }
                    catch (OperationCanceledException)
                    {
                        // Cancellation is recorded as stopped and rethrown unchanged.
                        status = "stopped"; throw;
                    }
                    catch (Exception ex)
                    {
                        status = "error"; error = ex.Message; throw;
                    }
                    sb.Append(en.Current);
                    // Each delta is buffered before being forwarded, so the recorded response
                    // holds exactly the text the caller saw.
                    yield return en.Current;
                }
            }
            finally
            {
                // Runs on normal completion, on an exception, and when the consumer stops early;
                // in that last case the status stays ok and the partial text is recorded.
                await en.DisposeAsync().ConfigureAwait(false);
                Emit(systemPrompt, userContent, hasImage, sb.ToString(), status, error);
            }
        }

        /// <summary>上报一次往来（记录异常永远不影响主流程）。</summary>
        private void Emit(string systemPrompt, string userContent, bool hasImage, string response, string status, string? error)
        {
            // The pattern copies the handler to a local, so an unsubscribe between the null check
            // and the call cannot leave it null; RecordExchanges turns reporting off for this
            // instance only.
            if (OnExchange is not { } handler || !RecordExchanges) return;
            try
            {
                handler(new LlmExchange
                {
                    Model = _model,
                    SystemPrompt = systemPrompt,
                    UserContent = userContent,
                    HasImage = hasImage,
                    Response = response,
                    Status = status,
                    Error = error,
                    CreatedAt = DateTime.Now,
                });
            }
            catch { }
        }

        /// <summary>图片字节 → OpenAI 视觉格式的 data URL（按魔数判 MIME：JPEG / 其余 PNG）。</summary>
        private static string ImageDataUrl(byte[] image)
        {
            // Only the three-byte JPEG signature is recognized and at least four bytes are
            // required; every other input, including other image formats, is labelled PNG.
            bool jpeg = image.Length > 3 && image[0] == 0xFF && image[1] == 0xD8 && image[2] == 0xFF;
            return (jpeg ? "data:image/jpeg;base64," : "data:image/png;base64,")
                   + Convert.ToBase64String(image);
        }

        private async IAsyncEnumerable<string> ReadSseAsync(HttpResponseMessage response, [EnumeratorCancellation] CancellationToken token)
        {
            // Reading through a UTF-8 StreamReader line by line keeps multi-byte characters intact
            // even when they are split across network reads.
            using var stream = await response.Content.ReadAsStreamAsync(token).ConfigureAwait(false);
            using var reader = new StreamReader(stream, Encoding.UTF8);
            var think = new ThinkStreamFilter();

            while (true)
            {
                string? line = await reader.ReadLineAsync(token).ConfigureAwait(false);
                if (line == null) break;
                line = line.Trim();
                // Blank lines and non-data lines such as event, id or comment lines carry no
                // content and are skipped.
                if (line.Length == 0 || !line.StartsWith("data:", StringComparison.Ordinal))
                    continue;
                // Drops the five-character data: prefix and any surrounding whitespace.
                string payload = line.Substring(5).Trim();
                // The end marker stops reading at once; the filter is still flushed below.
                if (payload == "[DONE]") break;
                string? chunk = ParseChunk(payload, out var usage);
                // Usage-only chunks arrive near the end when stream_options is sent; a later usage
                // value replaces an earlier one.
                if (usage != null) LastUsage = usage;   // 末块携带 token 统计
                if (chunk == null) continue;

                // 跨 chunk 剥离可能出现的思考区段（双重保险；正常情况下服务端已经关掉思考）
                string kept = think.Push(chunk);
                // The filter may hold back characters that could start a tag, so a chunk can
                // produce no output.
                if (kept.Length > 0)
                    yield return kept;
            }

            // 流自然结束时冲掉过滤器里扣下来的尾巴（避免关闭思考后少字符）
            string tail = think.Flush();
            // Returns text held back as a possible tag prefix; anything still inside an unclosed
            // think section is dropped.
            if (tail.Length > 0)
                yield return tail;
        }

        private async Task<HttpResponseMessage> OpenStreamMessagesAsync(object[] messages, bool withNoThink, bool withUsage, CancellationToken token)
        {
            var body = new Dictionary<string, object?>
            {
                ["model"] = _model,
                ["messages"] = messages,
                ["stream"] = true,
            };
            if (withNoThink) AddNoThinkParams(body);
            // Asks for a final usage chunk; omitted after a provider has rejected it.
            if (withUsage) body["stream_options"] = new { include_usage = true };

            // Only the request and its content are disposed here; the returned response belongs to
            // the caller.
            using var request = new HttpRequestMessage(HttpMethod.Post, _endpoint)
            {
                Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json"),
            };

            try
            {
                // 用 ResponseHeadersRead 让流式响应边到边读，不在这里缓冲整个响应。
                return await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
                // Only cancellation requested through the token passes through unchanged, so
                // RecordStream marks it stopped; other failures, including cancellations from
                // other sources, become HttpRequestException and are marked as errors.
                throw;
            }
            catch (Exception ex)
            {
                throw new HttpRequestException(Loc.F("请求大模型 API 失败: {0}", ex.Message), ex);
            }
        }

        private async Task ThrowForStatusAsync(HttpResponseMessage response, bool withNoThink, CancellationToken token)
        {
            // Reads the whole error body; ExtractErrorMessage reduces it to a message or a
            // 300-character excerpt.
            string body = await response.Content.ReadAsStringAsync(token).ConfigureAwait(false);
            string error = ExtractErrorMessage(body);
            int code = (int)response.StatusCode;
            // 官方 AI 的错误按它自己的错误码说人话，并打上标记（连接测试等读到标记就原样显示）。
            if (OfficialAi.IsOfficialEndpoint(_endpoint))
            {
                // On the official endpoint 401/403/404 still become FatalApiException but are not
                // stored in _fatalError, so the next call on this client sends again.
                Exception official = code is 401 or 403 or 404
                    ? new FatalApiException(OfficialAi.ErrorText(code, body), code)
                    : new HttpRequestException(OfficialAi.ErrorText(code, body), null, response.StatusCode);
                // Marks the exception so callers that check this key can show the text as is.
                official.Data[OfficialAi.ErrorDataKey] = true;
                throw official;
            }
            // 鉴权 / 端点 / 模型明确不对：中止整批（凭证没换不会自愈，错误只会整批刷屏）。
            // 404 兼顾「路径配错」与「模型已下线」两类。
            if (code is 401 or 403 or 404)
            {
                // Stored so every later call fails immediately with the same message and status.
                _fatalStatus = code;
                _fatalError = Loc.F("大模型 API 返回 {0}：{1}\n请检查「大模型 API 设置」中的 BaseURL、API Key 和模型名。", code, error);
                throw new FatalApiException(_fatalError, _fatalStatus);
            }
            // The error is still thrown for this call; the flag only makes the next request leave
            // out the parameter.
            if (code == 400 && withNoThink)
            {
                _noThinkParamRejected = true;
                Logger.Log("[学习] 服务商不支持关闭思考参数，将去除重试: " + error);
            }
            // Every other status, such as 429 or 5xx, ends the call without marking the client
            // fatal, so the caller may retry.
            throw new HttpRequestException(Loc.F("大模型 API 返回 {0}：{1}", code, error),
                null, response.StatusCode);
        }

        /// <summary>从增量 chunk 里读出文本内容。</summary>
        private static string? ParseChunk(string payload, out LlmUsage? usage)
        {
            usage = null;
            try
            {
                // Malformed JSON is caught below and the chunk yields no text.
                using var doc = JsonDocument.Parse(payload);
                // Usage is read before the choices check, so a final chunk with an empty choices
                // array still reports token counts.
                usage = ReadUsage(doc.RootElement);
                if (!doc.RootElement.TryGetProperty("choices", out var choices)
                    || choices.ValueKind != JsonValueKind.Array || choices.GetArrayLength() == 0)
                    return null;
                var choice = choices[0];
                if (!choice.TryGetProperty("delta", out var delta))
                    return null;
                if (delta.TryGetProperty("content", out var content) && content.ValueKind == JsonValueKind.String)
                {
                    string text = content.GetString() ?? string.Empty;
                    // Empty strings become null so the filter is not called; a non-string content,
                    // such as a role-only first delta, also gives null.
                    return text.Length == 0 ? null : text;
                }
                return null;
            }
            catch (JsonException) { return null; }
        }

        /// <summary>读流末块的 usage 字段（prompt_tokens / input_tokens 两种写法都认）。</summary>
        private static LlmUsage? ReadUsage(JsonElement root)
        {
            static int? Int(JsonElement o, string a, string b)
            {
                JsonElement v;
                // The second name is tried only when the first is absent; a present non-number, or
                // a number outside the int range, gives null.
                if (!o.TryGetProperty(a, out v) && !o.TryGetProperty(b, out v)) return null;
                return v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var n) ? n : null;
            }
            if (!root.TryGetProperty("usage", out var u) || u.ValueKind != JsonValueKind.Object) return null;
            int? input = Int(u, "prompt_tokens", "input_tokens"), output = Int(u, "completion_tokens", "output_tokens");
            // Both counts are required; a usage object with only one of them reports nothing.
            return input.HasValue && output.HasValue ? new LlmUsage(input.Value, output.Value) : null;
        }

        /// <summary>按服务商补「关闭思考」私有参数（厂商拒绝时会去除重试）。</summary>
        private void AddNoThinkParams(Dictionary<string, object?> body)
        {
            var param = NoThinkParam();
            if (param is { } kv) body[kv.Key] = kv.Value;
        }

        /// <summary>当前服务商的关闭思考参数（键/值）；不认识的服务商返回 null。</summary>
        private KeyValuePair<string, object?>? NoThinkParam()
        {
            // Three provider families are recognized, each by a case-insensitive endpoint
            // substring or model-name prefix; the first matching family decides the shape.
            bool isQwen = _endpoint.Contains("dashscope", StringComparison.OrdinalIgnoreCase)
                || _model.StartsWith("qwen", StringComparison.OrdinalIgnoreCase);
            bool isZhipu = _endpoint.Contains("bigmodel", StringComparison.OrdinalIgnoreCase)
                || _model.StartsWith("glm", StringComparison.OrdinalIgnoreCase);
            bool isDeepSeek = _endpoint.Contains("deepseek", StringComparison.OrdinalIgnoreCase)
                || _model.StartsWith("deepseek", StringComparison.OrdinalIgnoreCase);
            // One family takes a boolean flag; the other two share an object whose type is set to
            // disabled.
            if (isQwen) return new KeyValuePair<string, object?>("enable_thinking", false);
            if (isZhipu || isDeepSeek) return new KeyValuePair<string, object?>("thinking", new { type = "disabled" });
            return null;
        }

        private static string ExtractErrorMessage(string json)
        {
            try
            {
                using var doc = JsonDocument.Parse(json);
                // An error object with a message gives that message and a plain string error gives
                // its text. A message that is not a string, a non-JSON body, or JSON with no error
                // property falls back to the first 300 characters of the body.
                if (doc.RootElement.TryGetProperty("error", out var err))
                {
                    if (err.ValueKind == JsonValueKind.Object && err.TryGetProperty("message", out var msg))
                        return msg.GetString() ?? json;
                    return err.ToString();
                }
            }
            catch { }
            return json.Length <= 300 ? json : json.Substring(0, 300);
        }

        public void Dispose()
        {
            // Disposes the owned HttpClient; the instance cannot send requests afterwards.
            _http.Dispose();
        }

        /// <summary>跨 chunk 剥离 &lt;think&gt;…&lt;/think&gt; 区段；标签可能被切在两个 chunk 之间，末尾疑似标签的前缀先扣下。</summary>
        private sealed class ThinkStreamFilter
        {
            /// <summary>
            /// Tags match case-insensitively. Example: Push("Hello &lt;th") emits "Hello " and
            /// holds "&lt;th"; then Push("ink&gt;abc&lt;/think&gt;ok") finds the open tag at 0,
            /// skips to the close tag, and emits "ok".
            /// </summary>
            private const string Open = "<think>";
            private const string Close = "</think>";
            private bool _inThink;
            private string _buf = string.Empty;

            public string Push(string chunk)
            {
                // Held-back characters from the previous chunk are joined with the new one before
                // searching, which is how a tag split across chunks is still found.
                _buf += chunk;
                var output = new StringBuilder();
                while (true)
                {
                    if (!_inThink)
                    {
                        int openAt = _buf.IndexOf(Open, StringComparison.OrdinalIgnoreCase);
                        if (openAt >= 0)
                        {
                            // Text before the open tag is kept, and the loop continues inside the
                            // think section to look for its close in the same buffer.
                            output.Append(_buf, 0, openAt);
                            _buf = _buf.Substring(openAt + Open.Length);
                            _inThink = true;
                            continue;
                        }
                        // Holds back the longest ending that could begin an open tag, so a tag cut
                        // between chunks is not emitted as text.
                        int keepOpen = PartialSuffixLen(_buf, Open);
                        output.Append(_buf, 0, _buf.Length - keepOpen);
                        _buf = _buf.Substring(_buf.Length - keepOpen);
                        return output.ToString();
                    }
                    int closeAt = _buf.IndexOf(Close, StringComparison.OrdinalIgnoreCase);
                    if (closeAt < 0)
                    {
                        // Inside a think section everything is discarded except an ending that
                        // could begin the close tag.
                        int keepClose = PartialSuffixLen(_buf, Close);
                        _buf = keepClose == 0 ? string.Empty : _buf.Substring(_buf.Length - keepClose);
                        return output.ToString();
                    }
                    // Removes the close tag and loops, since visible text or another think section
                    // may follow in the same buffer.
                    _buf = _buf.Substring(closeAt + Close.Length);
                    _inThink = false;
                }
            }

            public string Flush()
            {
                // A stream that ends inside a think section drops what it holds; otherwise a
                // held-back fragment such as "<th" is returned as plain text.
                if (_inThink)
                {
                    _buf = string.Empty;
                    return string.Empty;
                }
                string rest = _buf;
                _buf = string.Empty;
                return rest;
            }

            /// <summary>s 的末尾与 tag 开头重合的最长长度（不含完整 tag）。</summary>
            private static int PartialSuffixLen(string s, string tag)
            {
                // Capped at tag.Length - 1 because a complete tag would already have been found by
                // IndexOf; longest first, so for "Hello <th" and the open tag the result is 3.
                for (int len = Math.Min(s.Length, tag.Length - 1); len > 0; len--)
                {
                    if (string.Compare(s, s.Length - len, tag, 0, len, StringComparison.OrdinalIgnoreCase) == 0)
                        return len;
                }
                return 0;
            }
        }
    }

}
