using GaldaLor.Platform.Mac;

namespace GaldaLor.Platform;

/// <summary>
/// Platform hizmetlerinin tek giriş noktası. Uygulamanın tek platformu macOS olduğundan
/// macOS uygulamaları kullanılır.
/// </summary>
public static class PlatformServices
{
    /// <summary>Tanı günlüğü; uygulama başlarken atanır.</summary>
    public static Action<string>? Log { get; set; }

    public static string PlatformName => "macOS";

    public static IAppPaths Paths { get; } = new MacAppPaths();
    public static IPkcs11ModuleLocator Pkcs11Modules { get; } = new MacPkcs11ModuleLocator();
    public static ISingleInstance SingleInstance { get; } = new MacSingleInstance(Paths.DataDirectory);
    public static IProtocolRegistrar Protocol { get; } = new MacProtocolRegistrar();
    public static IAutoStart AutoStart { get; } = new MacLaunchAgentAutoStart();
    public static ISecretStore Secrets { get; } = new MacKeychainSecretStore();
}
