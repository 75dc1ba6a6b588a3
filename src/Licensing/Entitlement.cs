/*
 * Defines the entitlement document the client reads its plan, expiry, features and limits from,
 * plus the signed envelope the server delivers it in. SignedEntitlements.Verify decodes the base64
 * payload and checks its ECDSA SHA-256 signature against a PEM public key. Only after that check
 * passes does it deserialize the same bytes with the shared Json options. Free and Unrestricted
 * build baseline documents locally, with no signature involved.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PdfAnnotator.Licensing;

/// <summary>验签通过后的授权文档正文：套餐、有效期、功能开关与额度。</summary>
public sealed class EntitlementDocument
{
    /// <summary>用户 ID。</summary>
    [JsonPropertyName("user_id")] public string UserId { get; set; } = "";

    /// <summary>套餐代号：free / trial / pro / pro_ai / local / dev。</summary>
    [JsonPropertyName("plan")] public string Plan { get; set; } = "free";

    /// <summary>地区。</summary>
    [JsonPropertyName("region")] public string Region { get; set; } = "";

    /// <summary>订阅到期时间。</summary>
    [JsonPropertyName("period_end")] public DateTimeOffset? PeriodEnd { get; set; }

    /// <summary>是否为在线订阅。</summary>
    [JsonPropertyName("online_subscription")] public bool OnlineSubscription { get; set; }

    /// <summary>服务端声明的最低客户端版本（可选）。</summary>
    [JsonPropertyName("min_client_version")] public string? MinClientVersion { get; set; }

    /// <summary>签发时间。</summary>
    [JsonPropertyName("issued_at")] public DateTimeOffset IssuedAt { get; set; }

    /// <summary>文档过期时间；为空表示不过期。</summary>
    [JsonPropertyName("expires_at")] public DateTimeOffset? ExpiresAt { get; set; }

    /// <summary>功能开关（键名见 <see cref="FeatureKeys"/>）。</summary>
    [JsonPropertyName("features")] public Dictionary<string, bool> Features { get; set; } = new();

    /// <summary>功能额度。</summary>
    [JsonPropertyName("limits")] public Dictionary<string, long> Limits { get; set; } = new();

    /// <summary>
    /// A null ExpiresAt never counts as expired; otherwise the time is compared against the current
    /// UTC time.
    /// </summary>
    public bool IsExpired => ExpiresAt is { } t && t < DateTimeOffset.UtcNow;

    /// <summary>
    /// Web defaults give case-insensitive matching, and the JsonPropertyName attributes fix the
    /// snake_case names; Verify uses this shared instance.
    /// </summary>
    internal static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    /// <summary>Free 档的基准文档。</summary>
    public static EntitlementDocument Free() => new()
    {
        Plan = "free",
        Features = new Dictionary<string, bool>
        {
            ["page_manager"] = true,
            ["outline_generate"] = true,
        },
    };

    /// <summary>开发模式档位（plan=dev）：所有已知功能键全部开启。</summary>
    public static EntitlementDocument Unrestricted() => new()
    {
        Plan = "dev",
        Features = FeatureKeys.Names.Keys.ToDictionary(name => name, _ => true),
    };
}

/// <summary>服务器下发的签名包装：Payload 是授权文档 JSON 的 base64；
/// Signature 是对 Payload 解码后原始字节的 ECDSA（SHA-256）签名。</summary>
public sealed class SignedEntitlements
{
    /// <summary>
    /// Base64 of the exact UTF-8 JSON bytes that the signature covers.
    /// </summary>
    [JsonPropertyName("payload")] public string Payload { get; set; } = "";
    [JsonPropertyName("signature")] public string Signature { get; set; } = "";

    /// <summary>用 PEM 公钥验签并解出授权文档；公钥为空、验签失败或解析出错时返回 null。</summary>
    public EntitlementDocument? Verify(string publicKeyPem)
    {
        // A blank key returns null before any decoding is attempted.
        if (string.IsNullOrWhiteSpace(publicKeyPem)) return null;

        try
        {
            var payload = Convert.FromBase64String(Payload);
            var signature = Convert.FromBase64String(Signature);
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportFromPem(publicKeyPem);
            // The signature is checked on the raw decoded bytes before any parsing, and a mismatch
            // returns null without touching the JSON.
            if (!ecdsa.VerifyData(payload, signature, HashAlgorithmName.SHA256)) return null;
            // The bytes parsed here are the same bytes that were verified, so the document cannot
            // differ from what was signed.
            return JsonSerializer.Deserialize<EntitlementDocument>(Encoding.UTF8.GetString(payload), EntitlementDocument.Json);
        }
        catch
        {
            // Malformed base64, an unreadable PEM and invalid JSON all collapse into null, so
            // callers cannot tell these causes apart.
            return null;
        }
    }
}
