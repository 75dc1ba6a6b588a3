/*
 * Describes the server-updatable list of model providers and their models, carried as signed JSON.
 * SignedLlmProviderCatalog.Verify checks an ECDSA SHA-256 signature over the decoded payload
 * bytes, then hands the text to Parse, which rejects anything that fails IsValid. Pick supplies
 * the language fallback that the name and note helpers on entries and models share.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PdfAnnotator.Licensing;

/// <summary>
/// 模型服务商目录（服务端可热更）：编辑器里 AI 对话/图片描述页的服务商下拉就读它。
/// </summary>
public sealed class LlmProviderCatalog
{
    public const string KindValue = "deft-llm-providers";

    /// <summary>目录版本。</summary>
    public int Revision { get; set; }

    public string Kind { get; set; } = "";

    public List<LlmProviderEntry> Providers { get; set; } = new();

    /// <summary>
    /// A catalog counts only if every provider has an id, a base URL and at least one model, and
    /// every model has an id; an empty provider list fails.
    /// </summary>
    public bool IsValid => Kind == KindValue && Providers.Count > 0
        && Providers.All(p => p.Id.Length > 0 && p.BaseUrl.Length > 0
            && p.Models.Count > 0 && p.Models.All(m => m.Id.Length > 0));

    /// <summary>
    /// Web defaults give camelCase names and case-insensitive matching; Sign and Parse both use
    /// these options.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new JsonSerializerOptions(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
    };

    public static LlmProviderCatalog? Parse(string json)
    {
        try
        {
            var m = JsonSerializer.Deserialize<LlmProviderCatalog>(json, Json);
            // Null results, invalid catalogs and deserialization exceptions all come back as null,
            // so callers test a single case.
            return m is not null && m.IsValid ? m : null;
        }
        catch { return null; }
    }

    /// <summary>取本机语言的文本；没有就退回英文，再退回随便一个有的。</summary>
    public static string Pick(Dictionary<string, string>? texts, string language)
    {
        if (texts is null) return "";
        // Blank entries are skipped at each step: if "ja-JP" maps to "  " and "en-US" to "Chat",
        // asking for "ja-JP" returns "Chat".
        if (texts.TryGetValue(language, out var exact) && !string.IsNullOrWhiteSpace(exact)) return exact;
        if (texts.TryGetValue("en-US", out var en) && !string.IsNullOrWhiteSpace(en)) return en;
        foreach (var v in texts.Values)
            if (!string.IsNullOrWhiteSpace(v)) return v;
        return "";
    }
}

public sealed class LlmProviderEntry
{
    public string Id { get; set; } = "";
    /// <summary>语言代码 → 显示名。</summary>
    public Dictionary<string, string> Names { get; set; } = new();
    /// <summary>语言代码 → 说明。</summary>
    public Dictionary<string, string> Notes { get; set; } = new();
    public string Region { get; set; } = "";
    public string BaseUrl { get; set; } = "";
    /// <summary>申请 API Key 的页面。</summary>
    public string KeyUrl { get; set; } = "";
    /// <summary>默认关掉思考过程（支持的服务商有效）。</summary>
    public bool DisableThinking { get; set; } = true;
    /// <summary>本机地址，不需要 API Key。</summary>
    public bool NoKey { get; set; }
    /// <summary>
    /// IsValid requires this list to be non-empty, which ChatModel relies on when no model is
    /// flagged Chat; VisionModel is null when neither the chat model nor any other model has Vision
    /// set.
    /// </summary>
    public List<LlmProviderModel> Models { get; set; } = new();

    public string NameFor(string language)
    {
        var s = LlmProviderCatalog.Pick(Names, language);
        // Falls back to the provider id when no name text exists in any language.
        return s.Length > 0 ? s : Id;
    }

    public string NoteFor(string language) => LlmProviderCatalog.Pick(Notes, language);

    /// <summary>第一个进入对话页的模型；没有就取第一个模型。</summary>
    public LlmProviderModel ChatModel => Models.FirstOrDefault(m => m.Chat) ?? Models[0];

    /// <summary>看图描述用的模型；本身能看图就用它。</summary>
    public LlmProviderModel? VisionModel =>
        !ChatModel.Vision
            ? (Models.FirstOrDefault(m => m.Vision && m.VisionDefault)
                ?? Models.FirstOrDefault(m => m.Vision))
            : ChatModel;
}

public sealed class LlmProviderModel
{
    public string Id { get; set; } = "";
    /// <summary>进入对话页下拉。</summary>
    public bool Chat { get; set; }
    /// <summary>看图描述优先用它。</summary>
    public bool VisionDefault { get; set; }
    public bool Vision { get; set; }
    /// <summary>随语言附加的说明。</summary>
    public Dictionary<string, string> Notes { get; set; } = new();

    public string NoteFor(string language) => LlmProviderCatalog.Pick(Notes, language);
}

/// <summary>带签名的服务商目录。</summary>
public sealed class SignedLlmProviderCatalog
{
    public string Payload { get; set; } = "";
    public string Signature { get; set; } = "";

    /// <summary>
    /// Serializes with the shared options and signs those exact bytes; Payload is their Base64
    /// form, so Verify checks the same bytes without re-serializing.
    /// </summary>
    public static SignedLlmProviderCatalog Sign(LlmProviderCatalog catalog, System.Security.Cryptography.ECDsa key)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(catalog, LlmProviderCatalog.Json);
        return new SignedLlmProviderCatalog
        {
            Payload = Convert.ToBase64String(bytes),
            Signature = Convert.ToBase64String(key.SignData(bytes, System.Security.Cryptography.HashAlgorithmName.SHA256)),
        };
    }

    /// <summary>验签并取出目录；格式不对、验签不过就返回 null。</summary>
    public LlmProviderCatalog? Verify(string publicKeyPem)
    {
        if (string.IsNullOrWhiteSpace(publicKeyPem)) return null;
        try
        {
            var bytes = Convert.FromBase64String(Payload);
            var sig = Convert.FromBase64String(Signature);
            using var ecdsa = System.Security.Cryptography.ECDsa.Create();
            ecdsa.ImportFromPem(publicKeyPem);
            // The signature is checked over the raw payload before any JSON parsing; a mismatch,
            // bad Base64 or an unreadable PEM key all end in null.
            if (!ecdsa.VerifyData(bytes, sig, System.Security.Cryptography.HashAlgorithmName.SHA256)) return null;
            return LlmProviderCatalog.Parse(System.Text.Encoding.UTF8.GetString(bytes));
        }
        catch { return null; }
    }
}
