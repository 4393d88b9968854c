/*
 * Builds small A4 PDFs with iTextSharp and reads signed ones back: a field's signature dictionary,
 * the bytes its /ByteRange covers, and its CMS parsed with BouncyCastle. Verifies combines these
 * into a detached-signature check.
 */
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Cms;
using Sharp = iTextSharp.text;
using S = iTextSharp.text.pdf;

namespace GaldaLor.Tests;

/// <summary>Makes test PDFs and reads back what a signature put into them.</summary>
internal static class TestPdf
{
    public static byte[] Make(int pages = 1)
    {
        using var ms = new MemoryStream();
        var doc = new Sharp.Document(Sharp.PageSize.A4);
        S.PdfWriter.GetInstance(doc, ms);
        doc.Open();
        for (var i = 1; i <= pages; i++)
        {
            // doc.Open already starts the first page, so NewPage is called only from the second
            // page on.
            if (i > 1) doc.NewPage();
            doc.Add(new Sharp.Paragraph($"Sayfa {i}"));
        }
        doc.Close();
        return ms.ToArray();
    }

    public static S.PdfDictionary SignatureDictionary(byte[] pdf, string field)
        => new S.PdfReader(pdf).AcroFields.GetSignatureDictionary(field)
           ?? throw new InvalidOperationException("imza alani yok: " + field);

    /// <summary>The bytes the signature's /ByteRange covers.</summary>
    public static byte[] SignedBytes(byte[] pdf, S.PdfDictionary sig)
    {
        var range = sig.GetAsArray(S.PdfName.Byterange);
        using var ms = new MemoryStream();
        // /ByteRange holds offset and length pairs. For example, [0 840 9032 1200] copies bytes 0
        // to 839 and 9032 to 10231, which skips the /Contents value between them.
        for (var i = 0; i < range.Size; i += 2)
            ms.Write(pdf, range.GetAsNumber(i).IntValue, range.GetAsNumber(i + 1).IntValue);
        return ms.ToArray();
    }

    public static CmsSignedData Cms(S.PdfDictionary sig)
    {
        // ReadObject reads only the first ASN.1 object, so any bytes after it in /Contents are not
        // parsed.
        using var asn1 = new Asn1InputStream(sig.GetAsString(S.PdfName.Contents).GetOriginalBytes());
        return new CmsSignedData(Org.BouncyCastle.Asn1.Cms.ContentInfo.GetInstance(asn1.ReadObject()));
    }

    /// <summary>True when the field's detached CMS verifies over its byte range with its own certificate.</summary>
    public static bool Verifies(byte[] pdf, string field)
    {
        var sig = SignatureDictionary(pdf, field);
        // Rebuilds the CMS with the byte-range bytes as its detached content, so verification
        // hashes exactly what the PDF covers.
        var cms = new CmsSignedData(new CmsProcessableByteArray(SignedBytes(pdf, sig)), Cms(sig).GetEncoded());
        var signer = cms.GetSignerInfos().GetSigners().Single();
        // The certificate is looked up by the signer ID inside the same CMS, and no chain or
        // issuer is checked.
        var cert = cms.GetCertificates().EnumerateMatches(signer.SignerID).First();
        return signer.Verify(cert);
    }
}
