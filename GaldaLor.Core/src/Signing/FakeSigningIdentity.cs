using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using iText.Signatures;

namespace GaldaLor.Core.Signing;

/// <summary>
/// Test/deneme için kendi kendine imzalanmış bir sertifika. Kullanıcının açıkça seçtiği,
/// tamamen yerel bir kimliktir: PIN'e ya da karta bağlı değildir. Gerçek bir anahtarla
/// gerçek bir imza atılır, yalnızca güvenilmeyen (self-signed, issuer=subject) bir sertifikayla.
/// </summary>
public sealed class FakeSigningIdentity : ISigningIdentity
{
    public X509Certificate2 Certificate { get; }
    /// <summary>
    /// The null check only covers null; an empty simple name is returned as-is.
    /// </summary>
    public string DisplayName => Certificate.GetNameInfo(X509NameType.SimpleName, forIssuer: false) ?? Certificate.Subject;
    public string Source => "Test kimliği (deneme)";
    public bool RequiresPin => false;

    /// <summary>Sertifika + anahtar PFX dosyasının bulunduğu klasör.</summary>
    public static string StorageDirectory { get; set; } = AppContext.BaseDirectory;

    private const string PfxFileName = "fake_imza.pfx";

    private FakeSigningIdentity(X509Certificate2 certificate) => Certificate = certificate;

    public IExternalSignature CreateSignature(string hashAlgorithm, string? pin)
        => new CngExternalSignature(Certificate, hashAlgorithm);

    /// <summary>
    /// On Windows the key is kept in memory only (EphemeralKeySet) so loading the PFX leaves no key
    /// file behind; other platforms do not get this flag.
    /// </summary>
    private static X509KeyStorageFlags LoadFlags
        => OperatingSystem.IsWindows()
            ? X509KeyStorageFlags.Exportable | X509KeyStorageFlags.EphemeralKeySet
            : X509KeyStorageFlags.Exportable;

    /// <summary>
    /// Sabit bir dosyadaki kendi-kendine-imzalanmış sertifikayı döndürür; yoksa veya süresi
    /// dolmak üzereyse yeni bir RSA-2048 anahtarıyla üretir. Böylece test imzaları tutarlı
    /// şekilde aynı sertifikayla atılır.
    /// </summary>
    public static FakeSigningIdentity GetOrCreate(Action<string>? log = null)
    {
        Directory.CreateDirectory(StorageDirectory);
        var pfxPath = Path.Combine(StorageDirectory, PfxFileName);

        if (File.Exists(pfxPath))
        {
            // The PFX is stored and loaded with no password, so anyone who can read the folder can
            // use the test key.
            var existing = new X509Certificate2(pfxPath, (string?)null, LoadFlags);
            // Renewed when less than one day is left, so a signing session does not run into the
            // expiry.
            if (existing.NotAfter > DateTimeOffset.Now.AddDays(1))
            {
                log?.Invoke($"Test kimliği: mevcut deneme sertifikası ({existing.Subject})");
                return new FakeSigningIdentity(existing);
            }
            log?.Invoke("Test kimliği: deneme sertifikasının süresi dolmuş, yenisi üretiliyor");
        }

        using var rsa = RSA.Create(2048);
        // The subject marks the certificate as a test that is not valid, so it stays visible in
        // any signature made with it.
        var request = new CertificateRequest("CN=TEST IMZA - GECERSIZ, O=LanbeVan e-Imza Test, C=TR", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        request.CertificateExtensions.Add(
            new X509KeyUsageExtension(X509KeyUsageFlags.NonRepudiation | X509KeyUsageFlags.DigitalSignature, true));
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));

        var now = DateTimeOffset.Now;
        // Backdated by 5 minutes so small clock differences with a verifier do not make it "not
        // yet valid"; valid for 2 years.
        using var generated = request.CreateSelfSigned(now.AddMinutes(-5), now.AddYears(2));
        File.WriteAllBytes(pfxPath, generated.Export(X509ContentType.Pfx));
        log?.Invoke("Test kimliği: yeni deneme sertifikası üretildi -> " + pfxPath);
        // Reloaded from the file so the returned certificate carries its key the same way as the
        // reuse path.
        return new FakeSigningIdentity(new X509Certificate2(pfxPath, (string?)null, LoadFlags));
    }
}
