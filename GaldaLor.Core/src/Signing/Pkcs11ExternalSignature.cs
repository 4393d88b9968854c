/*
 * Gets a signature from a PKCS#11 token for iText's external-signature hook. Sign finds the
 * identity's slot among slots that hold a token, opens a read-only session and logs in with the
 * stored PIN. It then finds a private key and picks the RSA or ECDSA path from the key-algorithm
 * check made in the constructor. A failed login becomes a SmartCardPinException carrying a mapped
 * message and PIN-state flags. Logout runs in a finally block whatever the outcome. The hash name
 * drives the RSA mechanism, the local hash and the DigestInfo OID, and any unrecognised name falls
 * back to SHA-256 in all three.
 */
using Net.Pkcs11Interop.Common;
using Net.Pkcs11Interop.HighLevelAPI;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Math;
using iText.Signatures;

namespace GaldaLor.Core.Signing;

/// <summary>
/// İmzayı PKCS#11 üzerinden akıllı kartın kendisine attırır; özel anahtar kartın dışına çıkmaz.
/// RSA ve ECDSA anahtarları desteklenir.
/// </summary>
public sealed class Pkcs11ExternalSignature : IExternalSignature
{
    private readonly Pkcs11SigningIdentity _identity;
    private readonly string _hashAlgorithm;
    private readonly string _pin;
    /// <summary>
    /// Set once in the constructor; it decides both the algorithm name reported to iText and which
    /// signing path Sign takes.
    /// </summary>
    private readonly bool _isEcdsa;

    public Pkcs11ExternalSignature(Pkcs11SigningIdentity identity, string hashAlgorithm, string pin)
    {
        _identity = identity;
        _hashAlgorithm = hashAlgorithm;
        _pin = pin;
        // "1.2.840.10045.2.1" = id-ecPublicKey; aksi hâlde RSA sayılır.
        _isEcdsa = identity.Certificate.GetKeyAlgorithm() == "1.2.840.10045.2.1";
    }

    /// <summary>
    /// iText uses this name for the document digest, and the same string picks the card mechanism,
    /// so the two stay in step.
    /// </summary>
    public string GetHashAlgorithm() => _hashAlgorithm;

    public string GetEncryptionAlgorithm() => _isEcdsa ? "ECDSA" : "RSA";

    public byte[] Sign(byte[] message)
    {
        var factories = Pkcs11TokenService.Factories;

        // Throws if no slot with a present token has the identity's slot id, for example when the
        // card was removed after the identity was created.
        var slot = Pkcs11TokenService.GetOrLoadLibrary(_identity.LibraryPath, null)
                        .GetSlotList(SlotsType.WithTokenPresent)
                        .FirstOrDefault(s => s.SlotId == _identity.SlotId)
                   ?? throw new InvalidOperationException("Kart bulunamadi. Kartin takili oldugundan emin olun.");

        using var session = slot.OpenSession(SessionType.ReadOnly);
        try
        {
            session.Login(CKU.CKU_USER, _pin);
        }
        catch (Pkcs11Exception ex)
        {
            // The second flag is true only for an incorrect PIN and the third for an expired or
            // locked one, so callers can tell a retryable wrong PIN from a blocked card.
            throw new SmartCardPinException(
                MapLoginError(ex.RV),
                ex.RV == CKR.CKR_PIN_INCORRECT,
                ex.RV is CKR.CKR_PIN_EXPIRED or CKR.CKR_PIN_LOCKED,
                ex);
        }

        try
        {
            var keyHandle = FindPrivateKey(factories, session);
            return _isEcdsa
                ? SignEcdsa(factories, session, keyHandle, message)
                : SignRsa(factories, session, keyHandle, message);
        }
        finally
        {
            // Logout errors are swallowed so that they cannot replace the returned signature or
            // the exception already thrown by signing.
            try { session.Logout(); } catch { }
        }
    }

    private IObjectHandle FindPrivateKey(Pkcs11InteropFactories factories, ISession session)
    {
        var template = new List<IObjectAttribute>
        {
            factories.ObjectAttributeFactory.Create(CKA.CKA_CLASS, CKO.CKO_PRIVATE_KEY)
        };
        // A non-empty CkaId narrows the search to that key ID; a null or empty one matches every
        // private key.
        if (_identity.CkaId is { Length: > 0 })
            template.Add(factories.ObjectAttributeFactory.Create(CKA.CKA_ID, _identity.CkaId));

        var keys = session.FindAllObjects(template);
        // If no key carries that ID, the search is repeated by class alone and the first private
        // key found is used.
        if (keys.Count == 0 && _identity.CkaId is { Length: > 0 })
        {
            keys = session.FindAllObjects(new List<IObjectAttribute>
            {
                factories.ObjectAttributeFactory.Create(CKA.CKA_CLASS, CKO.CKO_PRIVATE_KEY)
            });
        }
        return keys.FirstOrDefault()
            ?? throw new InvalidOperationException("Kartta imza icin ozel anahtar bulunamadi.");
    }

    private byte[] SignRsa(Pkcs11InteropFactories factories, ISession session, IObjectHandle key, byte[] message)
    {
        // Unknown names map to SHA-256, which matches the defaults in ComputeHash and
        // BuildDigestInfo.
        var mechanism = _hashAlgorithm.ToUpperInvariant() switch
        {
            "SHA-256" or "SHA256" => CKM.CKM_SHA256_RSA_PKCS,
            "SHA-384" or "SHA384" => CKM.CKM_SHA384_RSA_PKCS,
            "SHA-512" or "SHA512" => CKM.CKM_SHA512_RSA_PKCS,
            _ => CKM.CKM_SHA256_RSA_PKCS
        };

        try
        {
            return session.Sign(factories.MechanismFactory.Create(mechanism), key, message);
        }
        catch (Pkcs11Exception ex) when (ex.RV is CKR.CKR_FUNCTION_NOT_SUPPORTED or CKR.CKR_MECHANISM_INVALID)
        {
            // Kart özet+imza mekanizmasını desteklemiyorsa özet DigestInfo'ya sarılıp
            // CKM_RSA_PKCS (PKCS#1 v1.5) ile imzalanır.
            var digestInfo = BuildDigestInfo(ComputeHash(message));
            // On this path the message is hashed locally, whereas the combined mechanism above
            // lets the card hash it.
            return session.Sign(factories.MechanismFactory.Create(CKM.CKM_RSA_PKCS), key, digestInfo);
        }
    }

    private byte[] SignEcdsa(Pkcs11InteropFactories factories, ISession session, IObjectHandle key, byte[] message)
    {
        // ECDSA için özet dışarıda hesaplanır ve doğrudan CKM_ECDSA'ya verilir; kartın r||s çıktısı DER'e çevrilir.
        var rs = session.Sign(factories.MechanismFactory.Create(CKM.CKM_ECDSA), key, ComputeHash(message));

        // The raw r||s output is split in half: a 64-byte result gives r from bytes 0–31 and s
        // from bytes 32–63. Each half is read as unsigned (sign 1), so a high first byte cannot
        // make it negative.
        var half = rs.Length / 2;
        var r = new BigInteger(1, rs, 0, half);
        var s = new BigInteger(1, rs, half, half);

        // The two values are re-encoded as a DER SEQUENCE of two INTEGERs, the ECDSA signature
        // form expected in CMS.
        return new DerSequence(new DerInteger(r), new DerInteger(s)).GetDerEncoded();
    }

    private byte[] ComputeHash(byte[] message) => _hashAlgorithm.ToUpperInvariant() switch
    {
        "SHA-384" or "SHA384" => System.Security.Cryptography.SHA384.HashData(message),
        "SHA-512" or "SHA512" => System.Security.Cryptography.SHA512.HashData(message),
        _ => System.Security.Cryptography.SHA256.HashData(message)
    };

    private byte[] BuildDigestInfo(byte[] hash)
    {
        var oid = _hashAlgorithm.ToUpperInvariant() switch
        {
            "SHA-384" or "SHA384" => "2.16.840.1.101.3.4.2.2",
            "SHA-512" or "SHA512" => "2.16.840.1.101.3.4.2.3",
            _ => "2.16.840.1.101.3.4.2.1"
        };
        // This builds SEQUENCE { SEQUENCE { OID, NULL }, OCTET STRING hash }, the DigestInfo that
        // raw PKCS#1 v1.5 signing wraps in padding.
        return new DerSequence(
            new DerSequence(new DerObjectIdentifier(oid), DerNull.Instance),
            new DerOctetString(hash)).GetDerEncoded();
    }

    /// <summary>Kart oturumu açılamadığında dönen PKCS#11 hata kodunu kullanıcı mesajına çevirir.</summary>
    internal static string MapLoginError(CKR rv) => rv switch
    {
        CKR.CKR_PIN_INCORRECT => "PIN hatali.",
        CKR.CKR_PIN_LOCKED => "PIN kilitlendi! Kart saglayicinizin kilit cozme adimlarini uygulayin.",
        CKR.CKR_PIN_EXPIRED => "PIN suresi dolmus; degistirilmesi gerekiyor.",
        CKR.CKR_USER_ALREADY_LOGGED_IN => "Karta baska bir uygulama oturum acmis (AKIA acik olabilir); kapatip tekrar deneyin.",
        _ => $"Karta oturum acilamadi ({rv}).",
    };
}
