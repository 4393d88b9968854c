/*
 * Client helpers that drive the app's CRM integration from two sides. Page opens a WebSocket to
 * the local bridge port read from App.Config with a chosen Origin header, sends versioned JSON
 * envelopes tagged with a random id, and reads replies while pumping the UI, so prompts raised by
 * a message can be clicked in the meantime. Gateway calls the operator HTTP endpoints at
 * Servers.Url to mint registration tokens, create jobs and documents, read their state and post
 * changes. EnsurePaired uses both to pair through a page only when the app is not paired yet, so
 * any test can call it first.
 */
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Avalonia.Threading;
using GaldaLor.App.Crm;

namespace GaldaLor.Tests;

/// <summary>Plays the CRM web page on the local bridge (a WebSocket to 127.0.0.1 with an Origin).</summary>
public sealed class Page : IAsyncDisposable
{
    /// <summary>
    /// The origin EnsurePaired pairs with; tests pass another origin to Open to get not_paired.
    /// </summary>
    public const string PairedOrigin = "https://crm.ornek.example";
    private readonly ClientWebSocket _socket = new();

    public static async Task<Page> Open(string origin = PairedOrigin)
    {
        var page = new Page();
        // The bridge decides about a request by this header, so each page connects as exactly one
        // origin.
        page._socket.Options.SetRequestHeader("Origin", origin);
        await page._socket.ConnectAsync(new Uri($"ws://127.0.0.1:{GaldaLor.App.App.Config.Crm.LocalPort}/"), CancellationToken.None);
        return page;
    }

    public async Task<string> Send(string type, object? data = null)
    {
        // Format N gives 32 hex digits without dashes; replies carry it back as replyTo so callers
        // can match them to the request.
        var id = Guid.NewGuid().ToString("N");
        // Every message has the shape { v: 1, type, id, data }, with data serialized as null when
        // omitted.
        await SendRaw(JsonSerializer.Serialize(new { v = 1, type, id, data }));
        return id;
    }

    public Task SendRaw(string text)
        => _socket.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, CancellationToken.None);

    /// <summary>The next message, running the UI meanwhile (prompts open on it).</summary>
    public async Task<JsonNode> Receive(int seconds = 60)
    {
        // A single ReceiveAsync into 64 KiB; only the bytes it returned are parsed, so each reply
        // is expected to arrive in one read.
        var buffer = new byte[64 * 1024];
        var receive = _socket.ReceiveAsync(buffer, CancellationToken.None);
        // Pump keeps the dispatcher running while the receive waits, with seconds passed on as its
        // limit.
        var result = await TestApp.Pump(receive, seconds);
        return JsonNode.Parse(buffer.AsSpan(0, result.Count))!;
    }

    /// <summary>Messages up to and including the first one of <paramref name="type"/>.</summary>
    public async Task<List<JsonNode>> ReceiveUntil(string type)
    {
        var messages = new List<JsonNode>();
        // Reads at least one message and stops at the first of the wanted type, so that one is
        // always the last in the list.
        do messages.Add(await Receive());
        while ((string?)messages[^1]["type"] != type);
        return messages;
    }

    public async ValueTask DisposeAsync()
    {
        // Close failures are swallowed so that Dispose always runs.
        try { await _socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None); } catch { }
        _socket.Dispose();
    }
}

/// <summary>Plays the CRM server's operator on the gateway stand-in.</summary>
public static class Gateway
{
    /// <summary>
    /// One client is shared by every helper call.
    /// </summary>
    private static readonly HttpClient Http = new();

    public static async Task<string> RegistrationToken()
        => (await (await Http.PostAsync(Servers.Url + "/operator/registration-tokens", null)).Content.ReadFromJsonAsync<JsonNode>())!["token"]!.GetValue<string>();

    public static async Task<(string JobId, string JobToken)> CreateJob(bool push, string reason = "Sözleşme onayı")
    {
        // The job is addressed to the device id in DeviceKeyStore, so the app must already be
        // paired. With push true the gateway delivers the job over the cloud channel; with false a
        // page has to send it.
        using var form = new MultipartFormDataContent
        {
            { new ByteArrayContent(TestPdf.Make()), "file", "belge.pdf" },
            { new StringContent(DeviceKeyStore.TryLoad()!.DeviceId), "deviceId" },
            { new StringContent(reason), "reason" },
            { new StringContent(push ? "true" : "false"), "push" },
        };
        var job = (await (await Http.PostAsync(Servers.Url + "/operator/jobs", form)).Content.ReadFromJsonAsync<JsonNode>())!;
        return (job["jobId"]!.GetValue<string>(), job["jobToken"]!.GetValue<string>());
    }

    public static async Task<JsonNode> Get(string path)
        => (await Http.GetFromJsonAsync<JsonNode>(Servers.Url + path))!;

    public static Task<byte[]> GetBytes(string path) => Http.GetByteArrayAsync(Servers.Url + path);

    public static Task Post(string path, object? body = null)
        => Http.PostAsync(Servers.Url + path, body is null ? null : JsonContent.Create(body));

    public static async Task<(string Doc, string Token)> PutDocument()
    {
        using var form = new MultipartFormDataContent { { new ByteArrayContent(TestPdf.Make()), "file", "belge.pdf" } };
        var doc = (await (await Http.PostAsync(Servers.Url + "/operator/documents", form)).Content.ReadFromJsonAsync<JsonNode>())!;
        return (doc["doc"]!.GetValue<string>(), doc["token"]!.GetValue<string>());
    }

    /// <summary>Pairs the agent with the gateway through the page, approving the prompt, unless it already is.</summary>
    public static async Task EnsurePaired()
    {
        // Returns at once when already paired, so only the first caller goes through the prompt.
        if (GaldaLor.App.App.Crm!.IsPaired) return;
        await using var page = await Page.Open();
        await page.Send("pair", new { apiBase = Servers.Url, registrationToken = await RegistrationToken(), crmName = "Örnek CRM" });
        TestApp.Click((await TestApp.WaitForWindow<PairPromptWindow>()).Button("İzin Ver"));
        await page.ReceiveUntil("paired");
        // Waits until the cloud channel is connected, so jobs created next can reach the device.
        await TestApp.Until(() => GaldaLor.App.App.Crm.CloudState == CloudChannelClient.ConnState.Connected);
    }
}
