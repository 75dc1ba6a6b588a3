using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using PdfAnnotator.Engine;
using PdfAnnotator.Signatures;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Signatures;

namespace PdfAnnotator.Tests;

public class ObjectsTests
{
    /// <summary>Detached CMS signer over a self-made certificate, for PDFsharp's signature handler.</summary>
    sealed class CmsTestSigner : IDigitalSigner
    {
        readonly X509Certificate2 _cert;
        public CmsTestSigner(X509Certificate2 cert) => _cert = cert;
        public string CertificateName => _cert.GetNameInfo(X509NameType.SimpleName, false);
        byte[] Sign(byte[] data)
        {
            var cms = new SignedCms(new ContentInfo(data), detached: true);
            cms.ComputeSignature(new CmsSigner(_cert));
            return cms.Encode();
        }
        public Task<int> GetSignatureSizeAsync() => Task.FromResult(Sign(new byte[1]).Length + 64);
        public Task<byte[]> GetSignatureAsync(Stream stream)
        {
            var data = new byte[stream.Length];
            int got = 0;
            while (got < data.Length) { int n = stream.Read(data, got, data.Length - got); if (n <= 0) break; got += n; }
            return Task.FromResult(Sign(data));
        }
    }

    static byte[] SignedPdf()
    {
        using var rsa = RSA.Create(2048);
        var req = new CertificateRequest("CN=Test Signer", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        using var cert = req.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(30));
        var doc = new PdfDocument();
        var page = doc.AddPage();
        using (var g = XGraphics.FromPdfPage(page)) g.DrawRectangle(XBrushes.Black, 50, 50, 100, 100);
        DigitalSignatureHandler.ForDocument(doc, new CmsTestSigner(cert), new DigitalSignatureOptions { Reason = "approve", PageIndex = 0 });
        var ms = new MemoryStream();
        doc.Save(ms);
        return ms.ToArray();
    }

    [Fact]
    public void SignedPdf_VerifiesValid_AndAChangedByteFailsIt()
    {
        var bytes = SignedPdf();
        var sigs = PdfSignatureVerifier.Verify(bytes);
        var s = Assert.Single(sigs);
        Assert.Equal(SignatureIntegrity.Valid, s.Integrity);
        Assert.Equal(SignatureTrust.SelfSigned, s.Trust);
        Assert.Equal("Test Signer", s.SignerName);
        Assert.Equal("approve", s.Reason);
        Assert.True(s.CoversWholeFile);
        Assert.Equal(SignatureLevel.IdentityUnknown, SignatureStatus.Overall(sigs).Level);

        // One byte inside the signed range (the page's drawing) changed: the signature no longer matches.
        var text = System.Text.Encoding.Latin1.GetString(bytes);
        int at = text.IndexOf("%PDF-", StringComparison.Ordinal) + 6;
        bytes[at] ^= 1;
        var bad = Assert.Single(PdfSignatureVerifier.Verify(bytes));
        Assert.Equal(SignatureIntegrity.Invalid, bad.Integrity);
        Assert.Equal(SignatureLevel.Bad, SignatureStatus.Overall(new[] { bad }).Level);
    }

    [Fact]
    public void UnsignedPdf_HasNoSignatures()
    {
        var doc = new PdfDocument();
        doc.AddPage();
        var ms = new MemoryStream();
        doc.Save(ms);
        Assert.Empty(PdfSignatureVerifier.Verify(ms.ToArray()));
    }
}
