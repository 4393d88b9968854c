/*
 * Builds a detached CMS SignedData for a PDF signature field, with iText only supplying the bytes
 * to sign and storing the result. Sign hashes the content, assembles signed attributes (content
 * type, message digest, signing-certificate-v2), has the external signer sign their DER encoding,
 * and can add a signature timestamp from the TSA as an unsigned attribute. The chosen hash name
 * drives the digest OID, every hash computed here and the ECDSA signature OID, so these stay
 * consistent.
 */
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Cms;
using Org.BouncyCastle.Asn1.Ess;
using Org.BouncyCastle.Asn1.Nist;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Asn1.X9;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.X509.Store;
using iText.Kernel.Pdf;
using iText.Signatures;
using ContentInfo = Org.BouncyCastle.Asn1.Cms.ContentInfo;
using SignedData = Org.BouncyCastle.Asn1.Cms.SignedData;
using SignerInfo = Org.BouncyCastle.Asn1.Cms.SignerInfo;
using IssuerAndSerialNumber = Org.BouncyCastle.Asn1.Cms.IssuerAndSerialNumber;

namespace GaldaLor.Core.Signing;

/// <summary>
/// PAdES-B-T için imza sözleşmesi: PDF içeriği üzerinden kendi CMS SignedData'mızı üretir
/// (imzalı öznitelikler + sertifika + opsiyonel TSA damgası) ve iText sadece bayt kasasıdır.
/// </summary>
public sealed class CadesSignatureContainer : IExternalSignatureContainer
{
    private readonly IExternalSignature _signature;
    /// <summary>
    /// Element 0 is treated as the signer certificate; every element, in order, is embedded in the
    /// SignedData certificates set.
    /// </summary>
    private readonly X509Certificate[] _chain;
    private readonly string _hashAlgorithm;
    private readonly ITSAClient? _tsa;

    public CadesSignatureContainer(IExternalSignature signature, X509Certificate[] chain, string hashAlgorithm,
        ITSAClient? tsa)
    {
        // Rejected up front because Sign reads _chain[0] unconditionally.
        if (chain.Length == 0) throw new ArgumentException("Sertifika zinciri boş.", nameof(chain));
        _signature = signature;
        _chain = chain;
        _hashAlgorithm = hashAlgorithm;
        _tsa = tsa;
    }

    public void ModifySigningDictionary(PdfDictionary signDic)
    {
        signDic.Put(PdfName.Filter, PdfName.Adobe_PPKLite);
        // Marks the Contents value as a detached CAdES CMS, which matches the null encapsulated
        // content built in Sign.
        signDic.Put(PdfName.SubFilter, new PdfName("ETSI.CAdES.detached"));
    }

    public byte[] Sign(Stream data)
    {
        // The whole stream is buffered in memory before hashing.
        var contentBytes = ReadAll(data);
        var signerCert = _chain[0];

        // DigestOid and Hash share the same name mapping and SHA-256 fallback, e.g. "sha384"
        // becomes "SHA384" and picks SHA-384 in both.
        var digestAlgId = new AlgorithmIdentifier(DigestOid(_hashAlgorithm));
        var messageDigest = Hash(contentBytes);
        var certHash = Hash(signerCert.GetEncoded());

        // The signing-certificate-v2 attribute binds the signer certificate's hash and its issuer
        // and serial into the signed data.
        var issuerSerial = new IssuerSerial(new GeneralNames(new GeneralName(signerCert.IssuerDN)),
            new DerInteger(signerCert.SerialNumber));
        var essCertId = new EssCertIDv2(digestAlgId, certHash, issuerSerial);
        var signingCert = new SigningCertificateV2(new[] { essCertId });

        var signedAttrs = new Asn1EncodableVector
        {
            new Org.BouncyCastle.Asn1.Cms.Attribute(CmsAttributes.ContentType,
                new DerSet(PkcsObjectIdentifiers.Data)),
            new Org.BouncyCastle.Asn1.Cms.Attribute(CmsAttributes.MessageDigest,
                new DerSet(new DerOctetString(messageDigest))),
            new Org.BouncyCastle.Asn1.Cms.Attribute(PkcsObjectIdentifiers.IdAASigningCertificateV2,
                new DerSet(signingCert))
        };
        // The signature covers the DER encoding of this SET, and the same set object goes into
        // SignerInfo, so the verified bytes match the signed ones.
        var signedAttrsSet = new DerSet(signedAttrs);
        // The encoded attributes are passed rather than a digest, because the external signer
        // hashes the message itself.
        var signatureValue = _signature.Sign(signedAttrsSet.GetEncoded(Asn1Encodable.Der));

        // Damga, imza değerinin özeti için ayrık (detached) alınır.
        Asn1Set? unsigned = null;
        if (_tsa is not null)
        {
            // The timestamp imprint uses the same configured hash, computed over the raw signature
            // value bytes.
            var signatureHash = Hash(signatureValue);
            var tsToken = _tsa.GetTimeStampToken(signatureHash);

            var unsignedAttr = new Org.BouncyCastle.Asn1.Cms.Attribute(
                PkcsObjectIdentifiers.IdAASignatureTimeStampToken,
                new DerSet(Asn1Object.FromByteArray(tsToken)));
            unsigned = new DerSet(unsignedAttr);
        }

        var signerInfo = new SignerInfo(
            new SignerIdentifier(new IssuerAndSerialNumber(signerCert.IssuerDN, signerCert.SerialNumber)),
            digestAlgId,
            signedAttrsSet,
            SignatureAlgId(signerCert),
            new DerOctetString(signatureValue),
            unsigned);

        var certVec = new Asn1EncodableVector();
        foreach (var cert in _chain)
            certVec.Add(X509CertificateStructure.GetInstance(Asn1Object.FromByteArray(cert.GetEncoded())));

        // The encapsulated content carries only the data OID with no content, so the signed PDF
        // bytes are not duplicated, and no CRLs are included.
        var signedData = new SignedData(
            new DerSet(digestAlgId),
            new ContentInfo(PkcsObjectIdentifiers.Data, null),
            new DerSet(certVec),
            null,
            new DerSet(signerInfo));

        var cms = new ContentInfo(PkcsObjectIdentifiers.SignedData, signedData);
        return cms.GetEncoded(Asn1Encodable.Der);
    }

    /// <summary>
    /// Any unrecognized name, including null-free empty strings, falls through to SHA-256.
    /// </summary>
    private byte[] Hash(byte[] data) => _hashAlgorithm.ToUpperInvariant() switch
    {
        "SHA-384" or "SHA384" => System.Security.Cryptography.SHA384.HashData(data),
        "SHA-512" or "SHA512" => System.Security.Cryptography.SHA512.HashData(data),
        _ => System.Security.Cryptography.SHA256.HashData(data)
    };

    private static DerObjectIdentifier DigestOid(string hashAlgorithm) => hashAlgorithm.ToUpperInvariant() switch
    {
        "SHA-384" or "SHA384" => NistObjectIdentifiers.IdSha384,
        "SHA-512" or "SHA512" => NistObjectIdentifiers.IdSha512,
        _ => NistObjectIdentifiers.IdSha256
    };

    /// <summary>
    /// EC keys get an ecdsa-with-SHA* OID matching the hash with absent parameters; every other key
    /// is labelled rsaEncryption with NULL parameters whatever the hash.
    /// </summary>
    private AlgorithmIdentifier SignatureAlgId(X509Certificate signerCert)
    {
        if (signerCert.GetPublicKey() is ECPublicKeyParameters)
        {
            var oid = _hashAlgorithm.ToUpperInvariant() switch
            {
                "SHA-384" or "SHA384" => X9ObjectIdentifiers.ECDsaWithSha384,
                "SHA-512" or "SHA512" => X9ObjectIdentifiers.ECDsaWithSha512,
                _ => X9ObjectIdentifiers.ECDsaWithSha256
            };
            return new AlgorithmIdentifier(oid);
        }
        return new AlgorithmIdentifier(PkcsObjectIdentifiers.RsaEncryption, DerNull.Instance);
    }

    private static byte[] ReadAll(Stream data)
    {
        using var ms = new MemoryStream();
        data.CopyTo(ms);
        return ms.ToArray();
    }
}
