// Stand-in for the iText 7 network clients (TSA, OCSP, CRL) that GaldaLor.Core calls. Written from
// the core's call sites; requests and responses are built and checked with BouncyCastle.
using System.Net.Http.Headers;
using System.Security.Cryptography;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Ocsp;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Tsp;
using Org.BouncyCastle.X509;
using BigInteger = Org.BouncyCastle.Math.BigInteger;

namespace iText.Signatures
{
    public static class DigestAlgorithms
    {
        public const string SHA256 = "SHA-256";
    }

    internal static class Web
    {
        internal static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(1) };

        internal static byte[] Post(string url, byte[] body, string contentType, Action<HttpRequestMessage>? prepare = null)
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, url) { Content = new ByteArrayContent(body) };
            request.Content.Headers.ContentType = new MediaTypeHeaderValue(contentType);
            prepare?.Invoke(request);
            using var response = Http.Send(request);
            if (!response.IsSuccessStatusCode)
                throw new HttpRequestException($"{url}: {(int)response.StatusCode} {response.ReasonPhrase}");
            return response.Content.ReadAsByteArrayAsync().GetAwaiter().GetResult();
        }

        /// <summary>The URIs of one access method (caIssuers / OCSP) in the certificate's AIA.</summary>
        internal static IEnumerable<string> GeneralNameUris(GeneralNames? names)
            => names?.GetNames().Where(n => n.TagNo == GeneralName.UniformResourceIdentifier)
                   .Select(n => DerIA5String.GetInstance(n.Name).GetString()) ?? Enumerable.Empty<string>();
    }

    /// <summary>RFC 3161 client over HTTP.</summary>
    public class TSAClientBouncyCastle : ITSAClient
    {
        private readonly string _url;
        private readonly string? _username;
        private readonly string? _password;
        private readonly int _tokenSizeEstimate;
        private readonly string _digestAlgorithm;

        public TSAClientBouncyCastle(string url, string? username, string? password, int tokSzEstimate, string digestAlgorithm)
        {
            _url = url;
            _username = username;
            _password = password;
            _tokenSizeEstimate = tokSzEstimate;
            _digestAlgorithm = digestAlgorithm;
        }

        public int GetTokenSizeEstimate() => _tokenSizeEstimate;

        public IDigest GetMessageDigest() => DigestUtilities.GetDigest(_digestAlgorithm);

        /// <summary>Requests a token over <paramref name="imprint"/>; the response is checked against the request.</summary>
        public byte[] GetTimeStampToken(byte[] imprint)
        {
            var generator = new TimeStampRequestGenerator();
            generator.SetCertReq(true);
            var nonce = new BigInteger(1, RandomNumberGenerator.GetBytes(8));
            var request = generator.Generate(DigestUtilities.GetObjectIdentifier(_digestAlgorithm), imprint, nonce);
            var response = new TimeStampResponse(GetTSAResponse(request.GetEncoded()));
            response.Validate(request);
            var token = response.TimeStampToken
                        ?? throw new TspException("TSA yanıtında token yok: " + response.GetStatusString());
            // The token size estimate never changes here, whereas iText's client sets it to the
            // last token's length plus 32 after each call.
            return token.GetEncoded();
        }

        protected virtual byte[] GetTSAResponse(byte[] requestBytes)
            => Web.Post(_url, requestBytes, "application/timestamp-query", request =>
            {
                if (!string.IsNullOrEmpty(_username))
                    request.Headers.Authorization = new AuthenticationHeaderValue("Basic",
                        Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(_username + ":" + _password)));
            });
    }

    public interface IOcspClient
    {
        byte[]? GetEncoded(X509Certificate checkCert, X509Certificate issuerCert, string? url);
    }

    public interface ICrlClient
    {
        ICollection<byte[]> GetEncoded(X509Certificate checkCert, string? url);
    }

    /// <summary>Checks OCSP responses; the core passes none, so responses go unchecked.</summary>
    public class OCSPVerifier
    {
    }

    /// <summary>Asks the OCSP responder (the URL given, else the certificate's AIA OCSP URL) about one certificate.</summary>
    public class OcspClientBouncyCastle : IOcspClient
    {
        private const string OcspOid = "1.3.6.1.5.5.7.48.1";
        /// <summary>The core passes no verifier; responses are not checked here.</summary>
        public OcspClientBouncyCastle(OCSPVerifier? verifier) { }

        /// <returns>The encoded BasicOCSPResponse, or null when there is no responder or no good answer.</returns>
        public byte[]? GetEncoded(X509Certificate checkCert, X509Certificate issuerCert, string? url)
        {
            url ??= AuthorityInformationAccess.GetInstance(
                        checkCert.GetExtensionParsedValue(X509Extensions.AuthorityInfoAccess))?
                    .GetAccessDescriptions().Where(d => d.AccessMethod.Id == OcspOid)
                    .SelectMany(d => Web.GeneralNameUris(new GeneralNames(d.AccessLocation))).FirstOrDefault();
            if (url is null) return null;

            var id = new CertificateID(CertificateID.DigestSha1, issuerCert, checkCert.SerialNumber);
            var generator = new OcspReqGenerator();
            // The request carries no nonce extension, while iText's client adds one to every OCSP
            // request.
            generator.AddRequest(id);
            var response = new OcspResp(Web.Post(url, generator.Generate().GetEncoded(), "application/ocsp-request"));
            if (response.Status != OcspRespStatus.Successful) return null;
            var basic = (BasicOcspResp)response.GetResponseObject();
            // The response is returned whenever a single response matches the request's
            // certificate ID, whether its status is good, revoked or unknown; iText's client
            // returns it only when its one response has a good status.
            return basic.Responses.Any(r => r.GetCertID().Equals(id)) ? basic.GetEncoded() : null;
        }
    }

    /// <summary>Downloads the CRLs of the certificate's CRL distribution points (or of the URL given).</summary>
    public class CrlClientOnline : ICrlClient
    {
        public ICollection<byte[]> GetEncoded(X509Certificate checkCert, string? url)
        {
            var urls = url is not null
                ? new[] { url }
                : CrlDistPoint.GetInstance(checkCert.GetExtensionParsedValue(X509Extensions.CrlDistributionPoints))?
                      .GetDistributionPoints()
                      .Select(p => p.DistributionPointName)
                      .Where(n => n?.Type == DistributionPointName.FullName)
                      .SelectMany(n => Web.GeneralNameUris(GeneralNames.GetInstance(n.Name))).ToArray()
                  ?? Array.Empty<string>();
            var crls = new List<byte[]>();
            foreach (var u in urls)
            {
                // A failed download, or a body that does not parse as a CRL, throws here and ends
                // the whole call; iText's CrlClientOnline does not parse the CRL, and it logs a
                // failing URL and goes on with the rest.
                var bytes = Web.Http.GetByteArrayAsync(u).GetAwaiter().GetResult();
                new X509CrlParser().ReadCrl(bytes); // yalnız geçerli bir CRL eklenir
                crls.Add(bytes);
            }
            return crls;
        }
    }
}
