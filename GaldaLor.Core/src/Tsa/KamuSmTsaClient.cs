/*
 * Timestamp client that builds the authentication identity itself and posts the request over HTTP.
 * The iText base class builds requests and sends them through the overridden GetTSAResponse. Each
 * request gets an identity header made from the request's hashed message and the customer number
 * and password. RequestDetachedResponse builds its own SHA-256 request, sends it the same way,
 * validates the response against it and returns the encoded token.
 */
using System.Net.Http.Headers;
using System.Numerics;
using System.Security.Cryptography;
using iText.Signatures;
using Org.BouncyCastle.Tsp;

namespace GaldaLor.Core.Tsa;

public sealed class KamuSmTsaClient : iText.Signatures.TSAClientBouncyCastle
{
    private const string MediaType = "application/timestamp-query";
    public const string ProductionUrl = "http://zd.kamusm.gov.tr";
    public const string TestUrl = "http://tzd.kamusm.gov.tr";

    private readonly BigInteger _customerNo;
    private readonly string _password;
    private readonly Uri _url;
    private readonly HttpClient _http;

    public KamuSmTsaClient(string url, string customerNo, string password,
        string digestAlgorithm = DigestAlgorithms.SHA256, int tokenSizeEstimate = 8192,
        HttpClient? httpClient = null)
        : base(url, null, null, tokenSizeEstimate, digestAlgorithm)
    {
        _url = new Uri(url, UriKind.Absolute);
        // Parsed with the invariant culture; a non-numeric customer number throws here, not at
        // request time.
        _customerNo = BigInteger.Parse(customerNo, System.Globalization.CultureInfo.InvariantCulture);
        _password = password;
        // An injected client is used as-is; only the default one gets a one-minute timeout.
        _http = httpClient ?? new HttpClient { Timeout = TimeSpan.FromMinutes(1) };
    }

    /// <summary>Ayrık (detached) damga: verilen SHA-256 özeti için zaman damgası belirteci alır.</summary>
    public byte[] RequestDetachedResponse(byte[] sha256FileHash)
    {
        var generator = new TimeStampRequestGenerator();
        generator.SetCertReq(true);
        var nonceBytes = new byte[8];
        RandomNumberGenerator.Fill(nonceBytes);
        // Sign value 1 makes the 8 random bytes a non-negative 64-bit nonce.
        var nonce = new Org.BouncyCastle.Math.BigInteger(1, nonceBytes);

        // The request is always labelled SHA-256 regardless of the digest passed to the
        // constructor, so the input must be a 32-byte SHA-256 digest.
        var request = generator.Generate(TspAlgorithms.Sha256, sha256FileHash, nonce);
        var response = new TimeStampResponse(GetTSAResponse(request.GetEncoded()));
        // Validate throws if the response does not match the request, for example a differing
        // imprint or nonce.
        response.Validate(request);

        return response.TimeStampToken?.GetEncoded()
               ?? throw new InvalidOperationException("KamuSM ayrık damga yanıtında token yok: " + response.GetStatusString());
    }

    protected override byte[] GetTSAResponse(byte[] requestBytes)
    {
        // The identity is rebuilt per request, with a new salt and IV each time.
        var hashValue = KamuSmIdentity.ExtractHashedMessage(requestBytes);
        var identity = KamuSmIdentity.CreateIdentity(_customerNo, _password, hashValue);

        using var message = new HttpRequestMessage(HttpMethod.Post, _url);
        message.Content = new ByteArrayContent(requestBytes);
        message.Content.Headers.ContentType = new MediaTypeHeaderValue(MediaType);
        message.Headers.TryAddWithoutValidation("identity", identity);

        // Sends synchronously; any non-success status throws before the body is read.
        using var response = _http.Send(message, HttpCompletionOption.ResponseContentRead);
        if (!response.IsSuccessStatusCode)
            throw new HttpRequestException($"KamuSM zaman damgası hatası: {(int)response.StatusCode} {response.ReasonPhrase}");

        using var ms = new MemoryStream();
        response.Content.ReadAsStream().CopyTo(ms);
        return ms.ToArray();
    }
}
