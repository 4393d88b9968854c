namespace GaldaLor.Platform.Mac;

/// <summary>
/// macOS yolları: veriler ~/Library/Application Support/GaldaLor, günlükler ~/Library/Logs/GaldaLor.
/// </summary>
public sealed class MacAppPaths : IAppPaths
{
    public MacAppPaths()
    {
        var library = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Library");
        DataDirectory = Path.Combine(library, "Application Support", AppIdentity.FolderName);
        LogDirectory = Path.Combine(library, "Logs", AppIdentity.FolderName);
        ConfigFile = Path.Combine(DataDirectory, AppIdentity.ConfigFileName);
    }

    public string DataDirectory { get; }
    public string LogDirectory { get; }
    public string ConfigFile { get; }
    public string InstallDirectory => AppContext.BaseDirectory;

    /// <summary>
    /// Klasörleri oluşturur; kullanıcının yapılandırması yoksa kurulumla gelen varsayılan
    /// galdalor.json'u kopyalar.
    /// </summary>
    public void EnsureConfigSeeded()
    {
        Directory.CreateDirectory(DataDirectory);
        Directory.CreateDirectory(LogDirectory);
        var shipped = Path.Combine(InstallDirectory, AppIdentity.ConfigFileName);
        if (!File.Exists(ConfigFile) && File.Exists(shipped))
            File.Copy(shipped, ConfigFile);
    }
}
