/*
 * Builds a signer certificate's chain leaf-first by repeatedly finding the issuer of the last
 * certificate added. Each step first searches certificates already downloaded. If none fits, it
 * downloads the Authority Information Access caIssuers URL, parses the response in several
 * formats, and searches again. The walk stops at a certificate whose issuer and subject names
 * match, when a URL is missing or a download fails, when no issuer verifies, or after MaxDepth
 * steps. If the chain still does not end at such a certificate, one matching certificate from the
 * caller's root pool is appended.
 */
using System.Net.Http;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.X509;

namespace GaldaLor.Core.Signing;

/// <summary>
/// Sertifika zincirini imzalama sırasında çözer. Kart/USB token çoğunlukla yalnızca
/// imzalayıcı sertifikayı taşır; ara CA'lar ve kökler imza anında tamamlanır.
///
/// Çözüm: sertifikanın <c>Authority Information Access</c> uzantısındaki
/// <c>caIssuers</c> HTTP adresinden (P7C / DER / PEM) indirilir; zincir kökte
/// bitmezse çağıranın verdiği kök havuzundan eşleştirme yapılır.
/// </summary>
public static class CertificateChainBuilder
{
    /// <summary>
    /// A single shared client is used, so each blocking download in Resolve waits at most 20
    /// seconds.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };
    private static readonly X509CertificateParser Parser = new();
    /// <summary>
    /// This is the id-ad-caIssuers access method OID, compared as a dotted string against each
    /// access description.
    /// </summary>
    private const string CaIssuersOid = "1.3.6.1.5.5.7.48.2";
    /// <summary>
    /// Caps the walk at 10 issuer steps, which also stops a looping issuer graph. The loop yields
    /// at most 11 certificates (the leaf plus 10), and the root fallback can add one more.
    /// </summary>
    private const int MaxDepth = 10;

    /// <summary>
    /// Yaprak sertifikanın tam zincirini döndürür: yaprak → … → kök (kök en sonda).
    /// </summary>
    /// <param name="leaf">İmzalayıcı sertifikası.</param>
    /// <param name="bundledRoots">Yedek kök sertifika havuzu.</param>
    /// <param name="log">Teşhis günlüğü.</param>
    public static IReadOnlyList<Org.BouncyCastle.X509.X509Certificate> Resolve(
        Org.BouncyCastle.X509.X509Certificate leaf,
        IEnumerable<Org.BouncyCastle.X509.X509Certificate>? bundledRoots = null,
        Action<string>? log = null)
    {
        // The leaf goes in first, so the result is never empty even when no issuer is found.
        var chain = new List<Org.BouncyCastle.X509.X509Certificate> { leaf };
        var current = leaf;
        // Every certificate from every download collects here. A bundle holding several CA levels
        // can then serve later steps without another request.
        var fetched = new List<Org.BouncyCastle.X509.X509Certificate>();

        for (int depth = 0; depth < MaxDepth; depth++)
        {
            // A matching issuer and subject name alone counts as the top of the chain; the
            // signature is not checked here.
            if (current == null || IsSelfSigned(current))
                break;

            // The pool is checked before any network call, so an issuer that came with an earlier
            // download costs no extra request.
            var issuer = FindIssuer(current, fetched);
            if (issuer == null)
            {
                var url = GetCaIssuersUrl(current);
                if (url == null)
                {
                    if (log != null) log($"Zincir: '{current.SubjectDN}' için caIssuers URL'i yok.");
                    break;
                }
                try
                {
                    // The call blocks on the async request. A non-success HTTP status or a timeout
                    // throws, and the catch below handles it.
                    var blob = Http.GetByteArrayAsync(url).GetAwaiter().GetResult();
                    // If nothing parses, the list is empty; the second FindIssuer then returns
                    // null and the walk ends at the null check below.
                    var parsed = ParseAll(blob);
                    fetched.AddRange(parsed);
                    if (log != null) log($"Zincir: {url} → {blob.Length} bayt, {parsed.Count} sertifika");
                }
                catch (Exception ex)
                {
                    if (log != null) log($"Zincir: caIssuers indirilemedi ({url}): {ex.Message}");
                    // Any download or parse failure ends the walk, but the bundled-root fallback
                    // after the loop still runs.
                    break;
                }
                issuer = FindIssuer(current, fetched);
            }

            if (issuer == null)
            {
                if (log != null) log($"Zincir: '{current.SubjectDN}' için issuer bulunamadı.");
                break;
            }

            // The chain grows one certificate at a time, and the verified issuer becomes the
            // subject of the next step.
            chain.Add(issuer);
            current = issuer;
        }

        // Son elde kök (self-signed) yoksa paket köklerinden eşleştir.
        if (current != null && !IsSelfSigned(current) && bundledRoots != null)
        {
            // Only the first root whose name matches and whose key verifies the last certificate
            // is used; any later matches are ignored.
            foreach (var root in bundledRoots)
            {
                if (IsIssuerOf(root, current))
                {
                    // If a certificate with this subject name is already in the chain, the root is
                    // not added again.
                    if (chain.Any(c => c.SubjectDN.Equals(root.SubjectDN)))
                        break;
                    chain.Add(root);
                    break;
                }
            }
        }

        // The last element is a self-signed root only if one was reached or matched. Otherwise the
        // chain ends at the last certificate that could be resolved.
        return chain;
    }

    /// <summary>
    /// <see cref="System.Security.Cryptography.X509Certificates.X509Certificate2"/> yaprak için
    /// <see cref="Resolve(Org.BouncyCastle.X509.X509Certificate,IEnumerable{Org.BouncyCastle.X509.X509Certificate},Action{string}?)"/>
    /// ile zinciri çözer ve dizi olarak döndürür.
    /// </summary>
    public static Org.BouncyCastle.X509.X509Certificate[] Resolve(
        System.Security.Cryptography.X509Certificates.X509Certificate2 leaf,
        IEnumerable<Org.BouncyCastle.X509.X509Certificate>? bundledRoots = null,
        Action<string>? log = null)
    {
        // The Windows certificate is re-read from its raw DER bytes, so both overloads share one
        // code path.
        var bcLeaf = Parser.ReadCertificate(leaf.RawData);
        return Resolve(bcLeaf, bundledRoots, log).ToArray();
    }

    private static bool IsSelfSigned(Org.BouncyCastle.X509.X509Certificate cert)
        => cert.IssuerDN.Equivalent(cert.SubjectDN, true);

    /// <summary>
    /// Returns the first candidate whose subject name equals the subject's issuer name and whose
    /// public key verifies the subject's signature. Verify throws on a wrong key, which moves the
    /// search to the next candidate. Returns null if none passes.
    /// </summary>
    private static Org.BouncyCastle.X509.X509Certificate? FindIssuer(
        Org.BouncyCastle.X509.X509Certificate subject,
        IEnumerable<Org.BouncyCastle.X509.X509Certificate> pool)
    {
        foreach (var candidate in pool)
        {
            if (!candidate.SubjectDN.Equivalent(subject.IssuerDN, true))
                continue;
            try
            {
                subject.Verify(candidate.GetPublicKey());
                return candidate;
            }
            catch
            {
                /* farklı anahtar — sonrakine bak */
            }
        }
        return null;
    }

    /// <summary>
    /// İndirilen veriden sertifikaları okur: önce Windows <c>X509Certificate2Collection.Import</c>
    /// (P7C / DER), sonra BouncyCastle ayrıştırıcısı, en son PEM/base64 çözümü denenir.
    /// </summary>
    private static List<Org.BouncyCastle.X509.X509Certificate> ParseAll(byte[] bytes)
    {
        var list = new List<Org.BouncyCastle.X509.X509Certificate>();
        // An empty response skips every parser and yields no certificates.
        if (bytes.Length == 0)
            return list;

        // The .NET import runs first and handles PKCS#7 bundles and single DER certificates. Each
        // result is converted to BouncyCastle through its raw bytes, and any exception falls
        // through to the next parser.
        try
        {
            var col = new System.Security.Cryptography.X509Certificates.X509Certificate2Collection();
            col.Import(bytes);
            var p = new X509CertificateParser();
            foreach (var c in col)
                list.Add(p.ReadCertificate(c.RawData));
        }
        catch
        {
            /* Import desteklemeyen biçim */
        }
        if (list.Count > 0)
            return list;

        // The BouncyCastle parser is tried only when the import yielded nothing.
        AddFromBouncyCastle(bytes, list);
        if (list.Count > 0)
            return list;

        // The last attempt treats the bytes as base64 text; if the DER check passes, the decoded
        // bytes go through the BouncyCastle parser.
        if (TryDecodeBase64(bytes, out var der))
            AddFromBouncyCastle(der, list);
        return list;
    }

    private static void AddFromBouncyCastle(byte[] bytes, List<Org.BouncyCastle.X509.X509Certificate> into)
    {
        try
        {
            // This reads as many certificates as the stream holds; an exception part-way through
            // keeps those already added.
            foreach (var c in new X509CertificateParser().ReadCertificates(new MemoryStream(bytes)))
                into.Add(c);
        }
        catch { }
        // The single-certificate read is only a fallback when the multi-read found nothing.
        if (into.Count > 0)
            return;
        try
        {
            var single = new X509CertificateParser().ReadCertificate(bytes);
            if (single != null)
                into.Add(single);
        }
        catch { }
    }

    private static bool TryDecodeBase64(byte[] bytes, out byte[] der)
    {
        der = Array.Empty<byte>();
        try
        {
            // The bytes are read as ASCII and all whitespace is dropped, so line breaks inside
            // base64 text do not reach the decoder.
            var text = new string(System.Text.Encoding.ASCII.GetString(bytes)
                .Where(ch => !char.IsWhiteSpace(ch)).ToArray());
            int armourStart = text.IndexOf("-----BEGIN CERTIFICATE-----", StringComparison.Ordinal);
            if (armourStart >= 0)
            {
                int armourEnd = text.IndexOf("-----END CERTIFICATE-----", StringComparison.Ordinal);
                if (armourEnd > armourStart)
                    text = text[(armourStart + "-----BEGIN CERTIFICATE-----".Length)..armourEnd];
            }
            // Text under 64 characters is rejected before decoding.
            if (text.Length < 64)
                return false;
            der = Convert.FromBase64String(text);
            // A DER certificate always begins with the ASN.1 SEQUENCE tag 0x30, so decoded bytes
            // starting with anything else are rejected.
            return der.Length != 0 && der[0] == 0x30;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Unlike FindIssuer, this uses Equals for the name comparison. A match then also needs the
    /// issuer's key to verify the subject's signature.
    /// </summary>
    private static bool IsIssuerOf(Org.BouncyCastle.X509.X509Certificate issuer, Org.BouncyCastle.X509.X509Certificate subject)
    {
        if (!issuer.SubjectDN.Equals(subject.IssuerDN))
            return false;
        try
        {
            subject.Verify(issuer.GetPublicKey());
            return true;
        }
        catch
        {
            return false;
        }
    }

    private static string? GetCaIssuersUrl(Org.BouncyCastle.X509.X509Certificate cert)
    {
        // The extension value comes back as an octet string. Its contents are parsed as the AIA
        // sequence.
        var ext = cert.GetExtensionValue(X509Extensions.AuthorityInfoAccess);
        if (ext == null)
            return null;
        try
        {
            var aiaSeq = (Asn1Sequence)Asn1Object.FromByteArray(ext.GetOctets());
            var aia = AuthorityInformationAccess.GetInstance(aiaSeq);
            // Returns the URI of the first caIssuers entry; entries of other methods or other name
            // types are skipped. Any parse error returns null, which makes Resolve log that there
            // is no URL and stop walking.
            foreach (var ad in aia.GetAccessDescriptions())
            {
                if (!ad.AccessMethod.Id.Equals(CaIssuersOid, StringComparison.Ordinal))
                    continue;
                var gn = ad.AccessLocation;
                if (gn.TagNo == GeneralName.UniformResourceIdentifier)
                    return DerIA5String.GetInstance(gn.Name).GetString();
            }
        }
        catch { /* AIA ayrıştırılamadı — kök havuzu yedeğine düşülür */ }
        return null;
    }
}
