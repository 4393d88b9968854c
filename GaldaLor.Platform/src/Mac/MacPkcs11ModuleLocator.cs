using System.Buffers.Binary;
using System.Runtime.InteropServices;

namespace GaldaLor.Platform.Mac;

/// <summary>
/// macOS'ta PKCS#11 modülünü (dylib) otomatik bulur.
///
/// Öncelik:
///   1. <see cref="EnvVar"/> ortam değişkeni (elle geçersiz kıl; dosya varsa yalnızca o döner);
///   2. uygulamanın yanında gömülü modüller;
///   3. bilinen dizinlerde bilinen tam adlar;
///   4. aynı dizinlerde desen taraması (*pkcs11*, *p11*).
///
/// Yüklenen kütüphanenin sürecin mimarisiyle eşleşmesi şarttır; uyumsuz mimarideki
/// modüller atlanır. Seçilen modül <see cref="EnvVar"/> ortam değişkenine yazılır.
/// </summary>
public sealed class MacPkcs11ModuleLocator : IPkcs11ModuleLocator
{
    /// <summary>Kullanıcının modülü elle verdiği ortam değişkeni (tam yol).</summary>
    private const string EnvVar = "IMZAMASA_PKCS11";
    /// <summary>
    /// Tried first, only from the application's base directory; a name here may also appear in
    /// KnownNames, and the seen set keeps the first path found.
    /// </summary>
    private static readonly string[] BundledNames =
    {
        "libakisp11.dylib",
        "libaetpkss1.dylib",
    };
    /// <summary>
    /// Scanned in this order for both the exact-name pass and the pattern pass, so earlier
    /// directories win ties in preference.
    /// </summary>
    private static readonly string[] SearchDirectories =
    {
        "/Applications/tokenadmin.app/Contents/Frameworks",
        "/Applications/SafeSign/tokenadmin.app/Contents/Frameworks",
        "/usr/local/lib",
        "/usr/local/lib/pkcs11",
        "/opt/homebrew/lib", "/usr/lib",
        "/Library/OpenSC/lib", "/Library/OpenSC/lib/pkcs11",
        "/Library/Frameworks/eToken.framework/Versions/Current",
        "/Library/Application Support/AKIA",
        "/Library/Application Support/TUBITAK",
        "/Library/ACS/lib", "/Library/ACS",
    };
    /// <summary>
    /// Every name is tried in every search directory; order within this list sets preference inside
    /// one directory.
    /// </summary>
    private static readonly string[] KnownNames =
    {
        "libakisp11.dylib", "akisp11.dylib",
        "libaetpkss.dylib", "libaetpkss1.dylib",
        // Diğer ekosistemler
        "libacospkcs11.dylib", "libACOSPKCS11.dylib",
        "libeTPkcs11.dylib", "libeToken.dylib", "libcvP11.dylib", "libasepkcs.dylib",
        // OpenSC
        "opensc-pkcs11.so", "libopensc-pkcs11.dylib",
    };

    /// <summary>
    /// Mimari olarak yüklenebilir PKCS#11 modüllerinin mutlak yollarını tercih sırasıyla döner.
    /// </summary>
    public IReadOnlyList<string> FindModules(Action<string>? log = null)
    {
        var found = new List<string>();
        // Paths are compared case-insensitively after GetFullPath, so the same file reached by two
        // routes is listed once.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        void TryAdd(string path)
        {
            if (!File.Exists(path)) return;
            var full = Path.GetFullPath(path);
            if (!seen.Add(full)) return;
            // A file is marked seen before the architecture check, so a rejected file is never
            // rechecked or logged twice.
            if (!IsLoadableArchitecture(full, out var archs))
            {
                log?.Invoke($"Mimari uyumsuz, atlandi: {full} (modul: {archs}, surec: {ProcessArchName})");
                return;
            }
            found.Add(full);
        }

        var env = Environment.GetEnvironmentVariable(EnvVar);
        // An override that names a missing file is ignored and normal search runs; an existing one
        // is returned without any architecture check.
        if (!string.IsNullOrWhiteSpace(env) && File.Exists(env))
        {
            log?.Invoke($"PKCS#11 modulu elle verilmis ({EnvVar}): {env}");
            return new[] { Path.GetFullPath(env) };
        }

        // Uygulamanın yanında gömülü modüller önce denenir.
        foreach (var name in BundledNames)
            TryAdd(Path.Combine(AppContext.BaseDirectory, name));
        if (found.Count > 0)
            log?.Invoke("Gomulu PKCS#11 modul(ler)i: " +
                        string.Join(", ", found.Select(Path.GetFileName)));

        foreach (var dir in SearchDirectories)
            foreach (var name in KnownNames)
                TryAdd(Path.Combine(dir, name));
        // The pattern scan runs after exact names, so exactly named modules keep their earlier
        // place and rescanned duplicates are dropped.
        foreach (var path in ScanDirectories(log))
            TryAdd(path);

        if (found.Count == 0)
            log?.Invoke("macOS'ta yuklenebilir PKCS#11 modulu bulunamadi — kart yazilimi kurulu mu? " +
                        $"Tam yol {EnvVar} ile de verilebilir.");
        else
            log?.Invoke($"Bulunan PKCS#11 modulleri (tercih sirasi): {string.Join(", ", found)}");
        return found;
    }

    /// <summary>
    /// <see cref="EnvVar"/> boşsa bulunan modülü bu ortam değişkenine yazar.
    /// <paramref name="probe"/> verilirse ve birden çok aday varsa adaylar sırayla
    /// denenir ve kartı gören <em>ilk</em> modül seçilir; hiçbiri kartı görmezse
    /// listenin ilki kalır.
    /// </summary>
    public void Apply(Action<string>? log = null, Func<string, bool>? probe = null)
    {
        // Any non-blank override wins, even one naming a missing file; nothing is searched or
        // written then.
        if (!string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable(EnvVar))) return;
        var found = FindModules(log);
        if (found.Count == 0) return;

        var chosen = found[0];
        // Probing only matters with two or more candidates; a single candidate is taken without
        // calling the probe.
        if (probe != null && found.Count > 1)
        {
            foreach (var candidate in found)
            {
                // The variable is set before each probe, so the probe sees the candidate through
                // the environment as well as the argument.
                Environment.SetEnvironmentVariable(EnvVar, candidate);
                bool ok;
                try { ok = probe(candidate); }
                catch (Exception ex)
                {
                    log?.Invoke($"Modul denenirken hata ({Path.GetFileName(candidate)}): {ex.Message}");
                    // A throwing probe counts as not seeing the card, and the loop moves on to the
                    // next candidate.
                    ok = false;
                }
                if (ok)
                {
                    chosen = candidate;
                    log?.Invoke($"Karti goren modul secildi: {candidate}");
                    break;
                }
                log?.Invoke($"Bu modul karti gormedi: {Path.GetFileName(candidate)}");
            }
        }
        // Rewritten unconditionally so that, when no probe succeeded, the variable falls back from
        // the last tried candidate to the first one.
        Environment.SetEnvironmentVariable(EnvVar, chosen);
        log?.Invoke($"PKCS#11 modulu Core'a bildirildi ({EnvVar}): {chosen}");
        var others = found.Where(m => m != chosen).ToList();
        if (others.Count > 0)
            log?.Invoke($"Diger adaylar (kullanilmadi): {string.Join(", ", others)}");
    }

    private static IEnumerable<string> ScanDirectories(Action<string>? log)
    {
        foreach (var dir in SearchDirectories)
        {
            if (!Directory.Exists(dir)) continue;
            IEnumerable<string> files;
            try
            {
                files = Directory.EnumerateFiles(dir)
                    .Where(f => f.EndsWith(".dylib", StringComparison.OrdinalIgnoreCase)
                             || f.EndsWith(".so", StringComparison.OrdinalIgnoreCase))
                    .Where(f =>
                    {
                        var name = Path.GetFileName(f).ToLowerInvariant();
                        // Case-insensitive substring match; "p11" also covers every name
                        // containing "pkcs11".
                        return name.Contains("pkcs11") || name.Contains("p11");
                    });
            }
            catch (Exception ex)
            {
                log?.Invoke($"Dizin taranamadi ({dir}): {ex.Message}");
                continue;
            }
            foreach (var f in files) yield return f;
        }
    }

    // --- Mimari denetimi (Mach-O universal / fat + tek mimarili thin) -----------

    private const uint MachoMagic64 = 0xFEEDFACF;     // thin 64-bit
    /// <summary>
    /// Thin Mach-O magics are read little-endian, matching the byte order of the headers they are
    /// compared against.
    /// </summary>
    private const uint MachoMagic32 = 0xFEEDFACE;
    private const uint FatMagic = 0xCAFEBABE;         // universal / fat binary
    private const uint FatMagic64 = 0xCAFEBABF;
    private const int CpuTypeX86_64 = 0x01000007;
    private const int CpuTypeArm64 = 0x0100000C;

    private static string ProcessArchName =>
        RuntimeInformation.ProcessArchitecture.ToString();

    private static int CurrentCpuType => RuntimeInformation.ProcessArchitecture switch
    {
        Architecture.X64 => CpuTypeX86_64,
        Architecture.Arm64 => CpuTypeArm64,
        _ => 0,
    };

    /// <summary>
    /// Dosyanın Mach-O başlığını okuyup bu sürecin mimarisiyle yüklenip yüklenemeyeceğini
    /// döner. Okuyamadığımız tüm durumlarda (farklı format, kısa/bozuk dosya)
    /// <see langword="true"/> döner — gerçekte yüklenebilen bir modülü atlamamak için.
    /// </summary>
    private static bool IsLoadableArchitecture(string path, out string archs)
    {
        archs = "bilinmiyor";
        var cpu = CurrentCpuType;
        // Processes on other architectures accept every file rather than reject modules that might
        // load.
        if (cpu == 0) return true; // tanınmayan mimari — okuyamadık saymak daha doğru

        try
        {
            using var fs = File.OpenRead(path);
            byte[] header = new byte[8];
            if (fs.Read(header, 0, 8) < 8) return true;

            // Fat / universal: başlık BIG-ENDIAN
            uint magicBE = BinaryPrimitives.ReadUInt32BigEndian(header);
            if (magicBE is FatMagic or FatMagic64)
            {
                // 0 or more than 32 entries is treated as an unreadable header, which also bounds
                // the buffer allocation.
                int nArchs = (int)BinaryPrimitives.ReadUInt32BigEndian(header.AsSpan(4));
                if (nArchs <= 0 || nArchs > 32) return true; // bozuk — okuyamadık

                // Each fat_arch record is 20 bytes (five 32-bit fields) or 32 bytes in the 64-bit
                // form; cputype is the first field in both. Example: 2 entries read 40 or 64
                // bytes.
                int rec = magicBE == FatMagic64 ? 32 : 20;
                var buf = new byte[rec * nArchs];
                if (fs.Read(buf, 0, buf.Length) < buf.Length) return true;

                var all = new List<string>();
                bool match = false;
                for (int i = 0; i < nArchs; i++)
                {
                    int cpuType = BinaryPrimitives.ReadInt32BigEndian(buf.AsSpan(i * rec, 4));
                    all.Add(CpuName(cpuType));
                    if (cpuType == cpu) match = true;
                }
                archs = string.Join("+", all);
                return match;
            }

            // Thin binary: 4 bayt sonrasında cputype — LITTLE-ENDIAN
            uint magicLE = BinaryPrimitives.ReadUInt32LittleEndian(header);
            if (magicLE is MachoMagic32 or MachoMagic64)
            {
                int cpuType = BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(4));
                archs = CpuName(cpuType);
                return cpuType == cpu;
            }

            // Bu iki Mach-O türü değil; format bilinmiyor — atlama.
            return true;
        }
        catch
        {
            // Any read or open failure counts as loadable so a usable module is never skipped.
            return true;
        }
    }

    private static string CpuName(int cpuType) => cpuType switch
    {
        CpuTypeX86_64 => "x86_64",
        CpuTypeArm64 => "arm64",
        _ => $"cpu:0x{cpuType:X8}",
    };
}
