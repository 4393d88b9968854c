namespace GaldaLor.Platform;

/// <summary>
/// Uygulamanın kullandığı yollar.
/// </summary>
public interface IAppPaths
{
    /// <summary>
    /// The interface sets no rule for whether these directories exist when read.
    /// </summary>
    string DataDirectory { get; }
    string LogDirectory { get; }
    string ConfigFile { get; }
    /// <summary>Kurulum dizini.</summary>
    string InstallDirectory { get; }
}
