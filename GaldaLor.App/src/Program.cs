/*
 * Entry point that stores the arguments, then either runs one setup command and exits with 0 or
 * starts the Avalonia desktop app. Setup commands cover protocol registration, autostart toggling
 * and forgetting the saved PIN, and none of them opens a window. The desktop lifetime uses
 * explicit shutdown, so the process keeps running until the app asks it to stop.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using GaldaLor.Platform;

namespace GaldaLor.App;

static class Program
{
    /// <summary>Komut satırı argümanları.</summary>
    public static string[] Args { get; private set; } = [];

    [STAThread]
    public static int Main(string[] args)
    {
        Args = args;

        // Arka plan / kurulum komutları — pencere açılmaz.
        if (TryRunHeadlessCommand(args, out var exitCode))
            return exitCode;
        return BuildAvaloniaApp().StartWithClassicDesktopLifetime(args, ShutdownMode.OnExplicitShutdown);
    }

    /// <summary>Avalonia DevTools / Previewer için kurucu.</summary>
    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont()
            .LogToTrace();

    /// <summary>
    /// Avalonia'dan önce çalıştırılan komutlar; arayüz açmadan çıkarlar.
    /// </summary>
    private static bool TryRunHeadlessCommand(string[] args, out int exitCode)
    {
        exitCode = 0;
        // --nodevice is skipped wherever it appears, so "--nodevice --register" still registers;
        // with only --nodevice or no arguments the UI starts.
        var command = args.FirstOrDefault(a => !a.Equals("--nodevice", StringComparison.OrdinalIgnoreCase));
        if (command is null) return false;

        // Lower-casing makes the match case-insensitive, so "--REGISTER" is handled like
        // "--register".
        switch (command.ToLowerInvariant())
        {
            case "--register-silent":
            case "--register":
                PlatformServices.Protocol.Register();
                // Both forms register, but only the non-silent form prints the description to the
                // console.
                if (command.Equals("--register", StringComparison.OrdinalIgnoreCase))
                    Console.WriteLine($"Tarayıcıdan imzalama kaydı: {PlatformServices.Protocol.Describe()}");
                return true;
            case "--unregister-silent":
            case "--unregister":
                PlatformServices.Protocol.Unregister();
                return true;
            case "--autostart-on":
                PlatformServices.AutoStart.Enable();
                return true;
            case "--autostart-off":
                PlatformServices.AutoStart.Disable();
                return true;
            case "--forget-pin":
                PlatformServices.Secrets.Clear(SecretNames.CardPin);
                return true;
            // An unknown first argument falls through to the normal UI start.
            default:
                return false;
        }
    }
}
