using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using GaldaLor.Core.Crm;
using GaldaLor.Core.Signing;
using GaldaLor.Platform;
using GaldaLor.Platform.Mac;
using GaldaLor.Core.Protocol;
using Avalonia.Threading;
using GaldaLor.App.Crm;

namespace GaldaLor.App;

public partial class App : Avalonia.Application
{
    public static AppConfig Config { get; private set; } = new();
    public static CrmChannelManager? Crm => ((Application.Current as App)?._crm);

    /// <summary>True when started with the --nodevice argument.</summary>
    public static bool NoDevice { get; private set; }
    public static IUiPrompts Prompts { get; } = new AvaloniaUiPrompts();
    private TrayHost? _tray;
    private CrmChannelManager? _crm;
    private SmartCardMonitor? _cardMonitor;
    public static SmartCardMonitor? CardMonitor => ((Application.Current as App)?._cardMonitor);
    private bool _residentNoticeShown;
    private bool _isResident;

    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        // İzole bir tanı günlüğüne yaz — canlı ortamda görünür bir hatanın teşhisi için.
        PlatformServices.Log = Diagnostics.Log;
        Diagnostics.Log($"baslatildi: platform={PlatformServices.PlatformName} " +
            $"argv=[{string.Join(' ', Program.Args)}] taban={AppContext.BaseDirectory}");

        // İlk açılışta kullanıcı dosyalarını (yapılandırma) hazırla.
        if (PlatformServices.Paths is MacAppPaths macPaths) macPaths.EnsureConfigSeeded();
        // İmzalama için başvuru dosyaları uygulamanın kendi veri dizininde olsun.
        FakeSigningIdentity.StorageDirectory = PlatformServices.Paths.DataDirectory;
        // PKCS#11 modül arama sırasını, gerçek kartı gören modüle göre kalibre et.
        PlatformServices.Pkcs11Modules.Apply(Diagnostics.Log, ProbeModuleSeesCard);
        Config = AppConfig.Load();
        // Hosts are added to the shared allow-list, which is filled only after the config is
        // loaded.
        foreach (var host in Config.AllowedApiHosts) ImzaSecurity.AllowedApiHosts.Add(host);

        var args = Program.Args;
        // --nodevice is removed from `rest` so the positional checks below still work when it
        // comes first. For example, "--nodevice --tray" is still treated as tray mode.
        NoDevice = args.Any(a => a.Equals("--nodevice", StringComparison.OrdinalIgnoreCase));
        var rest = args.Where(a => !a.Equals("--nodevice", StringComparison.OrdinalIgnoreCase)).ToArray();

        // imza:// bağlantıları ve yeniden etkinleştirmeler çalışan örneğin OnActivated'ına gelir.
        if (TryGetFeature(typeof(IActivatableLifetime)) is IActivatableLifetime activatable)
            activatable.Activated += OnActivated;

        // Preview mode returns before TryBecomeResident, so it takes no lock and starts no tray,
        // CRM channel or card monitor.
        if (rest.FirstOrDefault()?.Equals("--ui-preview", StringComparison.OrdinalIgnoreCase) == true)
        {
            ShowUiPreview(rest.ElementAtOrDefault(1) ?? "pin");
            base.OnFrameworkInitializationCompleted();
            return;
        }

        var tray = rest.FirstOrDefault()?.Equals("--tray", StringComparison.OrdinalIgnoreCase) == true;
        // The imza: link can be at any position in the arguments, unlike --tray and --ui-preview,
        // which must come first.
        var launchUri = rest.FirstOrDefault(a => a.StartsWith("imza:", StringComparison.OrdinalIgnoreCase));

        // `--tray` ile yalnız arka plan servisi olarak başla; zaten çalışan bir örnek varsa kapan.
        if (tray)
        {
            // With --tray, a second copy that cannot take the single-instance lock exits at once,
            // so only one background service ever runs. The shutdown is queued until the main loop
            // runs; shutting the lifetime down before it starts aborts the process.
            if (!TryBecomeResident()) Dispatcher.UIThread.Post(Shutdown);
        }
        else
        {
            // Without --tray, the window opens even when the lock is held elsewhere; `_tray` then
            // stays null and closing the window shuts this copy down.
            TryBecomeResident();
            ShowMainWindow(launchUri);
        }

        base.OnFrameworkInitializationCompleted();
    }

    /// <summary>
    /// PIN istemeden takılı bir akıllı kartın görünüp görünmediğini yoklar; hata olursa false döner.
    /// </summary>
    private static bool ProbeModuleSeesCard(string modulePath)
    {
        // Any failure counts as "card not seen", so one faulty module cannot stop the calibration.
        try { return Pkcs11TokenService.AnyTokenPresent(Diagnostics.Log); }
        catch { return false; }
    }

    private void OnActivated(object? sender, ActivatedEventArgs e)
    {
        if (e is ProtocolActivatedEventArgs pae && e.Kind == ActivationKind.OpenUri)
        {
            // imza:// bağlantısı çalışan örneğe geldi: ana pencereyi bu adresle aç.
            Diagnostics.Log($"imza:// URL alindi (OpenUri): {pae.Uri}");
            // Post queues window creation on the UI thread. The handler returns right away, so a
            // link never falls through to the Reopen branch.
            Dispatcher.UIThread.Post(() => ShowMainWindow(pae.Uri.ToString()));
            return;
        }

        // Uygulama yeniden etkinleştirildiğinde durum penceresini öne getir.
        if (e?.Kind == ActivationKind.Reopen)
            Dispatcher.UIThread.Post(ShowStatusWindow);
    }

    /// <summary>
    /// Tek örnek kilidini almayı dener; alırsa tepsiyi, CRM kanalını ve kart izleyicisini
    /// başlatır. Başka bir örnek kilidi zaten tutuyorsa false döner.
    /// </summary>
    private bool TryBecomeResident()
    {
        // Repeat calls return early so the lock, tray, CRM channel and card monitor are created
        // only once and the presence handler is not subscribed twice.
        if (_isResident) return true;
        if (!PlatformServices.SingleInstance.TryAcquire()) return false;

        _isResident = true;
        _tray = new TrayHost();
        _crm = CrmChannelManager.Start(_tray);
        _cardMonitor = new SmartCardMonitor();
        _cardMonitor.PresenceChanged += OnCardPresenceChanged;
        _cardMonitor.Start();
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime lifetime)
            lifetime.Exit += (_, _) => DisposeResident();
        return true;
    }

    private void DisposeResident()
    {
        // Services are disposed in reverse order of creation. The lock is released last, so a new
        // instance cannot start while these are still shutting down.
        _cardMonitor?.Dispose();
        _crm?.Dispose();
        _tray?.Dispose();
        PlatformServices.SingleInstance.Release();
    }

    /// <summary>
    /// Kart çıkarıldığında kayıtlı PIN güvenlik için silinir; CRM kanalına kartın durumu
    /// bildirilir ve tepside bir uyarı gösterilir.
    /// </summary>
    private void OnCardPresenceChanged(bool present)
    {
        // The PIN is cleared only on removal. Inserting the card never restores it.
        if (!present && PinStore.HasPin) PinStore.Clear();
        _crm?.NotifyCardPresence(present);
        Dispatcher.UIThread.Post(() => _tray?.Notify(present
            ? "Kart takıldı."
            : "Kart çıkarıldı — kayıtlı PIN güvenlik için silindi."));
    }

    /// <summary>
    /// Ana pencereyi açar. Arka plan servisi çalışıyorsa pencere kapanınca uygulama sürer ve
    /// kullanıcıya bir kez nerede olduğu hatırlatılır; aksi halde uygulama kapanır.
    /// </summary>
    private void ShowMainWindow(string? uri)
    {
        var window = new MainWindow(uri);
        if (_tray is not null)
        {
            // Pencereyi kapatınca tepsiye dönülüyor.
            window.Closed += (_, _) =>
            {
                // The reminder appears at most once per process, however many windows are closed.
                if (_residentNoticeShown) return;
                _residentNoticeShown = true;
                _tray.Notify("Uygulama menü çubuğunda çalışmaya devam ediyor. Çıkmak için simgeye tıklayıp Çıkış'ı seçin.");
            };
        }
        else
        {
            // Tepsi yoksa pencere kapanınca uygulama da kapanır.
            window.Closed += (_, _) => Shutdown();
        }
        window.Show();
        window.Activate();
    }

    private void ShowUiPreview(string which)
    {
        Window window = which.ToLowerInvariant() switch
        {
            "pair" => new PairPromptWindow(
                "LanbeVan (crm.ornek.example)",
                "eski-sunucu.example"),
            "cert" => new CertificatePickerWindow(new ISigningIdentity[]
            {
                FakeSigningIdentity.GetOrCreate(null)
            }),
            _ => new PinPromptWindow("ÖRNEK KULLANICI", null, null, 0)
        };
        window.Closed += (_, _) => Shutdown();
        window.Show();
        window.Activate();
    }

    /// <summary>Arka plan servisinin ana penceresini açar ya da öne getirir.</summary>
    public static void ShowStatusWindow()
    {
        if (Application.Current is not App app) return;
        // An existing MainWindow is reused instead of opening a second one.
        if (app.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime lifetime &&
            lifetime.Windows.OfType<MainWindow>().FirstOrDefault() is { } existing)
        {
            existing.Show();
            existing.Activate();
            return;
        }
        app.ShowMainWindow(null);
    }

    public static void Shutdown()
    {
        // Without a classic desktop lifetime there is nothing to shut down gracefully, so the
        // process exits with code 0.
        if (Application.Current is App && Application.Current.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime lifetime)
            lifetime.Shutdown();
        else
            Environment.Exit(0);
    }
}
