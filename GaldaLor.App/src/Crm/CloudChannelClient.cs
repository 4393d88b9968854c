/*
 * Keeps one outbound WebSocket session to the cloud gateway alive from a background loop, sending
 * the stored device id and key as request headers. RunLoopAsync connects and publishes the socket
 * through _socket so TrySendAsync can use it. It then runs a receive loop and a periodic status
 * heartbeat side by side until the session ends. A drop or failed connect leads to a jittered
 * exponential backoff and a new attempt. A 401/403 handshake or a 4401 close moves to Revoked and
 * ends the loop for good, while missing credentials or a disallowed URL move to Disabled.
 */
using System.Net.WebSockets;
using System.Text;
using GaldaLor.Core.Crm;

namespace GaldaLor.App.Crm;

/// <summary>
/// İmzalama uygulamasının Bulut Ajanı'na (CrmGateway) bağlantısı. Bağlantı ilçe
/// PC'sinden buluta DIŞARI doğru kurulur.
///
/// Cihaz kimliği/anahtarı header'da taşınır. Düşerse en fazla 60 sn arayla üstel
/// gecikmeyle yeniden dener.
/// </summary>
public sealed class CloudChannelClient
{
    /// <summary>
    /// Seconds with no incoming frame after which ReceiveLoopAsync aborts the socket and the loop
    /// reconnects.
    /// </summary>
    private const int WatchdogSeconds = 90;
    /// <summary>
    /// Interval between status envelopes from HeartbeatLoopAsync, counted after the first one sent
    /// right on connect.
    /// </summary>
    private const int HeartbeatSeconds = 60;
    /// <summary>
    /// Upper bound on the backoff before jitter; with jitter applied a wait can reach 75 seconds.
    /// </summary>
    private const int MaxBackoffSeconds = 60;

    public enum ConnState
    {
        /// <summary>
        /// Disabled is the default value, so a fresh client reports Disabled before Start, and
        /// SetState(Disabled) at that point raises no event.
        /// </summary>
        Disabled = 0,
        Connecting,
        Connected,
        /// <summary>Buluta ulaşılamadı, yeniden deneme (60 sn backoff) yapılıyor.</summary>
        Unreachable,
        /// <summary>Cihaz buluttan iptal edildi — yeniden denenmez.</summary>
        Revoked,
    }

    /// <summary>Cihaz iptal edildiğinde sunucunun kullandığı kapanış kodu.</summary>
    private const int DeviceRevokedCloseCode = 4401;

    private readonly CrmChannelManager _manager;
    private readonly CancellationTokenSource _cts = new();
    private readonly SemaphoreSlim _sendLock = new(1, 1); // tek gönderici — eşzamanlı send bozar
    /// <summary>
    /// Non-null only while a session is connected; readers copy it into a local first because the
    /// loop can set it back to null at any moment.
    /// </summary>
    private volatile ClientWebSocket? _socket;
    private volatile ConnState _state;

    public CloudChannelClient(CrmChannelManager manager) => _manager = manager;

    /// <summary>Durum değiştikçe (iş thread'inden) ateşlenir.</summary>
    public event Action<ConnState>? StateChanged;

    public ConnState State => _state;

    /// <summary>
    /// Runs the loop on the thread pool and returns at once; the task is discarded, so its outcome
    /// is seen only through State, StateChanged and the manager log.
    /// </summary>
    public void Start() => _ = Task.Run(RunLoopAsync);

    public void Stop()
    {
        // Cancelling first stops the loop from reconnecting; aborting the socket afterwards breaks
        // a receive or send that is already waiting.
        _cts.Cancel();
        try { _socket?.Abort(); } catch { }
    }

    /// <summary>Cihaz → bulut mesajı gönder. Bağlantı yoksa false (mesaj kuyruğa alınmaz).</summary>
    public async Task<bool> TrySendAsync(WsEnvelope envelope)
    {
        // The socket is read once so the open check and the send use the same instance even if the
        // session ends in between.
        var socket = _socket;
        if (socket == null || socket.State != WebSocketState.Open) return false;
        var bytes = Encoding.UTF8.GetBytes(WsProtocol.Serialize(envelope));
        try
        {
            // Waiting on the lock also observes the shared token, so a send queued behind another
            // ends as false after Stop.
            await _sendLock.WaitAsync(_cts.Token);
            try
            {
                await socket.SendAsync(bytes, WebSocketMessageType.Text, true, _cts.Token);
                return true;
            }
            finally
            {
                _sendLock.Release();
            }
        }
        catch
        {
            return false; // bağlantı koptu
        }
    }

    private async Task RunLoopAsync()
    {
        var attempt = 0;
        while (!_cts.IsCancellationRequested)
        {
            // Credentials and URL are read again on every attempt, so a re-registered key or a
            // changed address takes effect on the next reconnect.
            var creds = DeviceKeyStore.TryLoad();
            var url = App.Config.Crm.WsUrl;
            if (creds == null || !CrmChannelManager.IsAllowedWsUrl(url))
            {
                _manager.Log("bulut kanalı: cihaz kimliği/adres yok, kanal kapalı.");
                SetState(ConnState.Disabled);
                return; // bekleyecek bir şey yok
            }

            // Only the very first attempt shows Connecting; after any failure or drop attempt is
            // non-zero and the state reads Unreachable while retrying.
            SetState(attempt == 0 ? ConnState.Connecting : ConnState.Unreachable);
            // Declared inside the loop body, so each attempt's socket is disposed when that
            // iteration ends, including after continue.
            using var socket = new ClientWebSocket();
            socket.Options.SetRequestHeader("X-Device-Id", creds.DeviceId);
            socket.Options.SetRequestHeader("X-Device-Key", creds.DeviceKey);
            socket.Options.KeepAliveInterval = TimeSpan.FromSeconds(30); // taşıma düzeyinde PING → NAT boşta zaman aşımı
            socket.Options.CollectHttpResponseDetails = true;            // reddedilen el sıkışmada HttpStatusCode okunabilsin
            try
            {
                await socket.ConnectAsync(new Uri(url), _cts.Token);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (Exception ex)
            {
                // 401/403: sabit sunucu reddi — tekrar denemek anlamsız.
                if (socket.HttpStatusCode == System.Net.HttpStatusCode.Unauthorized
                    || socket.HttpStatusCode == System.Net.HttpStatusCode.Forbidden)
                {
                    OnRevoked("el sıkışma reddedildi");
                    break;
                }
                // attempt counts consecutive failures and drives the backoff: the first failure
                // waits about 1 s, the fourth about 8 s.
                _manager.Log($"bulut bağlantısı kurulamadı (deneme {++attempt}): {ex.Message}");
                if (!await BackoffAsync(attempt)) break;
                continue;
            }

            // Published only after ConnectAsync succeeds, so TrySendAsync never writes to a socket
            // that is still handshaking.
            _socket = socket;
            SetState(ConnState.Connected);
            _manager.Log("bulut kanalı bağlandı: " + url);
            attempt = 0; // bağlantı kurulduysa bir sonraki koptuğunda üstel gecikme baştan

            // Linked to the client token so the heartbeat stops both on Stop and when this one
            // session ends.
            using var sessionCts = CancellationTokenSource.CreateLinkedTokenSource(_cts.Token);
            var heartbeat = HeartbeatLoopAsync(sessionCts.Token);
            bool revoked;
            try
            {
                await TrySendAsync(_manager.BuildStatusEnvelope(true, null)); // ilk nabız
                revoked = await ReceiveLoopAsync(socket);
            }
            finally
            {
                // Cleared first so no new send picks up the dead socket; the heartbeat is then
                // cancelled and awaited so it cannot outlive the session.
                _socket = null;
                sessionCts.Cancel();
                try { await heartbeat; } catch { }
            }

            if (revoked)
            {
                OnRevoked($"sunucu bağlantıyı {DeviceRevokedCloseCode} ile kapattı");
                break;
            }
            // A Stop during the session ends the loop without any backoff wait.
            if (_cts.IsCancellationRequested) break;

            _manager.Log("bulut kanalı koptu, yeniden bağlanılacak.");
            SetState(ConnState.Connecting);
            // Pre-incrementing makes the first wait after a dropped session about 1 second.
            if (!await BackoffAsync(++attempt)) break;
        }
    }

    /// <returns>true: sunucu cihazın iptal edildiğini bildirdi (close 4401).</returns>
    private async Task<bool> ReceiveLoopAsync(ClientWebSocket socket)
    {
        // Each message is rebuilt from one or more frames in ms, which is reset before every
        // message and capped at WsProtocol.MaxMessageBytes.
        var buffer = new byte[8192];
        using var ms = new MemoryStream();
        while (socket.State == WebSocketState.Open && !_cts.IsCancellationRequested)
        {
            ms.SetLength(0);
            string text;
            try
            {
                while (true)
                {
                    WebSocketReceiveResult result;
                    try
                    {
                        // Sunucudan bu süre boyunca hiç mesaj gelmezse bağlantı ölü sayılır.
                        using var deadlineCts = CancellationTokenSource.CreateLinkedTokenSource(_cts.Token);
                        // The deadline is renewed for every receive call, so the link dies only
                        // after 90 seconds without any frame, not after 90 seconds in total.
                        deadlineCts.CancelAfter(TimeSpan.FromSeconds(WatchdogSeconds));
                        result = await socket.ReceiveAsync(buffer, deadlineCts.Token);
                    }
                    catch (OperationCanceledException) when (!_cts.IsCancellationRequested)
                    {
                        // The when filter separates the watchdog timeout from Stop: only a timeout
                        // is logged here and aborts the socket.
                        _manager.Log($"bulut kanalı: {WatchdogSeconds} sn'dir mesaj yok, bağlantı ölü sayıldı.");
                        socket.Abort();
                        return false;
                    }
                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        // Only close status 4401 counts as revocation; any other close is an
                        // ordinary drop that leads to reconnecting.
                        var code = (int?)socket.CloseStatus;
                        return code == DeviceRevokedCloseCode;
                    }
                    if (result.MessageType != WebSocketMessageType.Text)
                    {
                        // A binary frame aborts the session, and the outer loop then reconnects.
                        socket.Abort();
                        return false;
                    }
                    ms.Write(buffer, 0, result.Count);
                    // Checked after every frame, so an oversized message is dropped before it is
                    // fully buffered.
                    if (ms.Length > WsProtocol.MaxMessageBytes)
                    {
                        socket.Abort();
                        return false;
                    }
                    if (result.EndOfMessage) break;
                }

                text = Encoding.UTF8.GetString(ms.ToArray());
            }
            catch (OperationCanceledException) { return false; }
            catch (WebSocketException ex) { _manager.Log("bulut kanalı koptu: " + ex.Message); return false; }

            // A message that fails to parse gets a BadRequest error reply and reading continues;
            // it does not end the session.
            WsEnvelope? envelope = WsProtocol.TryParse(text, out var parseError);
            if (envelope == null)
            {
                await TrySendAsync(WsProtocol.Create(WsTypes.Error, new ErrorData(null, WsErrorCodes.BadRequest,
                    "Mesaj çözümlenemedi: " + parseError)));
                continue;
            }

            // Messages are handled one at a time, so the next receive waits for this handler; its
            // exceptions are logged and swallowed so one bad message cannot end the loop.
            try { await _manager.HandleCloudMessageAsync(envelope); }
            catch (Exception ex) { _manager.Log($"bulut mesajı işlenemedi ({envelope.Type}): {ex}"); }
        }
        // Reached when the socket leaves the Open state or Stop is requested.
        return false;
    }

    private async Task HeartbeatLoopAsync(CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested)
            {
                await Task.Delay(TimeSpan.FromSeconds(HeartbeatSeconds), ct);
                await TrySendAsync(_manager.BuildStatusEnvelope(true, null));
            }
        }
        catch (OperationCanceledException) { }
    }

    /// <summary>Üstel gecikme, üst sınır 60 sn + jitter. false: istek iptal edildi.</summary>
    private async Task<bool> BackoffAsync(int attempt)
    {
        // Example: attempt 3 gives 2^2 = 4 s, which jitter scales to 3.0–5.0 s; from attempt 7 the
        // 64 s or more is capped to 60, giving 45–75 s after jitter. Math.Min(attempt, 8) keeps
        // the exponent bounded.
        var seconds = Math.Min(MaxBackoffSeconds, Math.Pow(2, Math.Min(attempt, 8) - 1));
        seconds *= 0.75 + (Random.Shared.NextDouble() * 0.5);
        _manager.Log($"bulut kanalı: {seconds:F1} sn sonra yeniden denenecek.");
        try
        {
            // Returns false on Stop so the caller breaks out instead of retrying.
            await Task.Delay(TimeSpan.FromSeconds(seconds), _cts.Token);
            return true;
        }
        catch (OperationCanceledException) { return false; }
    }

    private void OnRevoked(string logDetail)
    {
        _manager.Log("bulut kanalı: cihaz iptal edilmiş — " + logDetail);
        SetState(ConnState.Revoked);
        // The manager is told only after the state is already Revoked, so its handlers see the
        // final state.
        _manager.OnDeviceRevokedFromCloud();
    }

    private void SetState(ConnState state)
    {
        // Repeated states raise no event; subscriber exceptions are swallowed so a faulty handler
        // cannot stop the connection loop.
        if (_state == state) return;
        _state = state;
        try { StateChanged?.Invoke(state); } catch { }
    }
}
