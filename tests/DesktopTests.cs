/*
 * Tests the desktop paths of the app: a PDF dropped on the main window and saved through the save
 * picker, the UI preview windows, the tray menu actions, the single-instance lock as a second
 * process sees it, and the check of a stored PIN before signing. Private fields of Avalonia and of
 * the app are reached by reflection: SavePicker swaps a window's storage provider so the save
 * dialog returns a chosen path, and Private walks into the app's tray object to reach the menu.
 * NoDevice is turned off only inside try blocks and set back to true in finally.
 */
using System.Diagnostics;
using System.Reflection;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Input.Raw;
using Avalonia.Platform.Storage;
using GaldaLor.App;
using GaldaLor.App.Crm;
using GaldaLor.Platform;
using Xunit;

namespace GaldaLor.Tests;

/// <summary>
/// Plays the user at the save picker: answers with the file the test chose. Avalonia keeps its storage
/// interfaces closed to implementers, so this is a proxy over the platform's own file access.
/// </summary>
public class SavePicker : DispatchProxy
{
    /// <summary>
    /// The path the next save dialog returns; set it before the drop.
    /// </summary>
    public static string? Answer { get; set; }
    /// <summary>
    /// The window's real provider, which receives every call other than the save picker.
    /// </summary>
    private IStorageProvider _inner = null!;

    /// <summary>Puts the picker in place of the window's own storage provider.</summary>
    public static void Into(TopLevel window)
    {
        // Create builds an IStorageProvider whose every call is routed to Invoke.
        var proxy = Create<IStorageProvider, SavePicker>();
        ((SavePicker)(object)proxy)._inner = window.StorageProvider;
        // If the field is absent, GetField returns null and SetValue throws.
        typeof(TopLevel).GetField("_storageProvider", BindingFlags.Instance | BindingFlags.NonPublic)!.SetValue(window, proxy);
    }

    /// <summary>
    /// SaveFilePickerAsync is answered by looking up the file at Answer through the real provider,
    /// so that file must already exist; every other method is forwarded unchanged.
    /// </summary>
    protected override object? Invoke(MethodInfo? method, object?[]? args)
        => method!.Name == nameof(IStorageProvider.SaveFilePickerAsync)
            ? _inner.TryGetFileFromPathAsync(new Uri(Answer!))
            : method.Invoke(_inner, args);
}

public class DesktopTests
{
    private static object Private(object owner, string field)
        => owner.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(owner)!;

    [AvaloniaFact]
    public async Task DroppedPdf_IsSignedToTheFileChosenInTheSavePicker()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        var input = Path.Combine(dir, "sozlesme.pdf");
        File.WriteAllBytes(input, TestPdf.Make());
        SavePicker.Answer = Path.Combine(dir, "sozlesme-imzali.pdf");
        // An empty file is created at the answer path because the proxy looks it up as an existing
        // file.
        File.WriteAllBytes(SavePicker.Answer, Array.Empty<byte>());
        var window = new MainWindow();
        // The dropped item comes from the window's own provider, before the proxy replaces it.
        var dropped = await window.StorageProvider.TryGetFileFromPathAsync(new Uri(input));
        SavePicker.Into(window);
        window.Show();
        var data = new DataObject();
        data.Set(DataFormats.Files, new IStorageItem[] { dropped! });
        var center = new Point(window.Bounds.Width / 2, window.Bounds.Height / 2);
        // DragEnter followed by Drop at the window's centre acts like a user's drop.
        window.DragDrop(center, RawDragEventType.DragEnter, data, DragDropEffects.Copy, RawInputModifiers.None);
        window.DragDrop(center, RawDragEventType.Drop, data, DragDropEffects.Copy, RawInputModifiers.None);
        var status = window.FindControl<TextBlock>("StatusText")!;
        await TestApp.Until(() => status.Text!.StartsWith("İmzalandı") || status.Text.StartsWith("HATA"));

        // The status must name the file chosen in the picker, and that file must hold a verifying
        // signature.
        Assert.Equal("İmzalandı: sozlesme-imzali.pdf", status.Text);
        Assert.True(TestPdf.Verifies(File.ReadAllBytes(SavePicker.Answer), "Imza1"));
        window.Close();
    }

    [AvaloniaFact]
    public async Task UiPreview_ShowsThePinPadThePairPromptAndTheCertificatePicker()
    {
        // ShowUiPreview is a private instance method of App, so it is found and called by
        // reflection with the preview name.
        var show = typeof(GaldaLor.App.App).GetMethod("ShowUiPreview", BindingFlags.Instance | BindingFlags.NonPublic)!;
        foreach (var (which, type) in new[] { ("pin", typeof(PinPromptWindow)), ("pair", typeof(PairPromptWindow)), ("cert", typeof(CertificatePickerWindow)) })
        {
            show.Invoke(Application.Current, new object[] { which });
            await TestApp.Until(() => TestApp.OpenWindows().Any(w => w.GetType() == type && w.IsVisible));
            // Closing a preview ends the program, so the test only hides it.
            foreach (var w in TestApp.OpenWindows().Where(w => w.GetType() == type)) w.Hide();
        }
    }

    [AvaloniaFact]
    public async Task TrayMenu_TogglesAutostart_RepairsTheLink_ForgetsThePin_AndRemovesTheServerLink()
    {
        await Gateway.EnsurePaired();
        // _tray on the application and _icon inside it are both private, reached through Private.
        var icon = (TrayIcon)Private(Private(Application.Current!, "_tray"), "_icon");
        var items = icon.Menu!.Items.OfType<NativeMenuItem>().ToDictionary(i => i.Header!);
        // RaiseClicked runs the item's click handling as a real menu click would.
        void Click(string header) => ((INativeMenuItemExporterEventsImplBridge)items[header]).RaiseClicked();

        // The second menu item is expected to show the server link status.
        Assert.StartsWith("Sunucu bağlantısı: ", icon.Menu.Items.OfType<NativeMenuItem>().ElementAt(1).Header);
        // The autostart item is found by a substring of its header rather than by its full text.
        var autostart = items.Keys.Single(h => h.Contains("başlat"));
        var was = PlatformServices.AutoStart.IsEnabled();
        Click(autostart);
        Assert.Equal(!was, PlatformServices.AutoStart.IsEnabled());
        // The second click brings autostart back to its state before the test.
        Click(autostart);
        Assert.Equal(was, PlatformServices.AutoStart.IsEnabled());

        // Unregistering first means the dump check passes only if the repair item registers the
        // bundle again.
        PlatformServices.Protocol.Unregister();
        Click("Tarayıcı bağlantısını onar");
        Assert.Contains("path: " + AppContext.BaseDirectory.TrimEnd('/'), HeadlessCommandTests.Dump());

        PinStore.Save("2468");
        Click("Kayıtlı PIN'i sil");
        Assert.False(PinStore.HasPin);

        // This item unpairs, so it comes last; later tests pair again through EnsurePaired.
        Click("Sunucu bağlantısını kaldır");
        Assert.False(GaldaLor.App.App.Crm!.IsPaired);
        Assert.False(DeviceKeyStore.HasCredentials);
    }

    [AvaloniaFact]
    public async Task SecondTrayService_ExitsWhileTheRunningOneHoldsTheLock()
    {
        // Starts the built program with --tray under xvfb-run and with the test home, so it meets
        // the same lock the running test app holds.
        var info = new ProcessStartInfo("xvfb-run") { ArgumentList = { "-a", Path.Combine(AppContext.BaseDirectory, "galdalor"), "--tray" } };
        info.Environment["HOME"] = TestApp.Home;
        using var second = Process.Start(info)!;
        // ContinueWith turns the exit into a Task<bool> for Pump, which keeps the UI running while
        // the second process exits.
        await TestApp.Pump(second.WaitForExitAsync().ContinueWith(_ => true));

        // Exit code 0 shows the second copy stepped aside without an error.
        Assert.Equal(0, second.ExitCode);
    }

    [AvaloniaFact]
    public void StoredPinThatOpensNoCard_IsCleared_AndAPinIsAskedFor()
    {
        TestApp.SetStatic(typeof(GaldaLor.App.App), nameof(GaldaLor.App.App.NoDevice), false);
        try
        {
            PinStore.Save("1357");
            // With NoDevice off and a stored PIN that opens no card, Sign must throw
            // PinRequiredException and delete that stored PIN.
            Assert.Throws<PinRequiredException>(() => HeadlessSigner.Sign(TestPdf.Make(), "", "", false, false));
            Assert.False(PinStore.HasPin);
        }
        finally
        {
            TestApp.SetStatic(typeof(GaldaLor.App.App), nameof(GaldaLor.App.App.NoDevice), true);
        }
    }
}
