/*
 * Wraps the gateway's HTTP endpoints for one-time device registration, downloading a job's PDF and
 * uploading the signed result. Registration needs only a registration token and returns the
 * credentials, while both job calls send the device id, device key and a per-job token as headers.
 * Every non-success response is read as text and turned into a CrmApiException by From, which
 * pulls an optional code and message out of a JSON error body. Callers use IsDeviceRevoked to
 * decide whether retrying makes sense.
 */
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using GaldaLor.Core.Crm;

namespace GaldaLor.App.Crm;

/// <summary>
/// CrmGateway HTTP çağrıları: cihaz kaydı, iş dosyasının indirilmesi ve imzalı dosyanın yüklenmesi.
/// </summary>
public sealed class CrmApiClient : IDisposable
{
    /// <summary>
    /// Web defaults mean camelCase names on write and case-insensitive matching on read, so
    /// deviceId in a response fills DeviceId.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private const string DeviceIdHeader = "X-Device-Id";
    private const string DeviceKeyHeader = "X-Device-Key";
    private const string JobTokenHeader = "X-Job-Token";

    private readonly HttpClient _http;
    /// <summary>
    /// True only when this instance created the HttpClient; Dispose leaves a caller-supplied client
    /// alone.
    /// </summary>
    private readonly bool _ownsClient;

    /// <summary>Kayıt sonucu (cihaz kimliği/anahtarı ve WS adresi).</summary>
    public sealed record RegisterResult(string DeviceId, string DeviceKey, string WsUrl, string? CrmName);

    public CrmApiClient(HttpClient? http = null)
    {
        _ownsClient = http == null;
        // The self-created client gets a three-minute timeout, which bounds each whole request
        // including the PDF transfers.
        _http = http ?? new HttpClient { Timeout = TimeSpan.FromMinutes(3) };
    }

    /// <summary>
    /// Cihazı tek kullanımlık kayıt jetonuyla bulut ajanına kaydeder
    /// (POST /devices/register). Yanıttan cihaz kimliği/anahtarı + WS adresi döner.
    /// </summary>
    public async Task<RegisterResult> RegisterAsync(string apiBase, string registrationToken,
        string deviceName, string appVersion, CancellationToken ct = default)
    {
        var requestBody = JsonSerializer.Serialize(new
        {
            token = registrationToken, name = deviceName, os = Environment.OSVersion.VersionString,
            appVersion,
        }, Json);

        // TrimEnd('/') avoids a double slash when apiBase ends with one.
        using var request = new HttpRequestMessage(HttpMethod.Post, apiBase.TrimEnd('/') + "/devices/register")
        {
            Content = new StringContent(requestBody, Encoding.UTF8, "application/json"),
        };
        using var response = await _http.SendAsync(request, ct);
        // The body is read before the status check so an error response can still supply its code
        // and message.
        var body = await response.Content.ReadAsStringAsync(ct);
        if (!response.IsSuccessStatusCode)
            throw CrmApiException.From(response.StatusCode, body, "Cihaz kaydı yapılamadı");
        // Filled through the record's constructor. CrmName may be absent, but the other three
        // fields must be non-blank, or the call throws with the response status and no server
        // code.
        var result = JsonSerializer.Deserialize<RegisterResult>(body, Json);
        if (result == null || string.IsNullOrWhiteSpace(result.DeviceId)
            || string.IsNullOrWhiteSpace(result.DeviceKey) || string.IsNullOrWhiteSpace(result.WsUrl))
            throw new CrmApiException(response.StatusCode, null, "Cihaz kaydı yanıtı eksik (deviceId/deviceKey/wsUrl bekleniyordu).");
        return result;
    }

    /// <summary>İşin PDF dosyasını (GET /jobs/{id}/file) indirir, ham baytlarını döndürür.</summary>
    public async Task<byte[]> DownloadJobPdfAsync(string apiBase, DeviceKeyStore.Credentials credentials,
        string jobId, string jobToken, CancellationToken ct = default)
    {
        // The job id is escaped, so an id such as a/b becomes a%2Fb and stays one path segment.
        var url = apiBase.TrimEnd('/') + "/jobs/" + Uri.EscapeDataString(jobId) + "/file";
        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        AddAuthHeaders(request, credentials, jobToken);
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/pdf"));

        // ResponseContentRead buffers the whole body before returning, so the array returned below
        // is the complete file.
        using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseContentRead, ct);
        if (!response.IsSuccessStatusCode)
        {
            var body = await response.Content.ReadAsStringAsync(ct);
            throw CrmApiException.From(response.StatusCode, body, "İş dosyası indirilemedi");
        }
        return await response.Content.ReadAsByteArrayAsync(ct);
    }

    /// <summary>
    /// İmzalanmış PDF'i gateway'e multipart yükler. <paramref name="zd"/> verilmezse "zd" dosyası
    /// gönderilmez.
    /// </summary>
    public async Task UploadSignedAsync(string apiBase, DeviceKeyStore.Credentials credentials,
        string jobId, string jobToken, byte[] signedPdf, byte[]? zd, CancellationToken ct = default)
    {
        var url = apiBase.TrimEnd('/') + "/jobs/" + Uri.EscapeDataString(jobId) + "/signed";
        // The PDF goes in a part named file with a name derived from the job id; the zd part is
        // added only when zd bytes are given.
        using var content = new MultipartFormDataContent();
        var fileContent = new ByteArrayContent(signedPdf);
        fileContent.Headers.ContentType = new MediaTypeHeaderValue("application/pdf");
        content.Add(fileContent, "file", jobId + "-imzali.pdf");
        if (zd != null)
        {
            var zdContent = new ByteArrayContent(zd);
            zdContent.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
            content.Add(zdContent, "zd", jobId + "-imzali.pdf.zd");
        }

        using var request = new HttpRequestMessage(HttpMethod.Post, url) { Content = content };
        AddAuthHeaders(request, credentials, jobToken);
        using var response = await _http.SendAsync(request, ct);
        if (!response.IsSuccessStatusCode)
        {
            var body = await response.Content.ReadAsStringAsync(ct);
            throw CrmApiException.From(response.StatusCode, body, "İmzalı dosya yüklenemedi");
        }
    }

    /// <summary>
    /// Both job calls send the same three headers; registration sends none of them.
    /// </summary>
    private static void AddAuthHeaders(HttpRequestMessage request, DeviceKeyStore.Credentials credentials, string jobToken)
    {
        request.Headers.Add(DeviceIdHeader, credentials.DeviceId);
        request.Headers.Add(DeviceKeyHeader, credentials.DeviceKey);
        request.Headers.Add(JobTokenHeader, jobToken);
    }

    public void Dispose()
    {
        if (_ownsClient) _http.Dispose();
    }
}

/// <summary>
/// Carries the HTTP status and an optional server code. IsDeviceRevoked is true for a DeviceRevoked
/// code, or for a 401 whose body gave no code; a 401 with any other code does not count.
/// </summary>
public sealed class CrmApiException : Exception
{
    public HttpStatusCode StatusCode { get; }
    public string? ServerCode { get; }

    /// <summary>
    /// Cihaz iptal edilmiş — yeniden denenmemeli.
    /// </summary>
    public bool IsDeviceRevoked => ServerCode == WsErrorCodes.DeviceRevoked
        || (StatusCode == HttpStatusCode.Unauthorized && ServerCode == null);

    public CrmApiException(HttpStatusCode statusCode, string? serverCode, string message)
        : base(message)
    {
        StatusCode = statusCode;
        ServerCode = serverCode;
    }

    /// <summary>
    /// Example: status 404 with body {"code":"E1","message":"m"} gives "İş dosyası indirilemedi
    /// (404) [E1]. m". An empty or non-JSON body leaves both values null and, after TrimEnd, gives
    /// "İş dosyası indirilemedi (404).".
    /// </summary>
    public static CrmApiException From(HttpStatusCode status, string body, string prefix)
    {
        string? code = null, msg = null;
        try
        {
            // Any parse failure is ignored, so the exception is still built; a code read before a
            // later failure is kept.
            using var doc = JsonDocument.Parse(body);
            if (doc.RootElement.ValueKind == JsonValueKind.Object)
            {
                // GetString throws when a property is neither a string nor null, and the catch
                // then leaves the remaining values null.
                if (doc.RootElement.TryGetProperty("code", out var c)) code = c.GetString();
                if (doc.RootElement.TryGetProperty("message", out var m)) msg = m.GetString();
            }
        }
        catch { }
        var suffix = code == null ? "" : " [" + code + "]";
        return new CrmApiException(status, code, $"{prefix} ({(int)status}){suffix}. {msg ?? ""}".TrimEnd());
    }
}
