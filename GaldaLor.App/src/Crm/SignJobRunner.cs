/*
 * Runs signing jobs received from the server over a socket-style envelope channel. TryEnqueue
 * checks a cache of finished results, then the set of active job ids, then a cap on in-flight
 * jobs, before starting RunAsync on the thread pool. Each run reports a Queued stage and waits on
 * the static CardGate, so card work never overlaps across runner instances. Inside the gate it
 * downloads, signs and uploads, emitting a progress stage before each step. Every outcome ends in
 * CompleteAsync, which caches the first done or error result per job id so a repeated request is
 * answered from the cache.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using GaldaLor.Core.Crm;

namespace GaldaLor.App.Crm;

/// <summary>
/// Sunucudan gelen imzalama işlerini sıraya alır ve sırayla işler; kart çağrıları
/// global bir kilitle seri yapılır.
///
/// MaxQueued doluysa yeni iş "busy" hata koduyla reddedilir.
/// </summary>
public sealed partial class SignJobRunner
{
    /// <summary>Kuyruğa alınan imzalama işi.</summary>
    public sealed record Job(string RequestId, SignData Data, int? PinPromptTimeoutSeconds, System.Func<WsEnvelope, Task> Emit);
    // Bekleyen/sırada iş sayısı (etkin dahil) üst sınır — taşarsa busy.
    private const int MaxQueued = 5;

    // Tamamlanmış (done/error) sonuçlar bu kadar hatırlanır; yeniden gönderim cache'ten okunur.
    private const int ResultCacheSize = 50;

    // Kart çağrıları global olarak seri.
    internal static readonly SemaphoreSlim CardGate = new(1, 1);

    /// <summary>
    /// _active, _results, _resultOrder and _pending are read and changed only under _sync, because
    /// enqueueing and job completion run on different threads.
    /// </summary>
    private readonly Action<string>? _log;
    private readonly HashSet<string> _active = new(StringComparer.Ordinal);
    private readonly Dictionary<string, (string Type, object Payload)> _results = new(StringComparer.Ordinal);
    private readonly Queue<string> _resultOrder = new();
    private readonly object _sync = new();
    /// <summary>
    /// Counts accepted jobs not yet finished, including those still waiting on CardGate. With five
    /// in flight, a sixth new job id is refused as Busy.
    /// </summary>
    private int _pending;

    public event Action? DeviceRevoked;

    public SignJobRunner(Action<string>? log = null) => _log = log;

    /// <summary>
    /// Bekleyen imzalama talebini kabul eder. False dönerse kuyruk dolu (busy).
    /// Aynı job_id yakın geçmişte bittiyse cache'ten özgün sonuç yeniden gönderilir.
    /// </summary>
    public bool TryEnqueue(Job job, out string? errorCode)
    {
        errorCode = null;
        var jobId = job.Data.JobId;

        lock (_sync)
        {
            if (_results.TryGetValue(jobId, out var cached))
            {
                // The cached result is sent through the new job's Emit and RequestId, so the
                // resending client receives it. The send is not awaited.
                _ = EmitSafeAsync(job, cached.Type, cached.Payload);
                return true;
            }
            if (_active.Contains(jobId))
            {
                // The duplicate's own Emit is never used, so this caller gets no progress
                // messages.
                return true; // hâlâ işleniyor — kendi done/error'una devam kalır
            }
            if (_pending >= MaxQueued)
            {
                errorCode = WsErrorCodes.Busy;
                return false;
            }
            _active.Add(jobId);
            _pending++;
        }

        _ = Task.Run(() => RunAsync(job)); // bilinçli "fire-and-forget" iş
        return true;
    }

    private async Task RunAsync(Job job)
    {
        var jobId = job.Data.JobId;
        try
        {
            await EmitSafeAsync(job, WsTypes.Progress, new ProgressData(jobId, WsStages.Queued));
            await CardGate.WaitAsync();
            try
            {
                await ExecuteAsync(job);
            }
            finally
            {
                CardGate.Release();
            }
        }
        catch (Exception ex)
        {
            _log?.Invoke($"[is {jobId}] beklenmeyen hata: {ex}");
            await CompleteAsync(job, WsTypes.Error,
                new ErrorData(jobId, WsErrorCodes.SignFailed, ex.Message));
        }
        finally
        {
            // The result is cached before this cleanup runs, so a resend arriving in between is
            // answered from the cache rather than ignored.
            lock (_sync)
            {
                _active.Remove(jobId);
                _pending--;
            }
        }
    }

    private async Task ExecuteAsync(Job job)
    {
        var data = job.Data;

        var crm = App.Config.Crm;
        var credentials = DeviceKeyStore.TryLoad();
        // Both the pairing flag and stored device credentials must be present; either one missing
        // ends the job as NotPaired before any network call.
        if (!crm.IsPaired || credentials is null)
        {
            await CompleteAsync(job, WsTypes.Error,
                new ErrorData(data.JobId, WsErrorCodes.NotPaired, "Sunucu bağlantısı kurulmamış."));
            return;
        }

        // Disposed when the method returns, so the same client serves both download and upload.
        using var api = new CrmApiClient();

        byte[] pdf;
        await EmitSafeAsync(job, WsTypes.Progress, new ProgressData(data.JobId, WsStages.Downloading));
        try
        {
            pdf = await api.DownloadJobPdfAsync(crm.ApiBase, credentials, data.JobId, data.JobToken);
        }
        catch (Exception ex)
        {
            await FailFromApiAsync(job, ex, WsErrorCodes.DownloadFailed);
            return;
        }

        await EmitSafeAsync(job, WsTypes.Progress, new ProgressData(data.JobId, WsStages.Signing));
        HeadlessSigner.Result result;
        try
        {
            // Only JobFailedException is turned into an error here. Any other exception reaches
            // RunAsync's catch as SignFailed, with CardGate still released by its finally.
            result = await SignWithPinFlowAsync(job, pdf);
        }
        catch (JobFailedException jf)
        {
            await CompleteAsync(job, WsTypes.Error,
                new ErrorData(data.JobId, jf.Code, jf.Message));
            return;
        }

        await EmitSafeAsync(job, WsTypes.Progress, new ProgressData(data.JobId, WsStages.Uploading));
        try
        {
            await api.UploadSignedAsync(crm.ApiBase, credentials, data.JobId, data.JobToken, result.SignedPdf, result.Zd);
        }
        catch (Exception ex)
        {
            await FailFromApiAsync(job, ex, WsErrorCodes.UploadFailed);
            return;
        }

        await CompleteAsync(job, WsTypes.Done, new DoneData(data.JobId, result.SignerName, DateTimeOffset.Now));
        _log?.Invoke($"[is {data.JobId}] imzalandi: {result.SignerName}");
    }

    private static async Task<PinEntry?> PromptPinAsync(string certificateName, string warning, int timeoutSeconds)
        => await App.Prompts.AskPinAsync(certificateName, warning, null, timeoutSeconds);

    /// <summary>
    /// Falls back to the generic label both when no identity is found and when token enumeration
    /// throws.
    /// </summary>
    private static string GetCardDisplayName()
    {
        try
        {
            return Core.Signing.Pkcs11TokenService.GetIdentities(null, null).FirstOrDefault()?.DisplayName ?? "e-imza kartı";
        }
        catch
        {
            return "e-imza kartı";
        }
    }

    private async Task FailFromApiAsync(Job job, Exception ex, string fallbackCode)
    {
        var jobId = job.Data.JobId;
        // A revoked-device response takes precedence over the step's own code. The event fires
        // only after the error has been cached and emitted.
        if (ex is CrmApiException { IsDeviceRevoked: true })
        {
            await CompleteAsync(job, WsTypes.Error,
                new ErrorData(jobId, WsErrorCodes.DeviceRevoked, ex.Message));
            DeviceRevoked?.Invoke();
            return;
        }
        await CompleteAsync(job, WsTypes.Error, new ErrorData(jobId, fallbackCode, ex.Message));
    }

    private async Task CompleteAsync(Job job, string type, object payload)
    {
        lock (_sync)
        {
            // done/error kalıcı durum; progress gibi ara durumlar cache'lenmez.
            if (!_results.ContainsKey(job.Data.JobId))
            {
                _results[job.Data.JobId] = (type, payload);
                _resultOrder.Enqueue(job.Data.JobId);
                // The queue is a FIFO eviction list. Completing a 51st distinct job drops the
                // oldest cached result.
                while (_resultOrder.Count > ResultCacheSize)
                {
                    _results.Remove(_resultOrder.Dequeue());
                }
            }
        }
        await EmitSafeAsync(job, type, payload);
    }

    /// <summary>
    /// Emit failures are logged and swallowed, so a dropped connection never aborts a job midway or
    /// skips the cleanup in RunAsync.
    /// </summary>
    private async Task EmitSafeAsync(Job job, string type, object payload)
    {
        try
        {
            await job.Emit(WsProtocol.Create(type, payload, job.RequestId));
        }
        catch (Exception ex)
        {
            // Bağlantı düştüyse durum yayınlanamaz; iş yine de sonuna kadar işlenir.
            _log?.Invoke($"[is {job.Data.JobId}] durum yayinlanamadi: {ex.Message}");
        }
    }

    /// <summary>
    /// Carries a protocol error code that ExecuteAsync sends in place of SignFailed, with the
    /// exception message as the text.
    /// </summary>
    private sealed class JobFailedException : Exception
    {
        public string Code { get; }
        public JobFailedException(string code, string message) : base(message) => Code = code;
    }
}
