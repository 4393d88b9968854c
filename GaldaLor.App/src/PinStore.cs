/*
 * Keeps the card PIN in the platform secret store as UTF-8 bytes, always under the same secret
 * name.
 */
using System;
using GaldaLor.Platform;

namespace GaldaLor.App;

/// <summary>
/// Kayıtlı PIN — bkz. <see cref="ISecretStore"/>.
/// </summary>
public static class PinStore
{
    private static ISecretStore Store => PlatformServices.Secrets;

    public static bool HasPin => Store.Has(SecretNames.CardPin);

    public static void Save(string pin)
    {
        var bytes = System.Text.Encoding.UTF8.GetBytes(pin);
        // The temporary byte copy is zeroed whether or not saving throws.
        try { Store.Save(SecretNames.CardPin, bytes); }
        finally { Array.Clear(bytes); }
    }

    public static string? TryLoad()
    {
        var bytes = Store.TryLoad(SecretNames.CardPin);
        if (bytes is null) return null;
        // The buffer from the store is zeroed after decoding; only the decoded string is returned.
        try { return System.Text.Encoding.UTF8.GetString(bytes); }
        finally { Array.Clear(bytes); }
    }

    public static void Clear()
    {
        // A failed delete is only logged, so callers such as the tray menu carry on.
        try { Store.Clear(SecretNames.CardPin); }
        catch (Exception ex) { Diagnostics.Log($"PIN kaydi silinemedi: {ex.Message}"); }
    }
}
