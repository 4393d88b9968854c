/*
 * Runs the signing window. When opened with a request URI, it parses the request and signs one
 * PDF. In callback mode it downloads the PDF and uploads the signed result; otherwise it writes a
 * local output file. Without a URI it only fills the certificate panel and signs a single PDF
 * dropped onto the window. Identity selection reads PKCS#11 tokens under the shared card gate,
 * opens PIN-protected cards with a stored or prompted PIN, and may add Windows store certificates.
 * It keeps the PIN that opened the card in _cardLoginPin so signing does not prompt again.
 * SignWithPinRetryAsync wraps every signature attempt. The _busy flag keeps drops, card-change
 * refreshes and remote job status from interfering with a running local job.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.Platform.Storage;
using GaldaLor.App.Crm;
using GaldaLor.Core.Crm;
using GaldaLor.Core.Http;
using GaldaLor.Core.Protocol;
using GaldaLor.Core.Signing;
using GaldaLor.Core.Tsa;

namespace GaldaLor.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Request URI given at launch. When it is null or empty, the window is in idle mode, and
    /// card-presence events refresh the panel only in that mode.
    /// </summary>
    private readonly string? _uri;
    /// <summary>
    /// Set from the built timestamp client even when embedding is switched off, so
    /// RunLocalFileAsync can still request a detached .zd stamp.
    /// </summary>
    private KamuSmTsaClient? _zdClient;
    /// <summary>
    /// True while a URI job or a dropped-file job runs; drop handling, card-change refreshes and
    /// remote job updates check it and stand aside.
    /// </summary>
    private bool _busy;

    /// <summary>Kart okunurken doğrulanan PIN; imza aşamasında yeniden sorulmaması için saklanır.</summary>
    private string? _cardLoginPin;
    /// <summary>
    /// Re-entrancy guard: a second card-change event arriving while a panel load is still awaiting
    /// the card returns immediately instead of starting another read.
    /// </summary>
    private bool _loadingCert;

    /// <summary>
    /// Parameterless constructor forwards a null URI, which selects idle mode.
    /// </summary>
    public MainWindow() : this(null) { }

    public MainWindow(string? uri)
    {
        InitializeComponent();
        _uri = uri;

        // ToString(3) gives major.minor.build; "?" is shown only when the assembly carries no
        // version.
        VersionText.Text = "Sürüm " + (typeof(MainWindow).Assembly.GetName().Version?.ToString(3) ?? "?");

        // The badge marks the mode in which SelectIdentityAsync returns FakeSigningIdentity
        // instead of reading a card.
        if (App.NoDevice) NoDeviceBadge.IsVisible = true;

        // The constructor only wires handlers; the signing flow or panel load starts in OnOpened
        // after the window is shown.
        Opened += OnOpened;

        // Handlers are attached at window level so a drop anywhere on the window is seen. Enter
        // and over set the allowed effect, and Drop starts a standalone signing.
        AddHandler(DragDrop.DragEnterEvent, OnDragEnter);
        AddHandler(DragDrop.DragLeaveEvent, OnDragLeave);
        AddHandler(DragDrop.DragOverEvent, OnDragOver);
        AddHandler(DragDrop.DropEvent, OnDrop);

        // Canlı durum: CRM kanalı değişimleri + kart takıldı/çıkarıldı.
        var crm = App.Crm;
        // With no CRM channel, none of these events are wired and the badge stays at the
        // no-connection text.
        if (crm != null)
        {
            crm.CloudStateChanged += OnCloudStateChanged;
            crm.PairingChanged += OnPairingChanged;
            crm.JobUpdated += OnJobUpdated;
            // Unsubscribing on Closed stops the application-wide App.Crm from keeping a reference
            // to this window and calling into its controls after it closes.
            Closed += (_, _) =>
            {
                crm.CloudStateChanged -= OnCloudStateChanged;
                crm.PairingChanged -= OnPairingChanged;
                crm.JobUpdated -= OnJobUpdated;
            };
        }
        var cardMon = App.CardMonitor;
        if (cardMon != null)
        {
            cardMon.PresenceChanged += OnCardPresenceChanged;
            // Same unsubscription rule for the card monitor, so presence changes after close no
            // longer reach this window.
            Closed += (_, _) => cardMon.PresenceChanged -= OnCardPresenceChanged;
        }

        // Sets the initial badge state; later changes arrive through the CRM events.
        UpdateRemoteBadge();
    }

    /// <summary>
    /// async void because it is an event handler. Failures become status text through the catch
    /// below or inside LoadCertificateInfoAsync.
    /// </summary>
    private async void OnOpened(object? sender, EventArgs e)
    {
        // Kart takılıyken penceredeki kart/sertifika bilgisini otomatik doldur.
        if (string.IsNullOrEmpty(_uri))
        {
            SetIdle("Uygulama hazır. LanbeVan üzerinden bir belge imzalamaya başladığınızda işlem adımları burada görünür.");
            await LoadCertificateInfoAsync();
            return;
        }

        // Set before the first await so card-change and remote job events arriving mid-job cannot
        // overwrite this job's status line.
        _busy = true;
        try
        {
            Log("Istek : " + _uri);
            // A malformed URI throws here and ends in the catch block as an error status.
            var request = ImzaRequest.Parse(_uri);
            Log($"Mod   : {request.Mode}");

            SetBusy("Sertifika seçiliyor...");
            // A thumbprint in the request forces that exact certificate; without one, a picker may
            // be shown when several identities exist.
            var identity = await SelectIdentityAsync(request.CertificateThumbprint);
            if (identity is null)
            {
                Fail("Imzalama iptal edildi (sertifika secilmedi).");
                return;
            }
            Log($"Sertifika: {identity.Certificate.Subject} [{identity.Source}]");
            // An others count of 0 hides the "+N more certificates" note, since the choice is
            // already made.
            ShowIdentityInfo(identity, 0);

            var tsaClient = BuildTsaClient(request.Timestamp);
            // The as-cast leaves _zdClient null whenever BuildTsaClient returned null, so detached
            // .zd stamping also needs TSA enabled and credentials set.
            _zdClient = tsaClient as KamuSmTsaClient;

            // "Zaman damgasını belgeye göm" seçimi kapalıysa belgeye damga gömülmez.
            if (!(App.Config.Tsa?.EmbedTimestamp ?? true)) tsaClient = null;

            // Both modes need an embedded timestamp. LongTerm is opt-in (must be true), while Ltv
            // is opt-out: a null Ltv setting with a client present gives ltv = true.
            bool longTerm = tsaClient is not null && App.Config.Tsa?.LongTerm == true;
            bool ltv = tsaClient is not null && App.Config.Tsa?.Ltv != false;
            // The log names LTA first when LongTerm is set, even if Ltv is also true.
            if (tsaClient is not null)
            {
                Log(longTerm ? "Zaman damgası: KamuSM (PAdES-LTA)" : ltv ? "Zaman damgası: KamuSM (PAdES-B-LT / LTV)" : "Zaman damgası: KamuSM (PAdES-T)");
            }
            else if (_zdClient is not null)
            {
                // Reached only when embedding is off but a client exists; only RunLocalFileAsync
                // produces the detached file, and callback mode never does.
                if (App.Config.Tsa?.DetachedZd == true) Log("Zaman damgası: yalnız ayrık dosya (.zd), belge içine gömülmez");
            }

            // Null when the visible signature is off in config or the request asks for an
            // invisible one.
            var appearance = BuildAppearance(request.Visible);
            if (appearance is not null) Log("Görünür imza: son sayfanın altına");

            var options = new SignOptions
            {
                Reason = request.Reason,
                Location = request.Location,
                TsaClient = tsaClient,
                LongTerm = longTerm,
                Ltv = ltv,
                Appearance = appearance,
            };

            // The lambda chooses the transport by mode and runs once per PIN attempt, so a retry
            // repeats a callback job from the download. False means the PIN prompt was cancelled
            // and is reported as a cancellation.
            if (!await SignWithPinRetryAsync(identity,
                pin => request.Mode == ImzaMode.Callback
                    ? RunCallbackAsync(request, identity, pin, options)
                    : RunLocalFileAsync(request, identity, pin, options)))
            {
                Fail("İmzalama iptal edildi (PIN girilmedi).");
                return;
            }
            SetSuccess("İmzalama tamamlandı.");
        }
        catch (Exception ex)
        {
            // Only the short message goes to the status line; the full exception with its stack
            // trace goes to the log below.
            Fail(ex.Message);
            Log(ex.ToString());
        }
        finally
        {
            // Cleared in finally so a failed or cancelled job still re-enables drops and panel
            // refreshes.
            _busy = false;
        }
    }

    /// <summary>
    /// Downloads the PDF, signs it in memory and uploads the result. ApiBase, DocId and Token are
    /// dereferenced with !, so callback requests must carry all three. The caller already holds
    /// CardGate for the whole method.
    /// </summary>
    private async Task RunCallbackAsync(ImzaRequest request, ISigningIdentity identity, string? pin, SignOptions options)
    {
        // The client is disposed when the method returns, after the upload or on the first failing
        // step.
        using var client = new RemoteSigningClient();

        SetBusy("PDF sunucudan indiriliyor...");
        Log($"Indir : {request.ApiBase}/download?doc={request.DocId}");
        var pdf = await client.DownloadPdfAsync(request.ApiBase!, request.DocId!, request.Token!);
        Log($"Indirildi: {pdf.Length} bayt");

        SetBusy("İmzalanıyor... gerekirse kart PIN'inizi girin.");
        // Signing runs on a thread-pool thread so card I/O does not freeze the UI; the PIN is
        // passed through and may be null for identities without one.
        var signed = await Task.Run(() => new PdfSigningService().SignBytes(pdf, identity, pin, options));
        Log($"Imzalandi: {signed.Length} bayt");

        SetBusy("İmzalı PDF sunucuya yükleniyor...");
        await client.UploadSignedAsync(request.ApiBase!, request.DocId!, request.Token!, signed);
        Log($"BASARILI -> sunucuya yuklendi (doc={request.DocId})");
    }

    private async Task RunLocalFileAsync(ImzaRequest request, ISigningIdentity identity, string? pin, SignOptions options)
    {
        Log("Girdi : " + request.InputPath);
        Log("Cikti : " + request.OutputPath);

        SetBusy("İmzalanıyor... gerekirse kart PIN'inizi girin.");
        // Reads InputPath and writes OutputPath, both dereferenced with !.
        await Task.Run(() =>
            new PdfSigningService().Sign(request.InputPath!, request.OutputPath!, identity, pin, options));
        Log("BASARILI -> " + request.OutputPath);

        // Runs only after the signed file exists, so the detached stamp covers the final signed
        // bytes rather than the input.
        if (_zdClient is not null && (App.Config.Tsa?.DetachedZd ?? false))
        {
            SetBusy("Ayrık zaman damgası (.zd) alınıyor...");
            // Example: an output of out.pdf gives out.pdf.zd next to it.
            var zdPath = request.OutputPath + ".zd";
            // Copied to a local so the background lambda uses this client even if _zdClient is
            // reassigned later.
            var client = _zdClient;
            await Task.Run(() =>
            {
                // The SHA-256 of the whole signed file is streamed from disk and sent as the
                // request hash; the raw response bytes are written unchanged as the .zd file.
                byte[] hash;
                using (var fs = File.OpenRead(request.OutputPath!))
                    hash = System.Security.Cryptography.SHA256.HashData(fs);
                File.WriteAllBytes(zdPath, client.RequestDetachedResponse(hash));
            });
            Log("Ayrik damga (.zd) -> " + zdPath);
        }
    }

    /// <summary>
    /// Returns null, meaning no timestamp, when TSA config is missing or disabled, the request
    /// explicitly says false, or credentials are incomplete. A null requestTimestamp defers to the
    /// config.
    /// </summary>
    private static iText.Signatures.ITSAClient? BuildTsaClient(bool? requestTimestamp)
    {
        var tsa = App.Config.Tsa;
        if (tsa is null || !tsa.Enabled) return null;
        if (requestTimestamp == false) return null;                                // istek: "Zaman damgasız"
        if (string.IsNullOrWhiteSpace(tsa.CustomerNo) || string.IsNullOrWhiteSpace(tsa.Password)) return null;
        // A password equal to this fixed text is handled the same as an empty one.
        if (tsa.Password == "PAROLANIZI_BURAYA_YAZIN") return null;

        return new KamuSmTsaClient(tsa.Url, tsa.CustomerNo, tsa.Password, tsa.HashAlgorithm);
    }

    /// <summary>
    /// The request can only switch the visible signature off: false hides it, while null or true
    /// keep the config decision. Width, height, margins and alignment are copied from config
    /// unchanged.
    /// </summary>
    private static VisibleSignatureOptions? BuildAppearance(bool? requestVisible)
    {
        var ap = App.Config.Appearance;
        if (ap is null || !ap.Visible) return null;
        if (requestVisible == false) return null;                               // istek: "Görünmez (gizli)"

        byte[]? imageBytes = null;
        var imgPath = ResolvePath(ap.ImagePath);
        // A missing or unreadable-path image is skipped silently, and the signature is drawn
        // without a logo.
        if (imgPath is not null && File.Exists(imgPath)) imageBytes = File.ReadAllBytes(imgPath);

        // Seçili font dosyası yoksa platformun varsayılan fontuna düş.
        var ttfPath = ResolvePath(ap.FontPath);
        // Falls back to the platform default TTF when no font is configured or the file is absent.
        var font = ttfPath is not null && File.Exists(ttfPath) ? ttfPath : PlatformFonts.DefaultTtf;

        return new VisibleSignatureOptions
        {
            Image = imageBytes,
            Width = ap.Width,
            Height = ap.Height,
            MarginX = ap.MarginX,
            MarginY = ap.MarginY,
            Align = ap.Align,
            FontPath = font,
        };
    }

    /// <summary>Logo/font yolunu çözer: mutlak ise olduğu gibi; göreli ise önce kullanıcı veri klasörü, sonra kurulum klasörü.</summary>
    private static string? ResolvePath(string? path)
    {
        // Empty or whitespace paths give null, and callers then use their defaults.
        if (string.IsNullOrWhiteSpace(path)) return null;
        if (Path.IsPathRooted(path)) return path;
        var user = Path.Combine(Platform.PlatformServices.Paths.DataDirectory, path);
        // The data-folder copy wins only if it exists; otherwise the install-folder path is
        // returned unchecked, and callers test File.Exists. Example: a relative logo.png missing
        // from the data folder yields InstallDirectory/logo.png.
        return File.Exists(user) ? user : Path.Combine(Platform.PlatformServices.Paths.InstallDirectory, path);
    }

    private async Task<ISigningIdentity?> SelectIdentityAsync(string? thumbprint)
    {
        // Cleared first so a PIN from an earlier selection never carries into this one; only
        // RevealLoginRequiredIdentitiesAsync sets it again.
        _cardLoginPin = null;

        // Test mode skips the card and the store entirely and never sets _cardLoginPin.
        if (App.NoDevice)
        {
            Log("Test modu etkin: deneme sertifikasıyla imzalanacak (hukuken geçersiz).");
            return FakeSigningIdentity.GetOrCreate(Log);
        }

        // PIN-less read under the card gate on a worker thread; it is copied into a mutable list
        // so later steps can append.
        var identities = new List<ISigningIdentity>(await Task.Run(() => WithCardGate(() => Pkcs11TokenService.GetIdentities(Log))));

        // PIN'siz okumada sertifika gelmediyse ve kart takılıysa PIN ile açmayı dene.
        bool tokenPresent = identities.Count == 0 &&
                            await Task.Run(() => WithCardGate(() => Pkcs11TokenService.AnyTokenPresent(Log)));
        // AnyTokenPresent is queried only when the PIN-less read found nothing, because the &&
        // short-circuits.
        if (tokenPresent)
            await RevealLoginRequiredIdentitiesAsync(identities);

        // Store certificates are added only if no card identity already has the same thumbprint,
        // compared case-insensitively, so a card certificate also present in the store appears
        // once.
        if (App.Config.AllowWindowsStore && OperatingSystem.IsWindows())
        {
            foreach (var cert in CertificateService.GetSigningCertificates())
            {
                if (!identities.Any(i => string.Equals(i.Certificate.Thumbprint, cert.Thumbprint, StringComparison.OrdinalIgnoreCase)))
                    identities.Add(new StoreSigningIdentity(cert));
            }
        }

        if (!string.IsNullOrWhiteSpace(thumbprint))
        {
            // Spaces are removed so a thumbprint written in groups still matches; case is ignored
            // in the comparison.
            var normalized = thumbprint.Replace(" ", string.Empty);
            // A thumbprint that matches nothing throws instead of falling back to the picker or
            // the only identity.
            return identities.FirstOrDefault(i =>
                       string.Equals(i.Certificate.Thumbprint, normalized, StringComparison.OrdinalIgnoreCase))
                   ?? throw new InvalidOperationException("Belirtilen parmak izine sahip sertifika bulunamadi: " + thumbprint);
        }

        if (identities.Count == 0)
            throw new InvalidOperationException("Uygun e-imza sertifikası bulunamadı. Kartınızın takılı ve kart yazılımının kurulu olduğundan emin olun.");

        // A single identity is used without asking.
        if (identities.Count == 1) return identities[0];

        var picker = new CertificatePickerWindow(identities);
        // Cancelling the picker returns null, which callers report as a cancellation.
        return await picker.ShowPromptAsync(this) ? picker.SelectedIdentity : null;
    }

    /// <summary>
    /// Kart takılı ama PIN'siz sertifikalar boş geldiyse: önce kayıtlı PIN'i sessizce dener;
    /// olmadı (veya yok) PIN ister. PIN kartlarının imzalık sertifikaları yalnız PIN sonrası görünür.
    /// </summary>
    private async Task RevealLoginRequiredIdentitiesAsync(List<ISigningIdentity> into)
    {
        var stored = PinStore.TryLoad();
        if (stored is not null)
        {
            // The stored PIN is tried before any prompt, so a remembered PIN opens the card
            // without a dialog.
            var reread = await Task.Run(() => WithCardGate(() => Pkcs11TokenService.GetIdentities(Log, stored)));
            if (reread.Count > 0)
            {
                into.AddRange(reread);
                _cardLoginPin = stored; // imza aşamasına da taşı
                return;
            }
            PinStore.Clear();
            Log("Kayıtlı PIN kart sertifikasını açmadı; silindi. PIN yeniden istenecek.");
        }

        var pinWindow = new PinPromptWindow("E-imza kartı");
        // On cancel or a null PIN, the list stays as it was; the caller then continues with any
        // store certificates or throws for an empty list.
        if (!await pinWindow.ShowPromptAsync(this)) return;
        var pin = pinWindow.Pin;
        if (pin is null) return;

        var fromPin = await Task.Run(() => WithCardGate(() => Pkcs11TokenService.GetIdentities(Log, pin)));
        // A PIN that reveals nothing is neither kept for signing nor saved.
        if (fromPin.Count == 0)
        {
            Log("Girilen PIN ile de sertifika bulunamadı.");
            return;
        }
        into.AddRange(fromPin);
        _cardLoginPin = pin; // imza aşamasına da taşı

        // Remember is honored only after the PIN actually revealed certificates, so a rejected PIN
        // is never stored here.
        if (pinWindow.Remember)
        {
            PinStore.Save(pin);
            Log("PIN bu bilgisayarda şifreli olarak kaydedildi.");
        }
    }

    // ---- Kart/sertifika bilgi paneli ----

    private async Task LoadCertificateInfoAsync()
    {
        // Returns at once if a load is already running; the running load shows the current state.
        if (_loadingCert) return;
        _loadingCert = true;
        try
        {
            // ReadIdentities takes the card gate itself, so it runs off the UI thread to avoid
            // blocking while a remote job holds the card.
            var identities = await Task.Run(() => ReadIdentities(null));
            // Any identity counts as a present token here, including Windows store ones, which
            // changes the empty-panel message below.
            var tokenPresent = identities.Count > 0;

            // PIN'siz okumada sertifika yoksa ve kart takılıysa, PIN'li kartın sertifikalarını
            // bilgi paneli için PIN ile açmayı dene.
            if (identities.Count == 0 && !App.NoDevice)
            {
                // Passes null instead of Log, so panel refreshes are kept out of the log, unlike
                // the signing path.
                tokenPresent = await Task.Run(() => WithCardGate(() => Pkcs11TokenService.AnyTokenPresent(null)));
                if (tokenPresent) identities = await RevealForDisplayAsync();
            }

            if (identities.Count == 0)
            {
                // The message separates a present card that could not be opened from no card or
                // certificate at all.
                ShowCertPanelMessage(tokenPresent
                    ? "Kart takılı ancak sertifika görüntülenemedi (PIN girilmedi ya da yanlış olabilir)."
                    : "E-imza kartı veya sertifikası bulunamadı.\nKartınızın takılı ve kart yazılımının kurulu olduğundan emin olun.");
                return;
            }

            // Only the first identity is detailed; the rest are only counted in the "+N" note.
            ShowIdentityInfo(identities[0], identities.Count - 1);
        }
        catch (Exception ex)
        {
            // Read failures go to the panel, not the status line, so a running job's status is
            // left alone.
            ShowCertPanelMessage("Kart bilgisi okunamadı: " + ex.Message);
            Log(ex.ToString());
        }
        finally
        {
            _loadingCert = false;
        }
    }

    /// <summary>PKCS#11 erişimleri (okuma/imza) arasında serileştirir — iki işlem kartı birlikte çekmesin.</summary>
    private static T WithCardGate<T>(Func<T> body)
    {
        // Wait blocks the calling thread, so every caller runs this inside Task.Run. The release
        // in finally frees the gate even when the body throws.
        SignJobRunner.CardGate.Wait();
        try { return body(); }
        finally { SignJobRunner.CardGate.Release(); }
    }

    /// <summary>Kart erişim kilidi altında sertifikaları okur; izin verilmişse Windows sertifika deposunu da ekler.</summary>
    private static List<ISigningIdentity> ReadIdentities(string? pin) => WithCardGate(() =>
    {
        // A null PIN reads only what the card exposes without login; with a PIN, it also reads the
        // certificates visible after login.
        var list = new List<ISigningIdentity>(Pkcs11TokenService.GetIdentities(null, pin));
        if (App.Config.AllowWindowsStore && OperatingSystem.IsWindows())
            foreach (var cert in CertificateService.GetSigningCertificates())
                if (!list.Any(i => string.Equals(i.Certificate.Thumbprint, cert.Thumbprint, StringComparison.OrdinalIgnoreCase)))
                    list.Add(new StoreSigningIdentity(cert));
        return list;
    });

    /// <summary>Bilgi paneli için: karttaki PIN'li sertifikaları kayıtlı PIN ile açar, o da olmazsa kullanıcıdan ister.</summary>
    private async Task<List<ISigningIdentity>> RevealForDisplayAsync()
    {
        // Same stored-then-prompt order as RevealLoginRequiredIdentitiesAsync. It differs in that
        // it includes store certificates, never sets _cardLoginPin, and the panel does not keep
        // the PIN for signing.
        var stored = PinStore.TryLoad();
        if (stored is not null)
        {
            var tryStored = await Task.Run(() => ReadIdentities(stored));
            if (tryStored.Count > 0) return tryStored;
            PinStore.Clear(); // PIN artık hatalı — tekrar sorulsun
            Log("Kayıtlı PIN kart sertifikasını açmadı; silindi. PIN yeniden istenecek.");
        }

        var pinWindow = new PinPromptWindow("E-imza kartı");
        // Cancel yields an empty list, which LoadCertificateInfoAsync shows as "card present but
        // not viewable".
        if (!await pinWindow.ShowPromptAsync(this)) return [];
        var pin = pinWindow.Pin;
        if (pin is null) return [];

        var result = await Task.Run(() => ReadIdentities(pin));
        // Saved only when the PIN produced results and the user ticked Remember.
        if (result.Count > 0 && pinWindow.Remember)
        {
            PinStore.Save(pin);
            Log("PIN bu bilgisayarda şifreli olarak kaydedildi.");
        }
        return result;
    }

    /// <summary>
    /// Swaps the panel from the details grid to a single message; ShowIdentityInfo swaps it back.
    /// </summary>
    private void ShowCertPanelMessage(string message)
    {
        CertInfoGrid.IsVisible = false;
        CertPanelMessage.Text = message;
        CertPanelMessage.IsVisible = true;
    }

    private void ShowIdentityInfo(ISigningIdentity identity, int othersCount)
    {
        var cert = identity.Certificate;
        CertOwnerText.Text = identity.DisplayName;
        // The issuer's simple name (true selects the issuer rather than the subject).
        CertIssuerText.Text = cert.GetNameInfo(System.Security.Cryptography.X509Certificates.X509NameType.SimpleName, true);
        CertSerialText.Text = cert.SerialNumber;
        CertSourceText.Text = identity.Source;

        CertValidityText.Text = $"{cert.NotBefore:dd.MM.yyyy} – {cert.NotAfter:dd.MM.yyyy}";
        // Reset on every call because the same text block is reused and may still carry a warning
        // or error colour.
        CertValidityText.Foreground = Brush("TextPrimaryBrush");
        // Both comparisons use local time. Example: NotAfter 20 days ahead gives the warning
        // colour, and yesterday gives the error colour; expiry is checked first.
        if (cert.NotAfter < DateTime.Now)
        {
            CertValidityText.Text += "  (süresi dolmuş)";
            CertValidityText.Foreground = Brush("ErrorBrush");
        }
        else if (cert.NotAfter < DateTime.Now.AddDays(30))
        {
            CertValidityText.Text += "  (yakında doluyor)";
            CertValidityText.Foreground = Brush("WarningBrush");
        }

        // Empty for identities that never need a PIN; the stored-PIN wording reflects PinStore at
        // the moment of display.
        CertPinStatusText.Text = identity.RequiresPin
            ? (PinStore.HasPin ? "PIN bu bilgisayarda şifreli olarak kayıtlı; imza sırasında sorulmaz." : "PIN imza sırasında sorulur.")
            : string.Empty;
        // Positive only from LoadCertificateInfoAsync; the signing paths pass 0 after the choice
        // is made.
        if (othersCount > 0)
        {
            CertMoreText.Text = $"+{othersCount} sertifika daha var; imza sırasında seçebilirsiniz.";
            CertMoreText.IsVisible = true;
        }
        else
        {
            CertMoreText.IsVisible = false;
        }

        CertPanelMessage.IsVisible = false;
        CertInfoGrid.IsVisible = true;
    }

    // ---- Canlı durum (CRM kanalı / kart) ----

    private void OnCloudStateChanged(CloudChannelClient.ConnState _) => Dispatcher.UIThread.Post(UpdateRemoteBadge);

    /// <summary>
    /// These handlers touch controls, so the badge refresh is posted to the UI thread.
    /// </summary>
    private void OnPairingChanged() => Dispatcher.UIThread.Post(UpdateRemoteBadge);

    /// <summary>
    /// Refreshes only in idle mode with no job running. During a job or in URI mode, the panel
    /// keeps showing the chosen certificate.
    /// </summary>
    private void OnCardPresenceChanged(bool present)
    {
        Dispatcher.UIThread.Post(async () =>
        {
            if (_busy || !string.IsNullOrEmpty(_uri)) return;
            await LoadCertificateInfoAsync();
        });
    }

    /// <summary>
    /// Without pairing, the badge shows no connection regardless of the channel state; otherwise
    /// the dot colour follows the connection state.
    /// </summary>
    private void UpdateRemoteBadge()
    {
        var crm = App.Crm;
        if (crm is null || !crm.IsPaired)
        {
            RemoteText.Text = "Sunucu bağlantısı yok";
            RemoteDot.Fill = Brush("TextSecondaryBrush");
            return;
        }

        // An empty CRM name falls back to a generic server label.
        var name = string.IsNullOrWhiteSpace(crm.CrmName) ? "Sunucu" : crm.CrmName;
        switch (crm.CloudState)
        {
            case CloudChannelClient.ConnState.Connected:
                RemoteText.Text = name + " • bağlı";
                RemoteDot.Fill = Brush("SuccessBrush");
                break;
            case CloudChannelClient.ConnState.Connecting:
                RemoteText.Text = name + " • bağlanıyor…";
                RemoteDot.Fill = Brush("WarningBrush");
                break;
            case CloudChannelClient.ConnState.Unreachable:
                RemoteText.Text = name + " • sunucuya ulaşılamıyor";
                RemoteDot.Fill = Brush("ErrorBrush");
                break;
            // Any state not listed above is shown as not connected, with the error colour.
            default:
                RemoteText.Text = name + " • bağlı değil";
                RemoteDot.Fill = Brush("ErrorBrush");
                break;
        }
    }

    /// <summary>Uzaktan gelen imza işinin ilerlemesini durum alanına yansıtır.</summary>
    private void OnJobUpdated(JobUpdate u)
    {
        Dispatcher.UIThread.Post(() =>
        {
            // Skipped while a local job owns the status line; updates arriving then are dropped,
            // not queued.
            if (_busy) return;
            // Any Source other than "sunucu" is labelled as coming from the browser.
            var from = u.Source == "sunucu" ? "Sunucudan" : "Tarayıcıdan";
            // Update types other than these three leave the status unchanged.
            switch (u.Type)
            {
                case WsTypes.Progress:
                    SetBusy($"{from} gelen belge işleniyor: {StageText(u.Stage)}");
                    break;
                case WsTypes.Done:
                    SetSuccess($"{from} gelen belge imzalandı ({u.Signer}).");
                    break;
                case WsTypes.Error:
                    SetError($"{from} gelen imza işi başarısız: {u.ErrorMessage}");
                    break;
            }
        });
    }

    /// <summary>
    /// Null or unknown stages map to the generic "processing" text.
    /// </summary>
    private static string StageText(string? stage) => stage switch
    {
        WsStages.Queued => "sırada",
        WsStages.Downloading => "belge indiriliyor",
        WsStages.Signing => "imzalanıyor",
        WsStages.Uploading => "sunucuya yükleniyor",
        _ => "işleniyor",
    };

    /// <summary>
    /// Alias used by the job catch blocks; it behaves exactly like SetError.
    /// </summary>
    private void Fail(string message) => SetError(message);

    /// <summary>
    /// The four status setters differ only in icon, brush and the indeterminate bar. Only SetBusy
    /// shows the bar, and only SetError adds a prefix.
    /// </summary>
    private void SetIdle(string message)
    {
        StatusIcon.Data = IconGeometry("IconInfo");
        StatusIcon.Fill = Brush("PrimaryBrush");
        StatusText.Text = message;
        BusyBar.IsVisible = false;
    }

    private void SetBusy(string message)
    {
        StatusIcon.Data = IconGeometry("IconClock");
        StatusIcon.Fill = Brush("PrimaryBrush");
        StatusText.Text = message;
        BusyBar.IsVisible = true;
    }

    private void SetSuccess(string message)
    {
        StatusIcon.Data = IconGeometry("IconSuccess");
        StatusIcon.Fill = Brush("SuccessBrush");
        StatusText.Text = message;
        BusyBar.IsVisible = false;
    }

    private void SetError(string message)
    {
        StatusIcon.Data = IconGeometry("IconError");
        StatusIcon.Fill = Brush("ErrorBrush");
        StatusText.Text = "HATA: " + message;
        BusyBar.IsVisible = false;
    }

    /// <summary>
    /// A missing key or a resource of another type yields null through the as-cast instead of
    /// throwing.
    /// </summary>
    private IBrush? Brush(string key) => this.FindResource(key) as IBrush;
    private Geometry? IconGeometry(string key) => this.FindResource(key) as Geometry;

    /// <summary>
    /// Callable from worker threads: off the UI thread the append is posted, so lines logged inside
    /// Task.Run bodies can appear after lines logged later on the UI thread.
    /// </summary>
    private void Log(string line)
    {
        Diagnostics.Log(line); // kalıcı tanılama günlüğü — diyalog kapansa da hatayı okuyabilmek için
        if (Dispatcher.UIThread.CheckAccess())
        {
            LogBox.Text += line + Environment.NewLine;
            // Moving the caret to the end keeps the newest line scrolled into view.
            LogBox.CaretIndex = LogBox.Text?.Length ?? 0;
            return;
        }
        Dispatcher.UIThread.Post(() =>
        {
            LogBox.Text += line + Environment.NewLine;
            LogBox.CaretIndex = LogBox.Text?.Length ?? 0;
        });
    }

    private void OnClose(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => Close();

    private void OnDragEnter(object? sender, DragEventArgs e)
    {
        // Only a single local .pdf offers Copy and shows the overlay; anything else shows the
        // no-drop cursor.
        if (!_busy && TryGetPdf(e) is not null)
        {
            e.DragEffects = DragDropEffects.Copy;
            DropOverlay.IsVisible = true;
        }
        else
        {
            e.DragEffects = DragDropEffects.None;
        }
        e.Handled = true;
    }

    private void OnDragOver(object? sender, DragEventArgs e)
    {
        // Recomputed on every over event, since _busy can change while the drag is in progress.
        e.DragEffects = !_busy && TryGetPdf(e) is not null ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
    }

    private void OnDragLeave(object? sender, DragEventArgs e) => DropOverlay.IsVisible = false;

    private async void OnDrop(object? sender, DragEventArgs e)
    {
        DropOverlay.IsVisible = false;
        // A drop during a running job is ignored without a message.
        if (_busy) return;

        var pdfPath = TryGetPdf(e);
        if (pdfPath is null)
        {
            SetError("Yalnızca PDF dosyası imzalanabilir.");
            return;
        }

        await RunStandaloneAsync(pdfPath);
    }

    /// <summary>
    /// Accepts exactly one item with a local path ending in .pdf in any case. Example: a single
    /// A.PDF passes, while two PDFs, a folder-less virtual item or a .docx give null.
    /// </summary>
    private static string? TryGetPdf(DragEventArgs e)
    {
        var files = e.Data.GetFiles()?.ToList();
        if (files is null || files.Count != 1) return null;

        var path = files[0].TryGetLocalPath();
        if (string.IsNullOrEmpty(path)) return null;
        return path.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase) ? path : null;
    }

    /// <summary>LanbeVan dışından sürükle-bırak: imzalı çıktı nereye kaydedileceğini sorar.</summary>
    private async Task RunStandaloneAsync(string inputPath)
    {
        // Set before the first await so drops, card refreshes and remote updates stay out during
        // the whole flow.
        _busy = true;
        try
        {
            SetBusy("Sertifika seçiliyor...");
            // No thumbprint is given, so a card or store identity is picked as in the URI flow,
            // including the picker for several.
            var identity = await SelectIdentityAsync(null);
            if (identity is null)
            {
                SetIdle("İmzalama iptal edildi.");
                return;
            }
            ShowIdentityInfo(identity, 0);

            // Example: C:\docs\report.pdf suggests report-imzali.pdf with the dialog opened in
            // C:\docs.
            var suggested = Path.GetFileNameWithoutExtension(inputPath) + "-imzali.pdf";
            var dir = Path.GetDirectoryName(inputPath);
            // A null directory or a folder the provider cannot resolve leaves the dialog at its
            // default location.
            var startFolder = dir is not null ? await StorageProvider.TryGetFolderFromPathAsync(dir) : null;

            var file = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
            {
                Title = "İmzalı PDF'i kaydet",
                SuggestedFileName = suggested,
                DefaultExtension = "pdf",
                SuggestedStartLocation = startFolder,
                ShowOverwritePrompt = true,
                FileTypeChoices = new[] { new FilePickerFileType("PDF dosyası") { Patterns = new[] { "*.pdf" } } },
            });

            // Cancel, or a chosen item without a local path, gives an empty path and counts as a
            // cancellation.
            var outputPath = file?.TryGetLocalPath();
            if (string.IsNullOrEmpty(outputPath))
            {
                SetIdle("İmzalama iptal edildi.");
                return;
            }

            // Drop signing embeds no timestamp and has no request overrides; BuildAppearance(null)
            // follows config alone.
            var options = new SignOptions { Reason = "Belge imzası", Appearance = BuildAppearance(null) };
            if (!await SignWithPinRetryAsync(identity, async pin =>
                {
                    SetBusy("İmzalanıyor... gerekirse kart PIN'inizi girin.");
                    await Task.Run(() => new PdfSigningService().Sign(inputPath, outputPath, identity, pin, options));
                }))
            {
                SetError("İmzalama iptal edildi (PIN girilmedi).");
                return;
            }
            SetSuccess("İmzalandı: " + Path.GetFileName(outputPath));
            Log("BASARILI -> " + outputPath);
            // Runs only after success; launch failures inside are swallowed.
            RevealInFileManager(outputPath);
        }
        catch (Exception ex)
        {
            Fail(ex.Message);
            Log(ex.ToString());
        }
        finally
        {
            _busy = false;
        }
    }

    /// <summary>Bazı PKCS#11 sürücüleri yanlış PIN'i CKR_DEVICE_ERROR olarak bildirir; kilitli ya da
    /// hatalı PIN olarak işaretlenmemiş bu hata olası yanlış PIN sayılır.</summary>
    private static bool IsLikelyWrongPin(SmartCardPinException ex) =>
        !ex.Locked && !ex.Incorrect && ex.Message.Contains("CKR_DEVICE_ERROR", StringComparison.Ordinal);

    /// <summary>İmzalı dosyayı Finder'da (macOS) / Explorer'da (Windows) seçili olarak açar.</summary>
    private static void RevealInFileManager(string path)
    {
        // Launch errors are ignored because the file is already written; on platforms other than
        // macOS and Windows nothing is opened.
        try
        {
            if (OperatingSystem.IsMacOS())
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("/usr/bin/open")
                {
                    // argüman enjeksiyonu yok: dosya adında boşluk ve özel karakterler tek argüman
                    ArgumentList = { "-R", path },
                });
            else if (OperatingSystem.IsWindows())
                System.Diagnostics.Process.Start("explorer.exe", "/select,\"" + path + "\"");
        }
        catch { }
    }

    /// <summary>Kayıtlı PIN hatalıysa PIN'i siler ve kullanıcıdan yeniden ister.
    /// <paramref name="signOnce"/> tek imza denemesidir.</summary>
    private async Task<bool> SignWithPinRetryAsync(ISigningIdentity identity, Func<string?, Task> signOnce)
    {
        // fromStore marks a PIN taken from PinStore in this method, which allows the
        // clear-and-reprompt branches. remember is set only for a typed PIN the user asked to
        // keep.
        var fromStore = false;
        var remember = false;
        string? pin = null;
        if (identity.RequiresPin)
        {
            // The PIN that opened the card during selection takes precedence. fromStore stays
            // false, so if the card rejects it, the exception is not treated as a stale stored
            // PIN.
            if (_cardLoginPin is not null)
            {
                pin = _cardLoginPin;
                Log("PIN: kart okunurken doğrulanan PIN kullanılıyor.");
            }
            else
            {
                pin = PinStore.TryLoad();
                fromStore = pin is not null;
                Log(fromStore ? "PIN: kayıtlı (şifreli) PIN kullanılıyor." : "PIN: kayıt yok, kullanıcıya sorulacak.");
            }
        }

        // Repeats only when a stored PIN was rejected and cleared. Success, cancel or any other
        // failure leaves the loop.
        while (true)
        {
            Log($"İmza öncesi durum: PIN gerekli={identity.RequiresPin}, PIN çözüldü={pin is not null}");
            // Identities that need no PIN skip the prompt, and signOnce receives null.
            if (identity.RequiresPin && pin is null)
            {
                Log("PIN penceresi açılıyor.");
                var pinWindow = new PinPromptWindow(identity.DisplayName);
                // Cancelling the prompt returns false, which callers report as "PIN not entered".
                if (!await pinWindow.ShowPromptAsync(this)) return false;
                pin = pinWindow.Pin;
                // Remember is meaningful only with a non-null PIN, so a null Pin never reaches
                // PinStore.Save.
                remember = pinWindow.Remember && pin is not null;
            }

            try
            {
                // Kart, sunucudan gelen işlerle aynı kilit altında kullanılır.
                await SignJobRunner.CardGate.WaitAsync();
                // The gate is held only around the attempt itself, not around the PIN prompt, so
                // remote jobs can use the card while the user types.
                try { await signOnce(pin); }
                finally { SignJobRunner.CardGate.Release(); }
                // PIN yalnız kart kabul ettikten sonra kaydedilir; yanlış PIN hiç saklanmaz.
                if (remember)
                {
                    PinStore.Save(pin!);
                    Log("PIN bu bilgisayarda şifreli olarak kaydedildi.");
                }
                // Success ends the loop after the optional save.
                return true;
            }
            catch (SmartCardPinException ex) when (ex.Incorrect && fromStore)
            {
                // A stored PIN the card marks incorrect is deleted and the loop prompts. An
                // incorrect PIN the user typed matches neither filter and propagates, as do locked
                // cards.
                PinStore.Clear();
                Log("Kayıtlı PIN hatalı; silindi. Lütfen PIN'i yeniden girin.");
                pin = null;
                fromStore = false;
            }
            catch (SmartCardPinException ex) when (IsLikelyWrongPin(ex))
            {
                // Kayıtlı PIN kullanıldıysa silinip kullanıcıdan yeniden istenir; kullanıcının girdiği
                // PIN'le aynı hata tekrarlanacağından açıklamalı hata verilir.
                if (fromStore)
                {
                    PinStore.Clear();
                    Log("Kart oturumu açılamadı; kayıtlı PIN silindi (bu kartta yanlış PIN bu hatayı verir).");
                    pin = null;
                    fromStore = false;
                    // Loops back to prompt, since the stored PIN is now cleared and pin is null.
                    continue;
                }
                // Wraps the original exception as the inner exception, so the caller's
                // ex.ToString() still logs the driver error.
                throw new InvalidOperationException(
                    ex.Message + " Bu kartta bu hata genellikle PIN'in YANLIŞ girildiği anlamına gelir; PIN'i kontrol edip yeniden deneyin.", ex);
            }
        }
    }
}
