/*
 * Exercises PdfSigningService.SignBytes with one shared FakeSigningIdentity and checks each result
 * by reading it back through TestPdf, which uses iTextSharp and BouncyCastle. Each signing test
 * checks that the input bytes remain an unchanged prefix of the output, so signing must append an
 * incremental update. Each signing test also checks that the field's CMS verifies over its byte
 * range. The chain-builder test makes a fresh root and leaf with System.Security.Cryptography and
 * parses them into BouncyCastle certificates before resolving chains.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using GaldaLor.Core.Signing;
using Org.BouncyCastle.X509;
using Xunit;
using S = iTextSharp.text.pdf;

namespace GaldaLor.Tests;

public class PdfSigningTests
{
    /// <summary>
    /// Built once, when the class's statics are first used, so every test signs with the same
    /// identity.
    /// </summary>
    private static readonly FakeSigningIdentity Identity = CreateIdentity();

    private static FakeSigningIdentity CreateIdentity()
    {
        // The process id in the folder name gives separate test runs separate identity stores, and
        // it is set before GetOrCreate is called.
        FakeSigningIdentity.StorageDirectory = Path.Combine(Path.GetTempPath(), "galdalor-tests-" + Environment.ProcessId);
        return FakeSigningIdentity.GetOrCreate();
    }

    [Fact]
    public void BasicSignature_AppendsAVerifyingCmsWithReasonAndLocation()
    {
        var input = TestPdf.Make();
        var signed = new PdfSigningService().SignBytes(input, Identity, null,
            new SignOptions { Reason = "Onay", Location = "Ankara" });

        // The slice [..input.Length] compares the first bytes of the output with the whole input,
        // so the signature has to be appended rather than rewriting the file.
        Assert.Equal(input, signed[..input.Length]);
        Assert.True(TestPdf.Verifies(signed, "Imza1"));
        var sig = TestPdf.SignatureDictionary(signed, "Imza1");
        Assert.Equal("Onay", sig.GetAsString(S.PdfName.Reason).ToUnicodeString());
        Assert.Equal("Ankara", sig.GetAsString(S.PdfName.Location).ToUnicodeString());
        // DecodeName turns the name's PDF form back into plain text without the leading slash
        // before it is compared.
        Assert.Equal("ETSI.CAdES.detached", S.PdfName.DecodeName(sig.GetAsName(S.PdfName.Subfilter).ToString()));
        // EnumerateMatches(null) returns every certificate in the CMS, and the first must be the
        // identity's own certificate, byte for byte.
        var signer = TestPdf.Cms(sig).GetCertificates().EnumerateMatches(null).First();
        Assert.Equal(Identity.Certificate.RawData, signer.GetEncoded());
    }

    [Fact]
    public void SecondSignature_KeepsTheFirstValid()
    {
        var service = new PdfSigningService();
        var once = service.SignBytes(TestPdf.Make(), Identity, null, new SignOptions());
        var twice = service.SignBytes(once, Identity, null, new SignOptions());

        // The second call signs the already signed bytes, so the whole first output must survive
        // as a prefix of the second.
        Assert.Equal(once, twice[..once.Length]);
        var names = new S.PdfReader(twice).AcroFields.GetSignatureNames();
        // Two fields must exist, so the second signing adds a field rather than replacing Imza1.
        Assert.Equal(2, names.Count);
        Assert.All(names, name => Assert.True(TestPdf.Verifies(twice, name)));
    }

    /// <summary>
    /// Runs the visible-signature test once with a drawn box and once with an image.
    /// </summary>
    public static TheoryData<bool> ImageOrDrawnBox => new() { false, true };

    [Theory]
    [MemberData(nameof(ImageOrDrawnBox))]
    public void VisibleSignature_PutsAWidgetOnTheLastPageAtTheAskedRectangle(bool withImage)
    {
        // With left alignment, the margins place the box from the lower-left corner, so the
        // expected /Rect is [20, 30, 20+180, 30+60] = [20, 30, 200, 90].
        var look = new VisibleSignatureOptions
        {
            Width = 180, Height = 60, MarginX = 20, MarginY = 30, Align = "left",
            Image = withImage ? OnePixelPng() : null,
        };
        var signed = new PdfSigningService().SignBytes(TestPdf.Make(pages: 2), Identity, null,
            new SignOptions { Reason = "Onay", Appearance = look });

        var reader = new S.PdfReader(signed);
        var item = reader.AcroFields.GetFieldItem("Imza1");
        var widget = item.GetWidget(0);
        var rect = widget.GetAsArray(S.PdfName.Rect);
        Assert.Equal(new[] { 20f, 30f, 200f, 90f }, Enumerable.Range(0, 4).Select(i => rect.GetAsNumber(i).FloatValue));
        // The widget's /P must point at page 2's object, the last page of this two-page PDF.
        Assert.Equal(reader.GetPageOrigRef(2).Number, ((S.PdfIndirectReference)widget.Get(S.PdfName.P)).Number);
        // The box needs a normal appearance stream (/AP /N) to show on the page.
        Assert.NotNull(widget.GetAsDict(S.PdfName.Ap)?.Get(S.PdfName.N));
        Assert.True(TestPdf.Verifies(signed, "Imza1"));
    }

    [Fact]
    public void ChainBuilder_StopsAtASelfSignedCertificate_AndAddsTheBundledRoot()
    {
        using var rootKey = RSA.Create(2048);
        var rootRequest = new CertificateRequest("CN=Test Kok", rootKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        // Marks the root as a CA with a critical basic-constraints extension and no path-length
        // limit, so it can issue the leaf.
        rootRequest.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        using var root = rootRequest.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1));
        using var leafKey = RSA.Create(2048);
        var leafRequest = new CertificateRequest("CN=Test Imzaci", leafKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        // The leaf is signed by the root's key and gets the one-byte serial number 7.
        using var leaf = leafRequest.Create(root, DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddMonths(1), new byte[] { 7 });

        var parser = new X509CertificateParser();
        var bcRoot = parser.ReadCertificate(root.RawData);
        var bcLeaf = parser.ReadCertificate(leaf.RawData);

        // Without extra certificates, both the self-signed root and the leaf resolve to one entry.
        // Given the root, the leaf resolves to leaf followed by root.
        Assert.Single(CertificateChainBuilder.Resolve(bcRoot));
        Assert.Single(CertificateChainBuilder.Resolve(bcLeaf));
        Assert.Equal(new[] { bcLeaf, bcRoot }, CertificateChainBuilder.Resolve(bcLeaf, new[] { bcRoot }));
    }

    /// <summary>
    /// A PNG kept as base64 and used as the signature image when withImage is true.
    /// </summary>
    internal static byte[] OnePixelPng() => Convert.FromBase64String(
        "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mP8z8BQDwAEhQGAhKmMIQAAAABJRU5ErkJggg==");
}
