/*
 * Describes a self-update release and carries it as a signed envelope. The publishing side calls
 * Sign to serialize and sign the manifest. The client calls Verify, which checks the ECDSA SHA-256
 * signature over the decoded bytes, deserializes them, and returns the manifest only if IsValid
 * holds. NotesFor picks release notes by language, falling back to en-US and then to any language.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PdfAnnotator.Licensing;

/// <summary>
/// 软件自升级清单。
/// </summary>
public sealed class UpdateManifest
{
    /// <summary>
    /// IsValid needs this Kind plus a parseable Version, a non-empty Url, a 64-character Sha256 and
    /// a positive Size; for example "1.1.0" parses but "v1.1" does not.
    /// </summary>
    public const string KindValue = "deft-update";

    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
    };

    /// <summary>必须是 <see cref="KindValue"/>。</summary>
    public string Kind { get; set; } = "";

    /// <summary>形如 <c>1.1.0</c>。</summary>
    public string Version { get; set; } = "";

    /// <summary>安装包下载地址。</summary>
    public string Url { get; set; } = "";

    /// <summary>包的 SHA-256，小写十六进制。</summary>
    public string Sha256 { get; set; } = "";

    /// <summary>字节数。</summary>
    public long Size { get; set; }

    /// <summary>多语言更新日志。键是语言代码（<c>zh-CN</c>、<c>en-US</c>），取不到就退回任意一个。</summary>
    public Dictionary<string, string> Notes { get; set; } = new();

    /// <summary>这一版发布的日期。</summary>
    public DateTimeOffset? ReleasedAt { get; set; }

    /// <summary>必备字段都填齐才当作有效清单。</summary>
    public bool IsValid =>
        Kind == KindValue
        && ParsedVersion is not null
        && Url.Length > 0
        && Sha256.Length == 64
        && Size > 0;

    /// <summary>版本解析；解析不了就是 null。</summary>
    public Version? ParsedVersion =>
        System.Version.TryParse(Version, out var v) ? v : null;

    public string NotesFor(string language)
    {
        // Blank notes count as missing, so a whitespace-only entry for the requested language
        // falls through to en-US.
        if (Notes.TryGetValue(language, out var text) && !string.IsNullOrWhiteSpace(text))
            return text;
        if (Notes.TryGetValue("en-US", out text) && !string.IsNullOrWhiteSpace(text))
            return text;
        foreach (var value in Notes.Values)
            if (!string.IsNullOrWhiteSpace(value)) return value;
        return "";
    }
}

/// <summary>签名后的清单：签名的是清单的<b>原始字节</b>。</summary>
public sealed class SignedUpdateManifest
{

    public string Payload { get; set; } = "";
    public string Signature { get; set; } = "";

    /// <summary>返回 null 表示清单不可信或无效（=保持现状，不报错）。</summary>
    public UpdateManifest? Verify(string publicKeyPem)
    {
        // With an empty key nothing can be checked, so the result is null without decoding the
        // payload.
        if (string.IsNullOrWhiteSpace(publicKeyPem)) return null;

        try
        {
            var bytes = Convert.FromBase64String(Payload);
            var sig = Convert.FromBase64String(Signature);
            using var ecdsa = System.Security.Cryptography.ECDsa.Create();
            ecdsa.ImportFromPem(publicKeyPem);
            // Deserializing happens only after the signature matches the exact payload bytes.
            if (!ecdsa.VerifyData(bytes, sig, System.Security.Cryptography.HashAlgorithmName.SHA256))
                return null;

            var manifest = JsonSerializer.Deserialize<UpdateManifest>(
                System.Text.Encoding.UTF8.GetString(bytes), UpdateManifest.Json);
            // Any exception, including bad Base64 or PEM, also ends in null, so callers keep the
            // current state.
            return manifest is not null && manifest.IsValid ? manifest : null;
        }
        catch { return null; }
    }

    /// <summary>发布端用的签名流程。</summary>
    public static SignedUpdateManifest Sign(UpdateManifest manifest,
        System.Security.Cryptography.ECDsa key)
    {
        // Payload is the Base64 of exactly the bytes that were signed, so verification never
        // depends on re-serializing.
        var bytes = JsonSerializer.SerializeToUtf8Bytes(manifest, UpdateManifest.Json);
        return new SignedUpdateManifest
        {
            Payload = Convert.ToBase64String(bytes),
            Signature = Convert.ToBase64String(key.SignData(bytes,
                System.Security.Cryptography.HashAlgorithmName.SHA256)),
        };
    }
}
