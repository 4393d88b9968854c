// Stand-in for the certificate authorities whose chains and revocation services LTV reads: a root made
// at start, the certificates it issues (with AIA caIssuers/OCSP and CRL distribution point URLs on this
// server), GET /ca/root.cer, GET /ca/root.crl and POST /ocsp.
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Ocsp;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;

namespace GaldaLor.StubServer;

public sealed class StubCa
{
    private readonly string _baseUrl;
    private readonly AsymmetricCipherKeyPair _rootKey = NewKey();
    private readonly Dictionary<BigInteger, X509Certificate> _issued = new();
    private readonly HashSet<BigInteger> _revoked = new();
    private long _serial = 1;

    public StubCa(string baseUrl)
    {
        _baseUrl = baseUrl;
        var name = new X509Name("CN=GaldaLor Test Kok SM, O=Stand-in, C=TR");
        var gen = new X509V3CertificateGenerator();
        gen.SetSerialNumber(BigInteger.One);
        gen.SetIssuerDN(name);
        gen.SetSubjectDN(name);
        gen.SetNotBefore(DateTime.UtcNow.AddDays(-1));
        gen.SetNotAfter(DateTime.UtcNow.AddYears(5));
        gen.SetPublicKey(_rootKey.Public);
        gen.AddExtension(X509Extensions.BasicConstraints, true, new BasicConstraints(true));
        gen.AddExtension(X509Extensions.KeyUsage, true, new KeyUsage(KeyUsage.KeyCertSign | KeyUsage.CrlSign | KeyUsage.DigitalSignature));
        Root = gen.Generate(new Asn1SignatureFactory("SHA256WITHRSA", _rootKey.Private));
    }

    public X509Certificate Root { get; }

    public static AsymmetricCipherKeyPair NewKey()
    {
        var gen = new RsaKeyPairGenerator();
        gen.Init(new KeyGenerationParameters(new SecureRandom(), 2048));
        return gen.GenerateKeyPair();
    }

    /// <summary>Issues a certificate for <paramref name="key"/> with this server's AIA and CRL URLs.</summary>
    public X509Certificate Issue(string subject, AsymmetricKeyParameter key, KeyPurposeID? extendedUsage = null)
    {
        var gen = new X509V3CertificateGenerator();
        var serial = BigInteger.ValueOf(Interlocked.Increment(ref _serial));
        gen.SetSerialNumber(serial);
        gen.SetIssuerDN(Root.SubjectDN);
        gen.SetSubjectDN(new X509Name(subject));
        gen.SetNotBefore(DateTime.UtcNow.AddDays(-1));
        gen.SetNotAfter(DateTime.UtcNow.AddYears(2));
        gen.SetPublicKey(key);
        gen.AddExtension(X509Extensions.KeyUsage, true, new KeyUsage(KeyUsage.DigitalSignature | KeyUsage.NonRepudiation));
        if (extendedUsage is not null)
            gen.AddExtension(X509Extensions.ExtendedKeyUsage, true, new ExtendedKeyUsage(extendedUsage));
        gen.AddExtension(X509Extensions.AuthorityInfoAccess, false, new AuthorityInformationAccess(new[]
        {
            new AccessDescription(AccessDescription.IdADCAIssuers, Uri(_baseUrl + "/ca/root.cer")),
            new AccessDescription(AccessDescription.IdADOcsp, Uri(_baseUrl + "/ocsp")),
        }));
        gen.AddExtension(X509Extensions.CrlDistributionPoints, false, new CrlDistPoint(new[]
        {
            new DistributionPoint(new DistributionPointName(new GeneralNames(Uri(_baseUrl + "/ca/root.crl"))), null, null),
        }));
        var cert = gen.Generate(new Asn1SignatureFactory("SHA256WITHRSA", _rootKey.Private));
        lock (_issued) _issued[serial] = cert;
        return cert;
    }

    public void Revoke(BigInteger serial)
    {
        lock (_issued) _revoked.Add(serial);
    }

    private static GeneralName Uri(string url) => new(GeneralName.UniformResourceIdentifier, url);

    public byte[] Crl()
    {
        var gen = new X509V2CrlGenerator();
        gen.SetIssuerDN(Root.SubjectDN);
        gen.SetThisUpdate(DateTime.UtcNow.AddMinutes(-1));
        gen.SetNextUpdate(DateTime.UtcNow.AddDays(1));
        lock (_issued)
            foreach (var serial in _revoked) gen.AddCrlEntry(serial, DateTime.UtcNow, CrlReason.KeyCompromise);
        return gen.Generate(new Asn1SignatureFactory("SHA256WITHRSA", _rootKey.Private)).GetEncoded();
    }

    /// <summary>Answers an OCSP request about the certificates this CA issued (signed by the root).</summary>
    public byte[] Ocsp(byte[] requestBytes)
    {
        var request = new OcspReq(requestBytes);
        var gen = new BasicOcspRespGenerator(_rootKey.Public);
        foreach (var single in request.GetRequestList())
        {
            var id = single.GetCertID();
            CertificateStatus? status;
            lock (_issued)
                status = !id.MatchesIssuer(Root) || !_issued.ContainsKey(id.SerialNumber)
                    ? new UnknownStatus()
                    : _revoked.Contains(id.SerialNumber)
                        ? new RevokedStatus(DateTime.UtcNow, CrlReason.KeyCompromise)
                        : CertificateStatus.Good;
            gen.AddResponse(id, status, DateTime.UtcNow, DateTime.UtcNow.AddDays(1), null);
        }
        var basic = gen.Generate(new Asn1SignatureFactory("SHA256WITHRSA", _rootKey.Private), new[] { Root }, DateTime.UtcNow);
        return new OCSPRespGenerator().Generate(OcspRespStatus.Successful, basic).GetEncoded();
    }

    public void Map(WebApplication app)
    {
        app.MapGet("/ca/root.cer", () => Results.Bytes(Root.GetEncoded(), "application/pkix-cert"));
        app.MapGet("/ca/root.crl", () => Results.Bytes(Crl(), "application/pkix-crl"));
        app.MapPost("/ocsp", async (HttpRequest http) => Results.Bytes(Ocsp(await Body(http)), "application/ocsp-response"));
    }

    public static async Task<byte[]> Body(HttpRequest http)
    {
        using var ms = new MemoryStream();
        await http.Body.CopyToAsync(ms);
        return ms.ToArray();
    }
}
