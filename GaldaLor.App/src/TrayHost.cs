/*
 * Builds and owns the tray icon and its menu, with entries for the status window, autostart,
 * browser protocol repair, saved-PIN removal and quit. AttachCrm later inserts a server connection
 * line and an unpair item right after the status entry, and refreshes them from the channel
 * manager's events through the UI dispatcher. Notify is the shared way to report results: it posts
 * a shortened tooltip, appends the message to a log file, and on macOS also shows a system
 * notification through osascript.
 */
using System;
using System.IO;
using Avalonia.Controls;
using Avalonia.Platform;
using Avalonia.Threading;
using GaldaLor.App.Crm;
using GaldaLor.Platform;

namespace GaldaLor.App;

public sealed class TrayHost : IDisposable
{
    private readonly TrayIcon _icon;
    private readonly NativeMenuItem _autoStartItem;
    private readonly NativeMenuItem _forgetPinItem;

    // Sunucu kanalı öğeleri — AttachCrm ile eklenir.
    private NativeMenuItem? _crmStateItem;
    private NativeMenuItem? _unpairItem;
    private CrmChannelManager? _crm;

    public TrayHost()
    {
        _icon = new TrayIcon
        {
            Icon = LoadIcon(),
            ToolTipText = $"{AppIdentity.DisplayName} — hazır",
            IsVisible = true,
        };
        // Clicking the icon itself opens the same status window as the first menu item.
        _icon.Clicked += (_, _) => App.ShowStatusWindow();

        var statusItem = new NativeMenuItem("Durum penceresi");
        statusItem.Click += (_, _) => App.ShowStatusWindow();

        _autoStartItem = new NativeMenuItem(OperatingSystem.IsMacOS() ? "Girişte otomatik başlat" : "Windows ile başlat")
        {
            ToggleType = NativeMenuItemToggleType.CheckBox,
            IsChecked = PlatformServices.AutoStart.IsEnabled(),
        };
        _autoStartItem.Click += (_, _) =>
        {
            if (!PlatformServices.AutoStart.IsEnabled())
                PlatformServices.AutoStart.Enable();
            else
                PlatformServices.AutoStart.Disable();
            // The tick is set from the re-read state rather than flipped, so it matches whatever
            // Enable or Disable actually left in place.
            _autoStartItem.IsChecked = PlatformServices.AutoStart.IsEnabled();

            Notify(_autoStartItem.IsChecked
                ? "Uygulama oturum açılışında otomatik başlatılacak."
                : "Otomatik başlatma kapatıldı.");
        };

        var registerItem = new NativeMenuItem("Tarayıcı bağlantısını onar");
        registerItem.Click += (_, _) =>
        {
            PlatformServices.Protocol.Register();
            Notify("Tarayıcıdan imzalama bağlantısı yenilendi.");
        };

        // The enabled state is taken at construction; it is cleared after deleting and re-read
        // from PinStore on each server refresh.
        _forgetPinItem = new NativeMenuItem("Kayıtlı PIN'i sil")
        {
            IsEnabled = PinStore.HasPin,
        };
        _forgetPinItem.Click += (_, _) =>
        {
            PinStore.Clear();
            _forgetPinItem.IsEnabled = false;
            Notify("Kayıtlı PIN silindi.");
        };

        var quitItem = new NativeMenuItem("Çıkış");
        quitItem.Click += (_, _) => App.Shutdown();

        _icon.Menu = new NativeMenu
        {
            Items =
            {
                statusItem,
                _autoStartItem,
                registerItem,
                _forgetPinItem,
                new NativeMenuItemSeparator(),
                quitItem,
            },
        };
    }

    // --- Sunucu kanalı (CRM) ---
    public void AttachCrm(CrmChannelManager crm)
    {
        _crm = crm;
        _crmStateItem = new NativeMenuItem("Sunucu bağlantısı: kurulmadı") { IsEnabled = false };
        _unpairItem = new NativeMenuItem("Sunucu bağlantısını kaldır") { IsEnabled = crm.IsPaired };
        // The item's enabled state is not changed here; it follows IsPaired on the next
        // RefreshCrmItems.
        _unpairItem.Click += (_, _) => crm.Unpair("Sunucu bağlantısı kaldırıldı.");

        // Durum öğesinden sonra (statusItem=0): Durum penceresi | bağlantı durumu | bağlantıyı kaldır | …
        var items = _icon.Menu!.Items!;
        // Indexes 1 and 2 put the new items right after the status window entry, which is first in
        // the constructor's list; each call inserts another pair.
        items.Insert(1, _crmStateItem);
        items.Insert(2, _unpairItem);

        // The new state passed by the event is ignored; the refresh reads CloudState itself.
        crm.CloudStateChanged += _ => RefreshCrmItems();
        crm.PairingChanged += RefreshCrmItems;
        // This first refresh replaces the placeholder header before any event arrives.
        RefreshCrmItems();
    }

    private void RefreshCrmItems()
    {
        // Before AttachCrm these fields are null and a refresh does nothing.
        if (_crm is null || _crmStateItem is null || _unpairItem is null)
            return;
        Dispatcher.UIThread.Post(() =>
        {
            _crmStateItem.Header = "Sunucu bağlantısı: " + DescribeCrm(_crm);
            _unpairItem.IsEnabled = _crm.IsPaired;
            // The forget-PIN item is re-checked here too, so a PIN saved since startup makes it
            // usable again.
            _forgetPinItem.IsEnabled = PinStore.HasPin;
        });
    }

    private static string DescribeCrm(CrmChannelManager crm)
    {
        // Being unpaired overrides any connection state, so an unpaired manager always shows
        // "kurulmadı".
        if (!crm.IsPaired)
            return "kurulmadı";
        // Any state not listed, such as a disconnected one, shows "bağlı değil".
        return crm.CloudState switch
        {
            CloudChannelClient.ConnState.Connected     => "bağlı",
            CloudChannelClient.ConnState.Connecting    => "bağlanıyor…",
            CloudChannelClient.ConnState.Unreachable   => "sunucuya ulaşılamıyor",
            _                                          => "bağlı değil",
        };
    }

    public void Notify(string message)
    {
        // Long messages are cut to 57 characters plus an ellipsis to fit the tooltip. Pairing,
        // revocation and job results call this off the UI thread, so the icon is updated there.
        Dispatcher.UIThread.Post(() => _icon.ToolTipText = AppIdentity.DisplayName + " — " + Shorten(message));
        LogToFile(message);

        // Sistem bildirimi yalnızca macOS'ta osascript ile gösterilir.
        if (!OperatingSystem.IsMacOS())
            return;
        try
        {
            // Backslashes are escaped before quotes, so the escapes added for quotes are not
            // doubled: a"b becomes a\"b inside the AppleScript string.
            var script = $"display notification \"{message.Replace("\\", "\\\\").Replace("\"", "\\\"")}\" " +
                         $"with title \"{AppIdentity.DisplayName.Replace("\"", "\\\"")}\"";
            // Output is redirected so osascript does not write to this process's console; failures
            // are ignored. The process object and its pipes are released at once; osascript runs on.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("/usr/bin/osascript")
            {
                ArgumentList = { "-e", script },
                RedirectStandardError = true,
                RedirectStandardOutput = true,
            })?.Dispose();
        }
        catch
        {
        }
    }

    /// <summary>
    /// A 75-character message becomes its first 57 characters plus "…", 58 in all; 60 characters or
    /// fewer pass unchanged.
    /// </summary>
    private static string Shorten(string message)
        => message.Length <= 60 ? message : message.Substring(0, 57) + "…";

    private static void LogToFile(string message)
    {
        try
        {
            // Each message becomes one timestamped line tagged [bildirim]; write failures, such as
            // a missing log directory, are swallowed so Notify goes on.
            File.AppendAllText(
                Path.Combine(PlatformServices.Paths.LogDirectory, "bulut-imza.log"),
                $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} [bildirim] {message}{Environment.NewLine}");
        }
        catch
        {
        }
    }

    private static WindowIcon LoadIcon()
    {
        // The icon is built while the asset stream is open; the stream is disposed when the method
        // returns.
        using var stream = AssetLoader.Open(new Uri("avares://galdalor/Assets/tray.png"));
        return new WindowIcon(stream);
    }

    public void Dispose()
    {
        _icon.IsVisible = false;
        _icon.Dispose();
    }
}
