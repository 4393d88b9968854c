using System.Security.Cryptography.X509Certificates;
using iText.Signatures;

namespace GaldaLor.Core.Signing
{
    /// <summary>
    /// A usable signing identity: an X.509 certificate plus a key. Disk (.p12) and
    /// hardware (PKCS#11 token) keys are both exposed through this abstraction,
    /// producing an iText <see cref="IExternalSignature"/> the stamper can use.
    /// </summary>
    public interface ISigningIdentity
    {
        /// <summary>
        /// The certificate stays paired with the key behind CreateSignature, so the signature can
        /// be checked against it.
        /// </summary>
        X509Certificate2 Certificate { get; }

        /// <summary>Human-readable subject (CN) for the card list.</summary>
        string DisplayName { get; }

        /// <summary>Storage label: <c>"Disk"</c> or <c>"Hardware"</c>.</summary>
        string Source { get; }

        /// <summary>True when <see cref="CreateSignature"/> needs the user's PIN (hardware keys).</summary>
        bool RequiresPin { get; }

        /// <summary>
        /// Builds a signature with the given digest algorithm (e.g. <c>SHA-256</c>).
        /// <paramref name="pin"/> is ignored unless <see cref="RequiresPin"/> is true.
        /// </summary>
        IExternalSignature CreateSignature(string hashAlgorithm, string? pin);
    }
}
