/*
 * Reads smart card reader state through the native PC/SC API, calling winscard.dll on Windows and
 * the PCSC framework on macOS, with the platform chosen anew on every call. A context from
 * TryEstablishContext is passed to ListReaders and GetStatusChange and must end with
 * ReleaseContext, while Cancel interrupts a waiting GetStatusChange. On macOS the context is a
 * 32-bit int carried in an IntPtr and narrowed back with ToInt32. SmartCardPresence runs the whole
 * sequence once: open a context, list readers, take a zero-timeout snapshot, report whether any
 * reader holds a responsive card, and release.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace GaldaLor.Core.Signing;

/// <summary>
/// Akıllı kart arayüzüne (PC/SC) minimum sarmalayıcı: okuyucuları ve kart varlığını izlemek için.
/// Windows'ta winscard.dll, macOS'ta PCSC.framework kullanılır.
/// </summary>
public static class PcSc
{
    /// <summary>
    /// These codes are compared with the uint results of the native calls; the callers here treat
    /// every other code as a failure.
    /// </summary>
    public const uint SCARD_S_SUCCESS = 0x00000000;
    public const uint SCARD_E_TIMEOUT = 0x8010000A;
    public const uint SCARD_E_CANCELLED = 0x80100002;
    public const uint SCARD_E_NO_READERS_AVAILABLE = 0x8010002E;

    /// <summary>
    /// As a current state, UNAWARE asks for the real state at once; CardPresent combines the
    /// PRESENT bit with the absence of MUTE.
    /// </summary>
    public const uint SCARD_STATE_UNAWARE = 0x00000000;
    public const uint SCARD_STATE_CHANGED = 0x00000002;
    public const uint SCARD_STATE_PRESENT = 0x00000020;
    public const uint SCARD_STATE_MUTE = 0x00000200;

    public const uint Infinite = 0xFFFFFFFF;

    private const uint SCARD_SCOPE_USER = 0;

    /// <summary>PC/SC PnP bildirim sözde okuyucusunun adı.</summary>
    public const string PnpNotification = @"\\?PnP?\Notification";

    /// <summary>
    /// Other platforms, such as Linux, report false, and SmartCardPresence then makes no native
    /// call at all.
    /// </summary>
    public static bool IsSupported => OperatingSystem.IsWindows() || OperatingSystem.IsMacOS();

    /// <summary>Platforma göre yerel SCARD_READERSTATE yapısının boyutu.</summary>
    public static int NativeReaderStateSize =>
        OperatingSystem.IsWindows() ? Marshal.SizeOf<Win.SCARD_READERSTATE>() : Marshal.SizeOf<Mac.SCARD_READERSTATE>();

    public static bool TryEstablishContext(out IntPtr context)
    {
        context = IntPtr.Zero;
        if (OperatingSystem.IsWindows())
        {
            // SCARD_SCOPE_USER is passed on both platforms, and only the return code decides
            // success.
            var ret = Win.SCardEstablishContext(SCARD_SCOPE_USER, IntPtr.Zero, IntPtr.Zero, out context);
            return ret == SCARD_S_SUCCESS;
        }
        else
        {
            var ret = Mac.SCardEstablishContext(SCARD_SCOPE_USER, IntPtr.Zero, IntPtr.Zero, out int c);
            // The macOS handle is a 32-bit int; widening it into an IntPtr gives callers one
            // handle type on both platforms.
            context = new IntPtr(c);
            return ret == SCARD_S_SUCCESS;
        }
    }

    public static void ReleaseContext(IntPtr context)
    {
        // A zero handle means no context was established, so there is nothing to release; native
        // return codes are ignored.
        if (context == IntPtr.Zero) return;
        if (OperatingSystem.IsWindows()) { Win.SCardReleaseContext(context); }
        else { Mac.SCardReleaseContext(context.ToInt32()); }
    }

    /// <summary>Bekleyen GetStatusChange çağrısını iptal eder (bağlam serbest bırakılmaz).</summary>
    public static void Cancel(IntPtr context)
    {
        // Cancel leaves the context open, so ReleaseContext is still needed afterwards.
        if (context == IntPtr.Zero) return;
        if (OperatingSystem.IsWindows()) { Win.SCardCancel(context); }
        else { Mac.SCardCancel(context.ToInt32()); }
    }

    /// <summary>Okuyucu adları (mszReaders multi-string).</summary>
    public static List<string> ListReaders(IntPtr context)
    {
        if (OperatingSystem.IsWindows())
        {
            uint len = 0;
            // The first call passes no buffer to learn the length, in chars here; a failure or a
            // zero length, as when no reader is attached, gives an empty list.
            if (Win.SCardListReaders(context, null!, null!, ref len) != SCARD_S_SUCCESS || len == 0)
                return new List<string>();
            var buf = new char[len];
            if (Win.SCardListReaders(context, null!, buf, ref len) != SCARD_S_SUCCESS)
                return new List<string>();
            // The multi-string holds NUL-separated names ended by an extra NUL, e.g. "A\0B\0\0"
            // splits into A and B.
            return Split(new string(buf, 0, (int)len));
        }
        else
        {
            int c = context.ToInt32();
            uint len = 0;
            if (Mac.SCardListReaders(c, null!, null!, ref len) != SCARD_S_SUCCESS || len == 0)
                return new List<string>();
            // On macOS the length is in bytes, and the names are decoded as UTF-8.
            var buf = new byte[len];
            if (Mac.SCardListReaders(c, null!, buf, ref len) != SCARD_S_SUCCESS)
                return new List<string>();
            return Split(Encoding.UTF8.GetString(buf, 0, (int)len));
        }
    }

    private static List<string> Split(string multiString) =>
        multiString.Split('\0', StringSplitOptions.RemoveEmptyEntries).ToList();

    /// <summary>Okuyucu durumlarını al / olay bekle. Zaman aşımı → SCARD_E_TIMEOUT.</summary>
    public static uint GetStatusChange(IntPtr context, uint timeoutMs, IList<ReaderState> states)
    {
        // An empty list returns success without a native call, and no state is changed.
        if (states.Count == 0) return SCARD_S_SUCCESS;

        if (OperatingSystem.IsWindows())
        {
            var arr = new Win.SCARD_READERSTATE[states.Count];
            for (int i = 0; i < states.Count; i++)
            {
                // Each entry carries the caller's CurrentState; the ATR buffer is allocated at the
                // declared SizeConst length for by-value array marshaling.
                arr[i] = new Win.SCARD_READERSTATE
                {
                    szReader = states[i].Reader,
                    dwCurrentState = states[i].CurrentState,
                    rgbAtr = new byte[36]
                };
            }

            var ret = Win.SCardGetStatusChange(context, timeoutMs, arr, (uint)arr.Length);
            // EventState is copied back only on success; on a timeout or an error the ReaderState
            // objects keep their earlier EventState.
            if (ret == SCARD_S_SUCCESS)
                for (int i = 0; i < states.Count; i++) states[i].EventState = arr[i].dwEventState;
            return ret;
        }
        else
        {
            // readers starts out all zero, so if an allocation or the native call throws, finally
            // frees only the strings already allocated.
            var readers = new IntPtr[states.Count];
            var arr = new Mac.SCARD_READERSTATE[states.Count];
            try
            {
                for (int i = 0; i < states.Count; i++)
                {
                    // The macOS struct holds a raw pointer, so each name is marshaled by hand as
                    // UTF-8 and owned by this method until finally.
                    readers[i] = Marshal.StringToCoTaskMemUTF8(states[i].Reader);
                    arr[i] = new Mac.SCARD_READERSTATE
                    {
                        szReader = readers[i],
                        dwCurrentState = states[i].CurrentState,
                        rgbAtr = new byte[Mac.MaxAtrSize]
                    };
                }

                var ret = Mac.SCardGetStatusChange(context.ToInt32(), timeoutMs, arr, (uint)arr.Length);
                if (ret == SCARD_S_SUCCESS)
                    for (int i = 0; i < states.Count; i++) states[i].EventState = arr[i].dwEventState;
                return ret;
            }
            finally
            {
                foreach (var p in readers) if (p != IntPtr.Zero) Marshal.FreeCoTaskMem(p);
            }
        }
    }

    /// <summary>(macOS) PCSC.framework; szReader için CoTaskMem UTF-8 dizesi kullanılır.</summary>
    private static class Mac
    {
        private const string Pcsc = "/System/Library/Frameworks/PCSC.framework/PCSC";
        /// <summary>
        /// Matches the SizeConst of rgbAtr and sizes the buffers built in GetStatusChange.
        /// </summary>
        internal const int MaxAtrSize = 33;

        [DllImport(Pcsc)]
        internal static extern uint SCardEstablishContext(uint dwScope, IntPtr pvReserved1, IntPtr pvReserved2, out int phContext);

        [DllImport(Pcsc)]
        internal static extern uint SCardReleaseContext(int hContext);

        [DllImport(Pcsc)]
        internal static extern uint SCardCancel(int hContext);

        [DllImport(Pcsc, CharSet = CharSet.Ansi)]
        internal static extern uint SCardListReaders(int hContext, byte[] mszGroups, byte[] mszReaders, ref uint pcchReaders);

        [DllImport(Pcsc)]
        internal static extern uint SCardGetStatusChange(int hContext, uint dwTimeout,
            [In, Out] SCARD_READERSTATE[] rgReaderStates, uint cReaders);

        /// <summary>
        /// Pack = 1 removes padding, so this layout and its size differ from the Windows struct.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        internal struct SCARD_READERSTATE
        {
            public IntPtr szReader;          // CoTaskMem ile tahsis edilen UTF-8 (biz serbest bırakırız)
            public IntPtr pvUserData;
            public uint dwCurrentState;
            public uint dwEventState;
            public uint cbAtr;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = MaxAtrSize)]
            public byte[] rgbAtr;
        }
    }

    /// <summary>(Windows) SCARD_READERSTATE Unicode yapısı (szReader LPWSTR).</summary>
    private static class Win
    {
        [DllImport("winscard.dll", SetLastError = true)]
        internal static extern uint SCardEstablishContext(uint dwScope, IntPtr pvReserved1, IntPtr pvReserved2, out IntPtr phContext);

        [DllImport("winscard.dll")]
        internal static extern uint SCardReleaseContext(IntPtr hContext);

        [DllImport("winscard.dll")]
        internal static extern uint SCardCancel(IntPtr hContext);

        /// <summary>
        /// The W entry points use UTF-16, matching the char buffer in ListReaders and the LPWStr
        /// reader name.
        /// </summary>
        [DllImport("winscard.dll", EntryPoint = "SCardListReadersW", CharSet = CharSet.Unicode)]
        internal static extern uint SCardListReaders(IntPtr hContext, string mszGroups, char[] mszReaders, ref uint pcchReaders);

        [DllImport("winscard.dll", EntryPoint = "SCardGetStatusChangeW", CharSet = CharSet.Unicode)]
        internal static extern uint SCardGetStatusChange(IntPtr hContext, uint dwTimeout,
            [In, Out] SCARD_READERSTATE[] rgReaderStates, uint cReaders);

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        internal struct SCARD_READERSTATE
        {
            [MarshalAs(UnmanagedType.LPWStr)]
            public string szReader;
            public IntPtr pvUserData;
            public uint dwCurrentState;
            public uint dwEventState;
            public uint cbAtr;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 36)]
            public byte[] rgbAtr;
        }
    }

    /// <summary>Bir okuyucunun bilinen ve son olaydaki durumu.</summary>
    public sealed class ReaderState
    {
        public ReaderState(string reader, uint currentState)
        {
            Reader = reader;
            CurrentState = currentState;
        }

        public string Reader { get; }
        public uint CurrentState { get; }
        /// <summary>
        /// EventState is set only after a successful GetStatusChange and stays 0 before that; for
        /// example, PRESENT|CHANGED (0x22) counts as a present card, but adding MUTE (0x222) does
        /// not.
        /// </summary>
        public uint EventState { get; internal set; }

        /// <summary>Bu okuyucuda kart takılı ve yanıt veriyor mu (SCARD_STATE_MUTE değil).</summary>
        public bool CardPresent => (EventState & SCARD_STATE_PRESENT) != 0 && (EventState & SCARD_STATE_MUTE) == 0;
    }
}

/// <summary>
/// Herhangi bir okuyucuda kart/token takılı mı?
/// PC/SC desteklenmiyorsa, bağlam kurulamazsa, okuyucu yoksa veya hata olursa false döner.
/// </summary>
public static class SmartCardPresence
{
    public static bool AnyCardPresent(Action<string>? log = null)
    {
        if (!PcSc.IsSupported)
        {
            log?.Invoke("PC/SC bu platformda desteklenmiyor — kart yok sayiliyor.");
            return false;
        }

        IntPtr ctx = IntPtr.Zero;
        try
        {
            // Every return after this point still reaches finally, which releases ctx once it has
            // been set.
            if (!PcSc.TryEstablishContext(out ctx))
            {
                log?.Invoke("PC/SC baglami kurulamadi (kart servisi hazir degil?) — kart yok sayiliyor.");
                return false;
            }

            var readers = PcSc.ListReaders(ctx);
            // Finding no readers, or failing to list them, is reported as no card without any log
            // line.
            if (readers.Count == 0)
                return false;

            // Starting every reader at UNAWARE with a zero timeout makes GetStatusChange report
            // the current state at once instead of waiting for a change.
            var states = readers.Select(r => new PcSc.ReaderState(r, PcSc.SCARD_STATE_UNAWARE)).ToList();
            var ret = PcSc.GetStatusChange(ctx, 0, states);
            if (ret != PcSc.SCARD_S_SUCCESS)
            {
                // A timeout is expected with a zero wait and is not logged; other codes are logged
                // as eight hex digits.
                if (ret != PcSc.SCARD_E_TIMEOUT)
                    log?.Invoke($"SCardGetStatusChange 0x{ret:X8} — kart yok sayiliyor.");
                return false;
            }

            return states.Any(s => s.CardPresent);
        }
        catch (Exception ex)
        {
            // Any exception, including a missing native library, is logged and reported as no
            // card.
            log?.Invoke("Kart varlik probu basarisiz: " + ex.Message + " — kart yok sayiliyor.");
            return false;
        }
        finally
        {
            // Release errors are swallowed so they cannot replace the result already chosen.
            if (ctx != IntPtr.Zero)
                try { PcSc.ReleaseContext(ctx); } catch { }
        }
    }
}
