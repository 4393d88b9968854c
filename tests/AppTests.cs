/*
 * Exercises the program's command-line switches, the platform secret store, the single-instance
 * lock, the config file and the prompt windows under the headless Avalonia dispatcher. Command
 * tests call Program.Main directly and check the effect outside the process: the lsregister dump,
 * the launch agent plist under the test home, or the stored PIN. Window tests start a prompt task
 * without awaiting it, find its window with TestApp.WaitForWindow, click buttons by label, and
 * then pump the UI until the task completes. Most tests that change shared state, such as the PIN,
 * device credentials, registration or config text, clear or restore it before they end.
 */
using System.Diagnostics;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using GaldaLor.App;
using GaldaLor.App.Crm;
using GaldaLor.Core.Signing;
using GaldaLor.Platform;
using GaldaLor.Platform.Mac;
using Xunit;

namespace GaldaLor.Tests;

public class HeadlessCommandTests
{
    /// <summary>
    /// Runs lsregister with -dump and returns its whole standard output, which callers search for a
    /// "path: " line naming the bundle directory. Output is read to the end before WaitForExit, so
    /// the child cannot stall on a full output pipe.
    /// </summary>
    internal static string Dump()
    {
        var info = new ProcessStartInfo("/System/Library/Frameworks/CoreServices.framework/Frameworks/LaunchServices.framework/Support/lsregister", "-dump")
            { RedirectStandardOutput = true };
        using var p = Process.Start(info)!;
        var output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return output;
    }

    [Fact]
    public void RegisterAndUnregister_AddAndForgetTheBundleInLaunchServices()
    {
        // BaseDirectory ends in a separator; trimming it gives the path in the form the test looks
        // for after "path: ".
        var bundle = AppContext.BaseDirectory.TrimEnd('/');
        Assert.Equal(0, Program.Main(new[] { "--register" }));
        Assert.Contains("path: " + bundle, Dump());
        // Unregistering must also exit with 0, and afterwards the path line must be gone, so the
        // test leaves registration as it found it.
        Assert.Equal(0, Program.Main(new[] { "--unregister-silent" }));
        Assert.DoesNotContain("path: " + bundle, Dump());
    }

    [Fact]
    public void AutostartOnAndOff_WriteAndRemoveTheLaunchAgent()
    {
        // The agent file is expected under TestApp.Home, in Library/LaunchAgents.
        var plist = Path.Combine(TestApp.Home, "Library", "LaunchAgents", "com.lanbevan.eimza.plist");
        Program.Main(new[] { "--autostart-on" });
        // The written agent must start the program with --tray.
        Assert.Contains("<string>--tray</string>", File.ReadAllText(plist));
        Assert.True(PlatformServices.AutoStart.IsEnabled());
        // --autostart-off is passed together with --nodevice, and the plist must then be deleted
        // outright, not only disabled.
        Program.Main(new[] { "--nodevice", "--autostart-off" });
        Assert.False(File.Exists(plist));
    }

    [Fact]
    public void ForgetPin_ClearsTheStoredPin()
    {
        // A PIN is saved first so that --forget-pin has something to clear.
        PinStore.Save("4321");
        Assert.Equal(0, Program.Main(new[] { "--forget-pin" }));
        Assert.False(PinStore.HasPin);
    }
}

public class PlatformTests
{
    [Fact]
    public void SecretStore_KeepsFindsAndClearsThePinAndTheDeviceCredentials()
    {
        // The key value holds a non-ASCII character, so the round trip also checks that text
        // survives the store unchanged.
        PinStore.Save("123456");
        DeviceKeyStore.Save(new DeviceKeyStore.Credentials("cihaz-1", "anahtar-ç"));
        Assert.Equal("123456", PinStore.TryLoad());
        // Assert.Equal against a freshly built Credentials relies on it comparing by its two
        // fields.
        Assert.Equal(new DeviceKeyStore.Credentials("cihaz-1", "anahtar-ç"), DeviceKeyStore.TryLoad());

        // After both Clear calls, HasPin, TryLoad and HasCredentials must all report that nothing
        // is stored.
        PinStore.Clear();
        DeviceKeyStore.Clear();
        Assert.False(PinStore.HasPin);
        Assert.Null(PinStore.TryLoad());
        Assert.False(DeviceKeyStore.HasCredentials);
    }

    [Fact]
    public void SingleInstance_RefusesASecondHolderUntilReleased()
    {
        // A fresh temporary directory keeps this lock apart from the one the running test app
        // holds.
        var dir = Directory.CreateTempSubdirectory().FullName;
        var first = new MacSingleInstance(dir);
        var second = new MacSingleInstance(dir);
        Assert.True(first.TryAcquire());
        // Both instances use the same directory, so the second fails while the first holds the
        // lock, and after Release the same second object succeeds.
        Assert.False(second.TryAcquire());
        first.Release();
        Assert.True(second.TryAcquire());
        second.Release();
    }

    [Fact]
    public void AppConfig_LoadsTheShippedFile_AndSaveCrmSectionKeepsTheOthers()
    {
        ((MacAppPaths)PlatformServices.Paths).EnsureConfigSeeded();
        // The cast ties this test to the macOS paths; seeding before Load makes the shipped file
        // the one that is read.
        var config = AppConfig.Load();
        Assert.InRange(config.Crm.LocalPort, 1, 65535);
        // Matching the shipped TSA password value shows the seeded file was the one loaded.
        Assert.Equal("PAROLANIZI_BURAYA_YAZIN", config.Tsa!.Password);
        Assert.True(config.Appearance!.Visible);
        // The raw text is kept because SaveCrmSection writes the real config file, which is
        // restored at the end.
        var before = File.ReadAllText(PlatformServices.Paths.ConfigFile);

        var crm = config.Crm;
        crm.PairedOrigin = "https://crm.ornek.example";
        crm.CrmName = "Örnek CRM";
        // Only the Crm section may change: after reloading, the new pairing and name show, while
        // the TSA URL and appearance alignment are unchanged.
        AppConfig.SaveCrmSection(crm);
        var reloaded = AppConfig.Load();
        Assert.True(reloaded.Crm.IsPaired);
        Assert.Equal("Örnek CRM", reloaded.Crm.CrmName);
        Assert.Equal(config.Tsa.Url, reloaded.Tsa!.Url);
        Assert.Equal(config.Appearance.Align, reloaded.Appearance!.Align);

        // Writes the original text back; this runs only when every assertion above has passed.
        File.WriteAllText(PlatformServices.Paths.ConfigFile, before);
    }
}

public class WindowTests
{
    [AvaloniaFact]
    public async Task PinPad_TakesDigitsAndReturnsThePin()
    {
        // The prompt is started but not awaited, since its window only appears once the dispatcher
        // runs.
        var ask = GaldaLor.App.App.Prompts.AskPinAsync("ÖRNEK KULLANICI", "PIN yanlış.");
        var window = await TestApp.WaitForWindow<PinPromptWindow>();
        // Enters 2, 5, 8, 0, then "Sil" removes the last digit, so the PIN returned must be 258.
        foreach (var digit in "2580") TestApp.Click(window.Button(digit.ToString()));
        TestApp.Click(window.Button("Sil"));
        TestApp.Click(window.FindControl<Button>("OkButton")!);

        // Pump runs the UI until the prompt task finishes; after OK the entry pairs "258" with
        // true.
        Assert.Equal(new PinEntry("258", true), await TestApp.Pump(ask));
    }

    [AvaloniaFact]
    public async Task PairPrompt_ReturnsApproveOrDeny()
    {
        var allow = GaldaLor.App.App.Prompts.AskPairAsync("LanbeVan (crm.ornek.example)", "eski.example");
        TestApp.Click((await TestApp.WaitForWindow<PairPromptWindow>()).Button("İzin Ver"));
        // With a previous origin given, clicking "İzin Ver" yields (true, false).
        Assert.Equal((true, false), await TestApp.Pump(allow));

        // With no previous origin, clicking "Reddet" yields (false, false).
        var deny = GaldaLor.App.App.Prompts.AskPairAsync("LanbeVan (crm.ornek.example)", null);
        TestApp.Click((await TestApp.WaitForWindow<PairPromptWindow>()).Button("Reddet"));
        Assert.Equal((false, false), await TestApp.Pump(deny));
    }

    [AvaloniaFact]
    public async Task CertificatePicker_ReturnsTheSelectedIdentity()
    {
        // ShowPromptAsync needs a shown owner window.
        var owner = new Window();
        owner.Show();
        var identities = new ISigningIdentity[] { FakeSigningIdentity.GetOrCreate(), FakeSigningIdentity.GetOrCreate() };
        var picker = new CertificatePickerWindow(identities);
        var chosen = picker.ShowPromptAsync(owner);
        // Selecting row 1 before clicking "Seç" must make the picker return true and expose the
        // identity at index 1.
        picker.FindControl<ListBox>("CertList")!.SelectedIndex = 1;
        TestApp.Click(picker.Button("Seç"));

        Assert.True(await TestApp.Pump(chosen));
        Assert.Same(identities[1], picker.SelectedIdentity);
        owner.Close();
    }

    [AvaloniaFact]
    public async Task StatusWindow_OpensAndShowsTheTestModeBadge()
    {
        // The main window is expected to be open already; the badge shows because the test app
        // runs with NoDevice on, which other tests turn off and restore.
        var window = await TestApp.WaitForWindow<MainWindow>();
        Assert.True(window.FindControl<TextBlock>("NoDeviceBadge")!.IsVisible);
        Assert.StartsWith("Sürüm 1.0.0", window.FindControl<TextBlock>("VersionText")!.Text);
    }
}
