namespace GaldaLor.Core.Signing;

public sealed class SignOptions
{
    public string? Reason { get; init; }
    public string? Location { get; init; }

    /// <summary>
    /// Zaman damgası sunucusu (RFC 3161). Verilirse imza <b>PAdES-B-T</b> olur: imza
    /// zamanı sunucunun saatine sabitlenir. Verilmezse imza B-B kalır.
    /// </summary>
    public iText.Signatures.ITSAClient? TsaClient { get; init; }

    /// <summary>
    /// B-LT: sertifika zinciri + OCSP/CRL yanıtları imzanın kendi kapsamına alınır
    /// (DSS). Doğrulayıcı ağa çıkmadan, iptal kontrolüyle doğrulayabilir.
    /// </summary>
    public bool Ltv { get; init; }

    /// <summary>
    /// CAdES-LT (PAdES-B-LT): uzun süreli doğrulama verisinin imzaya ayrıca eklenmesi.
    /// </summary>
    public bool LongTerm { get; init; }

    /// <summary>
    /// Verilirse imza belgede görünür bir damga olarak basılır.
    /// Null ise imza görünmezdir.
    /// </summary>
    public VisibleSignatureOptions? Appearance { get; init; }

    /// <summary>
    /// Hash name passed as-is to CreateSignature on the chosen identity.
    /// </summary>
    public string HashAlgorithm { get; init; } = "SHA-256";
}
