/*
 * Moves a PDF to and from a signing server: DownloadPdfAsync fetches a document by id and
 * UploadSignedAsync posts the signed bytes back, and every request carries the token in its own
 * header. The HttpClient is either supplied and left to the caller, or created here with a
 * three-minute timeout and disposed by Dispose.
 */
using System.Net.Http.Headers;

namespace GaldaLor.Core.Http;

/// <summary>
/// Anahtarsız web senaryosu: imzalanacak belge sunucudan indirilir, imzalı belge geri yüklenir.
/// Her istekte token başlığı gönderilir.
/// </summary>
public sealed class RemoteSigningClient : IDisposable
{
    private const string TokenHeader = "X-Imza-Token";

    private readonly HttpClient _http;
    private readonly bool _ownsClient;

    public RemoteSigningClient(HttpClient? http = null)
    {
        // Ownership is recorded so that Dispose releases only a client created here, never one the
        // caller passed in.
        _ownsClient = http is null;
        _http = http ?? new HttpClient { Timeout = TimeSpan.FromMinutes(3) };
    }

    /// <summary>İmzalanacak PDF'i indirir (GET {api}/download?doc=&lt;id&gt;, header X-Imza-Token).</summary>
    public async Task<byte[]> DownloadPdfAsync(string apiBase, string doc, string token, CancellationToken ct = default)
    {
        // apiBase is joined as given, so it is expected without a trailing slash (ImzaRequest
        // trims it); only doc is escaped, e.g. "a b" becomes a%20b.
        var url = apiBase + "/download?doc=" + Uri.EscapeDataString(doc);
        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        request.Headers.Add(TokenHeader, token);
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/pdf"));

        // ResponseContentRead buffers the whole body before returning, so the byte array read
        // below is already in memory.
        using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseContentRead, ct);
        if (!response.IsSuccessStatusCode)
            throw new HttpRequestException($"PDF indirilemedi ({(int)response.StatusCode} {response.ReasonPhrase}).");
        return await response.Content.ReadAsByteArrayAsync(ct);
    }

    /// <summary>İmzalı PDF'i geri yükler (POST {api}/upload, multipart + header X-Imza-Token).</summary>
    public async Task UploadSignedAsync(string apiBase, string doc, string token, byte[] signedPdf,
        CancellationToken ct = default)
    {
        var url = apiBase + "/upload";
        using var content = new MultipartFormDataContent
        {
            { new StringContent(doc), "doc" }
        };
        var fileContent = new ByteArrayContent(signedPdf);
        fileContent.Headers.ContentType = new MediaTypeHeaderValue("application/pdf");
        // The file part is named after doc, e.g. doc 42 gives 42-imzali.pdf; this part is disposed
        // together with content.
        content.Add(fileContent, "file", doc + "-imzali.pdf");

        using var request = new HttpRequestMessage(HttpMethod.Post, url) { Content = content };
        request.Headers.Add(TokenHeader, token);

        using var response = await _http.SendAsync(request, ct);
        if (!response.IsSuccessStatusCode)
        {
            // The server's reply body is added to the exception text so that the reason for a
            // rejected upload is kept.
            var body = await response.Content.ReadAsStringAsync(ct);
            throw new HttpRequestException($"İmzalı PDF yüklenemedi ({(int)response.StatusCode}). {body}");
        }
    }

    public void Dispose()
    {
        if (_ownsClient) _http.Dispose();
    }
}
