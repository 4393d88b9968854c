// Stand-in for the signing server behind imza:// Callback links (RemoteSigningClient): GET
// /signing/download?doc= and POST /signing/upload (multipart doc, file), both checking the document's
// one-time X-Imza-Token (spent by the upload). Operator endpoints put a document and read back what
// was uploaded.
using System.Collections.Concurrent;
using System.Security.Cryptography;

namespace GaldaLor.StubServer;

public sealed class SigningServer
{
    private sealed class Document
    {
        public required byte[] Pdf { get; init; }
        public required string Token { get; init; }
        public bool Spent { get; set; }
        public int Downloads { get; set; }
        public byte[]? Signed { get; set; }
    }

    private readonly ConcurrentDictionary<string, Document> _documents = new();

    private bool Authorized(HttpRequest http, string doc, out Document document)
        => _documents.TryGetValue(doc, out document!) && !document.Spent
           && CryptographicOperations.FixedTimeEquals(System.Text.Encoding.UTF8.GetBytes(document.Token),
               System.Text.Encoding.UTF8.GetBytes(http.Headers["X-Imza-Token"].ToString()));

    public void Map(WebApplication app)
    {
        app.MapGet("/signing/download", (HttpRequest http, string doc) =>
        {
            if (!Authorized(http, doc, out var document)) return Results.Unauthorized();
            document.Downloads++;
            return Results.Bytes(document.Pdf, "application/pdf");
        });

        app.MapPost("/signing/upload", async (HttpRequest http) =>
        {
            var form = await http.ReadFormAsync();
            if (!Authorized(http, form["doc"].ToString(), out var document)) return Results.Unauthorized();
            if (form.Files["file"] is not { } file) return Results.BadRequest();
            using var ms = new MemoryStream();
            await file.CopyToAsync(ms);
            document.Signed = ms.ToArray();
            document.Spent = true;
            return Results.Ok();
        });

        app.MapPost("/operator/documents", async (HttpRequest http) =>
        {
            var form = await http.ReadFormAsync();
            if (form.Files["file"] is not { } file) return Results.BadRequest();
            using var ms = new MemoryStream();
            await file.CopyToAsync(ms);
            var doc = "doc-" + Convert.ToHexString(RandomNumberGenerator.GetBytes(6)).ToLowerInvariant();
            var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
            _documents[doc] = new Document { Pdf = ms.ToArray(), Token = token };
            return Results.Json(new { doc, token });
        });

        app.MapGet("/operator/documents/{doc}", (string doc) => _documents.TryGetValue(doc, out var d)
            ? Results.Json(new { doc, downloads = d.Downloads, spent = d.Spent })
            : Results.NotFound());

        app.MapGet("/operator/documents/{doc}/signed", (string doc) => _documents.TryGetValue(doc, out var d) && d.Signed is not null
            ? Results.Bytes(d.Signed, "application/pdf")
            : Results.NotFound());
    }
}
