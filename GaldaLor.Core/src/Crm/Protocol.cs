using System;
using System.Text.Json.Serialization;

namespace GaldaLor.Core.Crm;

/// <summary>Hello isteği — istemci kendini tanıtır.</summary>
public sealed record HelloData(string Client);

/// <summary>
/// Cihaz durumu: uygulama, sürüm, eşleşme, e-imza kartı takılı mı,
/// PIN kayıtlı mı ve bağlantı durumu.
/// </summary>
public sealed record StatusData(
    string App, string Version, bool Paired,
    string? CrmName = null,
    bool? CardPresent = null, bool? PinStored = null,
    string? ConnState = null);

/// <summary>Eşleşme isteği — kayıt jetonu.</summary>
public sealed record PairData(string ApiBase, string RegistrationToken, string CrmName);

/// <summary>Eşleşme yanıtı.</summary>
public sealed record PairedData(string DeviceId, string CrmName);

/// <summary>İmzalama isteği.</summary>
public sealed record SignData(
    string JobId, string JobToken,
    string? Reason = null, string? Location = null,
    bool? Visible = null, bool? Tsa = null,
    string? Thumbprint = null);

/// <summary>Aşama durumu.</summary>
public sealed record ProgressData(string JobId, string Stage);

/// <summary>İmzalama sonucu.</summary>
public sealed record DoneData(string JobId, string Signer, DateTimeOffset SignedAt);

/// <summary>Hata mesajı.</summary>
public sealed record ErrorData(string JobId, string Code, string Message);
