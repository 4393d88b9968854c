/*
 * Loads trusted TSA certificates once from embedded resources and matches a timestamp response
 * signer against them. Resources that cannot be read or parsed are skipped.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.X509.Store;

namespace GaldaLor.Core.Tsa;

/// <summary>
/// Gömülü güvenilen TSA sertifikaları.
/// </summary>
internal static class KamuSmTrust
{
    /// <summary>
    /// Lazy runs Load only on first access and caches the list for later callers.
    /// </summary>
    private static readonly Lazy<IReadOnlyList<X509Certificate>> Certificates = new(Load);

    public static IReadOnlyList<X509Certificate> TsaCertificates => Certificates.Value;

    /// <summary>Yanıttaki imzacı kimliği bilinen bir TSA ile eşleşiyorsa o sertifikayı döndürür.</summary>
    public static X509Certificate? MatchTsa(SignerID signerId)
    {
        // Returns the first certificate the signer identifier matches; a certificate that throws
        // during matching is skipped.
        foreach (var cert in TsaCertificates)
        {
            try
            {
                if (signerId.Match(cert)) return cert;
            }
            catch
            {
                // sertifika ayrıştırılamadığında deneme atlanır
            }
        }
        return null;
    }

    private static List<X509Certificate> Load()
    {
        var list = new List<X509Certificate>();
        var assembly = typeof(KamuSmTrust).Assembly;
        var parser = new X509CertificateParser();

        foreach (var resourceName in assembly.GetManifestResourceNames())
        {
            // A resource is loaded only if its name both contains "KamuSmCerts" and ends in
            // ".cer", ignoring case.
            if (!resourceName.Contains("KamuSmCerts", System.StringComparison.OrdinalIgnoreCase) ||
                !resourceName.EndsWith(".cer", System.StringComparison.OrdinalIgnoreCase)) continue;

            try
            {
                using var stream = assembly.GetManifestResourceStream(resourceName);
                if (stream is null) continue;
                var cert = parser.ReadCertificate(stream);
                if (cert is not null) list.Add(cert);
            }
            catch
            {
                // bozuk gömülü sertifika tüm kontrolü düşürmesin
            }
        }

        return list;
    }
}
