using System.Security.Cryptography.X509Certificates;
using iText.Kernel.Geom;
using iText.Kernel.Pdf;
using iText.Kernel.Colors;
using iText.Kernel.Font;
using iText.Layout;
using iText.Layout.Element;
using iText.Layout.Properties;
using iText.Signatures;
using GaldaLor.Core.Tsa;
using Org.BouncyCastle.X509;
using X509Certificate = Org.BouncyCastle.X509.X509Certificate;

namespace GaldaLor.Core.Signing;

/// <summary>PDF belgelerini imzalar; isteğe bağlı olarak iptal verisi (LTV) ve belge zaman damgası ekler.</summary>
public sealed class PdfSigningService
{
    // /Contents yer tutucusunun boyutu (CMS + sertifika zinciri + zaman damgası jetonu için).
    private const int EstimatedSignatureSize = 32768;

    /// <summary>
    /// Windows sertifika deposundaki bir <c>X509Certificate2</c> ile imzalanmış PDF baytlarını döndürür.
    /// <paramref name="options"/> verilmezse varsayılan seçenekler kullanılır.
    /// </summary>
    public byte[] SignBytes(byte[] pdf, X509Certificate2 certificate, SignOptions? options = null)
        => SignBytes(pdf, new StoreSigningIdentity(certificate), null, options);

    /// <summary>İmzalı PDF'i disk üzerinde bir dosyaya yazar.</summary>
    public void Sign(string inputPath, string outputPath, X509Certificate2 certificate, SignOptions? options = null)
        => Sign(inputPath, outputPath, new StoreSigningIdentity(certificate), null, options);

    /// <summary>
    /// İmzalı PDF baytları — her türlü <see cref="ISigningIdentity"/> (Windows sertifika
    /// deposu veya PKCS#11 akıllı kart) üzerinden. Akıllı kartta imzalama, <paramref name="pin"/>
    /// ile kartın kendi imzalama API'sine (C_Sign) verilen istekle yapılır; özel anahtar kartın
    /// dışına çıkmaz.
    /// </summary>
    public byte[] Sign(byte[] pdf, ISigningIdentity identity, string? pin, SignOptions? options = null)
    {
        // Null options fall back to defaults, so every later read of options can assume a non-null
        // object.
        options ??= new SignOptions();
        // The chain is built before the reader opens, so a chain failure throws before any PDF
        // work starts.
        var chain = BuildChain(identity.Certificate);
        var externalSignature = identity.CreateSignature(options.HashAlgorithm, pin);

        using var reader = new PdfReader(new MemoryStream(pdf));
        using var output = new MemoryStream();
        // Append mode keeps the original bytes untouched and writes the signature as an
        // incremental update, so earlier signatures stay valid.
        var properties = new StampingProperties().UseAppendMode();
        var signer = new PdfSigner(reader, output, properties);

        signer.SetFieldName("Imza1");
        // The local clock is recorded as the signing time; the visible box reads it back through
        // GetSignDate, so it must be set before ConfigureVisibleSignature runs.
        signer.SetSignDate(DateTime.Now);

        var appearance = signer.GetSignatureAppearance();
        if (!string.IsNullOrWhiteSpace(options.Reason)) appearance.SetReason(options.Reason);
        if (!string.IsNullOrWhiteSpace(options.Location)) appearance.SetLocation(options.Location);

        // Görünür imza yalnızca görünüm seçenekleri verildiğinde çizilir.
        var visible = options.Appearance;
        // The visible box must be configured before SignExternalContainer, because the appearance
        // is fixed when the signature is written.
        if (visible is not null)
            ConfigureVisibleSignature(signer, appearance, visible, identity.Certificate, options);

        // Zaman damgası (TSA verilmişse) imzanın içine gömülür.
        var container = new CadesSignatureContainer(externalSignature, chain, options.HashAlgorithm, options.TsaClient);
        // The /Contents placeholder is reserved at 32768 bytes; the CMS, its chain and any
        // timestamp token must fit inside it.
        signer.SignExternalContainer(container, EstimatedSignatureSize);
        return output.ToArray();
    }

    /// <summary>
    /// İmzalı PDF baytları. <paramref name="options"/> verilmezse varsayılan seçenekler kullanılır.
    /// <see cref="SignOptions.TsaClient"/> verilmişse <see cref="SignOptions.LongTerm"/> ile
    /// PAdES-LTA, <see cref="SignOptions.Ltv"/> ile PAdES-LT üretilir; aksi hâlde yalnızca imzalanır.
    /// </summary>
    public byte[] SignBytes(byte[] pdf, ISigningIdentity identity, string? pin, SignOptions? options = null)
    {
        options ??= new SignOptions();
        // Without a TSA client both LongTerm and Ltv are ignored and a plain signature is
        // produced; LongTerm takes precedence when both are set.
        if (options.TsaClient is not null)
        {
            if (options.LongTerm) return SignLongTerm(pdf, identity, pin, options);
            if (options.Ltv) return SignWithLtv(pdf, identity, pin, options);
        }
        return Sign(pdf, identity, pin, options);
    }

    /// <summary>
    /// PAdES-LTV: zaman damgalı imzadan sonra sertifika zincirlerinin iptal verisini
    /// (OCSP yanıtı + CRL) toplayıp PDF'e artışlı kayıt olarak gömer.
    /// </summary>
    public byte[] SignWithLtv(byte[] pdf, ISigningIdentity identity, string? pin, SignOptions options)
    {
        // A plain signature without a timestamp gains no long-term value from revocation data, so
        // this path refuses to run without a TSA.
        if (options.TsaClient is null)
            throw new InvalidOperationException("PAdES-LTV için TSA (zaman damgası) yapılandırması gerekli.");

        var signed = Sign(pdf, identity, pin, options);
        return AddValidationData(signed);
    }

    /// <summary>Girdi dosyasındaki PDF'i imzalar ve sonucu çıktı dosyasına yazar.</summary>
    public void Sign(string inputPath, string outputPath, ISigningIdentity identity, string? pin, SignOptions? options = null)
    {
        if (!File.Exists(inputPath))
            throw new FileNotFoundException("Girdi PDF bulunamadı.", inputPath);

        // Everything is signed in memory first, so on failure the output file is never created or
        // partly written.
        var signed = SignBytes(File.ReadAllBytes(inputPath), identity, pin, options);

        var directory = System.IO.Path.GetDirectoryName(outputPath);
        // GetDirectoryName returns empty for a bare file name, and then no directory is created.
        if (!string.IsNullOrEmpty(directory))
            Directory.CreateDirectory(directory);
        File.WriteAllBytes(outputPath, signed);
    }

    /// <summary>
    /// PAdES-LTA: önce iptal verisi (LTV) gömülür, sonra bunların hepsini kapsayan
    /// bir belge zaman damgası eklenir.
    /// </summary>
    public byte[] SignLongTerm(byte[] pdf, ISigningIdentity identity, string? pin, SignOptions options)
    {
        if (options.TsaClient is null)
            throw new InvalidOperationException("PAdES-LTA için TSA (zaman damgası) yapılandırması gerekli.");

        // Order matters: validation data is added first, then the archive timestamp, so the
        // timestamp covers the DSS as well.
        var lt = AddValidationData(Sign(pdf, identity, pin, options));
        return AddDocumentTimestamp(lt, options.TsaClient);
    }

    /// <summary>
    /// İmzalı bir belgeye sonradan iptal verisi (sertifika zinciri + OCSP + CRL) ekleyip
    /// artışlı kayıt olarak belgenin sonuna yazar; hiçbir veri toplanamazsa belge aynen döner.
    /// </summary>
    public byte[] AddLongTermValidation(byte[] signedPdf, Action<string>? log = null) => AddValidationData(signedPdf, log);

    // Her imza alanı (ve varsa zaman damgası) için kendi zincirinin iptal verisi toplanır
    // ve /DSS + /VRI girdisi tek bir artışlı kayıtta yazılır.
    private static byte[] AddValidationData(byte[] signed, Action<string>? log = null)
    {
        using var reader = new PdfReader(new MemoryStream(signed));
        using var output = new MemoryStream();
        var eklenen = 0;
        // The document is disposed before output.ToArray is called, so the incremental section is
        // flushed completely.
        using (var doc = new PdfDocument(reader, new PdfWriter(output), new StampingProperties().UseAppendMode()))
        {
            var ltv = new LtvVerification(doc);
            // Passing a null verifier makes the OCSP client skip checking the response it fetches.
            IOcspClient ocspClient = new OcspClientBouncyCastle(null);
            ICrlClient crlClient = new CrlClientOnline();

            var imzalar = new SignatureUtil(doc);
            foreach (var sigName in imzalar.GetSignatureNames())
            {
                var sigPkcs7 = imzalar.ReadSignatureData(sigName);
                var ocspYanitlari = new List<byte[]>();
                var crlVerileri = new List<byte[]>();
                var zincirSertifikalari = new List<byte[]>();

                var sigCert = sigPkcs7.GetSigningCertificate();
                if (sigCert is not null)
                {
                    var yaprak = new X509CertificateParser().ReadCertificate(sigCert.GetEncoded());
                    var sigChain = CertificateChainBuilder.Resolve(yaprak, null, log);
                    CollectChainValidation(sigChain, ocspClient, crlClient, ocspYanitlari, crlVerileri, zincirSertifikalari, log);
                }
                var tsaCert = TryGetTsaCertificate(sigPkcs7, log);
                if (tsaCert is not null)
                {
                    var tsaChain = CertificateChainBuilder.Resolve(tsaCert, null, log);
                    CollectChainValidation(tsaChain, ocspClient, crlClient, ocspYanitlari, crlVerileri, zincirSertifikalari, log);
                }

                // If a signature yields neither OCSP nor CRL data, it gets no VRI entry and keeps
                // its earlier level; the other signatures still proceed.
                if (ocspYanitlari.Count == 0 && crlVerileri.Count == 0)
                {
                    log?.Invoke($"'{sigName}' için iptal verisi toplanamadı → LTV eklenmedi (B-T kaldı).");
                    continue;
                }
                if (ltv.AddVerification(sigName, ocspYanitlari, crlVerileri, zincirSertifikalari)) ++eklenen;
                else log?.Invoke($"'{sigName}' için iptal verisi toplanamadı → LTV eklenmedi (B-T kaldı).");
            }
            // Merge writes the DSS only when at least one entry was added; otherwise the update is
            // discarded below.
            if (eklenen > 0) ltv.Merge();
        }
        // When nothing was added, the original bytes are returned rather than an empty append
        // section.
        return eklenen > 0 ? output.ToArray() : signed;
    }

    /// <summary>
    /// Verilen zincirin (yaprak → ... → kök) her sertifikasını ekler ve kök dışındaki
    /// her sertifika için OCSP yanıtı (üst sertifikayla) ve CRL toplar.
    /// </summary>
    private static void CollectChainValidation(
        IReadOnlyList<X509Certificate> chain,
        IOcspClient ocspClient,
        ICrlClient crlClient,
        List<byte[]> ocspYanitlari,
        List<byte[]> crlVerileri,
        List<byte[]> zincirSertifikalari,
        Action<string>? log)
    {
        // The shared lists accumulate data across the signer and TSA chains, so certificates may
        // be repeated.
        for (var i = 0; i < chain.Count; i++)
        {
            zincirSertifikalari.Add(chain[i].GetEncoded());
            // The last element is taken to be the root; a one-element chain adds only its
            // certificate and fetches no revocation data.
            if (i == chain.Count - 1) break; // kök: OCSP/CRL aranmaz
            var cert = chain[i];
            var parent = chain[i + 1];
            // A failure for one certificate is only logged, and the loop goes on with the CRL and
            // the rest of the chain.
            try
            {
                var ocsp = ocspClient.GetEncoded(cert, parent, null);
                if (ocsp is not null) ocspYanitlari.Add(ocsp);
            }
            catch (Exception ex)
            {
                log?.Invoke($"OCSP alınamadı ({cert.SubjectDN}): {ex.Message}");
            }
            try
            {
                var crl = crlClient.GetEncoded(cert, null);
                // The CRL client can return several CRLs, so all of them are added.
                if (crl is not null) crlVerileri.AddRange(crl);
            }
            catch (Exception ex)
            {
                log?.Invoke($"CRL alınamadı ({cert.SubjectDN}): {ex.Message}");
            }
        }
    }

    /// <summary>
    /// İmzanın zaman damgası jetonundaki TSA sertifikasını bulur; jetonda yoksa gömülü
    /// KamuSM sertifikalarıyla eşleştirmeyi dener.
    /// </summary>
    private static X509Certificate? TryGetTsaCertificate(PdfPKCS7 pkcs7, Action<string>? log)
    {
        try
        {
            var token = pkcs7.GetTimeStampToken();
            if (token is null) return null;

            byte[]? rawToken = null;
            // The encoded token bytes are obtained through reflection and re-parsed with
            // BouncyCastle to read the certificates and SignerID; without them the method returns
            // null.
            var encodedMethod = token.GetType().GetMethod("GetEncoded", Type.EmptyTypes);
            if (encodedMethod is not null)
            {
                rawToken = encodedMethod.Invoke(token, null) as byte[];
            }
            if (rawToken is null) return null;

            var bcToken = new Org.BouncyCastle.Tsp.TimeStampToken(new Org.BouncyCastle.Cms.CmsSignedData(rawToken));
            // Only the first certificate that matches the SignerID is used.
            foreach (var cert in bcToken.GetCertificates().EnumerateMatches(bcToken.SignerID))
            {
                return cert;
            }
            // When the token carries no TSA certificate, the signer is matched against the
            // embedded KamuSM certificates.
            var kamuSmEslesme = KamuSmTrust.MatchTsa(bcToken.SignerID);
            if (kamuSmEslesme is not null)
            {
                log?.Invoke($"TSA sertifikası jetonda yok; gömülü KamuSM sertifikasıyla eşleşti: {kamuSmEslesme.SubjectDN}");
                return kamuSmEslesme;
            }
            log?.Invoke("TSA sertifikası jetonda yok ve gömülü KamuSM sertifikalarıyla eşleşmedi.");
        }
        catch (Exception ex)
        {
            log?.Invoke("TSA sertifikası çıkarılamadı: " + ex.Message);
        }
        return null;
    }

    /// <summary>
    /// Belgenin tamamını (imza ve iptal verisi dâhil) kapsayan ayrı bir belge zaman
    /// damgası (/DocTimeStamp) ekler.
    /// </summary>
    private static byte[] AddDocumentTimestamp(byte[] pdf, ITSAClient tsaClient)
    {
        using var reader = new PdfReader(new MemoryStream(pdf));
        using var output = new MemoryStream();
        var properties = new StampingProperties().UseAppendMode();
        var signer = new PdfSigner(reader, output, properties);
        // The document timestamp is written as a separate signature field named "ArsivZD" in a new
        // incremental update.
        signer.Timestamp(tsaClient, "ArsivZD");
        return output.ToArray();
    }

    private static void ConfigureVisibleSignature(
        PdfSigner signer,
        PdfSignatureAppearance appearance,
        VisibleSignatureOptions look,
        X509Certificate2 certificate,
        SignOptions options)
    {
        var pdf = signer.GetDocument();

        // The box always goes on the last page; page numbers are 1-based, so the count is the last
        // page's index.
        var pageIndex = pdf.GetNumberOfPages();
        var pageSize = pdf.GetPage(pageIndex).GetPageSize();

        var width = look.Width;
        var height = look.Height;
        // The lower-left y coordinate: the page bottom plus the vertical margin.
        var lly = pageSize.GetBottom() + look.MarginY;

        float x;
        // Any value other than "left" or "center", case-insensitive, falls back to right
        // alignment.
        switch (look.Align.ToLowerInvariant())
        {
            case "left":
                x = pageSize.GetLeft() + look.MarginX;
                break;
            case "center":
                // Example: on a 595pt page with a 200pt box, x is left + 197.5.
                x = pageSize.GetLeft() + (pageSize.GetWidth() - width) / 2;
                break;
            default:
                x = pageSize.GetRight() - look.MarginX - width;
                break;
        }

        appearance.SetPageNumber(pageIndex);
        appearance.SetPageRect(new Rectangle(x, lly, width, height));

        var font = TryLoadFont(look.FontPath);
        var name = string.IsNullOrWhiteSpace(look.SignerName) ? GetCommonName(certificate) : look.SignerName;

        var image = look.Image;
        // An empty image array counts as no image, and the drawn box is used instead.
        var custom = image is not null && image.Length > 0;

        if (custom)
        {
            // Özel görsel: görsel + açıklama metni.
            if (font is not null)
                appearance.SetLayer2Font(font);
            // Without a loaded font the text is folded to ASCII, because the standard font cannot
            // show the Turkish letters.
            appearance.SetLayer2Text(BuildDescription(name, signer.GetSignDate(), options.Reason, options.Location, font is null));
            appearance.SetSignatureGraphic(iText.IO.Image.ImageDataFactory.Create(image!));
            appearance.SetRenderingMode(PdfSignatureAppearance.RenderingMode.GRAPHIC_AND_DESCRIPTION);
        }
        else
        {
            // Görsel yoksa sade, vektörel bir imza kutusu çizilir.
            var pdfFont = font ?? PdfFontFactory.CreateFont("Helvetica");
            DrawAutoGraphic(signer, appearance, width, height,
                            name, signer.GetSignDate(), options.Reason, pdfFont, font is null);
        }
    }

    /// <summary>
    /// Görsel verilmediğinde imza kutusunu çizer: imzalayanın adı, "E-İMZALIDIR" ibaresi
    /// ve imza tarihi, kutu içinde dikey olarak ortalanır.
    /// </summary>
    private static void DrawAutoGraphic(
        PdfSigner signer,
        PdfSignatureAppearance appearance,
        float w,
        float h,
        string name,
        DateTime date,
        string? reason,
        PdfFont font,
        bool asciiFold)
    {
        var pdf = signer.GetDocument();
        var box = appearance.GetLayer2();
        box.SetBBox(new PdfArray(new Rectangle(0, 0, w, h)));

        var red = new DeviceRgb(0.78f, 0.05f, 0.05f);

        var lower = name.ToLower(new System.Globalization.CultureInfo("tr-TR"));
        const float headerHeight = 42f;
        // The top margin roughly centers about 42pt of text vertically; for boxes shorter than
        // that it is clamped to 0.
        var bodyTop = Math.Max(0f, (h - headerHeight) / 2);

        using var canvas = new Canvas(box, pdf);
        canvas.SetFont(font);

        // İmzalayanın adı
        canvas.Add(new Paragraph(Fold(lower, asciiFold))
            .SetTextAlignment(TextAlignment.CENTER)
            .SetFontSize(11f)
            .SetBold()
            .SetFontColor(ColorConstants.BLACK)
            .SetMargins(bodyTop, 4f, 0f, 4f)
            .SetMultipliedLeading(1.0f));

        canvas.Add(new Paragraph(Fold("E-İMZALIDIR", asciiFold))
            .SetTextAlignment(TextAlignment.CENTER)
            .SetFontSize(10f)
            .SetBold()
            .SetFontColor(red)
            .SetCharacterSpacing(.4f)
            .SetMargins(3f, 4f, 0f, 4f)
            .SetMultipliedLeading(1.0f));

        // İmza tarihi
        canvas.Add(new Paragraph(Fold("İmza Tarihi: ", asciiFold) + date.ToString("dd.MM.yyyy HH:mm"))
            .SetTextAlignment(TextAlignment.CENTER)
            .SetFontSize(7.5f)
            .SetFontColor(red)
            .SetMargins(3f, 4f, 0f, 4f)
            .SetMultipliedLeading(1.0f));
    }

    /// <summary>
    /// Kullanıcının verdiği TrueType font dosyasını yükler; dosya yoksa ya da
    /// yüklenemezse <c>null</c> döner.
    /// </summary>
    private static PdfFont? TryLoadFont(string? path)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
                return null;

            // Identity-H encoding with embedding allows the Turkish characters to be shown.
            return PdfFontFactory.CreateFont(path, "Identity-H", PdfFontFactory.EmbeddingStrategy.PREFER_EMBEDDED);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>Sertifikanın ortak adı (CN); yoksa konu (subject) alanının tamamı.</summary>
    private static string GetCommonName(X509Certificate2 certificate)
    {
        var cn = certificate.GetNameInfo(X509NameType.SimpleName, forIssuer: false);
        if (!string.IsNullOrWhiteSpace(cn))
            return cn;

        return certificate.Subject;
    }

    /// <summary>
    /// Görsel imzanın yanındaki açıklama metni: imzalayan, tarih ve varsa sebep ile konum.
    /// </summary>
    private static string BuildDescription(string name, DateTime date, string? reason, string? location, bool asciiFold)
    {
        var sb = new System.Text.StringBuilder();
        sb.Append("Imzalayan: ").Append(name).Append('\n');
        sb.Append("Tarih: ").Append(date.ToString("dd.MM.yyyy HH:mm"));
        if (!string.IsNullOrWhiteSpace(reason))
            sb.Append('\n').Append("Sebep: ").Append(reason);
        if (!string.IsNullOrWhiteSpace(location))
            sb.Append('\n').Append("Konum: ").Append(location);
        var combined = sb.ToString();
        // The Turkish letters are folded only after the whole text is assembled, so the name,
        // reason and location are folded as well.
        return asciiFold ? Fold(combined) : combined;
    }

    /// <summary>
    /// <paramref name="apply"/> doğruysa metindeki Türkçe karakterleri Latin karşılıklarına çevirir
    /// (gömülü font yokken standart font bu karakterleri gösteremez).
    /// </summary>
    private static string Fold(string s, bool apply) => apply ? Fold(s) : s;

    /// <summary>Türkçe karakterleri Latin karşılıklarına çevirir.</summary>
    private static string Fold(string s) => s
        .Replace('ç', 'c').Replace('Ç', 'C')
        .Replace('ğ', 'g').Replace('Ğ', 'G')
        .Replace('ı', 'i').Replace('İ', 'I')
        .Replace('ö', 'o').Replace('Ö', 'O')
        .Replace('ş', 's').Replace('Ş', 'S')
        .Replace('ü', 'u').Replace('Ü', 'U');

    /// <summary>
    /// İmzalayan sertifikanın zincirini kurar: önce <see cref="CertificateChainBuilder"/>;
    /// yalnızca yaprak bulunursa Windows sertifika deposundaki zincir denenir ve daha
    /// uzun olan kullanılır.
    /// </summary>
    private static X509Certificate[] BuildChain(X509Certificate2 certificate, Action<string>? log = null)
    {
        var resolved = CertificateChainBuilder.Resolve(certificate, null, log);
        // The resolver's result is preferred whenever it found more than the leaf.
        if (resolved.Length > 1)
            return resolved;

        var fromStore = BuildChainFromStore(certificate);
        // On equal length the store chain is chosen.
        return fromStore.Length < resolved.Length ? resolved : fromStore;
    }

    /// <summary>Zinciri .NET <see cref="X509Chain"/> ile (iptal denetimi olmadan) kurar; kurulamazsa yalnızca yaprağı döndürür.</summary>
    private static X509Certificate[] BuildChainFromStore(X509Certificate2 certificate)
    {
        var parser = new X509CertificateParser();
        using var chain = new X509Chain();
        // Revocation is not checked here; revocation data is collected separately later.
        chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;

        var result = new List<X509Certificate>();
        if (chain.Build(certificate))
        {
            foreach (var element in chain.ChainElements)
                result.Add(parser.ReadCertificate(element.Certificate.RawData));
        }
        if (result.Count == 0)
            result.Add(parser.ReadCertificate(certificate.RawData));
        return result.ToArray();
    }
}
