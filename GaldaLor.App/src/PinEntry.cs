namespace GaldaLor.App;

/// <summary>Girilen PIN ve kaydedilip kaydedilmeyeceği.</summary>
public sealed record PinEntry(string Pin, bool Remember);
