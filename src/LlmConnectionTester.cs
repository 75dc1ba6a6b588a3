/*
 * Runs minimal checks against an OpenAI-style chat service using whatever address, key and model
 * the settings page holds, and turns each outcome into one short localized sentence. Each public
 * method first passes the address and key through OfficialAi.Resolve. The two tests time
 * themselves and bound the call with a linked cancellation source set to the shared 40-second
 * limit. Their failures go through Friendly, which asks StatusOf for an HTTP code before falling
 * back to message patterns. ListModelsAsync uses its own HttpClient and returns null instead of
 * throwing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using PdfAnnotator.Learning;
using PdfAnnotator.Licensing;
using PdfAnnotator.Localization;

namespace PdfAnnotator
{
    /// <summary>
    /// 大模型连通性自检（设置页「文字 / 看图」测试按钮用）：用界面上「当前已填」的地址 / Key / 模型跑一次最小请求，
    /// 把结果回成一句人话，而不是把 HTTP 状态码与 response body 甩给用户。
    ///
    /// 两个测试：
    /// <list type="bullet">
    /// <item><description><b>文字</b>：往 /v1/chat/completions 发一条 "Say OK"，确认已连接且模型可用。</description></item>
    /// <item><description><b>看图</b>：发一段 vision 请求，确认模型能按图作答。</description></item>
    /// </list></summary>
    public static class LlmConnectionTester
    {
        /// <summary>测试请求的超时。官方默认模型偶发较慢，但 40 秒足以区分「模型在动」与
        /// 「这条路走不通」——后者再等只会让用户以为卡死了。</summary>
        private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(40);

        /// <summary>
        /// Both tests send this same minimal system prompt, so only the user message differs
        /// between them.
        /// </summary>
        private const string TestSystemPrompt = "You are a helpful assistant.";

        /// <summary>
        /// Message is the ready-to-show sentence, and Elapsed is measured from the start of the
        /// test on both the success and failure paths.
        /// </summary>
        public sealed record Result(bool Ok, string Message, TimeSpan Elapsed);

        /// <summary>测「文字」端点：是否已连接、模型是否可用。
        /// 传入 <paramref name="disableThinking"/> 让带 reasoning 的模型也不被思考链拖成超时。</summary>
        public static async Task<Result> TestTextAsync(
            string baseUrl, string apiKey, string model, bool disableThinking, CancellationToken token = default)
        {
            (baseUrl, apiKey) = OfficialAi.Resolve(baseUrl, apiKey);
            var sw = Stopwatch.StartNew();
            // Linking to the caller's token means either a user cancel or the timeout stops the
            // call. The catch filter below rethrows a caller cancel, but catches a timeout-only
            // cancel and reports it as a timeout via cts.IsCancellationRequested.
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(token);
            cts.CancelAfter(Timeout);
            using var client = new LlmClient(baseUrl, apiKey, model, disableThinking) { RecordExchanges = false };
            try
            {
                var reply = await client.ChatAsync(TestSystemPrompt, "Reply with the single word: OK", cts.Token);
                // A blank reply counts as failure, but a non-blank reply is not checked for the
                // word OK, so any text passes.
                if (string.IsNullOrWhiteSpace(reply))
                    return new Result(false, Loc.T("已连接，但模型未返回内容"), sw.Elapsed);
                return new Result(true, Loc.F("文字可用（{0:0.0} 秒）", sw.Elapsed.TotalSeconds), sw.Elapsed);
            }
            catch (Exception ex) when (!token.IsCancellationRequested)
            {
                // The timeout flag is taken from the linked source, because by this point the
                // caller's own token is known not to be cancelled.
                return new Result(false, Friendly(ex, cts.IsCancellationRequested), sw.Elapsed);
            }
        }

        /// <summary>测「看图」端点：渲染一张随机数图片，让模型读出数字。
        /// 读对了数字才说明这个模型真的在看图。</summary>
        public static async Task<Result> TestImageAsync(
            string baseUrl, string apiKey, string model, CancellationToken token = default)
        {
            (baseUrl, apiKey) = OfficialAi.Resolve(baseUrl, apiKey);
            var sw = Stopwatch.StartNew();
            // Next(100, 1000) yields 100 to 999, so the number always has three digits. A fresh
            // random value means a fixed or guessed answer cannot pass.
            int number = Random.Shared.Next(100, 1000);
            byte[] png = RenderNumber(number);

            using var cts = CancellationTokenSource.CreateLinkedTokenSource(token);
            cts.CancelAfter(Timeout);
            using var client = new LlmClient(baseUrl, apiKey, model, false) { RecordExchanges = false };
            try
            {
                var sb = new System.Text.StringBuilder();
                await foreach (var chunk in client.StreamChatVisionAsync(
                    TestSystemPrompt, "What number is written in this image? Reply with the number only.",
                    png, cts.Token))
                {
                    sb.Append(chunk);
                }
                string text = sb.ToString().Trim();
                // Every non-digit is stripped before matching. For 472, a reply of "It is 4 7 2."
                // becomes "472" and passes. Containment also accepts surrounding digits, so "1472"
                // passes too.
                string digits = Regex.Replace(text, @"\D", "");
                if (digits.Contains(number.ToString(CultureInfo.InvariantCulture)))
                    return new Result(true, Loc.F("看图可用（{0:0.0} 秒）", sw.Elapsed.TotalSeconds), sw.Elapsed);

                // 连接与鉴权都通了，只是它没读出这个数字 —— 如实报「这个模型不会看图」。
                return new Result(false,
                    Loc.F("模型未能识别测试图片（应为 {0}，返回「{1}」），可能不支持看图", number, Shorten(text, 30)),
                    sw.Elapsed);
            }
            catch (Exception ex) when (!token.IsCancellationRequested)
            {
                // 网关把图当非法输入拒掉是常见的「不支持」讯号，单独给句直接的话。
                if (StatusOf(ex) is 400)
                    return new Result(false, Loc.T("该模型不支持看图"), sw.Elapsed);
                // Errors other than 400 get the same mapping as the text test.
                return new Result(false, Friendly(ex, cts.IsCancellationRequested), sw.Elapsed);
            }
        }

        /// <summary>拉取当前地址下可用的模型列表：GET {baseUrl}/models，响应体里取每项的
        /// "id"。连不上 / 拉不到就返回 null，调用方据此退回手填模型名。</summary>
        public static async Task<List<string>?> ListModelsAsync(
            string baseUrl, string apiKey, CancellationToken token = default)
        {
            (baseUrl, apiKey) = OfficialAi.Resolve(baseUrl, apiKey);
            string root = (baseUrl ?? "").Trim().TrimEnd('/');
            // 不少人会把界面 placeholder 里的完整端点（.../chat/completions）当成地址填进去，
            // 那拼出来就是 /chat/completions/models —— 先剥掉这个常见误填。
            if (root.EndsWith("/chat/completions", StringComparison.OrdinalIgnoreCase))
                root = root[..^"/chat/completions".Length];
            // If nothing remains after the stripping, no request is sent.
            if (root.Length == 0) return null;
            try
            {
                // This request has its own 20-second limit, separate from the 40-second test
                // timeout; the caller's token can still cancel it.
                using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
                // 用标准 Authorization: Bearer 鉴权。
                if (!string.IsNullOrEmpty(apiKey))
                    http.DefaultRequestHeaders.Authorization =
                        new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", apiKey);
                using var resp = await http.GetAsync(root + "/models", token);
                // Any non-success status is treated the same as an unreachable server.
                if (!resp.IsSuccessStatusCode) return null;
                using var doc = System.Text.Json.JsonDocument.Parse(
                    await resp.Content.ReadAsStringAsync(token));
                // The response must have the shape {"data":[{"id":...}]}. A missing or non-array
                // "data" gives null, while an array with no usable ids gives an empty list.
                if (!doc.RootElement.TryGetProperty("data", out var list)
                    || list.ValueKind != System.Text.Json.JsonValueKind.Array)
                    return null;
                var ids = new List<string>();
                foreach (var item in list.EnumerateArray())
                {
                    if (!item.TryGetProperty("id", out var idEl)) continue;
                    var id = idEl.GetString();
                    if (!string.IsNullOrEmpty(id))
                        // Google 的模型 id 带 "models/" 前缀（models/gemini-1.5-flash）；
                        // 对话请求的 URL Combine 会原样拼进路径，带着它必报 404 model not found。
                        // 界面显示与请求发送都用脱去前缀的短名。
                        ids.Add(id.StartsWith("models/", StringComparison.Ordinal) ? id[7..] : id);
                }
                // Sort runs before Distinct, which compares case-sensitively. Ids that differ only
                // by case both stay, but "models/x" and "x" collapse into one "x" after prefix
                // stripping.
                ids.Sort(StringComparer.OrdinalIgnoreCase);
                return ids.Distinct().ToList();
            }
            catch (Exception ex)
            {
                // Network failures, the 20-second timeout, cancellation and malformed JSON all
                // land here and become null.
                Logger.Log($"[大模型设置] 拉取模型列表失败: {ex.Message}");
                return null;
            }
        }

        // ---------- 错误人话化 ----------

        /// <summary>把调用异常翻成一句设置页能直接展示的人话。用户该看到「凭证 / 模型 / 网络」
        /// 哪边错了，而不是一串状态码。
        ///
        /// Data 里带官方 AI 标记（<see cref="OfficialAi.ErrorDataKey"/>）的异常直接用原消息。</summary>
        public static string Friendly(Exception ex, bool timedOut = false)
        {
            // 超时标志、TaskCanceledException 与 OperationCanceledException 都按超时报。
            if (timedOut || ex is TaskCanceledException || ex is OperationCanceledException)
                return Loc.T("响应超时，请检查网络或代理设置后重试");

            // This check sits after the cancellation check, so a timeout still reads as a timeout
            // even when the marker is present.
            if (ex.Data.Contains(OfficialAi.ErrorDataKey)) return ex.Message;

            int? status = StatusOf(ex);
            // The message patterns below apply whatever the status is. For example, a 500 whose
            // text mentions "api key" is reported as an invalid key.
            string raw = ex.Message ?? "";

            // The order of checks decides overlaps. Auth is tested before 404, and balance before
            // 429, so a 429 whose message says "quota" is reported as insufficient balance.
            if (status is 401 or 403
                || Regex.IsMatch(raw, @"api[\s_-]?key|unauthori[sz]ed|authenticat|令牌|密钥",
                                 RegexOptions.IgnoreCase))
                return Loc.T("API Key 无效或无权限");
            if (status is 404)
                return Loc.T("找不到该模型（模型名称有误，或该 API Key 未开通此模型）");
            if (status is 402
                || Regex.IsMatch(raw, @"insufficient|balance|quota|余额|欠费|arrear",
                                 RegexOptions.IgnoreCase))
                return Loc.T("账户余额或额度不足，请前往服务商充值");
            if (status is 429)
                return Loc.T("请求过于频繁或额度受限，请稍后再试");
            // An HttpRequestException with no status means no HTTP response arrived, as with a
            // refused connection or a failed name lookup.
            if (status is null && ex is HttpRequestException)
                return Loc.T("无法连接服务商，请检查网络、代理或服务地址");

            // 服务商自己的一句话（404 body {"code":2,"message":"模型不存在"}、500 等）
            // 比任何猜测都准，原样给出来。
            return raw;
        }

        /// <summary>取 HTTP 状态码：<see cref="LlmClient.FatalApiException"/> 取其 StatusCode；
        /// 否则从 <see cref="HttpRequestException"/> 取。</summary>
        private static int? StatusOf(Exception ex)
        {
            switch (ex)
            {
                // FatalApiException's own code takes priority. HttpRequestException contributes
                // only when its StatusCode is set, and every other exception yields null.
                case LlmClient.FatalApiException f: return f.StatusCode;
                case HttpRequestException h when h.StatusCode is { } code: return (int)code;
            }
            return null;
        }

        /// <summary>
        /// Shorten("abcdef", 3) returns "abc…", while strings no longer than max come back
        /// unchanged.
        /// </summary>
        private static string Shorten(string s, int max) =>
            s.Length <= max ? s : s[..max] + "…";

        /// <summary>把一个三位内的整数渲染成粗体白底 PNG（240×110）。</summary>
        private static byte[] RenderNumber(int number)
        {
            var visual = new DrawingVisual();
            using (var dc = visual.RenderOpen())
            {
                // The opaque white fill covers the whole canvas, so the Pbgra32 image has no
                // transparent pixels behind the digits.
                dc.DrawRectangle(Brushes.White, null, new Rect(0, 0, 240, 110));
                var text = new FormattedText(number.ToString(CultureInfo.InvariantCulture),
                    CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
                    new Typeface(new FontFamily("Arial"), FontStyles.Normal, FontWeights.Bold, FontStretches.Normal),
                    64, Brushes.Black, 1.0);
                // The text is centred using its measured Width and Height. A 64-unit bold
                // three-digit number fits inside 240×110.
                dc.DrawText(text, new Point((240 - text.Width) / 2, (110 - text.Height) / 2));
            }
            // At 96 DPI, one device-independent unit equals one pixel, so the drawing above maps
            // exactly onto 240×110 pixels.
            var bmp = new RenderTargetBitmap(240, 110, 96, 96, PixelFormats.Pbgra32);
            bmp.Render(visual);
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bmp));
            using var ms = new MemoryStream();
            encoder.Save(ms);
            return ms.ToArray();
        }
    }
}
