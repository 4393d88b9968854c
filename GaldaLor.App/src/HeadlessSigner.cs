using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using GaldaLor.Core.Signing;
using GaldaLor.Core.Tsa;
using static GaldaLor.Platform.PlatformServices;
using iText.Signatures;

namespace GaldaLor.App;

// Core of headless (background) mode: signs without showing any window. A card that needs a PIN
// must get it from the caller or the PIN store; otherwise a PinRequiredException is thrown.
public static class HeadlessSigner
{
    public sealed record Result(byte[] SignedPdf, byte[]? Zd, string SignerName);

    public static Result Sign(byte[] pdf, string reason, string location, bool? visible, bool? timestamp,
        string? thumbprint = null, string? pinOverride = null)
    {
        ISigningIdentity? id = SelectCardIdentity(thumbprint);
        string? pin = null;

        // The card certificate may only show up after logging in; try again with the supplied or stored PIN.
        if (id == null && !App.NoDevice)
        {
            string? stored = pinOverride ?? PinStore.TryLoad();
            if (stored == null)
                throw new PinRequiredException("E-imza kartı", "Kart sertifikası karta giriş yapılınca görünür; kayıtlı PIN yok.");
            id = SelectCardIdentity(thumbprint, stored);
            if (id == null)
            {
                // A supplied PIN is never written to the store, so only a stored PIN is cleared
                // after a failed login.
                if (pinOverride == null) PinStore.Clear();
                throw new PinRequiredException("E-imza kartı", "Kart sertifikası açılamadı; PIN yanlış olabilir, yeniden deneyin.");
            }
            // Keeping this PIN stops the later RequiresPin step from loading the store a second
            // time.
            pin = stored;
        }

        if (id == null)
            throw new CardNotFoundException("Kart bulunamadı veya sertifika seçilemedi.");

        // Only load a PIN when the identity needs one.
        if (pin == null && id.RequiresPin)
        {
            pin = pinOverride ?? PinStore.TryLoad();
            if (pin == null)
                throw new PinRequiredException(id.DisplayName, "Kayıtlı PIN yok. PIN bir kez elle imzalanıp 'hatırla' ile kaydedilmeli.");
        }

        ITSAClient? tsa = BuildTsaClient(timestamp);
        // Taken before the embed check, so a detached token can still be requested when the PDF
        // carries no timestamp.
        KamuSmTsaClient? detachedTsa = tsa as KamuSmTsaClient;
        if (App.Config.Tsa?.EmbedTimestamp == false) tsa = null; // no timestamp inside the PDF itself
        // Long-term and LTV data both need an embedded timestamp; with no client both stay false,
        // and LTV defaults to on when unset.
        bool longTerm = tsa != null && App.Config.Tsa?.LongTerm == true;
        bool ltv = tsa != null && (App.Config.Tsa?.Ltv ?? true);
        var options = new SignOptions
        {
            Reason = reason,
            Location = location,
            TsaClient = tsa,
            LongTerm = longTerm,
            Ltv = ltv,
            Appearance = BuildAppearance(visible),
        };
        byte[] signed = new PdfSigningService().SignBytes(pdf, id, pin, options);

        byte[]? zd = null;
        // Only a KamuSmTsaClient can request a detached token, so any other client leaves zd null.
        if (detachedTsa != null)
        {
            if (App.Config.Tsa?.DetachedZd == true)
            {
                // Detached timestamp: request a token over the exact signed bytes.
                byte[] hash = SHA256.HashData(signed);
                zd = detachedTsa.RequestDetachedResponse(hash);
            }
        }

        return new Result(signed, zd, id.DisplayName);
    }

    // Card signing identity through PKCS#11. If nothing card-side appears (no card, or no module)
    // null comes back. In NoDevice mode a fake identity is used instead.
    // pin: optional, used to log in to the card before listing its certificates.
    private static ISigningIdentity? SelectCardIdentity(string? thumbprint, string? pin = null)
    {
        if (App.NoDevice) return FakeSigningIdentity.GetOrCreate();
        // Without a thumbprint the first listed identity is used; with one, a miss returns null
        // even when other certificates exist.
        var ids = Pkcs11TokenService.GetIdentities(pin: pin);
        if (ids.Count == 0) return null;
        if (!string.IsNullOrWhiteSpace(thumbprint))
        {
            // Spaces are stripped so a thumbprint copied in groups, such as "AB CD", still matches
            // "ABCD".
            string normalized = thumbprint.Replace(" ", string.Empty);
            return ids.FirstOrDefault(i => string.Equals(i.Certificate.Thumbprint, normalized, StringComparison.OrdinalIgnoreCase));
        }
        return ids[0];
    }

    // Timestamp client from config, or null if timestamping is off/unconfigured
    private static ITSAClient? BuildTsaClient(bool? requestTimestamp)
    {
        TsaConfig? tsa = App.Config.Tsa;
        if (tsa == null || !tsa.Enabled) return null;
        // Only an explicit false turns it off; null keeps the config setting.
        if (requestTimestamp == false) return null;
        if (string.IsNullOrWhiteSpace(tsa.CustomerNo) || string.IsNullOrWhiteSpace(tsa.Password)) return null;
        // This placeholder value counts as no password, so no request goes out with it.
        if (tsa.Password == "PAROLANIZI_BURAYA_YAZIN") return null;
        return new KamuSmTsaClient(tsa.Url, tsa.CustomerNo, tsa.Password, tsa.HashAlgorithm);
    }

    // Visible stamp from config, or null if the visible signature is off; loads the image as byte[]
    // and picks the font file.
    private static VisibleSignatureOptions? BuildAppearance(bool? requestVisible)
    {
        AppearanceConfig? a = App.Config.Appearance;
        if (a == null || !a.Visible) return null;
        // An explicit false hides the stamp; null or true follows the config.
        if (requestVisible == false) return null;
        byte[]? image = null;
        string? imagePath = ResolvePath(a.ImagePath);
        // A missing image file is not an error; the stamp is drawn without one.
        if (imagePath != null && File.Exists(imagePath)) image = File.ReadAllBytes(imagePath);
        string? fontPath = ResolvePath(a.FontPath);
        // Fall back to the default font when there's no font in config or on disk.
        string useFont = (fontPath != null && File.Exists(fontPath)) ? fontPath : PlatformFonts.DefaultTtf;
        return new VisibleSignatureOptions
        {
            Image = image,
            Width = a.Width,
            Height = a.Height,
            MarginX = a.MarginX,
            MarginY = a.MarginY,
            Align = a.Align,
            FontPath = useFont,
        };
    }

    // Data dir first, then the install directory.
    private static string? ResolvePath(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return null;
        // Rooted paths are returned even if the file does not exist; callers check existence.
        if (Path.IsPathRooted(path)) return path;
        string inData = Path.Combine(Paths.DataDirectory, path);
        if (File.Exists(inData)) return inData;
        // Returned without an existence check, so a missing file still yields a path here.
        return Path.Combine(Paths.InstallDirectory, path);
    }
}

public sealed class CardNotFoundException : Exception
{
    public CardNotFoundException(string message) : base(message) { }
}

// A card login with no usable PIN.
public sealed class PinRequiredException : Exception
{
    public string SignerName { get; }
    public PinRequiredException(string signerName, string message) : base(message)
    {
        SignerName = signerName;
    }
}
