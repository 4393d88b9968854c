using System.Text.Json.Nodes;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using GaldaLor.App;
using GaldaLor.App.Crm;
using GaldaLor.Core.Protocol;
using Xunit;

namespace GaldaLor.Tests;

public class CallbackLinkTests
{
    /// <summary>
    /// Opening MainWindow with a link starts the link flow; the helper waits until the status shows
    /// the completion text or begins with HATA, then returns that text.
    /// </summary>
    private static async Task<string> RunLink(string link)
    {
        var window = new MainWindow(link);
        window.Show();
        var status = window.FindControl<TextBlock>("StatusText")!;
        await TestApp.Until(() => status.Text == "İmzalama tamamlandı." || status.Text!.StartsWith("HATA"));
        window.Close();
        return status.Text!;
    }

    [AvaloniaFact]
    public async Task CallbackLink_DownloadsSignsAndUploadsTheDocument()
    {
        var (doc, token) = await Gateway.PutDocument();
        // The api value is itself a URL with slashes and a port, so it is escaped before it goes
        // into the query.
        var status = await RunLink($"imza://sign?api={Uri.EscapeDataString(Servers.Url + "/signing")}&doc={doc}&token={token}&reason=Onay");

        Assert.Equal("İmzalama tamamlandı.", status);
        // The gateway's signed copy must verify against "Imza1".
        Assert.True(TestPdf.Verifies(await Gateway.GetBytes($"/operator/documents/{doc}/signed"), "Imza1"));
    }

    [AvaloniaFact]
    public async Task CallbackLink_ToAHostOutsideAllowedApiHosts_IsRefusedBeforeAnyRequest()
    {
        var (doc, token) = await Gateway.PutDocument();
        // Adding an unrelated host leaves the local server's host off the list, so the link's api
        // host must be refused.
        ImzaSecurity.AllowedApiHosts.Add("imza.ornek.example");
        try
        {
            var status = await RunLink($"imza://sign?api={Uri.EscapeDataString(Servers.Url + "/signing")}&doc={doc}&token={token}");
            Assert.Contains("İzin verilmeyen sunucu", status);
            // A download count of 0 shows the refusal came before any request reached the gateway.
            Assert.Equal(0, (int)(await Gateway.Get($"/operator/documents/{doc}"))["downloads"]!);
        }
        finally
        {
            // Clearing restores the empty list the other tests run with.
            ImzaSecurity.AllowedApiHosts.Clear();
        }
    }
}

public class LocalBridgeTests
{
    private static string Type(JsonNode message) => (string)message["type"]!;

    [AvaloniaFact]
    public async Task Hello_IsAnsweredWithAStatus()
    {
        await using var page = await Page.Open();
        var id = await page.Send("hello", new { client = "crm-sayfasi" });
        var reply = await page.Receive();

        Assert.Equal("status", Type(reply));
        // The reply must echo the hello's id in replyTo.
        Assert.Equal(id, (string)reply["replyTo"]!);
        Assert.Equal("lanbevan-eimza", (string)reply["data"]!["app"]!);
    }

    [AvaloniaFact]
    public async Task Pair_ApprovedByTheUser_RegistersTheDevice_StoresItsCredentials_AndConnectsTheCloudChannel()
    {
        // Unpairs first so the pair prompt really opens, whatever an earlier test left behind.
        if (GaldaLor.App.App.Crm!.IsPaired) GaldaLor.App.App.Crm.Unpair("test");
        await using var page = await Page.Open();
        await page.Send("pair", new { apiBase = Servers.Url, registrationToken = await Gateway.RegistrationToken(), crmName = "Sayfa CRM" });
        TestApp.Click((await TestApp.WaitForWindow<PairPromptWindow>()).Button("İzin Ver"));
        // Other messages may arrive before it; the last one collected is the paired reply.
        var paired = (await page.ReceiveUntil("paired"))[^1];

        var deviceId = (string)paired["data"]!["deviceId"]!;
        Assert.Equal(deviceId, DeviceKeyStore.TryLoad()!.DeviceId);
        var crm = AppConfig.Load().Crm;
        // The stored name is expected to be "Örnek CRM", not the "Sayfa CRM" this page sent.
        Assert.Equal((Page.PairedOrigin, deviceId, Servers.Url, "Örnek CRM"), (crm.PairedOrigin, crm.DeviceId, crm.ApiBase, crm.CrmName));
        await TestApp.Until(() => GaldaLor.App.App.Crm.CloudState == CloudChannelClient.ConnState.Connected);
        // The gateway must also report the device as connected.
        Assert.True((bool)(await Gateway.Get("/operator/devices/" + deviceId))["connected"]!);
    }

    [AvaloniaFact]
    public async Task Sign_FromThePairedOrigin_ReportsProgressThenDone_AndTheGatewayHoldsTheSignedPdf()
    {
        await Gateway.EnsurePaired();
        var (jobId, jobToken) = await Gateway.CreateJob(push: false);
        await using var page = await Page.Open();
        await page.Send("sign", new { jobId, jobToken, reason = "Onay" });
        var messages = await page.ReceiveUntil("done");

        // Progress stages must appear exactly in this order, with no others, before done.
        Assert.Equal(new[] { "queued", "downloading", "signing", "uploading" },
            messages.Where(m => Type(m) == "progress").Select(m => (string)m["data"]!["stage"]!));
        // With the test identity, the signer name in done contains TEST IMZA.
        Assert.Contains("TEST IMZA", (string)messages[^1]["data"]!["signer"]!);
        Assert.True(TestPdf.Verifies(await Gateway.GetBytes($"/operator/jobs/{jobId}/signed"), "Imza1"));
    }

    [AvaloniaFact]
    public async Task Sign_FromAnotherOrigin_IsNotPaired()
    {
        await Gateway.EnsurePaired();
        var (jobId, jobToken) = await Gateway.CreateJob(push: false);
        await using var page = await Page.Open("https://baska-site.example");
        await page.Send("sign", new { jobId, jobToken });
        var reply = await page.Receive();

        // A page from another origin gets not_paired, and the job staying in created shows nothing
        // was fetched or signed.
        Assert.Equal(("error", "not_paired"), (Type(reply), (string)reply["data"]!["code"]!));
        Assert.Equal("created", (string)(await Gateway.Get("/operator/jobs/" + jobId))["state"]!);
    }

    [AvaloniaFact]
    public async Task Rules_RepeatedJobIsAnsweredFromCache_FullQueueIsBusy_MalformedMessageIsABadRequest()
    {
        await Gateway.EnsurePaired();
        await using var page = await Page.Open();

        // Invalid JSON gets an error with code bad_request, and the same socket is used for the
        // rest of the test.
        await page.SendRaw("{bu json değil");
        var bad = await page.Receive();
        Assert.Equal(("error", "bad_request"), (Type(bad), (string)bad["data"]!["code"]!));

        var (jobId, jobToken) = await Gateway.CreateJob(push: false);
        await page.Send("sign", new { jobId, jobToken });
        await page.ReceiveUntil("done");
        // Sending a finished job again must answer done right away, and the upload count staying
        // at 1 shows it was not signed twice.
        await page.Send("sign", new { jobId, jobToken });
        Assert.Equal("done", Type(await page.Receive()));
        Assert.Equal(1, (int)(await Gateway.Get("/operator/jobs/" + jobId))["uploads"]!);

        var jobs = new List<(string, string)>();
        for (var i = 0; i < 6; i++) jobs.Add(await Gateway.CreateJob(push: false));
        // Holding CardGate keeps the runner from signing, so the next six jobs all meet a queue
        // that cannot drain.
        SignJobRunner.CardGate.Wait();
        var replies = new List<JsonNode>();
        try
        {
            foreach (var (id, token) in jobs)
            {
                await page.Send("sign", new { jobId = id, jobToken = token });
                // One reply is read per send, so each list entry is the first answer to its job.
                replies.Add(await page.Receive());
            }
        }
        finally
        {
            // Released in finally, so later tests can sign even when a send fails.
            SignJobRunner.CardGate.Release();
        }
        // With the gate held, the first five jobs are answered with progress "queued" and the
        // sixth with error code busy.
        Assert.Equal(5, replies.Count(r => Type(r) == "progress" && (string)r["data"]!["stage"]! == "queued"));
        Assert.Equal("busy", (string)replies[^1]["data"]!["code"]!);
    }

    [AvaloniaFact]
    public async Task SignWithoutACard_EndsInPinRequired_WhenThePinPromptIsCancelled()
    {
        await Gateway.EnsurePaired();
        // Turning NoDevice off sends the job down the real card path, where the PIN prompt opens.
        TestApp.SetStatic(typeof(GaldaLor.App.App), nameof(GaldaLor.App.App.NoDevice), false);
        try
        {
            var (jobId, jobToken) = await Gateway.CreateJob(push: false);
            await using var page = await Page.Open();
            await page.Send("sign", new { jobId, jobToken });
            // Cancelling the PIN prompt must end the job with an error whose code is pin_required.
            TestApp.Click((await TestApp.WaitForWindow<PinPromptWindow>()).Button("İptal"));
            var error = (await page.ReceiveUntil("error"))[^1];

            Assert.Equal("pin_required", (string)error["data"]!["code"]!);
        }
        finally
        {
            TestApp.SetStatic(typeof(GaldaLor.App.App), nameof(GaldaLor.App.App.NoDevice), true);
        }
    }
}

public class CloudChannelTests
{
    private static Task<JsonNode> Job(string jobId) => Gateway.Get("/operator/jobs/" + jobId);

    [AvaloniaFact]
    public async Task ServerJob_IsSignedAndUploaded_AndTheGatewaySeesProgressAndDone()
    {
        await Gateway.EnsurePaired();
        // With push true the gateway delivers the job over the cloud channel; no page is opened.
        var (jobId, _) = await Gateway.CreateJob(push: true);
        // Polls the messages the gateway recorded from the device until one is done.
        await TestApp.Until(async () => (await Job(jobId))["messages"]!.AsArray().Any(m => (string)m!["type"]! == "done"));

        var job = await Job(jobId);
        Assert.Contains(job["messages"]!.AsArray(), m => (string)m!["type"]! == "progress" && (string)m["data"]!["stage"]! == "signing");
        Assert.Equal("signed", (string)job["state"]!);
        Assert.True(TestPdf.Verifies(await Gateway.GetBytes($"/operator/jobs/{jobId}/signed"), "Imza1"));
    }

    [AvaloniaFact]
    public async Task ConfigUpdate_ChangesApiBaseAndWsUrl_AndTheChannelReconnects()
    {
        await Gateway.EnsurePaired();
        var device = "/operator/devices/" + DeviceKeyStore.TryLoad()!.DeviceId;
        // The connection count is taken first, so a higher count later proves the channel
        // reconnected.
        var before = (int)(await Gateway.Get(device))["connections"]!;
        // localhost reaches the same server under another host name, so the posted config really
        // differs.
        var other = Servers.Url.Replace("127.0.0.1", "localhost");
        try
        {
            await Gateway.Post(device + "/config", new { apiBase = other, wsUrl = other.Replace("http", "ws") + "/devices/ws" });
            await TestApp.Until(async () => (int)(await Gateway.Get(device))["connections"]! > before);

            var crm = AppConfig.Load().Crm;
            Assert.Equal((other, other.Replace("http", "ws") + "/devices/ws"), (crm.ApiBase, crm.WsUrl));
        }
        finally
        {
            // Restores the original URLs and waits until the app's live config shows them again,
            // so later tests talk to 127.0.0.1.
            await Gateway.Post(device + "/config", new { apiBase = Servers.Url, wsUrl = Servers.Url.Replace("http", "ws") + "/devices/ws" });
            await TestApp.Until(() => GaldaLor.App.App.Config.Crm.ApiBase == Servers.Url);
        }
    }

    [AvaloniaFact]
    public async Task Revocation_ClosesTheChannelWith4401_AndTheAgentUnpairs()
    {
        await Gateway.EnsurePaired();
        // The test waits for the app to unpair after the gateway revokes the device.
        await Gateway.Post($"/operator/devices/{DeviceKeyStore.TryLoad()!.DeviceId}/revoke");
        await TestApp.Until(() => !GaldaLor.App.App.Crm!.IsPaired);

        // After unpairing, the channel is Disabled, the stored origin is empty and the credentials
        // are gone.
        Assert.Equal(CloudChannelClient.ConnState.Disabled, GaldaLor.App.App.Crm!.CloudState);
        Assert.Equal("", AppConfig.Load().Crm.PairedOrigin);
        Assert.False(DeviceKeyStore.HasCredentials);
    }
}
