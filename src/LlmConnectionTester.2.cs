using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using PdfAnnotator.Learning;
using PdfAnnotator.Localization;

namespace PdfAnnotator;

/// <summary>
/// Probes the configured API, mirroring the three things the app actually does: a text round-trip,
/// a vision round-trip, and listing the models the Key can use.
/// </summary>
public static class LlmConnectionTester
{
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(40);
    private const string TestSystemPrompt = "You are a helpful assistant.";

    public sealed record Result(bool Ok, string Message, TimeSpan Elapsed);

    /// <summary>A /chat/completions round-trip.</summary>
    public static async Task<Result> TestTextAsync(string baseUrl, string apiKey, string model, bool disableThinking, CancellationToken token = default)
    {
        var sw = System.Diagnostics.Stopwatch.StartNew();
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(token);
        cts.CancelAfter(Timeout);
        using var client = new LlmClient(baseUrl, apiKey, model, disableThinking) { RecordExchanges = false };
        try
        {
            var reply = await client.ChatAsync(TestSystemPrompt, "Reply with the single word: OK", cts.Token);
            if (string.IsNullOrWhiteSpace(reply))
                return new Result(false, Loc.T("连上了，但模型没有返回内容"), sw.Elapsed);
            return new Result(true, Loc.F("文字可用（{0:0.0} 秒）", sw.Elapsed.TotalSeconds), sw.Elapsed);
        }
        catch (Exception ex) when (!token.IsCancellationRequested)
        {
            // A cancel from the caller's token is not caught and propagates; only the local
            // 40-second timer or other failures reach here, and cts being cancelled marks the
            // timeout case.
            return new Result(false, Friendly(ex, cts.IsCancellationRequested), sw.Elapsed);
        }
    }

    /// <summary>
    /// A vision round-trip: ask the model what number it sees in a PNG rendered here. A bare "works" check can't
    /// tell a model that drops the image from one that understands it, so the test has to ask about the picture
    /// and look at the answer. The request is streamed.
    /// </summary>
    public static async Task<Result> TestImageAsync(string baseUrl, string apiKey, string model, CancellationToken token = default)
    {
        var sw = System.Diagnostics.Stopwatch.StartNew();
        // Next's upper bound is exclusive, so the number is always three digits, 100 to 999.
        int number = Random.Shared.Next(100, 1000);
        byte[] png = RenderNumber(number);

        using var cts = CancellationTokenSource.CreateLinkedTokenSource(token);
        cts.CancelAfter(Timeout);
        // Thinking is always off for the vision test.
        using var client = new LlmClient(baseUrl, apiKey, model, false) { RecordExchanges = false };
        try
        {
            var answer = new System.Text.StringBuilder();
            await foreach (var chunk in client.StreamChatVisionAsync(TestSystemPrompt,
                               "What number is written in this image? Reply with the number only.", png, cts.Token))
                answer.Append(chunk);
            string reply = answer.ToString().Trim();

            // Digits are pulled out of the reply before matching, so "The number is 472." passes
            // for 472; a reply like "14720" also passes because Contains is used, not equality.
            if (Regex.Replace(reply, @"\D", "").Contains(number.ToString(System.Globalization.CultureInfo.InvariantCulture)))
                return new Result(true, Loc.F("看图可用（{0:0.0} 秒）", sw.Elapsed.TotalSeconds), sw.Elapsed);
            return new Result(false, Loc.F("模型没认出图里的数字（图里是 {0}，它答「{1}」），这个模型可能不支持看图",
                                           number, Shorten(reply, 30)), sw.Elapsed);
        }
        catch (Exception ex) when (!token.IsCancellationRequested)
        {
            // 400 on an image request is the provider saying the model can't take one.
            if (StatusOf(ex) == 400)
                return new Result(false, Loc.T("这个模型不支持看图（服务商拒绝了图片）"), sw.Elapsed);
            return new Result(false, Friendly(ex, cts.IsCancellationRequested), sw.Elapsed);
        }
    }

    /// <summary>
    /// GET {base}/models. OpenAI-compatible servers answer with { "data": [ { "id": "…" }, … ] }. Returns null
    /// when the endpoint is missing or unreadable rather than raising: an empty dropdown is a normal outcome,
    /// not an error to show.
    /// </summary>
    public static async Task<List<string>?> ListModelsAsync(string baseUrl, string apiKey, CancellationToken token = default)
    {
        string url = (baseUrl ?? "").Trim().TrimEnd('/');
        if (url.EndsWith("/chat/completions", StringComparison.OrdinalIgnoreCase))
            url = url[..^"/chat/completions".Length];
        if (url.Length == 0) return null;

        try
        {
            // A separate 20-second limit applies here since this call does not use the linked
            // 40-second token of the chat tests.
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
            if (!string.IsNullOrEmpty(apiKey))
                http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", apiKey);

            using var resp = await http.GetAsync(url + "/models", token);
            if (!resp.IsSuccessStatusCode) return null;

            using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync(token));
            if (!doc.RootElement.TryGetProperty("data", out var data) || data.ValueKind != JsonValueKind.Array) return null;

            var ids = new List<string>();
            foreach (var item in data.EnumerateArray())
            {
                if (!item.TryGetProperty("id", out var id)) continue;
                string? s = id.GetString();
                // Ids prefixed "models/" are cut to the bare name, so "models/x" becomes "x"; this
                // can create duplicates, removed after sorting.
                if (s is { Length: > 0 }) ids.Add(s.StartsWith("models/", StringComparison.Ordinal) ? s[7..] : s);
            }
            ids.Sort(StringComparer.OrdinalIgnoreCase);
            // Distinct is case-sensitive while the sort is not, so "A" and "a" both stay, next to
            // each other.
            return ids.Distinct().ToList();
        }
        catch (Exception ex)
        {
            Logger.Log("[大模型设置] 拉取模型列表失败: " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Whatever a failed check gets shown: a readable rewording of the common provider errors, plus the
    /// connection cases (timeout, unreachable host).
    /// </summary>
    public static string Friendly(Exception ex, bool timedOut = false)
    {
        // Any cancellation that reaches here is reported as a timeout, since callers filter out
        // cancellations they asked for themselves.
        if (timedOut || ex is TaskCanceledException or OperationCanceledException)
            return Loc.T("等了太久没有响应（检查网络 / 代理，或稍后再试）");

        int? status = StatusOf(ex);
        string message = ex.Message ?? "";

        // The text patterns catch providers that report auth failures with a non-401/403 status;
        // this runs before the 404 and balance checks, so a key error in the message wins over
        // them.
        if (status is 401 or 403
            || Regex.IsMatch(message, @"api[\s_-]?key|unauthori[sz]ed|authenticat|令牌|密钥", RegexOptions.IgnoreCase))
            return Loc.T("API Key 不对，或者这个 Key 没有权限");

        if (status == 404)
            return Loc.T("找不到这个模型（模型名不对，或者这个 Key 没开通它）");

        if (status == 402 || Regex.IsMatch(message, @"insufficient|balance|quota|余额|欠费|arrear", RegexOptions.IgnoreCase))
            return Loc.T("账户余额不足或额度用完了，请到服务商那里充值");

        if (status == 429)
            return Loc.T("请求太频繁或额度受限，稍后再试");

        // An HttpRequestException with no status code never got an HTTP response, so it is treated
        // as an unreachable host rather than a provider error.
        if (status is null && ex is HttpRequestException)
            return Loc.T("连不上服务商（检查网络、代理，或地址是否正确）");

        // Anything unrecognised falls back to the raw message, which may be empty when the
        // exception has none.
        return message;
    }

    private static int? StatusOf(Exception ex) => ex switch
    {
        LlmClient.FatalApiException fatal => fatal.StatusCode,
        HttpRequestException http => http.StatusCode is { } code ? (int)code : null,
        _ => null,
    };

    private static string Shorten(string s, int max) => s.Length <= max ? s : s[..max] + "…";

    // ——— The test image ———
    // A 240x110 white PNG with a three-digit number of 100-999 can't be mistaken for a blank frame or answered
    // by guesswork.

    private static byte[] RenderNumber(int number)
    {
        var visual = new DrawingVisual();
        using (var dc = visual.RenderOpen())
        {
            // The white background is painted explicitly; without it the Pbgra32 bitmap would be
            // transparent around the digits.
            dc.DrawRectangle(Brushes.White, null, new Rect(0, 0, 240, 110));
            var text = new FormattedText(number.ToString(System.Globalization.CultureInfo.InvariantCulture),
                System.Globalization.CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
                new Typeface(new FontFamily("Arial"), FontStyles.Normal, FontWeights.Bold, FontStretches.Normal),
                64, Brushes.Black, 1.0);
            // Centring uses the measured text size; at 64 px bold a three-digit number fits inside
            // 240x110.
            dc.DrawText(text, new Point((240 - text.Width) / 2, (110 - text.Height) / 2));
        }

        // Rendering at 96 DPI keeps pixel size equal to the 240x110 device-independent units drawn
        // above.
        var bmp = new RenderTargetBitmap(240, 110, 96, 96, PixelFormats.Pbgra32);
        bmp.Render(visual);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bmp));
        using var ms = new MemoryStream();
        encoder.Save(ms);
        return ms.ToArray();
    }
}
