using System;
using System.Collections.Generic;
using System.Threading;
using GaldaLor.Core.Signing;

namespace GaldaLor.App;

/// <summary>
/// Akıllı kart okuyucusu ve kart varlığını <c>SCardGetStatusChange</c> ile izleyen arka plan iş parçacığı.
/// pcscd bağlantısı düşerse yeniden bağlanır.
/// </summary>
public sealed class SmartCardMonitor : IDisposable
{
    private Thread? _thread;
    private volatile bool _stop;
    private nint _ctx;

    /// <summary>Kart varlığı değiştiğinde (ilk ölçüm hariç).</summary>
    public event Action<bool>? PresenceChanged;

    /// <summary>Son bildirilen durum (null = henüz ölçülmedi).</summary>
    public bool? Present { get; private set; }

    /// <summary>Arka plan izlemeyi başlatır. PC/SC desteklenmiyorsa hiçbir şey yapmaz.</summary>
    public void Start()
    {
        // Repeated Start calls are ignored; only one monitor thread ever runs.
        if (_thread is not null)
            return;
        if (!PcSc.IsSupported)
            return;
        _thread = new Thread(Loop) { IsBackground = true, Name = "SmartCardMonitor" };
        _thread.Start();
    }

    private void Loop()
    {
        while (!_stop)
        {
            // When no context can be established the loop retries every 2 seconds until stopped.
            if (!PcSc.TryEstablishContext(out _ctx))
            {
                if (WaitStop(2000)) return;   // pcscd yok — tekrar dene
                continue;
            }
            try
            {
                Watch();
            }
            catch
            {
                // pcscd düştü — yeniden bağlanarak sürdür.
            }
            finally
            {
                // The context is always released and zeroed after Watch ends so Dispose does not
                // cancel a stale handle.
                try { PcSc.ReleaseContext(_ctx); } catch { }
                _ctx = 0;
            }
            if (WaitStop(1000)) return;
        }
    }

    /// <summary>
    /// Bağlantı düşene ya da durdurulana dek okuyucu ve kart durumunu izler.
    /// <c>\\?PnP?\Notification</c> girdisi okuyucuların takılıp çıkarılmasını da bildirir.
    /// </summary>
    private void Watch()
    {
        // Last seen event state per reader, passed back as the current state so GetStatusChange
        // blocks until something changes.
        var lastStates = new Dictionary<string, uint>(StringComparer.OrdinalIgnoreCase);
        uint pnpState = 0;
        while (!_stop)
        {
            var readers = PcSc.ListReaders(_ctx);
            var states = new List<PcSc.ReaderState>(readers.Count + 1);
            foreach (var reader in readers)
            {
                lastStates.TryGetValue(reader, out var last);
                states.Add(new PcSc.ReaderState(reader, last));
            }
            // The PnP entry makes the wait also return when a reader is plugged in or removed, so
            // the reader list is rebuilt.
            states.Add(new PcSc.ReaderState(PcSc.PnpNotification, pnpState));

            // Infinite timeout; Dispose unblocks this through Cancel.
            var rv = PcSc.GetStatusChange(_ctx, PcSc.Infinite, states);
            if (_stop) return;
            if (rv == PcSc.SCARD_E_CANCELLED) return;
            if (rv == PcSc.SCARD_E_NO_READERS_AVAILABLE)
            {
                UpdatePresence(false);
                lastStates.Clear();
                if (WaitStop(1500)) return;
                continue;
            }
            // Any other error leaves Watch so Loop releases and re-establishes the context.
            if (rv != PcSc.SCARD_S_SUCCESS) return;

            bool present = false;
            foreach (var state in states)
            {
                // The changed bit is dropped so the value is a valid current state for the next
                // call.
                var ev = state.EventState & ~PcSc.SCARD_STATE_CHANGED;
                if (string.Equals(state.Reader, PcSc.PnpNotification, StringComparison.OrdinalIgnoreCase))
                {
                    // Okuyucu listesi değişimi: sonraki çağrıda önceki durum olarak verilir.
                    pnpState = ev;
                    continue;
                }
                lastStates[state.Reader] = ev;
                // A card in any reader counts as present.
                if (state.CardPresent) present = true;
            }
            UpdatePresence(present);
        }
    }

    private void UpdatePresence(bool present)
    {
        if (Present == present)
            return;
        // The first measurement only records the state, so subscribers see transitions only.
        var first = Present is null;
        Present = present;
        if (!first)   // ilk ölçümde olay yayılmaz
            PresenceChanged?.Invoke(present);
    }

    /// <summary><paramref name="ms"/> kadar 50 ms'lik adımlarla bekler; durdurulduysa true döner.</summary>
    private bool WaitStop(int ms)
    {
        // Waits in 50 ms steps so a stop is noticed within about 50 ms; TickCount64 avoids
        // wraparound.
        var until = Environment.TickCount64 + ms;
        while (!_stop && Environment.TickCount64 < until)
            Thread.Sleep(50);
        return _stop;
    }

    public void Dispose()
    {
        _stop = true;
        try
        {
            // Cancel makes a blocked GetStatusChange return SCARD_E_CANCELLED so the thread can
            // exit.
            if (_ctx != 0)
                PcSc.Cancel(_ctx);
        }
        catch
        {
        }
        // Joins at most 3 seconds; the thread is background, so it cannot keep the process alive.
        _thread?.Join(3000);
    }
}
