/*
 * Finds PKCS#11 driver libraries, loads each one once per process, and turns X.509 certificates on
 * inserted tokens into Pkcs11SigningIdentity records. A PC/SC card-presence check runs first, so
 * no module is loaded when no card is inserted. Errors from one library or one slot are logged and
 * skipped, so the other libraries and slots are still read. An optional user PIN logs each session
 * in to reveal objects hidden without login, and the finally block logs out again.
 */
using System.Security.Cryptography.X509Certificates;
using Net.Pkcs11Interop.Common;
using Net.Pkcs11Interop.HighLevelAPI;

namespace GaldaLor.Core.Signing;

/// <summary>
/// Sürücü PKCS#11 kütüphanesini yükler, takılı token'lardaki imza için uygun
/// (sertifika + özel anahtar çifti) kimlikleri listeler. Aynı süreçte ikinci kez
/// <c>C_Initialize</c> atmamak için kütüphane nesneleri süreç boyunca önbelleklenir.
/// </summary>
public static class Pkcs11TokenService
{
    // Sistem klasöründe ve uygulama klasöründe aranan bilinen PKCS#11 kütüphane adları.
    private static readonly string[] KnownLibraries =
    {
        "akisp11.dll",
        "aetpkss1.dll",
        "acospkcs11.dll",
        "etpkcs11.dll",
        "cvP11.dll",
        "asepkcs.dll",
    };

    /// <summary>
    /// Pkcs11Interop nesne fabrikaları; kütüphane ve öznitelik nesneleri bunlarla üretilir.
    /// </summary>
    public static readonly Pkcs11InteropFactories Factories = new();

    /// <summary>
    /// The cache is keyed by path, ignoring case. Entries are never removed, so a loaded library
    /// stays initialized for the life of the process and is shared by enumeration and VerifyPin.
    /// </summary>
    private static readonly Dictionary<string, IPkcs11Library> LibraryCache = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// One lock covers both the lookup and the load, so two threads cannot initialize the same path
    /// at once.
    /// </summary>
    private static readonly object LibraryCacheLock = new();

    /// <summary>Ortam değişkeniyle verilen kütüphaneyi ya da System32 ve uygulama klasöründeki bilinen PKCS#11 kütüphanelerini toplar.</summary>
    public static IReadOnlyList<string> FindAvailableLibraries()
    {
        var paths = new List<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // When this variable names an existing file, only that path is returned and no search
        // happens. An unset value or a missing file silently falls through to the search.
        string? env = Environment.GetEnvironmentVariable("IMZAMASA_PKCS11");
        if (!string.IsNullOrWhiteSpace(env) && File.Exists(env))
            return new List<string> { env };

        // The system folder is searched before the application folder. Duplicates are removed by
        // file name, so if akisp11.dll exists in both, only the system copy is listed.
        string sys32 = Environment.GetFolderPath(Environment.SpecialFolder.System);
        foreach (string name in KnownLibraries)
            AddIfExists(Path.Combine(sys32, name));

        string baseDir = AppContext.BaseDirectory;
        foreach (string name in KnownLibraries)
            AddIfExists(Path.Combine(baseDir, name));

        return paths;
        void AddIfExists(string full)
        {
            if (string.IsNullOrWhiteSpace(full) || !File.Exists(full)) return;
            if (seen.Add(Path.GetFileName(full)))
                paths.Add(full);
        }
    }

    /// <summary>
    /// Takılı akıllı kartlardaki geçerli sertifikaları imza kimlikleri olarak listeler.
    /// <paramref name="pin"/> verilirse her slotta bu PIN ile giriş yapılır; giriş olmadan
    /// görünmeyen nesneler de böylece taranır.
    /// </summary>
    public static IReadOnlyList<Pkcs11SigningIdentity> GetIdentities(Action<string>? log = null, string? pin = null)
    {
        var identities = new List<Pkcs11SigningIdentity>();

        // Kökten nedensiz modül yüklemeyelim: önce PC/SC ile takılı bir kart var mı bak.
        if (!SmartCardPresence.AnyCardPresent(log))
        {
            log?.Invoke("Takili kart yok (PC/SC) — PKCS#11 modulu yuklenmedi.");
            // With no card present, an empty list is returned and no library is touched.
            return identities;
        }

        foreach (string libraryPath in FindAvailableLibraries())
        {
            try
            {
                // An exception from one library is logged, and the loop moves on to the next
                // library.
                CollectFromLibrary(libraryPath, identities, log, pin);
            }
            catch (Exception ex)
            {
                log?.Invoke($"PKCS#11 kutuphanesi okunamadi ({Path.GetFileName(libraryPath)}): {ex.Message}");
            }
        }

        return identities;
    }

    public static IPkcs11Library GetOrLoadLibrary(string libraryPath, Action<string>? log = null)
    {
        lock (LibraryCacheLock)
        {
            if (LibraryCache.TryGetValue(libraryPath, out var existing))
                return existing;

            // If loading throws, nothing is cached, so the next call tries to load the library
            // again.
            var library = LoadLibrary(Factories, libraryPath, log);
            LibraryCache[libraryPath] = library;
            return library;
        }
    }

    public static IPkcs11Library LoadLibrary(Pkcs11InteropFactories factories, string libraryPath, Action<string>? log = null)
    {
        // Varsayılan olarak C_Initialize(MultiThreaded) çağrılır; bazı PKCS#11 modülleri bunu
        // reddeder — bu durumda tek-iş parçacıklı moda geri dönülür.
        try
        {
            // MultiThreaded is tried first. Only the three listed return codes trigger the
            // SingleThreaded retry; any other error propagates to the caller.
            return factories.Pkcs11LibraryFactory.LoadPkcs11Library(factories, libraryPath, AppType.MultiThreaded);
        }
        catch (Pkcs11Exception ex) when (ex.RV is CKR.CKR_FUNCTION_FAILED or CKR.CKR_ARGUMENTS_BAD or CKR.CKR_CANT_LOCK)
        {
            log?.Invoke($"C_Initialize (MultiThreaded) {ex.RV} — SingleThreaded ile yeniden deneniyor ({Path.GetFileName(libraryPath)}).");
            return factories.Pkcs11LibraryFactory.LoadPkcs11Library(factories, libraryPath, AppType.SingleThreaded);
        }
    }

    private static void CollectFromLibrary(string libraryPath, List<Pkcs11SigningIdentity> identities, Action<string>? log, string? pin = null)
    {
        var library = GetOrLoadLibrary(libraryPath, log);
        // Yalnızca token'a sahip slotlar.
        var slots = library.GetSlotList(SlotsType.WithTokenPresent);
        if (log != null)
            log($"{Path.GetFileName(libraryPath)}: {slots.Count} token-dolu slot");
        foreach (var slot in slots)
        {
            try
            {
                CollectFromSlot(Factories, slot, libraryPath, identities, log, pin);
            }
            catch (Exception ex)
            {
                log?.Invoke($"Kart okunamadi (slot {slot.SlotId}): {ex.Message}");
            }
        }
    }

    private static void CollectFromSlot(Pkcs11InteropFactories factories, ISlot slot, string libraryPath, List<Pkcs11SigningIdentity> identities, Action<string>? log, string? pin = null)
    {
        ulong slotId = slot.SlotId;
        // Serial and label start empty, so identities are still created when token info cannot be
        // read.
        string serial = "";
        string label = "";
        try
        {
            var info = slot.GetTokenInfo();
            serial = info.SerialNumber?.Trim() ?? "";
            // NUL and space padding is trimmed from the fixed-length label field.
            label = info.Label?.Trim('\0', ' ') ?? "";
        }
        catch (Exception ex)
        {
            // Token bilgisi okunamasa bile slot ID ile yine de aranır.
            log?.Invoke($"  slot {slotId}: token bilgisi okunamadi ({ex.Message}); slot ID ile devam.");
        }

        using var session = slot.OpenSession(SessionType.ReadOnly);

        bool loggedIn = false;
        if (!string.IsNullOrEmpty(pin))
        {
            try
            {
                // Kullanıcı PIN'i (CKU_USER) ile giriş: bazı kartlarda nesneler bu rol olmadan gizlidir.
                session.Login(CKU.CKU_USER, pin);
                loggedIn = true;
            }
            catch (Pkcs11Exception ex)
            {
                // A failed login is not fatal: the search continues with the objects visible
                // without login. loggedIn stays false, so no logout is attempted.
                log?.Invoke($"Karta giris yapilamadi (slot {slot.SlotId}): {ex.RV} — public sertifikalarla devam.");
            }
        }

        // The count before the search lets the log report only this slot's certificates.
        int before = identities.Count;
        try
        {
            // The template limits the search to certificate objects of type X.509.
            var templates = new List<IObjectAttribute>
            {
                factories.ObjectAttributeFactory.Create(CKA.CKA_CLASS, CKO.CKO_CERTIFICATE),
                factories.ObjectAttributeFactory.Create(CKA.CKA_CERTIFICATE_TYPE, CKC.CKC_X_509),
            };
            var now = DateTime.Now;
            foreach (IObjectHandle certHandle in session.FindAllObjects(templates))
            {
                // Attributes come back in request order, so index 0 is CKA_VALUE and index 1 is
                // CKA_ID.
                var certAttrs = session.GetAttributeValue(certHandle, new List<CKA> { CKA.CKA_VALUE, CKA.CKA_ID });
                byte[] certDer = certAttrs[0].GetValueAsByteArray();
                if (certDer == null || certDer.Length == 0) continue;

                X509Certificate2 leaf;
                try
                {
                    leaf = new X509Certificate2(certDer);
                }
                catch
                {
                    // Certificate bytes that cannot be parsed are skipped without logging.
                    continue;
                }
                // Validity is checked against local time, so certificates that are expired or not
                // yet valid are skipped.
                if (leaf.NotBefore > now || leaf.NotAfter < now) continue; // geçerlilik dışındaki sertifika kart listesini kirletmesin

                // Sertifika nesnesinin CKA_ID'si; okunamazsa null bırakılır.
                byte[]? ckaId = certAttrs[1].CannotBeRead ? null : certAttrs[1].GetValueAsByteArray();

                // An empty label is replaced by a fixed display text.
                identities.Add(new Pkcs11SigningIdentity(libraryPath, slotId, serial, string.IsNullOrEmpty(label) ? "Akilli kart" : label, ckaId, leaf));
            }
        }
        finally
        {
            // The finally block logs the result even if the search throws. Logout runs only after
            // a successful login.
            if (log != null)
                log($"  slot {slotId}: token='{(string.IsNullOrEmpty(label) ? "?" : label)}' seri={serial} login={loggedIn} → {identities.Count - before} sertifika");
            if (loggedIn)
            {
                try { session.Logout(); } catch { /* oturum ayrıca dispose edilir */ }
            }
        }
    }

    /// <summary>
    /// Returns true as soon as any library reports a slot with a token. Library errors are logged
    /// and the next library is tried. Returns false when no card is present, no library is found,
    /// or none reports a token.
    /// </summary>
    public static bool AnyTokenPresent(Action<string>? log = null)
    {
        if (!SmartCardPresence.AnyCardPresent(log))
            return false;

        foreach (string libraryPath in FindAvailableLibraries())
        {
            try
            {
                var library = GetOrLoadLibrary(libraryPath, log);
                if (library.GetSlotList(SlotsType.WithTokenPresent).Count > 0)
                    return true;
            }
            catch (Exception ex)
            {
                log?.Invoke($"Token kontrolu basarisiz ({Path.GetFileName(libraryPath)}): {ex.Message}");
            }
        }

        return false;
    }
}
