/*
 * Turns PdfSignatureInfo results into a severity level plus localized reader text, and maps levels
 * to shield icons and theme brushes. Integrity checks the cryptographic result first, then whether
 * appended data touched pages; Identity judges certificate trust separately. Overall folds a list
 * through Integrity, reporting the worst level in the order Bad, Warn, Unknown, and otherwise
 * drops to IdentityUnknown unless every signer is trusted. Pages compresses page indexes for the
 * change messages, and DocMdpText labels the author-certification permission value.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using PdfAnnotator.Engine;
using PdfAnnotator.Localization;

namespace PdfAnnotator.Signatures;

/// <summary>把一个签名翻译成读者看得懂的话。</summary>
/// <remarks>
/// 所有页面都要用这里的结论，缩略图上的角标、签名窗里的状态、标题栏的提醒——
/// 不能每处自己写一套，否则"有效"在一处是绿的、另一处是红的。
/// </remarks>
public static class SignatureStatus
{
    /// <summary>一个"安全"的盾牌，对钩画在里面，表示签名没问题。</summary>
    private const string Shield = "M20 13c0 5-3.5 7.5-7.66 8.95a1 1 0 0 1-.67-.01C7.5 20.5 4 18 4 13V6a1 1 0 0 1 1-1c2 0 4.5-1.2 6.24-2.72a1.17 1.17 0 0 1 1.52 0C14.51 3.81 17 5 19 5a1 1 0 0 1 1 1z ";

    // ------------------------------------------------------------- 结论

    /// <summary>密码学上有没有被动过。</summary>
    public static (SignatureLevel Level, string Text) Integrity(PdfSignatureInfo s)
    {
        // An Invalid result returns before any coverage or change check, so later branches can
        // never soften it.
        if (s.Integrity == SignatureIntegrity.Invalid)
            return (SignatureLevel.Bad, Loc.T("签名无效：文件内容和签名对不上，签名后文件被改动过或签名已损坏。")
                + (string.IsNullOrEmpty(s.IntegrityDetail) ? "" : "\n" + s.IntegrityDetail));

        if (s.Integrity == SignatureIntegrity.Unsupported)
            return (SignatureLevel.Unknown, s.IntegrityDetail ?? Loc.T("暂不支持验证这种签名"));

        // A signature covering every byte has nothing appended after it, so the change analysis
        // below is skipped.
        if (s.CoversWholeFile)
            return (SignatureLevel.Good, s.IsDocumentTimestamp
                ? Loc.T("时间戳有效，此后文档没有被修改。")
                : Loc.T("签名有效，签名后文档没有被修改。"));

        // 不是覆盖全文件的：后面追加了东西。追加的内容有的是能接受的（表单、签名），
        // 有的是不能的（改了页面）。区别开说。
        var c = s.Changes;

        // 作者认证写明"不允许任何修改"却有后续改动——这是最严重的那种，别当成普通表单填写。
        if (s.DocMdp == 1)
            return (SignatureLevel.Bad, Loc.T("签名本身有效，但作者认证为「不允许任何修改」，签名后文档却被改过。"));

        // Without a complete change comparison, acceptable appends cannot be told apart from page
        // edits, so this settles on Warn rather than Good or Bad.
        if (c == null || c.Incomplete)
            return (SignatureLevel.Warn, Loc.T("签名本身有效，但签名后文档又被追加修改过，没能逐页比对。可以打开签名时的版本对照。"));

        if (c.OnlyFormsOrSignatures)
        {
            // 如果后面的签名把它也算进去了（CoversWholeFile 为真）走上面那支。
            // 到这里说明后面的签名没覆盖它，但追加的是工具自己添加的表单/签名。
            if (s.LaterSignatures > 0)
                return (SignatureLevel.Good,
                    Loc.F("签名有效。之后又有 {0} 个签名，页面内容没有变化。", s.LaterSignatures));
            return (SignatureLevel.Warn,
                Loc.T("签名本身有效。签名后文档追加过内容（可能是填写了表单），页面内容没有变化。"));
        }

        // Several kinds of change can apply at once; each adds one phrase, and they are joined
        // with the localized separator.
        var what = new List<string>();
        if (c.PagesBefore != c.PagesAfter)
            what.Add(Loc.F("页数从 {0} 变成了 {1}", c.PagesBefore, c.PagesAfter));
        if (c.ContentPages.Count > 0)
            what.Add(Loc.F("第 {0} 页的内容被改了", Pages(c.ContentPages)));
        if (c.AnnotPages.Count > 0)
            // 普通文件的批注本来就能改，所以单独有这一句而不和页面内容混在一起。
            what.Add(Loc.F("第 {0} 页的批注有增减", Pages(c.AnnotPages)));

        // Page count or content changes make it Bad, while annotation-only changes stay Warn; e.g.
        // PagesBefore 3, PagesAfter 3, no ContentPages and AnnotPages {0} give Warn mentioning
        // page 1.
        var bad = c.PagesBefore != c.PagesAfter || c.ContentPages.Count > 0;
        return (bad ? SignatureLevel.Bad : SignatureLevel.Warn,
            Loc.T("签名本身有效，但签名后文档被修改过：") + string.Join(Loc.T("；"), what) + Loc.T("。"));
    }

    /// <summary>签名人是谁、能不能相信这句话。</summary>
    public static (bool Confirmed, string Text) Identity(PdfSignatureInfo s)
    {
        if (s.Integrity == SignatureIntegrity.Invalid)
            return (false, Loc.T("签名无效，证书里写的签名人不能作数。"));

        // Both trusted and untrusted wording come from TrustDetail; any other trust value,
        // including a missing certificate, counts as unconfirmed.
        return s.Trust switch
        {
            SignatureTrust.Trusted => (true, Loc.T("身份已确认：") + s.TrustDetail),

            // 过期/自签名的说明文字本身就是结论（"已过期于 2026-10-19"），直接用。
            SignatureTrust.Untrusted or SignatureTrust.UntrustedRoot => (false, Loc.T("身份未确认：") + s.TrustDetail),

            _ => (false, Loc.T("身份未确认：签名里没有证书")),
        };
    }

    /// <summary>一批签名里最要紧的那个，给标题栏和缩略图用。</summary>
    public static (SignatureLevel Level, string Text) Overall(IReadOnlyList<PdfSignatureInfo> list)
    {
        if (list.Count == 0)
            return (SignatureLevel.Unknown, Loc.T("签名无法验证"));

        // Each signature's Integrity level is computed once; its long text is dropped because the
        // batch summary uses shorter wording.
        var res = list.Select(s => Integrity(s).Level).ToList();
        var sfx = list.Count > 1 ? Loc.F("（{0} 个签名）", list.Count) : "";

        // 坏的最先报——有一个签名是假的就别说别的。
        if (res.Contains(SignatureLevel.Bad))
            return (SignatureLevel.Bad, (list.Any(s => s.Integrity == SignatureIntegrity.Invalid) ? Loc.T("签名无效") : Loc.T("签名后被修改")) + sfx);
        if (res.Contains(SignatureLevel.Warn))
            return (SignatureLevel.Warn, Loc.T("签名后有追加修改") + sfx);
        if (res.Contains(SignatureLevel.Unknown))
            return (SignatureLevel.Unknown, Loc.T("签名无法验证") + sfx);

        // Every integrity level is Good at this point, so a single signer who is not Trusted
        // demotes the whole batch to IdentityUnknown.
        if (!list.All(s => s.Trust == SignatureTrust.Trusted))
            return (SignatureLevel.IdentityUnknown, Loc.T("签名有效 · 身份未确认") + sfx);

        return (SignatureLevel.Good, Loc.T("签名有效") + sfx);
    }

    /// <summary>把页码列表折成"1、3-5、8"这样短的。</summary>
    public static string Pages(IEnumerable<int> pages)
    {
        // Indexes are zero-based and shown one-based after duplicates are removed and the list is
        // sorted; e.g. {4,0,2,3,3,7} becomes 0,2,3,4,7 and then "1、3-5、8".
        var list = pages.Distinct().OrderBy(p => p).ToList();
        var parts = new List<string>();
        for (var i = 0; i < list.Count; i++)
        {
            // j advances while the next index is exactly one greater; assigning i = j lets the
            // loop's increment start the next run.
            var j = i;
            while (j + 1 < list.Count && list[j + 1] == list[j] + 1) j++;
            parts.Add(j > i ? $"{list[i] + 1}-{list[j] + 1}" : $"{list[i] + 1}");
            i = j;
        }
        // With more than ten runs, only the first ten are listed, followed by the localized " 等".
        return parts.Count <= 10 ? string.Join("、", parts)
            : string.Join("、", parts.Take(10)) + Loc.T(" 等");
    }

    // ------------------------------------------------------------- 外观

    /// <summary>盾牌里的小图标。</summary>
    public static Geometry Icon(SignatureLevel level)
    {
        // The tail is appended to the shield outline: Good and IdentityUnknown share the check
        // mark, Bad gets a cross, and every other level gets an exclamation mark.
        var tail = level switch
        {
            SignatureLevel.Good or SignatureLevel.IdentityUnknown => "M9 12l2 2 4-4",
            SignatureLevel.Bad => "M14.5 9.5l-5 5 M9.5 9.5l5 5",
            _ => "M12 8v4 M12 16h.01",
        };
        return Geometry.Parse(Shield + tail);
    }

    /// <summary>颜色全部走主题资源，切换深色模式时才会跟着变。</summary>
    public static Brush Color(SignatureLevel level, FrameworkElement host) => (Brush)host.FindResource(level switch
    {
        SignatureLevel.Good => "SuccessColor",
        SignatureLevel.Bad => "DangerColor",
        SignatureLevel.Unknown => "SecondaryTextColor",
        _ => "WarningColor",
    });

    /// <summary>作者认证选项的读者说明。</summary>
    public static string DocMdpText(int p) => p switch
    {
        1 => Loc.T("作者认证：不允许任何修改"),
        2 => Loc.T("作者认证：只允许填写表单和签名"),
        3 => Loc.T("作者认证：允许填写表单、签名和批注"),
        _ => "",
    };
}
