namespace GaldaLor.Platform;

/// <summary>
/// Gizli değerlerin (PIN, cihaz anahtarı) saklandığı depo.
/// </summary>
public interface ISecretStore
{
    bool Has(string name);
    void Save(string name, byte[] secret);
    /// <summary>
    /// Returns null when no secret exists under the name, unlike Has, which only reports presence.
    /// </summary>
    byte[]? TryLoad(string name);
    void Clear(string name);
}

/// <summary>
/// Storage keys for ISecretStore; changing one makes previously saved secrets unreachable.
/// </summary>
public static class SecretNames
{
    public const string CardPin = "pin";
    public const string DeviceKey = "device";
}
