// Stand-in for the CRM gateway that the agent's CrmApiClient and CloudChannelClient talk to: device
// registration with one-time tokens, job files and signed uploads (device key + per-job token), the
// device WebSocket (v1 envelopes: sign/configUpdate out, status/progress/done/error in, close 4401 on
// revocation), and operator endpoints with which a person or a test plays the CRM server.
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace GaldaLor.StubServer;

public sealed class CrmGateway
{
    private const int RevokedCloseCode = 4401;
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private sealed class Device
    {
        public required string Id { get; init; }
        public required string Key { get; init; }
        public string Name { get; init; } = "";
        public bool Revoked { get; set; }
        public WebSocket? Socket { get; set; }
        public int Connections { get; set; }
        public List<JsonNode> Messages { get; } = new();
        public SemaphoreSlim SendLock { get; } = new(1, 1);
    }

    private sealed class Job
    {
        public required string Id { get; init; }
        public required string Token { get; init; }
        public required string DeviceId { get; init; }
        public required byte[] Pdf { get; init; }
        public JsonObject Sign { get; init; } = new();
        public string State { get; set; } = "created";
        public byte[]? Signed { get; set; }
        public byte[]? Zd { get; set; }
        public int Uploads { get; set; }
        public List<JsonNode> Messages { get; } = new();
    }

    private readonly string _crmName;
    private readonly ConcurrentDictionary<string, bool> _registrationTokens = new();
    private readonly ConcurrentDictionary<string, Device> _devices = new();
    private readonly ConcurrentDictionary<string, Job> _jobs = new();

    public CrmGateway(string crmName) => _crmName = crmName;

    private static string NewSecret() => Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();

    private static IResult Error(int status, string code, string message)
        => Results.Json(new { code, message }, statusCode: status);

    /// <summary>The device named by the headers; an error result when they do not fit.</summary>
    private (Device? Device, IResult? Error) Authenticate(HttpRequest http)
    {
        if (!_devices.TryGetValue(http.Headers["X-Device-Id"].ToString(), out var device)
            || !CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(device.Key), Encoding.UTF8.GetBytes(http.Headers["X-Device-Key"].ToString())))
            return (null, Error(401, "unauthorized", "Cihaz kimliği geçersiz."));
        if (device.Revoked)
            return (null, Error(401, "device_revoked", "Cihaz iptal edildi."));
        return (device, null);
    }

    private (Job? Job, IResult? Error) AuthorizeJob(HttpRequest http, string id)
    {
        var (device, error) = Authenticate(http);
        if (device is null) return (null, error);
        if (!_jobs.TryGetValue(id, out var job) || job.DeviceId != device.Id || job.Token != http.Headers["X-Job-Token"].ToString())
            return (null, Error(403, "forbidden", "İş bulunamadı ya da iş jetonu geçersiz."));
        return (job, null);
    }

    private static async Task Send(Device device, object envelope)
    {
        var socket = device.Socket;
        if (socket is not { State: WebSocketState.Open }) return;
        var bytes = JsonSerializer.SerializeToUtf8Bytes(envelope, Json);
        await device.SendLock.WaitAsync();
        try { await socket.SendAsync(bytes, WebSocketMessageType.Text, true, CancellationToken.None); }
        finally { device.SendLock.Release(); }
    }

    private static object Envelope(string type, object data)
        => new { v = 1, type, id = Guid.NewGuid().ToString("N"), ts = DateTimeOffset.UtcNow, data };

    public void Map(WebApplication app)
    {
        app.UseWebSockets();
        app.MapPost("/devices/register", async (HttpRequest http) =>
        {
            var body = await JsonNode.ParseAsync(http.Body) as JsonObject;
            var token = body?["token"]?.GetValue<string>() ?? "";
            if (!_registrationTokens.TryRemove(token, out _))
                return Error(400, "invalid_token", "Kayıt jetonu geçersiz ya da kullanılmış.");
            var device = new Device { Id = "dev-" + NewSecret()[..12], Key = NewSecret(), Name = body?["name"]?.GetValue<string>() ?? "" };
            _devices[device.Id] = device;
            var ws = (http.IsHttps ? "wss://" : "ws://") + http.Host + "/devices/ws";
            return Results.Json(new { deviceId = device.Id, deviceKey = device.Key, wsUrl = ws, crmName = _crmName });
        });

        app.MapGet("/jobs/{id}/file", (HttpRequest http, string id) =>
        {
            var (job, error) = AuthorizeJob(http, id);
            if (job is null) return error!;
            job.State = "downloaded";
            return Results.Bytes(job.Pdf, "application/pdf");
        });

        app.MapPost("/jobs/{id}/signed", async (HttpRequest http, string id) =>
        {
            var (job, error) = AuthorizeJob(http, id);
            if (job is null) return error!;
            var form = await http.ReadFormAsync();
            if (form.Files["file"] is not { } file) return Error(400, "bad_request", "file eksik.");
            job.Signed = await Read(file);
            job.Zd = form.Files["zd"] is { } zd ? await Read(zd) : null;
            job.Uploads++;
            job.State = "signed";
            return Results.Ok();
        });

        app.Map("/devices/ws", async (HttpContext context) =>
        {
            var (device, error) = Authenticate(context.Request);
            if (device is null || !context.WebSockets.IsWebSocketRequest)
            {
                await (error ?? Results.BadRequest()).ExecuteAsync(context);
                return;
            }
            using var socket = await context.WebSockets.AcceptWebSocketAsync();
            device.Socket = socket;
            device.Connections++;
            await Receive(device, socket);
        });

        // --- Operator endpoints: what the CRM server's people and tests do ---
        app.MapPost("/operator/registration-tokens", () =>
        {
            var token = NewSecret();
            _registrationTokens[token] = true;
            return Results.Json(new { token });
        });

        app.MapPost("/operator/jobs", async (HttpRequest http) =>
        {
            var form = await http.ReadFormAsync();
            if (form.Files["file"] is not { } file || !_devices.TryGetValue(form["deviceId"].ToString(), out var device))
                return Error(400, "bad_request", "file ve deviceId gerekli.");
            var job = new Job { Id = "job-" + NewSecret()[..12], Token = NewSecret(), DeviceId = device.Id, Pdf = await Read(file) };
            job.Sign["jobId"] = job.Id;
            job.Sign["jobToken"] = job.Token;
            foreach (var key in new[] { "reason", "location", "thumbprint" })
                if (form.ContainsKey(key)) job.Sign[key] = form[key].ToString();
            foreach (var key in new[] { "visible", "tsa" })
                if (form.ContainsKey(key)) job.Sign[key] = form[key] == "true";
            _jobs[job.Id] = job;
            if (form["push"] != "false") await Send(device, Envelope("sign", job.Sign));
            return Results.Json(new { jobId = job.Id, jobToken = job.Token });
        });

        app.MapGet("/operator/jobs/{id}", (string id) => _jobs.TryGetValue(id, out var job)
            ? Results.Json(new { jobId = job.Id, state = job.State, uploads = job.Uploads, hasZd = job.Zd is not null, messages = Snapshot(job.Messages) })
            : Results.NotFound());

        app.MapGet("/operator/jobs/{id}/signed", (string id) => _jobs.TryGetValue(id, out var job) && job.Signed is not null
            ? Results.Bytes(job.Signed, "application/pdf")
            : Results.NotFound());

        app.MapGet("/operator/devices/{id}", (string id) => _devices.TryGetValue(id, out var device)
            ? Results.Json(new
            {
                deviceId = device.Id, name = device.Name, revoked = device.Revoked, connections = device.Connections,
                connected = device.Socket is { State: WebSocketState.Open }, messages = Snapshot(device.Messages),
            })
            : Results.NotFound());

        app.MapPost("/operator/devices/{id}/config", async (HttpRequest http, string id) =>
        {
            if (!_devices.TryGetValue(id, out var device)) return Results.NotFound();
            await Send(device, Envelope("configUpdate", await JsonNode.ParseAsync(http.Body) ?? new JsonObject()));
            return Results.Ok();
        });

        app.MapPost("/operator/devices/{id}/revoke", async (string id) =>
        {
            if (!_devices.TryGetValue(id, out var device)) return Results.NotFound();
            device.Revoked = true;
            if (device.Socket is { State: WebSocketState.Open } socket)
                await socket.CloseOutputAsync((WebSocketCloseStatus)RevokedCloseCode, "device_revoked", CancellationToken.None);
            return Results.Ok();
        });
    }

    /// <summary>Records what the agent sends (status heartbeats, job progress/done/error).</summary>
    private async Task Receive(Device device, WebSocket socket)
    {
        var buffer = new byte[32 * 1024];
        while (socket.State == WebSocketState.Open)
        {
            using var message = new MemoryStream();
            WebSocketReceiveResult result;
            try
            {
                do
                {
                    result = await socket.ReceiveAsync(buffer, CancellationToken.None);
                    message.Write(buffer, 0, result.Count);
                } while (!result.EndOfMessage);
            }
            catch (WebSocketException) { break; }
            if (result.MessageType == WebSocketMessageType.Close) break;

            JsonNode? envelope;
            try { envelope = JsonNode.Parse(message.ToArray()); }
            catch (JsonException) { continue; }
            if (envelope is null) continue;
            lock (device.Messages) device.Messages.Add(envelope);
            // Heartbeats are answered, so the agent's watchdog sees a live server.
            if (envelope["type"]?.GetValue<string>() == "status")
                await Send(device, new { v = 1, type = "status", id = Guid.NewGuid().ToString("N"), replyTo = envelope["id"]?.GetValue<string>(), ts = DateTimeOffset.UtcNow, data = new { } });
            var jobId = envelope["data"]?["jobId"]?.GetValue<string>();
            if (jobId is not null && _jobs.TryGetValue(jobId, out var job))
                lock (job.Messages) job.Messages.Add(envelope);
        }
    }

    private static JsonNode[] Snapshot(List<JsonNode> messages)
    {
        lock (messages) return messages.Select(m => m.DeepClone()).ToArray();
    }

    private static async Task<byte[]> Read(IFormFile file)
    {
        using var ms = new MemoryStream();
        await file.CopyToAsync(ms);
        return ms.ToArray();
    }
}
