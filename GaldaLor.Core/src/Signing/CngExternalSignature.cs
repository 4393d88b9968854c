/*
 * Signs with a certificate's private key through the .NET key APIs, choosing ECDSA for EC keys and
 * RSA otherwise. The message is hashed inside the sign call, so callers pass raw bytes such as
 * encoded signed attributes.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using iText.Signatures;

namespace GaldaLor.Core.Signing;

/// <summary>
/// CNG anahtarı üzerinden imzalama. Token kart seçilirken kart yöneticisi kendi PIN penceresini açar;
/// PIN'i uygulama tarafından parametre olarak alamayız.
/// </summary>
public sealed class CngExternalSignature : IExternalSignature
{
    private readonly X509Certificate2 _certificate;
    private readonly string _hashAlgorithm;
    private readonly string _encryptionAlgorithm;

    public CngExternalSignature(X509Certificate2 certificate, string hashAlgorithm = DigestAlgorithms.SHA256)
    {
        _certificate = certificate;
        _hashAlgorithm = hashAlgorithm;
        // This is the standard id-ecPublicKey OID; any other key algorithm is assumed to be RSA.
        _encryptionAlgorithm = certificate.GetKeyAlgorithm() == "1.2.840.10045.2.1" ? "ECDSA" : "RSA";
    }

    public string GetHashAlgorithm() => _hashAlgorithm;
    public string GetEncryptionAlgorithm() => _encryptionAlgorithm;

    public byte[] Sign(byte[] message)
    {
        // Unknown names fall back to SHA-256, the same fallback CadesSignatureContainer uses.
        var hashName = MapHash(_hashAlgorithm);

        if (_encryptionAlgorithm == "ECDSA")
        {
            using var ecdsa = _certificate.GetECDsaPrivateKey()
                ?? throw new CryptographicException("ECDSA ozel anahtari alinamadi.");
            // The DER SEQUENCE of r and s is the format CMS expects, rather than the raw
            // concatenated form.
            return ecdsa.SignData(message, hashName, DSASignatureFormat.Rfc3279DerSequence);
        }

        using var rsa = _certificate.GetRSAPrivateKey()
                        ?? throw new CryptographicException("RSA ozel anahtari alinamadi.");
        // PKCS#1 v1.5 padding matches the rsaEncryption identifier that CadesSignatureContainer
        // writes into the SignerInfo.
        return rsa.SignData(message, hashName, RSASignaturePadding.Pkcs1);
    }

    private static HashAlgorithmName MapHash(string name) => name.ToUpperInvariant() switch
    {
        "SHA-256" or "SHA256" => HashAlgorithmName.SHA256,
        "SHA-384" or "SHA384" => HashAlgorithmName.SHA384,
        "SHA-512" or "SHA512" => HashAlgorithmName.SHA512,
        _ => HashAlgorithmName.SHA256
    };
}
