using System.Text.Json;

namespace PdfAnnotator.Licensing;

/// <summary>产品权益文档。<see cref="Plan"/>
/// 与 Features 对应 <c>entitlement-contract.md</c> 的 EntitlementDocument。
/// 见 L-05。</summary>
public sealed class EntitlementDocument
{
    /// <summary>序列化选项 — 服务端、签名载荷、调试文件三处共用。
    /// WriteIndented 为人读调试而开。</summary>
    internal static readonly JsonSerializerOptions Json =
        new(JsonSerializerDefaults.Web) { WriteIndented = true };
    /// <summary>套餐标识 free / trial / pro / pro_ai / dev。本地授权为 "local"（不出现在服务端契约里）。</summary>
    public string Plan { get; set; } = "free";
    /// <summary>功能名 → 是否可用，见 FeatureKeys。</summary>
    public Dictionary<string, bool> Features { get; set; } = new();
    /// <summary>数量型上限 key → 值，-1 表示无限制。目前仅 ai_credits_monthly；
    /// 本地授权不签发。</summary>
    public Dictionary<string, long> Limits { get; set; } = new();
    /// <summary>
    /// Empty until the server fills it in; Free() and Unrestricted() leave it blank.
    /// </summary>
    public string UserId { get; set; } = "";
    /// <summary>计费地区，如 CN / INTL。</summary>
    public string Region { get; set; } = "";
    /// <summary>当前计费周期的结束时间。</summary>
    public DateTimeOffset? PeriodEnd { get; set; }
    /// <summary>是否为在线订阅。</summary>
    public bool OnlineSubscription { get; set; }
    /// <summary>低于此版本应提示更新。</summary>
    public string? MinClientVersion { get; set; }
    /// <summary>签发时间（服务器）。</summary>
    public DateTimeOffset IssuedAt { get; set; }
    /// <summary>文档自身的失效时间（缓存过期）；超过则回落免费态。</summary>
    public DateTimeOffset? ExpiresAt { get; set; }

    /// <summary>
    /// A document with no ExpiresAt never expires; the comparison is against UTC now.
    /// </summary>
    public bool IsExpired => ExpiresAt is { } t && t < DateTimeOffset.UtcNow;

    /// <summary>免费态权益：只开放免费功能。每次返回新对象。</summary>
    public static EntitlementDocument Free() => new()
    {
        Plan = "free",
        Features = new Dictionary<string, bool>
        {
            [FeatureKeys.PageManager] = true,
            [FeatureKeys.OutlineGenerate] = true,
            [FeatureKeys.ExportMarked] = true,
        },
    };

    /// <summary>调试模式前端兜底（服务端未部署时）— 见 L-16</summary>
    public static EntitlementDocument Unrestricted() => new()
    {
        Plan = "dev",
        Features = FeatureKeys.Names.Keys.ToDictionary(k => k, _ => true),
    };
}
