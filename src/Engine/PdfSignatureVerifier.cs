/*
 * Verifies each signature embedded in a PDF held in memory. It rebuilds the bytes that the
 * signature's ByteRange covers, then checks them against a CMS blob, a legacy SHA-1 digest or an
 * RFC 3161 token, chosen by SubFilter. After that it inspects the signer certificate and its
 * chain. Verify drives the flow: ReadSignatures yields RawSig records, VerifyOne turns each into a
 * PdfSignatureInfo, and FillFromCms and FillCert fill in the integrity, timestamp and trust
 * fields. Once every signature is done, each one that stops short of the file end is compared as a
 * prefix against the whole file, once per distinct length. Failures inside VerifyOne are recorded
 * on the result instead of thrown.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using PdfAnnotator.Localization;
using System.Threading;

namespace PdfAnnotator.Engine;

/// <summary>验证 PDF 里的电子签名：文件看完后有没有被改动、谁签的、有没有时间戳。</summary>
/// <remarks>
/// 证书链照常构建，但不做吊销检查。
/// </remarks>
public static partial class PdfSignatureVerifier
{
    /// <summary>签名时间戳属性的 OID（放在无符号属性里）。</summary>
    private const string TimestampOid = "1.2.840.113549.1.9.16.2.14";

    private const int MaxComparePages = 400;

    /// <summary>
    /// Only the year is required. Groups 2–6 are month through second, 7 is Z or the offset sign,
    /// and 8 and 9 are the offset hours and minutes with an optional apostrophe. There is no end
    /// anchor, so trailing text such as a closing apostrophe is ignored.
    /// </summary>
    private static readonly Regex PdfDate = new(
        @"^D?:?(\d{4})(\d{2})?(\d{2})?(\d{2})?(\d{2})?(\d{2})?([Zz+\-])?(\d{2})?'?(\d{2})?",
        RegexOptions.Compiled);

    /// <summary>
    /// 验证文件里的全部签名。
    /// <c>ct</c> 在逐份签名之间和版本比对之前检查。
    /// </summary>
    public static List<PdfSignatureInfo> Verify(string path, CancellationToken ct = default)
    {
        byte[] bytes;
        // The share flags let the file open even while another process holds it for writing or
        // deletion; everything later works on one in-memory copy.
        using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read,
                                       FileShare.Read | FileShare.Write | FileShare.Delete))
        {
            // The length is read once, and ReadExactly throws EndOfStreamException if the file
            // shrinks before the buffer is filled.
            bytes = new byte[fs.Length];
            fs.ReadExactly(bytes);
        }
        return Verify(bytes, ct);
    }

    public static List<PdfSignatureInfo> Verify(byte[] bytes, CancellationToken ct = default)
    {
        var raws = ReadSignatures(bytes);
        var result = new List<PdfSignatureInfo>();
        foreach (var raw in raws)
        {
            // Cancellation is only checked between signatures; a signature already being verified
            // runs to completion.
            ct.ThrowIfCancellationRequested();
            result.Add(VerifyOne(bytes, raw));
        }

        // 每份签名之后还有几份签名：按签名覆盖的长度比较
        foreach (var s in result)
            s.LaterSignatures = result.Count(o => o.SignedLength > s.SignedLength);

        // 签名没覆盖到文件尾的，拿签名时的那个版本和现在的文件比对，看签名后改了什么。
        // 多份签名可能正好停在同一个长度，每个长度只比对一次。
        var cache = new Dictionary<long, PostSignChanges>();
        // Zero lengths mean no byte ranges at all. Lengths past the file end come from ranges that
        // SignedData already rejected, and no prefix can be cut for them.
        foreach (var s in result.Where(s => !s.CoversWholeFile && s.SignedLength > 0
                                            && s.SignedLength <= bytes.Length))
        {
            ct.ThrowIfCancellationRequested();
            // Two signatures that both end at, say, 5000 bytes get the same PostSignChanges
            // instance, computed once.
            if (!cache.TryGetValue(s.SignedLength, out var c))
            {
                try
                {
                    // Compare receives a copy of the first SignedLength bytes as the old revision
                    // and the full array as the current one.
                    c = Compare(bytes.AsSpan(0, (int)s.SignedLength).ToArray(), bytes, ct);
                }
                catch (OperationCanceledException)
                {
                    // Cancellation is rethrown so it reaches the caller instead of being turned
                    // into an Incomplete result.
                    throw;
                }
                catch (Exception ex)
                {
                    Logger.Log($"[签名验证] 版本比对失败: {ex.Message}");
                    // Any other failure is logged and cached as Incomplete, so the same length is
                    // not retried for a later signature.
                    c = new PostSignChanges { Incomplete = true };
                }
                cache[s.SignedLength] = c;
            }
            s.Changes = c;
        }
        return result;
    }

    /// <summary>取出签这一份签名时的文件版本（从文件头起到签名覆盖的末尾）。</summary>
    public static byte[] SignedRevision(byte[] bytes, PdfSignatureInfo sig)
        => bytes.AsSpan(0, (int)Math.Min(sig.SignedLength, bytes.Length)).ToArray();

    private static PdfSignatureInfo VerifyOne(byte[] file, RawSig raw)
    {
        // This is the furthest end of any range, not the sum of lengths: ranges (0,100) and
        // (300,50) give 350, with the hole for /Contents still counted.
        var covered = raw.Ranges.Count == 0 ? 0 : raw.Ranges.Max(r => r.off + r.len);
        var info = new PdfSignatureInfo
        {
            Index = raw.Index,
            SubFilter = raw.SubFilter,
            Reason = string.IsNullOrWhiteSpace(raw.Reason) ? null : raw.Reason.Trim(),
            DocMdp = raw.DocMdp,
            SignedLength = covered,
            // 覆盖到文件尾（不算末尾几个空白字节）就说明签名后没再追加内容
            CoversWholeFile = covered > 0 && covered >= file.Length - TrailingWhitespace(file),
            IsDocumentTimestamp = raw.SubFilter == "ETSI.RFC3161",
            ClaimedTime = ParsePdfDate(raw.Time),
        };

        byte[] signed;
        // A bad ByteRange ends verification early, with no CMS decoding and no certificate fields
        // filled.
        try { signed = SignedData(file, raw.Ranges); }
        catch (Exception ex)
        {
            info.Integrity = SignatureIntegrity.Invalid;
            info.IntegrityDetail = Loc.F("签名覆盖的范围不对：{0}", ex.Message);
            return info;
        }

        // Padding after the DER structure is cut before decoding.
        var blob = TrimDer(raw.Contents);
        try
        {
            switch (raw.SubFilter)
            {
                case "adbe.pkcs7.detached":
                case "ETSI.CAdES.detached":
                    // 分离式签名：被签的字节不在签名里，按 ByteRange 拼出来交给 CMS 核对
                    var cms = new SignedCms(new ContentInfo(signed), detached: true);
                    cms.Decode(blob);
                    // The check is passed as a delegate so FillFromCms can read attributes and
                    // timestamps first. verifySignatureOnly skips certificate validation, which
                    // FillCert does separately.
                    FillFromCms(info, cms, () => cms.CheckSignature(verifySignatureOnly: true));
                    break;
                case "adbe.pkcs7.sha1":
                    // 签名里装的是被签字节的 SHA-1 摘要
                    var legacyData = signed;
                    var legacy = new SignedCms();
                    legacy.Decode(blob);
                    FillFromCms(info, legacy, () =>
                    {
                        // 签名只证明签的是里面那份摘要，还要核对这份摘要确实是被签字节的摘要
                        legacy.CheckSignature(verifySignatureOnly: true);
                        // The signature only vouches for the embedded digest, so the SHA-1 of the
                        // reassembled bytes must match it; a mismatch throws, and FillFromCms
                        // records that as Invalid.
                        var expected = SHA1.HashData(legacyData);
                        if (!expected.AsSpan().SequenceEqual(legacy.ContentInfo.Content))
                            throw new CryptographicException(Loc.T("文件内容的摘要和签名里的不一致"));
                    });
                    break;
                case "ETSI.RFC3161":
                    // 文档时间戳：时间戳令牌直接对被签的字节作证
                    if (!Rfc3161TimestampToken.TryDecode(blob, out var token, out _))
                        throw new CryptographicException(Loc.T("时间戳数据损坏"));
                    // The timestamp time is set before verification, so it is shown even when the
                    // token does not match.
                    info.TimestampTime = token.TokenInfo.Timestamp.LocalDateTime;
                    if (token.VerifySignatureForData(signed, out var tsaCert, null))
                    {
                        info.Integrity = SignatureIntegrity.Valid;
                        // The token time becomes the chain verification time for the TSA
                        // certificate.
                        FillCert(info, tsaCert, token.AsSignedCms().Certificates, info.TimestampTime);
                        // For a document timestamp the signer is the time-stamping authority, so
                        // both names are the same.
                        info.TimestampAuthority = info.SignerName;
                    }
                    else
                    {
                        info.Integrity = SignatureIntegrity.Invalid;
                        info.IntegrityDetail = Loc.T("文件内容和时间戳不一致");
                    }
                    break;
                default:
                    // An unknown SubFilter is never decoded; the empty default from RawSig shows
                    // as "?".
                    info.Integrity = SignatureIntegrity.Unsupported;
                    info.IntegrityDetail = Loc.F("暂不支持验证这种签名格式（{0}）",
                                                 raw.SubFilter.Length > 0 ? raw.SubFilter : "?");
                    break;
            }
        }
        catch (Exception ex)
        {
            info.Integrity = SignatureIntegrity.Invalid;
            // ??= keeps any detail already written, so the first message wins, while Integrity
            // still becomes Invalid.
            info.IntegrityDetail ??= Loc.F("签名数据无法解析：{0}", ex.Message);
        }
        return info;
    }

    private static void FillFromCms(PdfSignatureInfo info, SignedCms cms, Action check)
    {
        // Only the first SignerInfo is examined.
        var signer = cms.SignerInfos.Count > 0 ? cms.SignerInfos[0] : null;

        // 签名时声明的时间……仅供参考，签的人可以随便填任何一个时间
        foreach (var attr in signer?.SignedAttributes ?? new CryptographicAttributeObjectCollection())
            foreach (var v in attr.Values)
                if (v is Pkcs9SigningTime st) info.ClaimedTime = st.SigningTime.ToLocalTime();

        // 签名值上的时间戳（RFC 3161，放在无符号属性里）
        if (signer is not null)
        {
            foreach (var attr in signer.UnsignedAttributes)
            {
                // Attributes with another OID, no values or an undecodable token are skipped
                // silently.
                if (attr.Oid?.Value != TimestampOid) continue;
                if (attr.Values.Count == 0) continue;
                if (!Rfc3161TimestampToken.TryDecode(attr.Values[0].RawData, out var token, out _)) continue;
                // Only a token that verifies against this signer's signature value sets the time;
                // if several verify, the last one wins.
                if (token.VerifySignatureForSignerInfo(signer, out var tsaCert))
                {
                    info.TimestampTime = token.TokenInfo.Timestamp.LocalDateTime;
                    info.TimestampAuthority = tsaCert?.GetNameInfo(X509NameType.SimpleName, false);
                }
            }
        }

        try
        {
            // Only CryptographicException is mapped here; other exceptions reach VerifyOne's
            // catch, which reports a parse failure.
            check();
            info.Integrity = SignatureIntegrity.Valid;
        }
        catch (CryptographicException ex)
        {
            info.Integrity = SignatureIntegrity.Invalid;
            info.IntegrityDetail = Loc.F("文件内容和签名不一致（{0}）", ex.Message);
        }

        // No certificate in the SignerInfo means no trust fields are filled.
        if (signer?.Certificate is { } cert)
            FillCert(info, cert, cms.Certificates, info.BestTime);
    }

    private static void FillCert(PdfSignatureInfo info, X509Certificate2? cert,
                                 X509Certificate2Collection extra, DateTime? at)
    {
        if (cert is null) return;
        info.Certificate = cert;
        info.SignerName = NonEmpty(cert.GetNameInfo(X509NameType.SimpleName, false));
        info.Email = NonEmpty(cert.GetNameInfo(X509NameType.EmailName, false));
        info.Organization = NameField(cert.SubjectName, "O");
        info.Issuer = NonEmpty(cert.GetNameInfo(X509NameType.SimpleName, true));

        // 证书可不可信：按 X.509 的概念粗略判断
        var selfSigned = cert.SubjectName.RawData.AsSpan().SequenceEqual(cert.IssuerName.RawData);
        using var chain = new X509Chain();
        chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
        // Certificates carried inside the signature act as candidate intermediates for building
        // the chain.
        chain.ChainPolicy.ExtraStore.AddRange(extra);
        // Without a known time, the chain is checked at its default verification time.
        if (at is { } t) chain.ChainPolicy.VerificationTime = t;

        bool chained;
        // An exception from Build counts as an unbuilt chain.
        try { chained = chain.Build(cert); } catch { chained = false; }

        if (chained)
        {
            info.Trust = SignatureTrust.Trusted;
            // The last chain element is the root end of the chain.
            var top = chain.ChainElements.Count > 0
                ? chain.ChainElements[^1].Certificate : null;
            info.TrustDetail = top is null ? null
                : Loc.F("证书由受信任的机构签发（{0}）", top.GetNameInfo(X509NameType.SimpleName, false));
        }
        else if (selfSigned)
        {
            // Self-signed is only tested after chain building fails, so a self-signed certificate
            // that the machine trusts is reported as Trusted.
            info.Trust = SignatureTrust.SelfSigned;
            info.TrustDetail = Loc.T("自签名证书：任何人都能生成同名的证书，无法确认签名人是谁");
        }
        else
        {
            info.Trust = SignatureTrust.Untrusted;
            // All status flags are ORed together and reported by priority: validity period, then
            // partial chain, then untrusted root, otherwise the distinct status texts joined.
            var flags = chain.ChainStatus.Select(s => s.Status)
                             .Aggregate(X509ChainStatusFlags.NoError, (a, b) => a | b);
            info.TrustDetail = flags.HasFlag(X509ChainStatusFlags.NotTimeValid)
                ? Loc.T("签名时证书不在有效期内")
                : flags.HasFlag(X509ChainStatusFlags.PartialChain)
                    ? Loc.T("找不到签发这张证书的机构（证书链不完整），无法确认签名人身份")
                : flags.HasFlag(X509ChainStatusFlags.UntrustedRoot)
                    ? Loc.T("签发机构不在本机受信任的根证书里，无法确认签名人身份")
                    : Loc.F("证书无法验证：{0}",
                            string.Join("；", chain.ChainStatus.Select(s => s.StatusInformation.Trim()).Distinct()));
        }
    }

    private static string? NonEmpty(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

    private static string? NameField(X500DistinguishedName name, string key)
    {
        // The first matching RDN in enumeration order is returned.
        foreach (var rdn in name.EnumerateRelativeDistinguishedNames(reversed: true))
        {
            // Matching is by friendly name or, for "O", by the organizationName OID.
            if (rdn.GetSingleElementType().FriendlyName == key
                || rdn.GetSingleElementType().Value == "2.5.4.10" && key == "O")
                return NonEmpty(rdn.GetSingleElementValue());
        }
        return null;
    }

    /// <summary>按 ByteRange 把签名覆盖的两段拼起来（签名签的是这两段，不含中间被挖掉的 /Contents）。</summary>
    private static byte[] SignedData(byte[] file, List<(long off, long len)> ranges)
    {
        if (ranges.Count == 0) throw new InvalidDataException(Loc.T("没有字节范围"));
        // The first range must start at offset 0.
        if (ranges[0].off != 0) throw new InvalidDataException(Loc.T("不是从文件开头签的"));
        // 各段按顺序拼接；重叠、乱序、长度为负或超出文件的范围一律拒绝
        long nextFree = 0;
        var data = new MemoryStream();
        foreach (var (off, len) in ranges)
        {
            // Ranges must ascend without overlap, though adjacent ones pass: (0,100),(300,50) is
            // accepted, but (0,100),(50,10) is rejected.
            if (off < nextFree || len < 0 || off + len > file.Length)
                throw new InvalidDataException(Loc.T("超出文件或互相重叠"));
            data.Write(file, (int)off, (int)len);
            nextFree = off + len;
        }
        return data.ToArray();
    }

    /// <summary>去掉 /Contents 里 DER 数据后面的零填充（DER 自带长度）。</summary>
    private static byte[] TrimDer(byte[] b)
    {
        if (b.Length < 2 || b[0] != 0x30) return b;
        long len; int off;
        // In short form, the second byte is itself the content length.
        if ((b[1] & 0x80) == 0) { len = b[1]; off = 2; }
        else
        {
            // In long form, the low seven bits count the length bytes, and 1 to 4 are accepted.
            // For 30 82 05 DC: n=2, len=1500, off=4, total=1504, and anything after is cut.
            int n = b[1] & 0x7F;
            if (n == 0 || n > 4 || 2 + n > b.Length) return b;
            len = 0;
            for (int i = 0; i < n; i++) len = (len << 8) | b[2 + i];
            off = 2 + n;
        }
        long total = off + len;
        // When the declared length exceeds the data, the blob is left unchanged.
        return total > b.Length ? b : b.AsSpan(0, (int)total).ToArray();
    }

    private static int TrailingWhitespace(byte[] b)
    {
        int n = 0, i = b.Length - 1;
        // At most 8 trailing NUL, LF, CR or space bytes are counted. A file ending in CR LF gives
        // 2, so coverage up to two bytes before the end still counts as the whole file.
        while (i >= 0 && n < 8 && (b[i] is 0 or 10 or 13 or 32)) { n++; i--; }
        return n;
    }

    /// <summary>PDF 日期（D:YYYYMMDDHHmmSSOHH'mm'）。缺省按本地时间；不合法的返回 null。</summary>
    internal static DateTime? ParsePdfDate(string? s)
    {
        if (string.IsNullOrWhiteSpace(s)) return null;
        var m = PdfDate.Match(s.Trim());
        if (!m.Success) return null;
        // Missing groups default to month 1, day 1 and a time of 0.
        int G(int i, int def) => m.Groups[i].Success
            ? int.Parse(m.Groups[i].Value, CultureInfo.InvariantCulture) : def;
        try
        {
            // Out-of-range fields such as month 13 throw here, and the catch turns that into null.
            var local = new DateTime(G(1, 1), G(2, 1), G(3, 1), G(4, 0), G(5, 0), G(6, 0));
            var tz = m.Groups[7].Value;
            if (tz == "")
                return local;                       // 没写时区：按本地时间
            // 带时区：按写明的偏移换算成本地时间
            var offset = tz is "Z" or "z" ? TimeSpan.Zero
                : new TimeSpan(G(8, 0), G(9, 0), 0) * (tz == "-" ? -1 : 1);
            // The parsed wall-clock time is read at the stated offset and converted to
            // machine-local time.
            return new DateTimeOffset(local, offset).LocalDateTime;
        }
        catch { return null; }
    }

    private sealed class RawSig
    {
        public int Index;
        public string? Reason;
        public string? Time;
        public int DocMdp;
        /// <summary>
        /// This holds the /Contents blob, which may carry padding until TrimDer cuts it.
        /// </summary>
        public byte[] Contents = Array.Empty<byte>();
        public List<(long off, long len)> Ranges = new();
        /// <summary>
        /// The empty default makes VerifyOne take its Unsupported branch.
        /// </summary>
        public string SubFilter = "";
    }
}
