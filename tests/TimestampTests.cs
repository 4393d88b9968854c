using System.Security.Cryptography;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using GaldaLor.App;
using GaldaLor.Core.Protocol;
using GaldaLor.Core.Signing;
using GaldaLor.Core.Tsa;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Ocsp;
using Org.BouncyCastle.Tsp;
using Org.BouncyCastle.X509;
using Xunit;
using S = iTextSharp.text.pdf;

namespace GaldaLor.Tests;

public class TimestampTests
{
    /// <summary>
    /// Defaults to the password the server was started with.
    /// </summary>
    private static KamuSmTsaClient Tsa(string password = Servers.Password)
        => new(Servers.TsaUrl, Servers.CustomerNo, password);

    /// <summary>
    /// Every signing here uses the shared FakeSigningIdentity and no PIN.
    /// </summary>
    private static byte[] Sign(SignOptions options)
        => new PdfSigningService().SignBytes(TestPdf.Make(), FakeSigningIdentity.GetOrCreate(), null, options);

    /// <summary>The signature timestamp of a field, or null.</summary>
    internal static TimeStampToken? SignatureTimestamp(byte[] pdf, string field = "Imza1")
    {
        var signer = TestPdf.Cms(TestPdf.SignatureDictionary(pdf, field)).GetSignerInfos().GetSigners().Single();
        // The token is kept in the signer's unsigned attributes under
        // id-aa-signatureTimeStampToken, and a missing attribute table or attribute gives null.
        var attribute = signer.UnsignedAttributes?[PkcsObjectIdentifiers.IdAASignatureTimeStampToken];
        // Only the attribute's first value is read, and it is itself a CMS SignedData holding the
        // token.
        return attribute is null ? null : new TimeStampToken(new CmsSignedData(attribute.AttrValues[0].GetEncoded()));
    }

    /// <summary>
    /// The TSA certificate is found among the token's own certificates by the token's signer ID.
    /// </summary>
    private static X509Certificate TsaCertificate(TimeStampToken token)
        => token.GetCertificates().EnumerateMatches(token.SignerID).First();

    [Fact]
    public void SignatureTimestamp_CoversTheSignatureValue()
    {
        var signed = Sign(new SignOptions { TsaClient = Tsa() });

        var signer = TestPdf.Cms(TestPdf.SignatureDictionary(signed, "Imza1")).GetSignerInfos().GetSigners().Single();
        var token = SignatureTimestamp(signed)!;
        // Validate checks the token's signature with that certificate and throws if it does not
        // match.
        token.Validate(TsaCertificate(token));
        // A signature timestamp's imprint is the SHA-256 of the signature value, not of the
        // document.
        Assert.Equal(SHA256.HashData(signer.GetSignature()), token.TimeStampInfo.GetMessageImprintDigest());
        Assert.True(TestPdf.Verifies(signed, "Imza1"));
    }

    [Fact]
    public void WrongTsaPassword_IsRefused_AndSigningFails()
    {
        var ex = Assert.Throws<HttpRequestException>(() => Sign(new SignOptions { TsaClient = Tsa("yanlis-parola") }));
        // The refusal arrives as HttpRequestException with the 401 status in its message.
        Assert.Contains("401", ex.Message);
    }

    [Fact]
    public void Ltv_AddsDssWithTheOcspAndCrlIssuedForTheTsaCertificate()
    {
        var signed = Sign(new SignOptions { TsaClient = Tsa(), Ltv = true });

        var reader = new S.PdfReader(signed);
        var dss = reader.Catalog.GetAsDict(new S.PdfName("DSS"));
        var contents = TestPdf.SignatureDictionary(signed, "Imza1").GetAsString(S.PdfName.Contents).GetOriginalBytes();
        // VRI entries are keyed by the uppercase hex SHA-1 of the signature's /Contents bytes.
        var vri = dss.GetAsDict(new S.PdfName("VRI")).GetAsDict(new S.PdfName(Convert.ToHexString(SHA1.HashData(contents))));
        // Resolves the first entry of the named VRI array and returns its stream bytes.
        byte[] Stream(string key) => S.PdfReader.GetStreamBytes((S.PrStream)S.PdfReader.GetPdfObject(vri.GetAsArray(new S.PdfName(key))[0]));

        var tsaCert = TsaCertificate(SignatureTimestamp(signed)!);
        var ocsp = (BasicOcspResp)new OcspResp(Stream("OCSP")).GetResponseObject();
        // The OCSP response must be about the TSA certificate's serial and report it as good, and
        // the CRL must come from that certificate's issuer.
        Assert.Equal(tsaCert.SerialNumber, ocsp.Responses.Single().GetCertID().SerialNumber);
        Assert.Equal(CertificateStatus.Good, ocsp.Responses.Single().GetCertStatus());
        Assert.Equal(tsaCert.IssuerDN, new X509CrlParser().ReadCrl(Stream("CRL")).IssuerDN);
        Assert.True(TestPdf.Verifies(signed, "Imza1"));
    }

    [Fact]
    public void LongTerm_AddsADocumentTimestampCoveringTheDss()
    {
        var signed = Sign(new SignOptions { TsaClient = Tsa(), LongTerm = true });

        var archive = TestPdf.SignatureDictionary(signed, "ArsivZD");
        Assert.Equal("/ETSI.RFC3161", archive.GetAsName(S.PdfName.Subfilter).ToString());
        var covered = TestPdf.SignedBytes(signed, archive);
        // The archive timestamp's byte range must include the DSS, so the DSS has to be written
        // before this timestamp is added.
        Assert.Contains("/DSS", System.Text.Encoding.Latin1.GetString(covered));
        var token = new TimeStampToken(TestPdf.Cms(archive));
        token.Validate(TsaCertificate(token));
        // Unlike the signature timestamp, this imprint is the SHA-256 of the bytes the field
        // covers.
        Assert.Equal(SHA256.HashData(covered), token.TimeStampInfo.GetMessageImprintDigest());
    }

    [AvaloniaFact]
    public void HeadlessSigner_TimestampsOnlyWithATsaEnabledWithARealPassword_AndNotForTsa0()
    {
        // Config.Tsa is shared state, so the original is saved and restored in finally.
        var saved = GaldaLor.App.App.Config.Tsa;
        GaldaLor.App.App.Config.Tsa = new TsaConfig
        {
            Enabled = true, Url = Servers.TsaUrl, CustomerNo = Servers.CustomerNo, Password = "PAROLANIZI_BURAYA_YAZIN",
            Ltv = false, DetachedZd = true,
        };
        try
        {
            var pdf = TestPdf.Make();
            // With the password left at this configured value, no signature timestamp and no
            // detached token come back, even though Enabled is true.
            var placeholder = HeadlessSigner.Sign(pdf, "Onay", "", false, null);
            Assert.Null(SignatureTimestamp(placeholder.SignedPdf));
            Assert.Null(placeholder.Zd);

            GaldaLor.App.App.Config.Tsa.Password = Servers.Password;
            // Even with the right password, timestamp: false turns the timestamp off, while null
            // leaves the choice to the config, as the next call shows.
            Assert.Null(SignatureTimestamp(HeadlessSigner.Sign(pdf, "Onay", "", false, timestamp: false).SignedPdf));

            var stamped = HeadlessSigner.Sign(pdf, "Onay", "", false, null);
            Assert.NotNull(SignatureTimestamp(stamped.SignedPdf));
            // The detached token covers the whole signed PDF, so its imprint is the SHA-256 of
            // SignedPdf.
            Assert.Equal(SHA256.HashData(stamped.SignedPdf), new TimeStampToken(new CmsSignedData(stamped.Zd!)).TimeStampInfo.GetMessageImprintDigest());
        }
        finally
        {
            GaldaLor.App.App.Config.Tsa = saved;
        }
    }

    [AvaloniaFact]
    public async Task LocalFileLink_SignsToTheDefaultOutput_AndWritesTheDetachedTimestamp()
    {
        var saved = GaldaLor.App.App.Config.Tsa;
        GaldaLor.App.App.Config.Tsa = new TsaConfig
        {
            Enabled = true, Url = Servers.TsaUrl, CustomerNo = Servers.CustomerNo, Password = Servers.Password, DetachedZd = true,
        };
        try
        {
            var dir = Directory.CreateTempSubdirectory().FullName;
            File.WriteAllBytes(Path.Combine(dir, "belge.pdf"), TestPdf.Make());
            // The link names only an input and a reason, so the output is expected under this
            // default name beside the input.
            var output = Path.Combine(dir, "belge-imzali.pdf");

            var window = new MainWindow($"imza://sign?in={Uri.EscapeDataString(Path.Combine(dir, "belge.pdf"))}&reason=Onay");
            window.Show();
            var status = window.FindControl<TextBlock>("StatusText")!;
            // Also stops on a status starting with HATA, so a failure ends the wait instead of
            // running into the timeout.
            await TestApp.Until(() => status.Text == "İmzalama tamamlandı." || status.Text!.StartsWith("HATA"));

            Assert.Equal("İmzalama tamamlandı.", status.Text);
            var signed = File.ReadAllBytes(output);
            Assert.True(TestPdf.Verifies(signed, "Imza1"));
            Assert.NotNull(SignatureTimestamp(signed));
            // The detached timestamp is written beside the output under the output's name with .zd
            // appended.
            var zd = new TimeStampToken(new CmsSignedData(File.ReadAllBytes(output + ".zd")));
            Assert.Equal(SHA256.HashData(signed), zd.TimeStampInfo.GetMessageImprintDigest());
            window.Close();

            // A link names no output outside the input's folder and no input that is not a PDF.
            var elsewhere = Path.Combine(Directory.CreateTempSubdirectory().FullName, "x.pdf");
            Assert.Throws<ArgumentException>(() => ImzaRequest.Parse(
                $"imza://sign?in={Uri.EscapeDataString(Path.Combine(dir, "belge.pdf"))}&out={Uri.EscapeDataString(elsewhere)}"));
            Assert.Throws<ArgumentException>(() => ImzaRequest.Parse(
                $"imza://sign?in={Uri.EscapeDataString(Path.Combine(dir, "notlar.txt"))}"));
        }
        finally
        {
            GaldaLor.App.App.Config.Tsa = saved;
        }
    }
}
