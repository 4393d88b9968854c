// Stand-in for the iText 7 signing API (iText.Signatures) that GaldaLor.Core calls. Written from the
// core's call sites; the PDF work (append-mode signatures, /DSS) is handed on to
// iTextSharp.LGPLv2.Core and the CMS work to BouncyCastle.
using System.Reflection;
using System.Security.Cryptography;
using iText.IO.Image;
using iText.Kernel.Font;
using iText.Kernel.Pdf;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Ocsp;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Tsp;
using Org.BouncyCastle.X509;
using S = iTextSharp.text.pdf;

namespace iText.Signatures
{
    /// <summary>Signs the bytes it is given (the DER of the signed attributes).</summary>
    public interface IExternalSignature
    {
        string GetHashAlgorithm();
        string GetEncryptionAlgorithm();
        byte[] Sign(byte[] message);
    }

    /// <summary>Builds the whole CMS for the byte range and names its /Filter and /SubFilter.</summary>
    public interface IExternalSignatureContainer
    {
        byte[] Sign(Stream data);
        void ModifySigningDictionary(PdfDictionary signDic);
    }

    /// <summary>An RFC 3161 timestamp source.</summary>
    public interface ITSAClient
    {
        int GetTokenSizeEstimate();
        IDigest GetMessageDigest();
        byte[] GetTimeStampToken(byte[] imprint);
    }

    /// <summary>
    /// Adds one signature (or document timestamp) to a PDF as an incremental update, so the input
    /// bytes stay a prefix of the output and earlier signatures stay valid.
    /// </summary>
    public class PdfSigner
    {
        private readonly PdfReader _reader;
        private readonly S.PdfStamper _stamper;
        private readonly PdfDocument _document;
        private readonly PdfSignatureAppearance _appearance;
        private string? _fieldName;

        public PdfSigner(PdfReader reader, Stream outputStream, StampingProperties properties)
        {
            _reader = reader;
            _stamper = S.PdfStamper.CreateSignature(reader.Inner, outputStream, '\0', null, properties.Append);
            _document = new PdfDocument(reader, _stamper, ownsStamper: false);
            _appearance = new PdfSignatureAppearance(this, _stamper.SignatureAppearance);
            _stamper.SignatureAppearance.SignDate = DateTime.Now;
            // Only the signer's own layers are drawn (no "?" / "not verified" layers).
            _stamper.SignatureAppearance.Acro6Layers = true;
        }

        /// <summary>A name already used in the document gets a numeric suffix, so a new field is always made.</summary>
        public void SetFieldName(string fieldName)
        {
            var fields = _reader.Inner.AcroFields;
            var name = fieldName;
            for (var i = 2; fields.GetFieldItem(name) != null; i++) name = fieldName + "_" + i;
            _fieldName = name;
        }

        internal string FieldName => _fieldName ??= _stamper.SignatureAppearance.GetNewSigName();

        public void SetSignDate(DateTime signDate) => _stamper.SignatureAppearance.SignDate = signDate;
        public DateTime GetSignDate() => _stamper.SignatureAppearance.SignDate;
        public PdfSignatureAppearance GetSignatureAppearance() => _appearance;
        public PdfDocument GetDocument() => _document;

        /// <summary>Reserves /Contents of <paramref name="estimatedSize"/> bytes and embeds the container's CMS.</summary>
        public void SignExternalContainer(IExternalSignatureContainer externalSignatureContainer, int estimatedSize)
        {
            var sap = _stamper.SignatureAppearance;
            var dic = new S.PdfDictionary(S.PdfName.Sig);
            externalSignatureContainer.ModifySigningDictionary(new PdfDictionary(dic));
            dic.Put(S.PdfName.M, new S.PdfDate(sap.SignDate));
            if (sap.Reason != null) dic.Put(S.PdfName.Reason, new S.PdfString(sap.Reason, S.PdfObject.TEXT_UNICODE));
            if (sap.Location != null) dic.Put(S.PdfName.Location, new S.PdfString(sap.Location, S.PdfObject.TEXT_UNICODE));
            Close(dic, estimatedSize, externalSignatureContainer.Sign);
        }

        /// <summary>A document timestamp (/DocTimeStamp, ETSI.RFC3161) over the whole document.</summary>
        public void Timestamp(ITSAClient tsa, string signatureName)
        {
            SetFieldName(signatureName);
            var dic = new S.PdfDictionary(new S.PdfName("DocTimeStamp"));
            dic.Put(S.PdfName.Filter, S.PdfName.AdobePpklite);
            dic.Put(S.PdfName.Subfilter, new S.PdfName("ETSI.RFC3161"));
            Close(dic, tsa.GetTokenSizeEstimate(), range =>
            {
                var digest = tsa.GetMessageDigest();
                var buffer = new byte[8192];
                int n;
                while ((n = range.Read(buffer, 0, buffer.Length)) > 0) digest.BlockUpdate(buffer, 0, n);
                var hash = new byte[digest.GetDigestSize()];
                digest.DoFinal(hash, 0);
                return tsa.GetTimeStampToken(hash);
            });
        }

        private void Close(S.PdfDictionary cryptoDictionary, int estimatedSize, Func<Stream, byte[]> sign)
        {
            var sap = _stamper.SignatureAppearance;
            // Without a page rectangle the field is an invisible one (empty widget on page 1).
            if (!_appearance.Placed)
                sap.SetVisibleSignature(new iTextSharp.text.Rectangle(0, 0, 0, 0), 1, FieldName);
            sap.CryptoDictionary = cryptoDictionary;
            var exclusions = new System.util.NullValueDictionary<S.PdfName, int> { [S.PdfName.Contents] = estimatedSize * 2 + 2 };
            sap.PreClose(exclusions);

            // iTextSharp's range stream may return more than it was asked for when the buffer is
            // larger than the count (as Stream.CopyTo's pooled buffers are), so it is read here with
            // an exact-size buffer.
            using var range = new MemoryStream();
            var source = sap.RangeStream;
            var buffer = new byte[8192];
            int n;
            while ((n = source.Read(buffer, 0, buffer.Length)) > 0) range.Write(buffer, 0, n);
            range.Position = 0;
            var contents = sign(range);
            if (contents.Length > estimatedSize)
                throw new IOException($"İmza /Contents alanına sığmıyor ({contents.Length} > {estimatedSize} bayt).");
            var padded = new byte[estimatedSize];
            Array.Copy(contents, padded, contents.Length);
            var update = new S.PdfDictionary();
            update.Put(S.PdfName.Contents, new S.PdfString(padded).SetHexWriting(true));
            sap.Close(update);
        }
    }

    /// <summary>The signature's reason, location and (when a page rectangle is set) visible widget.</summary>
    public class PdfSignatureAppearance
    {
        public enum RenderingMode { GRAPHIC_AND_DESCRIPTION }

        private readonly PdfSigner _signer;
        private readonly S.PdfSignatureAppearance _inner;
        private int _page = 1;

        internal PdfSignatureAppearance(PdfSigner signer, S.PdfSignatureAppearance inner)
        {
            _signer = signer;
            _inner = inner;
        }

        internal bool Placed { get; private set; }

        public PdfSignatureAppearance SetReason(string reason) { _inner.Reason = reason; return this; }
        public PdfSignatureAppearance SetLocation(string location) { _inner.Location = location; return this; }
        public PdfSignatureAppearance SetPageNumber(int pageNumber) { _page = pageNumber; return this; }

        public PdfSignatureAppearance SetPageRect(Kernel.Geom.Rectangle pageRect)
        {
            _inner.SetVisibleSignature(pageRect.ToSharp(), _page, _signer.FieldName);
            Placed = true;
            return this;
        }

        public PdfSignatureAppearance SetLayer2Font(PdfFont font) { _inner.Layer2Font = new iTextSharp.text.Font(font.Inner); return this; }
        public PdfSignatureAppearance SetLayer2Text(string text) { _inner.Layer2Text = text; return this; }
        public PdfSignatureAppearance SetSignatureGraphic(ImageData image) { _inner.SignatureGraphic = image.Inner; return this; }

        public PdfSignatureAppearance SetRenderingMode(RenderingMode mode)
        {
            _inner.Render = S.PdfSignatureAppearance.SignatureRender.GraphicAndDescription;
            return this;
        }

        /// <summary>The layer the caller draws the signature box into.</summary>
        public PdfFormXObject GetLayer2() => new(_inner.GetLayer(2));
    }

    /// <summary>The signature fields of a document.</summary>
    public class SignatureUtil
    {
        private readonly PdfDocument _document;

        public SignatureUtil(PdfDocument document) => _document = document;

        public IList<string> GetSignatureNames() => _document.Reader.Inner.AcroFields.GetSignatureNames();

        public PdfPKCS7 ReadSignatureData(string signatureName)
            => new(GetContents(_document, signatureName) ?? throw new ArgumentException("İmza alanı yok: " + signatureName));

        /// <summary>The raw bytes of a signature field's /Contents (with its zero padding).</summary>
        internal static byte[]? GetContents(PdfDocument document, string signatureName)
            => document.Reader.Inner.AcroFields.GetSignatureDictionary(signatureName)?
                .GetAsString(S.PdfName.Contents)?.GetOriginalBytes();
    }

    /// <summary>The CMS of one signature field.</summary>
    public class PdfPKCS7
    {
        private readonly CmsSignedData _cms;
        private readonly SignerInformation _signer;

        internal PdfPKCS7(byte[] contents)
        {
            // /Contents is zero-padded; only the first DER object is the CMS.
            using var asn1 = new Asn1InputStream(contents);
            _cms = new CmsSignedData(Org.BouncyCastle.Asn1.Cms.ContentInfo.GetInstance(asn1.ReadObject()));
            _signer = _cms.GetSignerInfos().GetSigners().First();
        }

        public X509Certificate? GetSigningCertificate()
            => _cms.GetCertificates().EnumerateMatches(_signer.SignerID).FirstOrDefault();

        /// <summary>The signature timestamp (unsigned attribute id-aa-signatureTimeStampToken), if any.</summary>
        public TimeStampToken? GetTimeStampToken()
        {
            var attribute = _signer.UnsignedAttributes?[PkcsObjectIdentifiers.IdAASignatureTimeStampToken];
            return attribute is null
                ? null
                : new TimeStampToken(new CmsSignedData(attribute.AttrValues[0].ToAsn1Object().GetEncoded(Asn1Encodable.Der)));
        }
    }

    /// <summary>Collects validation data per signature and writes it as /DSS with /VRI entries.</summary>
    public class LtvVerification
    {
        private readonly PdfDocument _document;
        private readonly Dictionary<string, (ICollection<byte[]> Certs, ICollection<byte[]> Ocsps, ICollection<byte[]> Crls)> _entries = new();

        public LtvVerification(PdfDocument document) => _document = document;

        public bool AddVerification(string signatureName, ICollection<byte[]> ocsps, ICollection<byte[]> crls, ICollection<byte[]> certs)
        {
            var contents = SignatureUtil.GetContents(_document, signatureName);
            if (contents is null) return false;
            // The /VRI key is the upper-case hex SHA-1 of the signature's /Contents.
            _entries[Convert.ToHexString(SHA1.HashData(contents))] = (certs, ocsps.Select(WrapOcsp).ToList(), crls);
            return true;
        }

        public void Merge()
        {
            var writer = _document.Stamper.Writer;
            var written = new Dictionary<string, S.PdfIndirectReference>();
            var all = new[] { new S.PdfArray(), new S.PdfArray(), new S.PdfArray() };

            S.PdfArray Refs(IEnumerable<byte[]> items, S.PdfArray into)
            {
                var array = new S.PdfArray();
                foreach (var item in items)
                {
                    var key = Convert.ToBase64String(item);
                    if (!written.TryGetValue(key, out var reference))
                    {
                        reference = writer.AddToBody(new S.PdfStream(item)).IndirectReference;
                        written[key] = reference;
                        into.Add(reference);
                    }
                    if (!array.Contains(reference)) array.Add(reference);
                }
                return array;
            }

            var vri = new S.PdfDictionary();
            foreach (var (key, entry) in _entries)
            {
                var item = new S.PdfDictionary();
                item.Put(new S.PdfName("Cert"), Refs(entry.Certs, all[0]));
                item.Put(new S.PdfName("OCSP"), Refs(entry.Ocsps, all[1]));
                item.Put(new S.PdfName("CRL"), Refs(entry.Crls, all[2]));
                vri.Put(new S.PdfName(key), writer.AddToBody(item).IndirectReference);
            }

            var dss = new S.PdfDictionary();
            dss.Put(new S.PdfName("Certs"), all[0]);
            dss.Put(new S.PdfName("OCSPs"), all[1]);
            dss.Put(new S.PdfName("CRLs"), all[2]);
            dss.Put(new S.PdfName("VRI"), writer.AddToBody(vri).IndirectReference);

            var catalog = _document.Reader.Inner.Catalog;
            catalog.Put(new S.PdfName("DSS"), writer.AddToBody(dss).IndirectReference);
            // An append-mode update writes only the objects marked as changed; iTextSharp keeps that
            // mark non-public.
            writer.GetType().GetMethod("MarkUsed", BindingFlags.Instance | BindingFlags.NonPublic, new[] { typeof(S.PdfObject) })!
                .Invoke(writer, new object[] { catalog });
        }

        /// <summary>/DSS holds whole OCSPResponse structures; the client returns the basic response.</summary>
        private static byte[] WrapOcsp(byte[] basicResponse)
            => new OcspResponse(new OcspResponseStatus(OcspResponseStatus.Successful),
                new ResponseBytes(OcspObjectIdentifiers.PkixOcspBasic, new DerOctetString(basicResponse))).GetEncoded(Asn1Encodable.Der);
    }
}
