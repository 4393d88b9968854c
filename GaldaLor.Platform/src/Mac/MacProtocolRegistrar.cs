namespace GaldaLor.Platform.Mac;

/// <summary>
/// <c>imza://</c> şeması macOS'ta uygulama paketinin Info.plist'inde bildirilir; çalışma zamanında
/// kayıt gerekmez. Register/Unregister paketi LaunchServices'e (<c>lsregister</c>) yeniden
/// kaydettirir ya da unutturur.
/// </summary>
public sealed class MacProtocolRegistrar : IProtocolRegistrar
{
    public const string Scheme = "imza";

    private const string LsRegister =
        "/System/Library/Frameworks/CoreServices.framework/Frameworks/LaunchServices.framework/Support/lsregister";

    public bool NeedsRuntimeRegistration => false;

    public void Register() => MacTool.Run(LsRegister, "-f", BundlePath);

    public void Unregister() => MacTool.Run(LsRegister, "-u", BundlePath);

    public string Describe() => $"{Scheme}:// → {BundlePath}";

    /// <summary>Programı taşıyan .app paketi; paket dışında çalışıyorsa kurulum klasörü.</summary>
    private static string BundlePath
    {
        get
        {
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            for (var d = dir; d is not null; d = d.Parent)
                if (d.Name.EndsWith(".app", StringComparison.OrdinalIgnoreCase)) return d.FullName;
            return dir.FullName.TrimEnd(Path.DirectorySeparatorChar);
        }
    }
}
