/*
 * Decides where AI requests go: a configured base URL equal to the marker is swapped for the
 * licensing server's AI endpoint plus the account access token, and any other URL and key are used
 * unchanged. Usage and the model list are fetched through authenticated account requests against
 * the same server. Helpers turn token counts into question counts and display text. Error response
 * bodies become localized user messages.
 */
using System.Net.Http;
using System.Text.Json;
using PdfAnnotator.Localization;

namespace PdfAnnotator.Licensing;

/// <summary>Client for the official SyreVo AI service.</summary>
public static class OfficialAi
{
    public const string BaseUrlMarker = "syrevo://official";
    public const string ProviderId = "syrevo";
    private const string ApiPath = "/v1/ai";
    public const string ErrorDataKey = "OrchidNote.OfficialAi";
    public const long TokensPerQuestion = 5_000;

    public static bool IsOfficial(string? baseUrl)
        => string.Equals((baseUrl ?? "").Trim().TrimEnd('/'), BaseUrlMarker, StringComparison.OrdinalIgnoreCase);

    public static string Endpoint => LicensingServer.Url.TrimEnd('/') + ApiPath;

    /// <summary>
    /// False when the licensing server is unconfigured. Otherwise the URL must start with some
    /// configured server URL plus the API path. Empty server entries are skipped so they cannot
    /// shrink the prefix to a bare "/v1/ai".
    /// </summary>
    public static bool IsOfficialEndpoint(string? url)
        => url != null && LicensingServer.IsConfigured &&
           LicensingServer.Urls.Any(u => u.Length > 0 &&
               url.StartsWith(u.TrimEnd('/') + ApiPath, StringComparison.OrdinalIgnoreCase));

    /// <summary>What actually gets called for a config — the official proxy when the marker is used,
    /// otherwise the configured BaseUrl and API key as-is.</summary>
    public static (string Server, string ApiKey) Resolve(string? baseUrl, string? apiKey)
        => IsOfficial(baseUrl) ? (Endpoint, Account.AccessToken ?? "") : (baseUrl!, apiKey!);

    public static bool IsVisible => LicensingServer.IsConfigured;
    public static bool IsEntitled => Account.IsLoggedIn && Entitlements.Has("ai_credits");

    /// <summary>
    /// Integer division drops the remainder, so 12,000 tokens counts as 2 questions and 4,999 as 0.
    /// </summary>
    public static long QuestionsFor(long tokens) => tokens / TokensPerQuestion;

    /// <summary>
    /// Chinese shows units of 10,000, so 25,000 gives "2.5 万 token". Other cultures switch from K
    /// to M at one million: 1,500 gives "1.5K tokens" and 2,000,000 gives "2M tokens". Invariant
    /// culture keeps "." as the decimal point.
    /// </summary>
    public static string TokensText(long tokens)
    {
        if (Loc.Culture.TwoLetterISOLanguageName == "zh")
            return ((decimal)tokens / 10_000).ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + " 万 token";
        if (tokens < 1_000_000)
            return ((decimal)tokens / 1_000).ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + "K tokens";
        return ((decimal)tokens / 1_000_000).ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + "M tokens";
    }

    public sealed class UsageInfo
    {
        public bool Enabled { get; set; }
        public bool Entitled { get; set; }
        public long LimitTokens { get; set; }       // negative = unlimited
        public long UsedTokens { get; set; }
        public long PurchasedTokens { get; set; }
        /// <summary>
        /// Null when the limit is unlimited. The value is clamped at zero, so a limit of 100 with
        /// 150 used reports 0 rather than -50.
        /// </summary>
        public long? RemainingTokens => LimitTokens < 0 ? null : Math.Max(0, LimitTokens - UsedTokens);
        public long? ResetsAt { get; set; }
        /// <summary>
        /// A zero limit reports 100 instead of dividing by zero. Otherwise the ratio is rounded and
        /// capped at 100, so 1,234 used of 5,000 gives 25.
        /// </summary>
        public int? UsedPercent => LimitTokens < 0 ? null
            : LimitTokens == 0 ? 100 : (int)Math.Min(100, Math.Round(UsedTokens * 100.0 / LimitTokens));
        /// <summary>
        /// A zero limit counts as exhausted immediately, and an unlimited (negative) limit never
        /// does.
        /// </summary>
        public bool Exhausted => LimitTokens >= 0 && UsedTokens >= LimitTokens;
    }

    public static Task<(ApiResult Result, UsageInfo? Usage)> GetUsageAsync()
        => Account.RequestAsync<UsageInfo>(HttpMethod.Get, "/v1/ai/usage", null, authenticated: true);

    public sealed class ModelInfo
    {
        public string Id { get; set; } = "";
        public string Name { get; set; } = "";
        public bool Chat { get; set; } = true;
        public bool Vision { get; set; }
    }

    private sealed class ModelList
    {
        public List<ModelInfo> Data { get; set; } = [];
    }

    /// <summary>Models the service currently exposes to this account.</summary>
    public static async Task<(ApiResult Result, List<ModelInfo> Models)> GetModelsAsync()
    {
        var (result, list) = await Account.RequestAsync<ModelList>(HttpMethod.Get, "/v1/ai/models",
            null, authenticated: true);
        // A missing or unparsed list becomes an empty list, so callers only need to check the
        // result.
        return (result, list?.Data ?? []);
    }

    /// <summary>
    /// Reads string "code" and "message" from an "error" object in the body. A body that is not
    /// valid JSON is ignored, which leaves both null.
    /// </summary>
    public static string ErrorText(int status, string responseBody)
    {
        string? code = null, message = null;
        try
        {
            using var doc = JsonDocument.Parse(responseBody);
            if (doc.RootElement.TryGetProperty("error", out var err) && err.ValueKind == JsonValueKind.Object)
            {
                if (err.TryGetProperty("code", out var c) && c.ValueKind == JsonValueKind.String) code = c.GetString();
                if (err.TryGetProperty("message", out var m) && m.ValueKind == JsonValueKind.String) message = m.GetString();
            }
        }
        catch (JsonException) { }

        // A known code wins regardless of status. Without one, a 401 still maps to the re-login
        // text, then the server's own message is used, and finally generic text including the
        // status number.
        return code switch
        {
            "unauthorized" => Loc.T("登录已失效，请重新登录"),
            "not_included" => Loc.T("当前账号不含官方 AI 额度"),
            "quota_exceeded" => Loc.T("官方 AI 试用额度已用完，可在 AI 设置中改用自有 API Key。"),
            "disabled" => Loc.T("官方 AI 暂未开放"),
            "daily_budget" => Loc.T("官方 AI 今日用量已达上限，请明天再试"),
            "upstream_unavailable" => Loc.T("暂时无法连接官方 AI，请稍后再试"),
            "rate_limited" or "too_many_concurrent" => Loc.T("AI 请求过于频繁，请稍后再试"),
            "too_large" => Loc.T("内容过长，请减少所选内容后重试"),
            "model_not_found" => Loc.T("官方 AI 不支持该模型，请在 AI 设置中重新选择"),
            _ => status == 401
                ? Loc.T("登录已失效，请重新登录")
                : !string.IsNullOrWhiteSpace(message)
                    ? message!
                    : Loc.F("官方 AI 暂时不可用（{0}），请稍后再试", status),
        };
    }
}
