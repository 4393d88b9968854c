/*
 * Lists certificates from the current user's personal store that can sign now: they must have a
 * private key and be within their validity window, optionally also allowing non-repudiation.
 * Thumbprint lookup reuses that list, so it returns only currently valid signing certificates.
 */
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;

namespace GaldaLor.Core.Signing;

public static class CertificateService
{
    /// <summary>İmzalama için uygun, süresi geçmemiş, özel anahtarı olan sertifikalar.</summary>
    public static IReadOnlyList<X509Certificate2> GetSigningCertificates(bool onlyNonRepudiation = false)
    {
        using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
        // OpenExistingOnly keeps the call from creating the store when it is absent.
        store.Open(OpenFlags.OpenExistingOnly);

        // Local time is compared because NotBefore and NotAfter are returned as local DateTime
        // values.
        var now = DateTime.Now;
        return store.Certificates.Cast<X509Certificate2>()
            .Where(c => c.HasPrivateKey && c.NotBefore <= now && c.NotAfter >= now)
            .Where(c => !onlyNonRepudiation || HasNonRepudiation(c))
            .ToList();
    }

    /// <summary>Thumbprint ile (boşluk/büyük-küçük harf duyarsız) geçerli imza sertifikası.</summary>
    public static X509Certificate2? FindByThumbprint(string thumbprint)
    {
        // Spaces are stripped, so "ab cd" and "ABCD" match the same certificate.
        var normalized = thumbprint.Replace(" ", string.Empty).ToUpperInvariant();
        return GetSigningCertificates()
            .FirstOrDefault(c => string.Equals(c.Thumbprint, normalized, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// The first KeyUsage extension decides; certificates without one pass.
    /// </summary>
    private static bool HasNonRepudiation(X509Certificate2 cert)
    {
        foreach (var ext in cert.Extensions)
        {
            if (ext is X509KeyUsageExtension ku)
                return ku.KeyUsages.HasFlag(X509KeyUsageFlags.NonRepudiation);
        }
        // KeyUsage uzantısı yoksa kısıt uygulanmaz
        return true;
    }
}
