namespace GaldaLor.Platform;

/// <summary>
/// Uygulamanın platformdan bağımsız kimliği.
/// </summary>
public static class AppIdentity
{
    /// <summary>
    /// Shown to users; unlike FolderName and ConfigFileName it contains a non-ASCII character.
    /// </summary>
    public const string DisplayName = "LanbeVan e-İmza";
    /// <summary>Kurulum klasör adı.</summary>
    public const string FolderName = "GaldaLor";
    /// <summary>Uygulamanın bundle kimliği.</summary>
    public const string BundleId = "com.lanbevan.eimza";
    /// <summary>Tek örnek kilitleri bu addan türetilir.</summary>
    public const string ResidentLockName = "GaldaLor.Resident";
    /// <summary>Ayarların saklandığı dosya adı.</summary>
    public const string ConfigFileName = "galdalor.json";
}
