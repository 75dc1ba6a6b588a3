/*
 * Holds what was learned about one PDF signature: signer and certificate details, claimed and
 * timestamp times, integrity and trust verdicts, and what changed in the file afterwards.
 * PostSignChanges records pages whose content or /Annots changed, the count of added widgets and
 * the page count before and after.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;

namespace PdfAnnotator.Engine;

/// <summary>
/// 签名之后文件又被改动过的内容。
/// 改动页面内容会破坏签名，而表单字段和签名本身允许出现在签名之后。
/// </summary>
public sealed class PostSignChanges
{
    /// <summary>签名之后内容被改动的页</summary>
    public List<int> ContentPages { get; } = new();

    /// <summary>签名之后 /Annots 有新增成员的页</summary>
    public List<int> AnnotPages { get; } = new();

    /// <summary>签名之后新增的表单字段数</summary>
    public int WidgetsAdded { get; set; }

    /// <summary>
    /// A different page count makes OnlyFormsOrSignatures false, while WidgetsAdded is not part of
    /// that test, so added form fields alone keep it true.
    /// </summary>
    public int PagesBefore { get; init; }
    public int PagesAfter { get; init; }

    /// <summary>改动没能完整判断出来</summary>
    public bool Incomplete { get; set; }

    /// <summary>除了表单字段和签名以外没有任何改动</summary>
    public bool OnlyFormsOrSignatures =>
        ContentPages.Count == 0 && PagesBefore == PagesAfter && AnnotPages.Count == 0 && !Incomplete;
}

public sealed class PdfSignatureInfo
{
    public int Index { get; init; }

    public string SubFilter { get; init; } = "";
    public string? SignerName { get; set; }
    public string? Organization { get; set; }
    public string? Email { get; set; }

    /// <summary>证书的签发者</summary>
    public string? Issuer { get; set; }

    public X509Certificate2? Certificate { get; set; }

    /// <summary>/M 的宣称时间</summary>
    public DateTime? ClaimedTime { get; set; }

    /// <summary>时间戳回执里的时间（没有就取空）</summary>
    public DateTime? TimestampTime { get; set; }
    public string? TimestampAuthority { get; set; }

    public bool IsDocumentTimestamp { get; init; }
    public string? Reason { get; init; }
    public int DocMdp { get; init; }
    public string? IntegrityDetail { get; set; }
    public string? TrustDetail { get; set; }
    /// <summary>
    /// These stay Unsupported and Unknown until a check sets them.
    /// </summary>
    public SignatureIntegrity Integrity { get; set; } = SignatureIntegrity.Unsupported;
    public SignatureTrust Trust { get; set; } = SignatureTrust.Unknown;

    /// <summary>这份签名之后文件又动过什么</summary>
    public PostSignChanges? Changes { get; set; }

    /// <summary>这份签名之后又签过的份数</summary>
    public int LaterSignatures { get; set; }

    public long SignedLength { get; init; }
    public bool CoversWholeFile { get; init; }
    /// <summary>
    /// Prefers the timestamp time and falls back to the claimed /M time; it is null when neither is
    /// set.
    /// </summary>
    public DateTime? BestTime => TimestampTime ?? ClaimedTime;
}
