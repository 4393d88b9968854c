using System.Collections.Generic;

namespace GaldaLor.Core.Protocol;

/// <summary>
/// Protokol URI'sindeki 'api' adresine uygulanan güvenlik denetimi:
/// yalnızca http/https kabul edilir; izin listesi doluysa yalnızca listedeki sunuculara izin verilir.
/// </summary>
public static class ImzaSecurity
{
    /// <summary>
    /// İzin verilen callback sunucuları. Boşsa sunucu denetimi yapılmaz.
    /// </summary>
    public static readonly HashSet<string> AllowedApiHosts = new(System.StringComparer.OrdinalIgnoreCase);

    public static void EnsureApiAllowed(string apiBase)
    {
        if (!System.Uri.TryCreate(apiBase, System.UriKind.Absolute, out var uri))
            throw new System.ArgumentException("Geçersiz api adresi: " + apiBase);

        if (uri.Scheme != System.Uri.UriSchemeHttps && uri.Scheme != System.Uri.UriSchemeHttp)
            throw new System.ArgumentException("api yalnızca http/https olabilir: " + apiBase);

        // With an empty list, any host over http or https passes.
        if (AllowedApiHosts.Count == 0) return; // izin listesi boş: sunucu denetimi yok

        // Only the host is compared, ignoring case; a listed host is accepted on any port and
        // path.
        if (!AllowedApiHosts.Contains(uri.Host))
            throw new System.UnauthorizedAccessException(
                "İzin verilmeyen sunucu: " + uri.Host + ". Bu istek reddedildi.");
    }
}
