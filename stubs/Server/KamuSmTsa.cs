// Stand-in for KamuSM's RFC 3161 timestamp server (POST /tsa, application/timestamp-query). Like the
// real one it answers only requests whose "identity" header (DER: customer number, salt, iterations,
// IV, AES-256-CBC of the request's hashed message under PBKDF2-SHA256 of the password) decrypts, with
// the customer number and password it was started with, to the request's own hash; otherwise 401.
using System.Formats.Asn1;
using System.Security.Cryptography;
using System.Text;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Tsp;
using Org.BouncyCastle.Utilities.Collections;
using Org.BouncyCastle.X509;
using BigInteger = Org.BouncyCastle.Math.BigInteger;

namespace GaldaLor.StubServer;

public sealed class KamuSmTsa
{
    private const string Policy = "2.16.792.1.2.1.1.5.7.3.1";
    private readonly string _customerNo;
    private readonly string _password;
    private readonly AsymmetricCipherKeyPair _key = StubCa.NewKey();
    private readonly X509Certificate _cert;
    private long _serial;

    public KamuSmTsa(StubCa ca, string customerNo, string password)
    {
        _customerNo = customerNo;
        _password = password;
        _cert = ca.Issue("CN=GaldaLor Test Zaman Damgasi, O=Stand-in, C=TR", _key.Public, KeyPurposeID.id_kp_timeStamping);
    }

    public void Map(WebApplication app) => app.MapPost("/tsa", async (HttpRequest http) =>
    {
        var body = await StubCa.Body(http);
        TimeStampRequest request;
        try { request = new TimeStampRequest(body); }
        catch (Exception) { return Results.BadRequest(); }
        if (!IdentityMatches(http.Headers["identity"].ToString(), request.GetMessageImprintDigest()))
            return Results.Unauthorized();
        return Results.Bytes(Respond(request), "application/timestamp-reply");
    });

    private bool IdentityMatches(string identityHex, byte[] hashedMessage)
    {
        if (string.IsNullOrEmpty(_customerNo) || string.IsNullOrEmpty(identityHex)) return false;
        try
        {
            var seq = new AsnReader(Convert.FromHexString(identityHex), AsnEncodingRules.DER).ReadSequence();
            var customerNo = seq.ReadInteger();
            var salt = seq.ReadOctetString();
            var iterations = (int)seq.ReadInteger();
            var iv = seq.ReadOctetString();
            var encrypted = seq.ReadOctetString();
            if (customerNo.ToString() != _customerNo) return false;
            var key = Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(_password), salt, iterations, HashAlgorithmName.SHA256, 32);
            using var aes = Aes.Create();
            aes.Key = key;
            return aes.DecryptCbc(encrypted, iv).AsSpan().SequenceEqual(hashedMessage);
        }
        catch (Exception)
        {
            // Bozuk başlık ya da yanlış parola (dolgu çözülemedi).
            return false;
        }
    }

    private byte[] Respond(TimeStampRequest request)
    {
        var tokenGenerator = new TimeStampTokenGenerator(_key.Private, _cert, TspAlgorithms.Sha256, Policy);
        tokenGenerator.SetCertificates(CollectionUtilities.CreateStore(new[] { _cert }));
        var generator = new TimeStampResponseGenerator(tokenGenerator, TspAlgorithms.Allowed);
        var serial = BigInteger.ValueOf(Interlocked.Increment(ref _serial));
        return generator.Generate(request, serial, DateTime.UtcNow).GetEncoded();
    }
}
