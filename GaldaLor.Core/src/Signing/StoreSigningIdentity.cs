/*
 * Wraps a certificate from the Windows store as a signing identity whose signer is a
 * CngExternalSignature.
 */
using System.Security.Cryptography.X509Certificates;

namespace GaldaLor.Core.Signing;

/// <summary>Windows Sertifika Deposu'ndaki (My/CurrentUser) imza sertifikası.</summary>
public sealed class StoreSigningIdentity : ISigningIdentity
{
    public StoreSigningIdentity(X509Certificate2 certificate) => Certificate = certificate;

    public X509Certificate2 Certificate { get; }

    public string DisplayName
    {
        get
        {
            // Falls back to the full subject when the certificate has no usable simple name.
            var cn = Certificate.GetNameInfo(X509NameType.SimpleName, false);
            return string.IsNullOrWhiteSpace(cn) ? Certificate.Subject : cn;
        }
    }

    public string Source => "Windows Sertifika Deposu";

    public bool RequiresPin => false;

    /// <summary>
    /// The pin argument is ignored, which fits RequiresPin being false.
    /// </summary>
    public iText.Signatures.IExternalSignature CreateSignature(string hashAlgorithm, string? pin)
        => new CngExternalSignature(Certificate, hashAlgorithm);
}
