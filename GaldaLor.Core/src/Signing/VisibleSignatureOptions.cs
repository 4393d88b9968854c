namespace GaldaLor.Core.Signing;

/// <summary>
/// Belgede gözle okunan imza damgası. Kriptografik geçerliliği etkilemez;
/// yalnızca imzanın belgede nasıl ve nerede görüneceğini belirler.
/// </summary>
public sealed class VisibleSignatureOptions
{
    /// <summary>
    /// Damga görseli: PNG baytları (ör. imzacının el yazısı imzası). Null olabilir.
    /// </summary>
    public byte[]? Image { get; init; }

    /// <summary>
    /// Damgada gösterilecek imzacı adı.
    /// </summary>
    public string? SignerName { get; init; }

    /// <summary>Kutu genisligi (PDF noktasi). Varsayilan 200.</summary>
    public float Width { get; init; } = 200;

    /// <summary>Kutu yuksekligi (PDF noktasi). Varsayilan 70.</summary>
    public float Height { get; init; } = 70;

    /// <summary>Sayfa sag kenarindan bosluk.</summary>
    public float MarginX { get; init; } = 36;

    /// <summary>Sayfa alt kenarindan bosluk.</summary>
    public float MarginY { get; init; } = 36;

    /// <summary>"right" (sag alt) veya "center" (alt orta).</summary>
    public string Align { get; init; } = "right";

    /// <summary>Damga metni için kullanılacak TTF yazı tipi yolu. Null olabilir.</summary>
    public string? FontPath { get; init; }
}
