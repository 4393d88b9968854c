using System;
using System.Text.Json.Serialization;

namespace GaldaLor.Core.Crm;

/// <summary>Hello so'rovi — kim ekanimizni ko'rsatamiz.</summary>
public sealed record HelloData(string Client);

/// <summary>
/// Qurilma holati: ilova, versiya, pairing, eIMZO kartasi bormi,
/// PIN saqlanganmi va tarmoq rejimi.
/// </summary>
public sealed record StatusData(
    string App, string Version, bool Paired,
    string? CrmName = null,
    bool? CardPresent = null, bool? PinStored = null,
    string? ConnState = null);

/// <summary>Pairing so'rovi — registration token.</summary>
public sealed record PairData(string ApiBase, string RegistrationToken, string CrmName);

/// <summary>Pairing javobi.</summary>
public sealed record PairedData(string DeviceId, string CrmName);

/// <summary>Imzolash so'rovi.</summary>
public sealed record SignData(
    string JobId, string JobToken,
    string? Reason = null, string? Location = null,
    bool? Visible = null, bool? Tsa = null,
    string? Thumbprint = null);

/// <summary>Bosqich holati.</summary>
public sealed record ProgressData(string JobId, string Stage);

/// <summary>Imzolash natijasi.</summary>
public sealed record DoneData(string JobId, string Signer, DateTimeOffset SignedAt);

/// <summary>Xato xabari.</summary>
public sealed record ErrorData(string JobId, string Code, string Message);
