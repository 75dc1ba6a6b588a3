/*
 * Turns the verifier's findings for one or more PDF signatures into a severity level and localized
 * wording. Integrity grades whether the signed content still holds, while Identity separately
 * grades the certificate's trust. Overall reduces the Integrity level of every signature, taking
 * Bad first, then Warn, then Unknown, and only then looks at trust. Pages formats zero-based page
 * lists for these messages. Icon, Color and DocMdpText map a level or certification value to
 * resources or wording for the signature window.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using PdfAnnotator.Engine;
using PdfAnnotator.Localization;

namespace PdfAnnotator.Signatures;

/// <summary>数字签名状态对人说话时的写法。</summary>
public static class SignatureStatus
{
    /// <summary>签名完好吗</summary>
    public static (SignatureLevel Level, string Text) Integrity(PdfSignatureInfo s)
    {
        // Invalid and Unsupported return at once; every other integrity value falls through to the
        // checks on what was appended after signing.
        switch (s.Integrity)
        {
            case SignatureIntegrity.Invalid:
                return (SignatureLevel.Bad,
                    Loc.T("签名无效：文件内容与签名不一致，文件在签名后被修改或签名已损坏。")
                    + (string.IsNullOrEmpty(s.IntegrityDetail) ? "" : "\n" + s.IntegrityDetail));

            case SignatureIntegrity.Unsupported:
                return (SignatureLevel.Unknown, s.IntegrityDetail ?? Loc.T("暂不支持验证这种签名"));
        }

        // When the signature covers the whole file nothing was appended after it, so Changes is
        // never consulted.
        if (s.CoversWholeFile)
            return (SignatureLevel.Good,
                s.IsDocumentTimestamp ? Loc.T("时间戳有效，此后文档未被修改。") : Loc.T("签名有效，签名后文档未被修改。"));

        var c = s.Changes;
        // The no-changes certification is checked before the change summary, so any later revision
        // is Bad here, even one that only filled forms.
        if (s.DocMdp == PdfSignatureVerifier.DocMdpNoChanges)
            return (SignatureLevel.Bad, Loc.T("签名本身有效，但文档已设置为「不允许任何修改」，签名后仍被修改。"));
        // Without a complete change summary it is unknown which pages moved, so this stays Warn
        // rather than Bad.
        if (c == null || c.Incomplete)
            return (SignatureLevel.Warn, Loc.T("签名本身有效，但签名后文档有追加修改，无法逐页比对，可打开签名时的版本进行对照。"));
        if (c.OnlyFormsOrSignatures)
        {
            // Form or signature-only additions are Good when later signatures account for them;
            // otherwise they stay Warn.
            if (s.LaterSignatures > 0)
                return (SignatureLevel.Good,
                    Loc.F("签名有效。此后另有 {0} 个签名，页面内容未变化。", s.LaterSignatures));
            return (SignatureLevel.Warn, Loc.T("签名本身有效。签名后文档有追加内容（可能为表单填写），页面内容未变化。"));
        }

        var what = new List<string>();
        if (c.PagesBefore != c.PagesAfter) what.Add(Loc.F("页数由 {0} 变为 {1}", c.PagesBefore, c.PagesAfter));
        if (c.ContentPages.Count > 0) what.Add(Loc.F("第 {0} 页内容已被修改", Pages(c.ContentPages)));
        if (c.AnnotPages.Count > 0) what.Add(Loc.F("第 {0} 页的批注有增减", Pages(c.AnnotPages)));
        // A page-count change or edited page content makes it Bad; annotation differences alone
        // leave it Warn. Example: 5 pages before and after, annotations changed on index 2 only,
        // giving Warn and "page 3".
        return ((c.PagesBefore != c.PagesAfter || c.ContentPages.Count > 0) ? SignatureLevel.Bad : SignatureLevel.Warn,
            Loc.T("签名本身有效，但签名后文档被修改过：") + string.Join(Loc.T("；"), what) + Loc.T("。"));
    }

    /// <summary>签名人的身份能否确认，看的是证书本身。</summary>
    public static (bool Known, string Text) Identity(PdfSignatureInfo s)
    {
        // Broken integrity overrides the trust result, so even a trusted certificate is reported
        // as unconfirmed.
        if (s.Integrity == SignatureIntegrity.Invalid)
            return (false, Loc.T("签名无效，无法确认证书中的签名人身份。"));
        switch (s.Trust)
        {
            case SignatureTrust.Trusted: return (true, Loc.T("身份已确认：") + s.TrustDetail);
            case SignatureTrust.Untrusted:
            case SignatureTrust.SelfSigned:
            case SignatureTrust.UntrustedRoot:
            case SignatureTrust.Error: return (false, Loc.T("身份未确认：") + s.TrustDetail);
            // Any other Trust value is reported as a signature without a certificate.
            default: return (false, Loc.T("身份未确认：签名里没有证书"));
        }
    }

    /// <summary>一份文件上所有签名合起来看</summary>
    public static (SignatureLevel Level, string Text) Overall(IReadOnlyList<PdfSignatureInfo> list)
    {
        // An empty list is reported as unverifiable rather than valid.
        if (list.Count == 0) return (SignatureLevel.Unknown, Loc.T("签名无法验证"));
        var levels = list.Select(s => Integrity(s).Level).ToList();
        var count = list.Count > 1 ? Loc.F("（{0} 个签名）", list.Count) : "";
        if (levels.Contains(SignatureLevel.Bad))
            return (SignatureLevel.Bad, (list.Any(s => s.Integrity == SignatureIntegrity.Invalid) ? Loc.T("签名无效") : Loc.T("签名后被修改")) + count);
        if (levels.Contains(SignatureLevel.Warn)) return (SignatureLevel.Warn, Loc.T("签名后有追加修改") + count);
        if (levels.Contains(SignatureLevel.Unknown)) return (SignatureLevel.Unknown, Loc.T("签名无法验证") + count);
        // Trust matters only once every integrity level is Good; one signer whose Trust is not
        // Trusted gives IdentityUnknown for the whole file.
        if (!list.All(s => s.Trust == SignatureTrust.Trusted))
            return (SignatureLevel.IdentityUnknown, Loc.T("签名有效 · 身份未确认") + count);
        return (SignatureLevel.Good, Loc.T("签名有效") + count);
    }

    /// <summary>把页号从小到大排列、有连续的就合并成一段。页号从 0 数起，显示时加 1；
    /// 超过十段只列前十段。</summary>
    public static string Pages(IEnumerable<int> pages)
    {
        // Example: input 4, 2, 3, 9, 9 sorts and dedupes to 2, 3, 4, 9 and becomes "3-5、10".
        var sorted = pages.Distinct().OrderBy(p => p).ToList();
        var parts = new List<string>();
        int start = 0;
        while (start < sorted.Count)
        {
            int end = start;
            while (end + 1 < sorted.Count && sorted[end + 1] == sorted[end] + 1) end++;
            parts.Add(end > start ? $"{sorted[start] + 1}-{sorted[end] + 1}" : $"{sorted[start] + 1}");
            start = end + 1;
        }
        if (parts.Count <= 10) return string.Join("、", parts);
        return string.Join("、", parts.Take(10)) + Loc.T(" 等");
    }

    /// <summary>
    /// Good and IdentityUnknown share the check icon, while Color below gives IdentityUnknown the
    /// warning color.
    /// </summary>
    public static Geometry Icon(SignatureLevel level) => (Geometry)Application.Current.FindResource(level switch
    {
        SignatureLevel.Good or SignatureLevel.IdentityUnknown => "ShieldCheckIcon",
        SignatureLevel.Bad => "ShieldXIcon",
        _ => "ShieldAlertIcon",
    });

    public static Brush Color(SignatureLevel level, FrameworkElement host) =>
        (Brush)host.FindResource(level switch
        {
            SignatureLevel.Good => "SuccessColor",
            SignatureLevel.Bad => "DangerColor",
            SignatureLevel.Unknown => "SecondaryTextColor",
            _ => "WarningColor",
        });

    /// <summary>
    /// Unrecognized values give an empty string, which callers use to skip the line.
    /// </summary>
    public static string DocMdpText(int p) => p switch
    {
        PdfSignatureVerifier.DocMdpNoChanges => Loc.T("作者认证：不允许任何修改"),
        PdfSignatureVerifier.DocMdpFormsSignaturesOnly => Loc.T("作者认证：只允许填写表单和签名"),
        PdfSignatureVerifier.DocMdpFormsSignaturesAnnotations => Loc.T("作者认证：允许填写表单、签名和批注"),
        _ => "",
    };
}
