/*
 * Connects a local bridge server and a cloud channel client to one signing job runner and keeps
 * the pairing state in App.Config.Crm plus DeviceKeyStore. Start builds the manager, attaches it
 * to the tray and starts the bridge, and it opens the cloud channel only when pairing data and
 * stored credentials both exist. Messages from either channel are routed by type: sign jobs are
 * queued with a callback that sends each result back toward its source, pair runs a confirm,
 * register and save sequence, and configUpdate is honored only from the cloud. Unpair wipes both
 * stores and runs on revocation from the runner or the cloud. SignJobRunner.CardGate is shared
 * with the runner so card probes and PIN checks never overlap a job's card use.
 */
using System.Text.Json;
using GaldaLor.Core.Crm;
using GaldaLor.Core.Signing;
using GaldaLor.Platform;

namespace GaldaLor.App.Crm;

/// <summary>
/// CRM eklentisi entegrasyonunun (yerel yansıma + bulut kanalı) çalışma zamanı yönetimi.
/// Tray ile aynı yaşam döngüsünü paylaşır: Start → çalışırken yaşar → Dispose.
/// </summary>
public sealed class CrmChannelManager : IDisposable
{
    /// <summary>
    /// Receives the manager through AttachCrm and shows every user-facing balloon notification
    /// raised here.
    /// </summary>
    private readonly TrayHost _tray;
    private readonly SignJobRunner _runner;
    /// <summary>
    /// Taken with a zero timeout in HandlePairAsync, so a second concurrent pair request fails at
    /// once with Busy instead of queuing behind the first.
    /// </summary>
    private readonly SemaphoreSlim _pairLock = new(1, 1);
    /// <summary>
    /// Static, so appends to the shared log file are serialized across all instances and threads.
    /// </summary>
    private static readonly object LogSync = new();

    /// <summary>
    /// Holds whatever LocalBridgeServer.TryStart returned, which may be null; Dispose releases it.
    /// </summary>
    private LocalBridgeServer? _bridge;
    /// <summary>
    /// Replaced by StartCloud and nulled by StopCloud, so readers copy it to a local before
    /// checking its state.
    /// </summary>
    private CloudChannelClient? _cloud;
    /// <summary>
    /// Last card state reported through NotifyCardPresence; while null, BuildStatusEnvelope probes
    /// the card itself.
    /// </summary>
    private bool? _cardPresent;

    /// <summary>
    /// Shown to the user whether revocation is reported by the runner's event or by the cloud
    /// client.
    /// </summary>
    internal const string RevokedMessage = "Sunucu bu bilgisayarın imza bağlantısını kaldırdı. Yeniden bağlamak için web sayfasını kullanın.";

    public event Action? PairingChanged;
    public event Action<CloudChannelClient.ConnState>? CloudStateChanged;
    public event Action<JobUpdate>? JobUpdated;

    public string CrmName => App.Config.Crm.CrmName;
    /// <summary>
    /// Requires both the config flag and a stored device secret, so clearing either one makes the
    /// manager report unpaired.
    /// </summary>
    public bool IsPaired => App.Config.Crm.IsPaired && DeviceKeyStore.HasCredentials;
    /// <summary>
    /// Reports Disabled whenever no client exists, for example before pairing or after Unpair.
    /// </summary>
    public CloudChannelClient.ConnState CloudState => _cloud?.State ?? CloudChannelClient.ConnState.Disabled;

    private CrmChannelManager(TrayHost tray)
    {
        _tray = tray;
        // The runner writes its log lines through this manager's Log, so they land in the same
        // file.
        _runner = new SignJobRunner(Log);
        // A revocation seen while running a job clears the pairing just as a cloud revocation
        // does.
        _runner.DeviceRevoked += () => Unpair(RevokedMessage);
    }

    public static CrmChannelManager Start(TrayHost tray)
    {
        var manager = new CrmChannelManager(tray);
        // The tray is attached before the bridge starts, so the tray already holds the manager by
        // the time any local client can connect.
        tray.AttachCrm(manager);
        // The bridge may fail to start and leave this null; the manager still runs with the cloud
        // channel alone.
        manager._bridge = LocalBridgeServer.TryStart(manager);
        if (manager.IsPaired)
        {
            manager.StartCloud();
        }

        return manager;
    }

    // ---------- Yerel yansıma mesajları (istemci → ajan) ----------

    /// <summary>
    /// Yerel yansımadan gelen tek bir mesajı ilgili akışa yönlendirir: hello durum bilgisi döndürür,
    /// pair eşleşme akışını başlatır, sign imza işini kuyruğa alır. Ayar güncellemesi bu kanaldan kabul edilmez.
    /// </summary>
    internal async Task<WsEnvelope?> HandleLocalMessageAsync(string? origin, WsEnvelope msg, Func<WsEnvelope, Task> push)
    {
        // Only newer protocol versions are rejected; equal or older versions are processed.
        if (msg.Version > WsProtocol.Version)
        {
            return ErrorReply(msg, WsErrorCodes.UnsupportedVersion, $"Desteklenmeyen protokol sürümü: {msg.Version}");
        }

        // Eşleşme sorgusu ve eşleşme isteği eşleşme dışı da gelebilir; sign yalnız eşleşilmiş
        // kökenden (origin) gelen istemci için kabul edilir.
        var paired = IsPaired && origin is not null
                     && string.Equals(origin, App.Config.Crm.PairedOrigin, StringComparison.OrdinalIgnoreCase);

        switch (msg.Type)
        {
            case WsTypes.Hello:
                // An unpaired or unknown origin gets the short status with Paired false, so card,
                // PIN and connection details reach only the paired origin.
                return BuildStatusEnvelope(full: paired, replyTo: msg.Id);

            case WsTypes.Pair:
                // Pairing needs the origin because it becomes PairedOrigin, which later gates sign
                // requests.
                if (origin is null)
                {
                    return ErrorReply(msg, WsErrorCodes.BadRequest, "Bu bağlantı üzerinden eşleşme yapılamaz (kaynak site bilgisi yok).");
                }
                return await HandlePairAsync(origin, msg);

            case WsTypes.Sign:
                if (!paired)
                {
                    return ErrorReply(msg, WsErrorCodes.NotPaired, "Bu site bu bilgisayarla eşleşmiş değil.");
                }
                // Browser jobs pass 0 and server jobs 60 as the PIN prompt timeout. On a
                // successful enqueue this returns null, so no immediate reply is sent and results
                // arrive later through push.
                return EnqueueSign(msg, pinPromptTimeoutSeconds: 0, emit: async envelope =>
                {
                    await push(envelope);
                    // Sitede sekme kapatılsa bile iş sonucu sunucuya da bildirilsin.
                    var cloud = _cloud;
                    // The result is copied to the server only while the cloud client is connected;
                    // otherwise the server does not get it.
                    if (cloud is { State: CloudChannelClient.ConnState.Connected })
                    {
                        await cloud.TrySendAsync(envelope);
                    }
                }, source: "tarayıcı");

            case WsTypes.ConfigUpdate:
                return ErrorReply(msg, WsErrorCodes.Unauthorized, "Ayar güncellemesi yalnız sunucu bağlantısından kabul edilir.");

            default:
                return ErrorReply(msg, WsErrorCodes.BadRequest, $"Bilinmeyen mesaj tipi: {msg.Type}");
        }
    }

    // ---------- Bulut kanali mesajları (sunucu → ajan) ----------

    /// <summary>
    /// Bulut kanalından gelen sunucu mesajlarını işler: <c>sign</c> imza işini kuyruğa alır,
    /// <c>configUpdate</c> ayarları uygular, <c>error</c> günlüğe yazılır, <c>status</c> yok sayılır.
    /// </summary>
    internal Task HandleCloudMessageAsync(WsEnvelope msg)
    {
        if (msg.Version > WsProtocol.Version)
        {
            // Version errors from the cloud are answered over the cloud channel itself, since
            // there is no caller to return a reply to.
            return SendCloudAsync(ErrorReply(msg, WsErrorCodes.UnsupportedVersion, $"Desteklenmeyen protokol sürümü: {msg.Version}"));
        }

        switch (msg.Type)
        {
            case WsTypes.Sign:
            {
                // Server jobs report to the cloud first and then raise a tray balloon for Done or
                // Error; Progress envelopes are only sent.
                var enqueueError = EnqueueSign(msg, pinPromptTimeoutSeconds: 60, source: "sunucu", emit: async envelope =>
                {
                    await SendCloudAsync(envelope);
                    // Kullanıcı sunucudan imza istedi; sonucu balonla da bildir.
                    if (envelope.Type == WsTypes.Done)
                    {
                        _tray.Notify($"Sunucu isteğiyle belge imzalandı ({envelope.DataAs<DoneData>()?.Signer}).");
                    }
                    else if (envelope.Type == WsTypes.Error)
                    {
                        _tray.Notify($"Sunucudan gelen imza işi başarısız: {envelope.DataAs<ErrorData>()?.Message}");
                    }
                });
                // EnqueueSign only queues the job, so this returns at once. Only validation or
                // queue rejections are answered immediately.
                return enqueueError is not null ? SendCloudAsync(enqueueError) : Task.CompletedTask;
            }

            case WsTypes.ConfigUpdate:
                return HandleConfigUpdateAsync(msg);

            case WsTypes.Error:
                // Server error messages are logged and never answered.
                Log($"sunucudan hata mesajı: {msg.DataAs<ErrorData>()?.Message}");
                return Task.CompletedTask;

            case WsTypes.Status:
                return Task.CompletedTask;

            default:
                return SendCloudAsync(ErrorReply(msg, WsErrorCodes.BadRequest, $"Bilinmeyen mesaj tipi: {msg.Type}"));
        }
    }

    /// <summary>
    /// Validates the request, takes the pair lock, asks the user when needed and registers with the
    /// server. It replaces the stored pairing only after all of these succeed, so any failure
    /// leaves the previous pairing in place.
    /// </summary>
    private async Task<WsEnvelope> HandlePairAsync(string origin, WsEnvelope msg)
    {
        var data = msg.DataAs<PairData>();
        if (data is null || string.IsNullOrWhiteSpace(data.ApiBase) || string.IsNullOrWhiteSpace(data.RegistrationToken))
        {
            return ErrorReply(msg, WsErrorCodes.BadRequest, "pair mesajında apiBase/registrationToken eksik.");
        }

        // apiBase must be https, or plain http only on a loopback host.
        if (!IsAllowedApiBase(data.ApiBase))
        {
            return ErrorReply(msg, WsErrorCodes.BadRequest, "apiBase geçersiz (http/https).");
        }

        // Birden fazla tarayıcı penceresi aynı anda pair gönderse de tek eşleşme akışı çalışsın.
        if (!await _pairLock.WaitAsync(0))
        {
            return ErrorReply(msg, WsErrorCodes.Busy, "Başka bir eşleşme isteği sürüyor.");
        }

        try
        {
            var config = App.Config.Crm;
            // The prompt is skipped only when re-pairing from the origin that is already paired.
            // For example, paired with A, a request from A proceeds silently, while one from B
            // prompts and shows A's host as the pairing being replaced.
            var needConfirm = !(IsPaired && string.Equals(origin, config.PairedOrigin, StringComparison.OrdinalIgnoreCase));
            if (needConfirm)
            {
                var hostLabel = string.IsNullOrWhiteSpace(data.CrmName) ? OriginHost(origin) : $"{data.CrmName} ({OriginHost(origin)})";
                var oldLabel = IsPaired ? OriginHost(config.PairedOrigin) : null;
                // timedOut separates an unanswered prompt (PairTimeout) from an explicit refusal
                // (PairRejected).
                var (confirmed, timedOut) = await App.Prompts.AskPairAsync(hostLabel, oldLabel);
                if (!confirmed)
                {
                    Log($"eşleşme onaylanmadı ({origin}): {(timedOut ? "zaman aşımı" : "reddedildi")}");
                    return timedOut
                        ? ErrorReply(msg, WsErrorCodes.PairTimeout, "Onay penceresi yanıtlanmadı.")
                        : ErrorReply(msg, WsErrorCodes.PairRejected, "Kullanıcı eşleşmeyi reddetti.");
                }
            }

            // Kayıt isteği boyunca yeni/eski eşleşmeye dokunmuyoruz; önce sunucunun kimlik/anahtarı kabul etmesini bekle.
            CrmApiClient.RegisterResult reg;
            try
            {
                // The device is registered under machine and user name plus the app version; any
                // exception here becomes PairFailed with the old pairing untouched.
                using var api = new CrmApiClient();
                reg = await api.RegisterAsync(data.ApiBase, data.RegistrationToken, $"{Environment.MachineName}\\{Environment.UserName}", AppVersion());
            }
            catch (Exception ex)
            {
                Log($"cihaz kaydı başarısız ({data.ApiBase}): {ex.Message}");
                return ErrorReply(msg, WsErrorCodes.PairFailed, $"Cihaz kaydı yapılamadı: {ex.Message}");
            }

            // Sunucunun bildirdiği ws adresi apiBase'in şemasıyla hizalanır.
            var alignedWs = AlignWsUrl(reg.WsUrl, data.ApiBase);
            // Null means the server's ws address was not ws/wss or apiBase could not be parsed.
            if (alignedWs is null)
            {
                return ErrorReply(msg, WsErrorCodes.PairFailed, "Sunucunun bildirdiği bağlantı adresi geçersiz.");
            }

            // The old cloud client is stopped before its credentials and config are overwritten,
            // and restarted only after both are saved.
            StopCloud();
            DeviceKeyStore.Save(new DeviceKeyStore.Credentials(reg.DeviceId, reg.DeviceKey));
            // Trailing slashes are removed, so an apiBase ending in "/api/" is stored ending in
            // "/api".
            config.ApiBase = data.ApiBase.TrimEnd('/');
            config.WsUrl = alignedWs;
            config.DeviceId = reg.DeviceId;
            config.PairedOrigin = origin;
            // The server-reported name wins, then the name sent in the request, then an empty
            // string.
            config.CrmName = reg.CrmName ?? data.CrmName ?? "";
            AppConfig.SaveCrmSection(config);
            StartCloud();

            var label = string.IsNullOrWhiteSpace(config.CrmName) ? OriginHost(origin) : config.CrmName;
            _tray.Notify($"Sunucu bağlantısı kuruldu: {label}");
            PairingChanged?.Invoke();
            Log($"eşleşme tamam: {origin} → {config.ApiBase} (cihaz {reg.DeviceId})");
            // PIN kaydı yanıtın gönderilmesini geciktirmemeli: istemci "paired" cevabını
            // beklerken PIN balonu açık kalırsa gereksiz bir timeout yaşanır.
            _ = Task.Run(CollectPinAfterPairingAsync);
            // The reply carries the original message id so the browser can match it; a blank CRM
            // name is sent as null.
            return WsProtocol.Create(WsTypes.Paired, new PairedData(reg.DeviceId, string.IsNullOrWhiteSpace(config.CrmName) ? null : config.CrmName), msg.Id);
        }
        finally
        {
            // The release in finally covers every return after the lock was acquired, including
            // denied prompts and registration failures.
            _pairLock.Release();
        }
    }

    /// <summary>
    /// Sunucudan bulut kanalıyla gelen <c>configUpdate</c> mesajını uygular: apiBase ve wsUrl
    /// doğrulanıp kaydedilir, güncel durum sunucuya bildirilir.
    /// </summary>
    private async Task HandleConfigUpdateAsync(WsEnvelope msg)
    {
        // Both apiBase and wsUrl are optional; null fields keep their stored values.
        var data = msg.DataAs<ConfigUpdateData>();
        if (data is null)
        {
            await SendCloudAsync(ErrorReply(msg, WsErrorCodes.BadRequest, "configUpdate yükü boş."));
            return;
        }

        if (data.ApiBase is not null && !IsAllowedApiBase(data.ApiBase))
        {
            await SendCloudAsync(ErrorReply(msg, WsErrorCodes.BadRequest, "apiBase geçersiz (http/https)."));
            return;
        }

        var config = App.Config.Crm;
        var effectiveApiBase = data.ApiBase ?? config.ApiBase;
        string? resolvedWs = null;
        if (data.WsUrl is not null)
        {
            resolvedWs = AlignWsUrl(data.WsUrl, effectiveApiBase);
            if (resolvedWs is null)
            {
                await SendCloudAsync(ErrorReply(msg, WsErrorCodes.BadRequest, "wsUrl geçersiz."));
                return;
            }
        }

        // Computed before config.WsUrl is overwritten and compared case-insensitively; a change to
        // apiBase alone never restarts the channel.
        var wsChanged = resolvedWs is not null && !string.Equals(resolvedWs, config.WsUrl, StringComparison.OrdinalIgnoreCase);

        if (data.ApiBase is not null)
        {
            config.ApiBase = data.ApiBase.TrimEnd('/');
        }

        if (resolvedWs is not null)
        {
            config.WsUrl = resolvedWs;
        }

        AppConfig.SaveCrmSection(config);
        Log($"ayar güncellendi: apiBase={config.ApiBase} wsUrl={config.WsUrl}");

        // The status reply goes out over the current connection before any restart replaces it.
        await SendCloudAsync(BuildStatusEnvelope(full: true, replyTo: msg.Id));

        if (wsChanged)
        {
            // Yeni sunucu adresine bağlanmak için bulut kanalı yeniden başlatılır.
            StartCloud();
        }
    }

    /// <summary>
    /// Sunucu cihazın bağlantısını kaldırdığında çağrılır; yerel eşleşme temizlenir.
    /// </summary>
    internal void OnDeviceRevokedFromCloud()
    {
        // Same outcome as the runner's DeviceRevoked event.
        Unpair(RevokedMessage);
    }

    // ---------- Eşleşme / imza işi yardımcıları ----------

    public void Unpair(string userMessage)
    {
        // The cloud client is stopped first, then the secret and every pairing field are cleared
        // and saved before listeners are told.
        StopCloud();
        DeviceKeyStore.Clear();
        var config = App.Config.Crm;
        config.ApiBase = "";
        config.WsUrl = "";
        config.DeviceId = "";
        config.PairedOrigin = "";
        config.CrmName = "";
        AppConfig.SaveCrmSection(config);
        _tray.Notify(userMessage);
        PairingChanged?.Invoke();
        Log("eşleşme kaldırıldı");
    }

    /// <summary>
    /// Returns an error envelope for the caller to send, or null once the job is queued.
    /// </summary>
    private WsEnvelope? EnqueueSign(WsEnvelope msg, int? pinPromptTimeoutSeconds, Func<WsEnvelope, Task> emit, string source)
    {
        var data = msg.DataAs<SignData>();
        if (data is null || string.IsNullOrWhiteSpace(data.JobId) || string.IsNullOrWhiteSpace(data.JobToken))
        {
            return ErrorReply(msg, WsErrorCodes.BadRequest, "sign mesajında jobId/jobToken eksik.");
        }

        // Wraps the source's callback so every envelope the runner produces raises JobUpdated
        // before it is delivered.
        Func<WsEnvelope, Task> deliver = async env =>
        {
            RaiseJobUpdate(source, env);
            await emit(env);
        };
        var job = new SignJobRunner.Job(msg.Id, data, pinPromptTimeoutSeconds, deliver);
        // The runner's rejection code becomes the error code, and data.JobId is attached so the
        // client can match the failure to its job.
        if (!_runner.TryEnqueue(job, out var rejection))
        {
            var errEnv = ErrorReply(msg, rejection!, "İmza kuyruğu dolu; kısa süre sonra yeniden deneyin.", data.JobId);
            // Local listeners see the rejection too, even though it never passes through the
            // runner.
            RaiseJobUpdate(source, errEnv);
            return errEnv;
        }
        return null;
    }

    /// <summary>
    /// Maps Progress, Done and Error envelopes to JobUpdate and ignores other types. Exceptions
    /// from parsing or from handlers are swallowed so that deliver still goes on to call emit.
    /// </summary>
    private void RaiseJobUpdate(string source, WsEnvelope env)
    {
        try
        {
            switch (env.Type)
            {
                case WsTypes.Progress:
                    JobUpdated?.Invoke(new JobUpdate(source, env.DataAs<ProgressData>()?.JobId, WsTypes.Progress, env.DataAs<ProgressData>()?.Stage, null, null));
                    break;
                case WsTypes.Done:
                    var done = env.DataAs<DoneData>();
                    JobUpdated?.Invoke(new JobUpdate(source, done?.JobId, WsTypes.Done, null, done?.Signer, null));
                    break;
                case WsTypes.Error:
                    var err = env.DataAs<ErrorData>();
                    JobUpdated?.Invoke(new JobUpdate(source, err?.JobId, WsTypes.Error, null, null, err?.Message));
                    break;
            }
        }
        catch
        {
        }
    }

    internal WsEnvelope BuildStatusEnvelope(bool full, string? replyTo)
    {
        StatusData data;
        if (!full)
        {
            // The short form exposes only app name, version and Paired false.
            data = new StatusData(App: "lanbevan-eimza", Version: AppVersion(), Paired: false);
        }
        else
        {
            var cardPresent = _cardPresent;
            // A cached card state is used as is. Otherwise the card is probed only if the gate is
            // free right now; while a job holds the card, CardPresent stays null rather than
            // blocking.
            if (cardPresent is null && SignJobRunner.CardGate.Wait(0))
            {
                try
                {
                    // Any identity counts as present. The probe result is not written back to
                    // _cardPresent, so later status calls probe again.
                    cardPresent = Pkcs11TokenService.GetIdentities().Any();
                }
                catch
                {
                    // Kart okunamazsa durum bilinmiyor (null) olarak kalır.
                }
                finally
                {
                    SignJobRunner.CardGate.Release();
                }
            }

            // A blank CRM name is sent as null.
            var crmName = App.Config.Crm.CrmName;
            data = new StatusData(
                App: "lanbevan-eimza",
                Version: AppVersion(),
                Paired: IsPaired,
                CrmName: string.IsNullOrWhiteSpace(crmName) ? null : crmName,
                CardPresent: cardPresent,
                PinStored: PinStore.HasPin,
                ConnState: ConnStateText(CloudState));
        }

        return WsProtocol.Create(WsTypes.Status, data, replyTo);
    }

    /// <summary>
    /// Son gözlenen kart takılı/çıkarılmış durumunu saklar; eşleşmiş ve bağlıysa güncel
    /// durumu sunucuya gönderir.
    /// </summary>
    public void NotifyCardPresence(bool present)
    {
        // The state is cached even when unpaired; it is pushed, fire-and-forget, only when paired
        // and connected.
        _cardPresent = present;
        if (IsPaired && CloudState == CloudChannelClient.ConnState.Connected)
        {
            _ = SendCloudAsync(BuildStatusEnvelope(full: true, replyTo: null));
        }
    }

    private void StartCloud()
    {
        // Any existing client is stopped first, so calling this while connected restarts the
        // channel.
        StopCloud();
        var client = new CloudChannelClient(this);
        client.StateChanged += s => CloudStateChanged?.Invoke(s);
        // Assigned before Start, so CloudState and SendCloudAsync already see the new client while
        // it is starting.
        _cloud = client;
        client.Start();
    }

    private void StopCloud()
    {
        _cloud?.Stop();
        _cloud = null;
    }

    /// <summary>
    /// With no client, the envelope is dropped and a completed task is returned.
    /// </summary>
    private Task SendCloudAsync(WsEnvelope envelope) => _cloud?.TrySendAsync(envelope) ?? Task.CompletedTask;

    /// <summary>
    /// Runs on a background task after pairing. It skips if a PIN is stored, waits up to 30 seconds
    /// for the card, and checks the first identity found. The outer catch logs anything unexpected,
    /// because nothing awaits this task.
    /// </summary>
    private async Task CollectPinAfterPairingAsync()
    {
        try
        {
            if (PinStore.HasPin)
            {
                return;
            }

            Pkcs11SigningIdentity? identity = null;
            // If the gate is not free within 30 seconds, identity stays null and the PIN step is
            // skipped.
            if (SignJobRunner.CardGate.Wait(TimeSpan.FromSeconds(30)))
            {
                try
                {
                    identity = Pkcs11TokenService.GetIdentities().FirstOrDefault();
                }
                finally
                {
                    SignJobRunner.CardGate.Release();
                }
            }

            if (identity is null)
            {
                Log("eşleşme sonrası PIN kaydı: kart görünmüyor, atlandı (ilk imzada sorulur).");
                return;
            }

            var description = "Sunucudan gelen belgelerin siz başında olmadan da imzalanabilmesi için kart PIN'inizi kaydedin.";
            // Allows at most two tries. A wrong PIN on try 1 swaps in the warning text and loops.
            // A wrong PIN on try 2 fails the when-filter, falls to the next catch, shows the error
            // and stops.
            for (var attempt = 1; attempt <= 2; attempt++)
            {
                var entry = await App.Prompts.AskPinAsync(identity.DisplayName, description, "Doğrula ve Kaydet", 0);
                if (entry is null)
                {
                    Log("eşleşme sonrası PIN kaydı: kullanıcı vazgeçti.");
                    return;
                }

                try
                {
                    // The verification waits for the gate with no timeout, holding the card only
                    // for the single VerifyPin call.
                    SignJobRunner.CardGate.Wait();
                    try
                    {
                        identity.VerifyPin(entry.Pin);
                    }
                    finally
                    {
                        SignJobRunner.CardGate.Release();
                    }
                }
                catch (SmartCardPinException ex) when (ex.Incorrect && attempt == 1)
                {
                    description = "PIN yanlış. Dikkat: üst üste yanlış girişler kartı kilitler.";
                    continue;
                }
                catch (SmartCardPinException ex)
                {
                    _tray.Notify($"PIN kaydedilemedi: {ex.Message}");
                    return;
                }
                catch (Exception ex)
                {
                    Log($"eşleşme sonrası PIN doğrulama hatası: {ex.Message}");
                    _tray.Notify("PIN doğrulanamadı; ilk imza sırasında yeniden sorulacak.");
                    return;
                }

                // The PIN is saved only if the user ticked Remember; otherwise it was only
                // verified.
                if (entry.Remember)
                {
                    PinStore.Save(entry.Pin);
                    _tray.Notify("Kart PIN'i doğrulandı ve bu bilgisayarda şifreli kaydedildi. Sunucudan gelen belgeler artık otomatik imzalanır.");
                }
                else
                {
                    _tray.Notify("PIN doğrulandı ancak kaydedilmedi; sunucudan gelen belgeler PIN kaydı olmadan imzalanamaz.");
                }
                return;
            }
        }
        catch (Exception ex)
        {
            Log($"eşleşme sonrası PIN akışı hatası: {ex}");
        }
    }

    /// <summary>
    /// The reply reuses the request's id for correlation; jobId is set only for job-level errors.
    /// </summary>
    private static WsEnvelope ErrorReply(WsEnvelope msg, string code, string message, string? jobId = null)
        => WsProtocol.Create(WsTypes.Error, new ErrorData(jobId, code, message), msg.Id);

    /// <summary>
    /// An origin that parses as an absolute URI yields just its host; anything else is returned
    /// unchanged.
    /// </summary>
    private static string OriginHost(string origin) => Uri.TryCreate(origin, UriKind.Absolute, out var u) ? u.Host : origin;

    /// <summary>
    /// Uses the first three version components, or "0.0.0" if the assembly has no version.
    /// </summary>
    private static string AppVersion() =>
        typeof(App).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";

    /// <summary>
    /// Any state not listed, including Disabled, maps to "disabled".
    /// </summary>
    private static string ConnStateText(CloudChannelClient.ConnState state) => state switch
    {
        CloudChannelClient.ConnState.Connected => "connected",
        CloudChannelClient.ConnState.Connecting => "connecting",
        CloudChannelClient.ConnState.Unreachable => "unreachable",
        CloudChannelClient.ConnState.Revoked => "revoked",
        _ => "disabled",
    };

    /// <summary>
    /// True for https with any host, or http whose host is loopback; relative, unparseable or
    /// other-scheme URLs give false.
    /// </summary>
    internal static bool IsAllowedApiBase(string? url) =>
        Uri.TryCreate(url, UriKind.Absolute, out var uri)
        && (uri.Scheme == Uri.UriSchemeHttps
            || (uri.Scheme == Uri.UriSchemeHttp && uri.IsLoopback));

    /// <summary>
    /// Accepts only absolute ws or wss URLs, without looking at the host.
    /// </summary>
    internal static bool IsAllowedWsUrl(string? url) =>
        Uri.TryCreate(url, UriKind.Absolute, out var uri)
        && (uri.Scheme == "wss" || uri.Scheme == "ws");

    /// <summary>
    /// <c>ws://</c>/<c>wss://</c> adresinin şemasını apiBase'in şemasıyla eşleştirir
    /// (<c>https</c> → <c>wss</c>, değilse → <c>ws</c>); ev sahibi ve yol korunur.
    /// Geçersiz adreslerde null döner.
    /// </summary>
    internal static string? AlignWsUrl(string? wsUrl, string apiBase)
    {
        if (!Uri.TryCreate(wsUrl, UriKind.Absolute, out var ws) || (ws.Scheme != "ws" && ws.Scheme != "wss"))
        {
            return null;
        }

        if (!Uri.TryCreate(apiBase, UriKind.Absolute, out var api))
        {
            return null;
        }

        // https maps to wss, and every other apiBase scheme, including loopback http, maps to ws.
        var desiredScheme = api.Scheme == Uri.UriSchemeHttps ? "wss" : "ws";
        if (string.Equals(ws.Scheme, desiredScheme, StringComparison.OrdinalIgnoreCase))
        {
            // When the scheme already matches, the URI's normalized string is returned unchanged.
            return ws.ToString();
        }

        var builder = new UriBuilder(ws) { Scheme = desiredScheme };
        if (ws.IsDefaultPort)
        {
            // wss:// varsayılan portu (443) ile ws:// varsayılan portu (80) farklı; şemayı
            // değiştirirken eski şemanın varsayılanı taşınmasın diye portu da yeniden türetiyoruz.
            builder.Port = -1;
        }

        // A wss URL on its default port under an http apiBase becomes ws on port 80. An explicit
        // port such as 8443 is kept as is.
        return builder.Uri.ToString();
    }

    internal void Log(string message)
    {
        try
        {
            // Failures to reach the log directory or write the file are swallowed, so logging
            // never throws into callers.
            var dir = PlatformServices.Paths.LogDirectory;
            lock (LogSync)
            {
                File.AppendAllText(Path.Combine(dir, "bulut-imza.log"), $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {message}{Environment.NewLine}");
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Stops both channels but leaves the stored pairing and credentials intact for the next Start.
    /// </summary>
    public void Dispose()
    {
        StopCloud();
        _bridge?.Dispose();
        _bridge = null;
    }
}

/// <summary>Cihaz kimlik bilgilerinin platformun gizli bilgi deposunda kalıcı saklanışı.</summary>
public static class DeviceKeyStore
{
    /// <summary>
    /// Serialized to JSON as a single secret under SecretNames.DeviceKey.
    /// </summary>
    public sealed record Credentials(string DeviceId, string DeviceKey);

    private static ISecretStore Store => PlatformServices.Secrets;

    /// <summary>
    /// Checks only that the secret exists, not that it parses, so IsPaired can be true while
    /// TryLoad returns null.
    /// </summary>
    public static bool HasCredentials => Store.Has(SecretNames.DeviceKey);

    public static void Save(Credentials credentials)
    {
        // The serialized bytes hold the device key, so the buffer is zeroed in finally even if the
        // save throws.
        var bytes = JsonSerializer.SerializeToUtf8Bytes(credentials);
        try
        {
            Store.Save(SecretNames.DeviceKey, bytes);
        }
        finally
        {
            Array.Clear(bytes);
        }
    }

    /// <summary>
    /// Returns null when the secret is missing, does not parse, or has a blank DeviceId or
    /// DeviceKey; the loaded bytes are zeroed in every case.
    /// </summary>
    public static Credentials? TryLoad()
    {
        byte[]? bytes = Store.TryLoad(SecretNames.DeviceKey);
        if (bytes is null)
        {
            return null;
        }
        try
        {
            var creds = JsonSerializer.Deserialize<Credentials>(bytes);
            return creds is not null && !string.IsNullOrWhiteSpace(creds.DeviceId) && !string.IsNullOrWhiteSpace(creds.DeviceKey)
                ? creds
                : null;
        }
        catch
        {
            return null;
        }
        finally
        {
            Array.Clear(bytes);
        }
    }

    /// <summary>
    /// Removes only the stored secret; the pairing fields in config are cleared separately by
    /// Unpair.
    /// </summary>
    public static void Clear() => Store.Clear(SecretNames.DeviceKey);
}
