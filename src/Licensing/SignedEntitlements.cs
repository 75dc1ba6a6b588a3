/*
 * Checks a server-signed envelope against a PEM public key, and only then parses the decoded
 * payload into an entitlement document.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace PdfAnnotator.Licensing;

/// <summary>服务端签名的权益文档：Payload 为 Base64 编码的 JSON，Signature 为其 ECDSA / SHA-256 签名。</summary>
public sealed class SignedEntitlements
{
    public string Payload { get; set; } = "";
    public string Signature { get; set; } = "";

    /// <summary>验签通过返回权益文档，否则返回 null。</summary>
    public EntitlementDocument? Verify(string publicKeyPem)
    {
        if (string.IsNullOrWhiteSpace(publicKeyPem)) return null;
        try
        {
            var payload = Convert.FromBase64String(Payload);
            var signature = Convert.FromBase64String(Signature);
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportFromPem(publicKeyPem);
            // The signature covers the decoded payload bytes, so JSON parsing happens only after
            // they verify; bad Base64, a bad key or bad JSON all give null.
            if (!ecdsa.VerifyData(payload, signature, HashAlgorithmName.SHA256)) return null;
            return JsonSerializer.Deserialize<EntitlementDocument>(Encoding.UTF8.GetString(payload),
                EntitlementDocument.Json);
        }
        catch
        {
            return null;
        }
    }
}
