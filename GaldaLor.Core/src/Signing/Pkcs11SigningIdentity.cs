using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Net.Pkcs11Interop.Common;
using iText.Signatures;

namespace GaldaLor.Core.Signing;

/// <summary>
/// Akıllı kartta duran bir özel anahtar + sertifika çifti için <see cref="ISigningIdentity"/>.
/// Anahtar kurumsal e-imza kartında üretilmişse, bulunduğu cihaz dışına
/// çıkarılamaz — imza ancak karttaki çip üzerinde atılabilir
/// (bkz. <see cref="Pkcs11ExternalSignature"/>).
/// </summary>
public sealed class Pkcs11SigningIdentity : ISigningIdentity
{
    /// <summary>
    /// Holds only locator data (library path, slot, token serial and label, CKA_ID) plus the
    /// certificate; the card is opened again by these values each time it is used.
    /// </summary>
    public Pkcs11SigningIdentity(string libraryPath, ulong slotId, string tokenSerial, string tokenLabel, byte[]? ckaId, X509Certificate2 certificate)
    {
        LibraryPath = libraryPath;
        SlotId = slotId;
        TokenSerial = tokenSerial;
        TokenLabel = tokenLabel;
        CkaId = ckaId;
        Certificate = certificate;
    }

    public string LibraryPath { get; }
    public ulong SlotId { get; }
    public string TokenSerial { get; }
    public string TokenLabel { get; }

    /// <summary>Sertifika nesnesinin <c>CKA_ID</c> öznitelik değeri (okunamazsa null).</summary>
    public byte[]? CkaId { get; }

    public X509Certificate2 Certificate { get; }

    public string DisplayName
    {
        get
        {
            string name = Certificate.GetNameInfo(X509NameType.SimpleName, forIssuer: false);
            return string.IsNullOrWhiteSpace(name) ? Certificate.Subject : name;
        }
    }

    public string Source => $"Akilli kart: {TokenLabel}";
    public bool RequiresPin => true;

    public IExternalSignature CreateSignature(string hashAlgorithm, string? pin)
    {
        // An empty PIN is rejected here, before any card session is opened, so signing always
        // needs a non-empty PIN.
        if (string.IsNullOrEmpty(pin))
            throw new InvalidOperationException("Kartla imzalamak icin PIN gerekli.");
        return new Pkcs11ExternalSignature(this, hashAlgorithm, pin);
    }

    /// <summary>
    /// Kartta kullanıcı PIN'iyle giriş yaparak PIN'i doğrular.
    /// Yanlış PIN <see cref="SmartCardPinException.Incorrect"/> ile,
    /// bloke ya da süresi dolmuş PIN <see cref="SmartCardPinException.Locked"/> ile bildirilir.
    /// </summary>
    public void VerifyPin(string pin)
    {
        var library = Pkcs11TokenService.GetOrLoadLibrary(LibraryPath);
        // The slot is looked up again by ID because the card may have been pulled out since
        // listing; a missing slot fails with a clear message instead of a PKCS#11 error.
        var slot = library.GetSlotList(SlotsType.WithTokenPresent).FirstOrDefault(s => s.SlotId == SlotId)
            ?? throw new InvalidOperationException("Kart bulunamadi. Kartin takili oldugundan emin olun.");
        using var session = slot.OpenSession(SessionType.ReadOnly);
        try
        {
            session.Login(CKU.CKU_USER, pin);
        }
        catch (Pkcs11Exception pe)
        {
            string message = Pkcs11ExternalSignature.MapLoginError(pe.RV);
            // CKR_PIN_EXPIRED and CKR_PIN_LOCKED are both reported as Locked so callers stop
            // offering retries; only CKR_PIN_INCORRECT sets Incorrect.
            throw new SmartCardPinException(
                message,
                incorrect: pe.RV == CKR.CKR_PIN_INCORRECT,
                locked: pe.RV is CKR.CKR_PIN_EXPIRED or CKR.CKR_PIN_LOCKED,
                pe);
        }
        // The login succeeded, so the PIN is already proven; a logout failure is ignored and the
        // session is disposed anyway.
        try { session.Logout(); } catch { }
    }
}
