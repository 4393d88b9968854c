// Stand-in for the iText 7 kernel API (iText.Kernel.*) that GaldaLor.Core calls. Written from the
// core's call sites; every PDF operation is handed on to iTextSharp.LGPLv2.Core.
using S = iTextSharp.text.pdf;

namespace iText.Kernel.Geom
{
    /// <summary>Lower-left corner plus width and height, in PDF points.</summary>
    public class Rectangle
    {
        private readonly float _x, _y, _width, _height;

        public Rectangle(float x, float y, float width, float height)
        {
            _x = x; _y = y; _width = width; _height = height;
        }

        public float GetLeft() => _x;
        public float GetBottom() => _y;
        public float GetRight() => _x + _width;
        public float GetTop() => _y + _height;
        public float GetWidth() => _width;

        internal iTextSharp.text.Rectangle ToSharp() => new(GetLeft(), GetBottom(), GetRight(), GetTop());
    }
}

namespace iText.Kernel.Colors
{
    public class Color
    {
        internal Color(iTextSharp.text.BaseColor inner) => Inner = inner;
        internal iTextSharp.text.BaseColor Inner { get; }
    }

    public class DeviceRgb : Color
    {
        public DeviceRgb(float red, float green, float blue) : base(new iTextSharp.text.BaseColor(red, green, blue)) { }
    }

    public static class ColorConstants
    {
        public static readonly Color BLACK = new DeviceRgb(0, 0, 0);
    }
}

namespace iText.Kernel.Font
{
    public class PdfFont
    {
        internal PdfFont(S.BaseFont inner) => Inner = inner;
        internal S.BaseFont Inner { get; }
    }

    public static class PdfFontFactory
    {
        public enum EmbeddingStrategy { PREFER_EMBEDDED }

        /// <summary>One of the standard 14 fonts, by name (e.g. "Helvetica").</summary>
        public static PdfFont CreateFont(string standardFontName)
            => new(S.BaseFont.CreateFont(standardFontName, S.BaseFont.WINANSI, S.BaseFont.NOT_EMBEDDED));

        /// <summary>A TrueType file, embedded with the given encoding (Identity-H shows every glyph).</summary>
        public static PdfFont CreateFont(string path, string encoding, EmbeddingStrategy strategy)
            => new(S.BaseFont.CreateFont(path, encoding, S.BaseFont.EMBEDDED));
    }
}

namespace iText.Kernel.Pdf
{
    public abstract class PdfObject
    {
        internal abstract S.PdfObject Inner { get; }
    }

    public class PdfName : PdfObject
    {
        public static readonly PdfName Filter = new("Filter");
        public static readonly PdfName SubFilter = new("SubFilter");
        public static readonly PdfName Adobe_PPKLite = new("Adobe.PPKLite");

        private readonly S.PdfName _inner;
        public PdfName(string name) => _inner = new S.PdfName(name);
        internal override S.PdfObject Inner => _inner;
    }

    public class PdfArray : PdfObject
    {
        private readonly S.PdfArray _inner;
        internal Geom.Rectangle? Rectangle { get; }

        public PdfArray(Geom.Rectangle rectangle)
        {
            Rectangle = rectangle;
            _inner = new S.PdfArray(new[] { rectangle.GetLeft(), rectangle.GetBottom(), rectangle.GetRight(), rectangle.GetTop() });
        }

        internal override S.PdfObject Inner => _inner;
    }

    public class PdfDictionary : PdfObject
    {
        private readonly S.PdfDictionary _inner;
        internal PdfDictionary(S.PdfDictionary inner) => _inner = inner;
        internal override S.PdfObject Inner => _inner;

        public void Put(PdfName key, PdfObject value) => _inner.Put((S.PdfName)key.Inner, value.Inner);
    }

    /// <summary>A form XObject (the signature's layer 2) that <c>iText.Layout.Canvas</c> draws into.</summary>
    public class PdfFormXObject
    {
        internal PdfFormXObject(S.PdfTemplate template) => Template = template;
        internal S.PdfTemplate Template { get; }

        public void SetBBox(PdfArray bbox)
        {
            if (bbox.Rectangle is { } r) Template.BoundingBox = r.ToSharp();
        }
    }

    /// <summary>Reads the whole source into memory; the PDF itself is parsed by iTextSharp.</summary>
    public class PdfReader : IDisposable
    {
        public PdfReader(Stream source)
        {
            using var ms = new MemoryStream();
            source.CopyTo(ms);
            Inner = new S.PdfReader(ms.ToArray());
        }

        internal S.PdfReader Inner { get; }

        public void Dispose() => Inner.Close();
    }

    public class PdfWriter
    {
        public PdfWriter(Stream output) => Output = output;
        internal Stream Output { get; }
    }

    public class StampingProperties
    {
        internal bool Append { get; private set; }

        /// <summary>The original bytes are kept and changes are written as an incremental update.</summary>
        public StampingProperties UseAppendMode()
        {
            Append = true;
            return this;
        }
    }

    public class PdfPage
    {
        private readonly Geom.Rectangle _size;
        internal PdfPage(Geom.Rectangle size) => _size = size;
        public Geom.Rectangle GetPageSize() => _size;
    }

    /// <summary>
    /// A document opened for stamping. Opened with a writer it owns its stamper and writes the
    /// (incremental) update when disposed; PdfSigner hands out one that shares the signer's stamper.
    /// </summary>
    public class PdfDocument : IDisposable
    {
        private readonly bool _ownsStamper;

        public PdfDocument(PdfReader reader, PdfWriter writer, StampingProperties properties)
            : this(reader, new S.PdfStamper(reader.Inner, writer.Output, '\0', properties.Append), true) { }

        internal PdfDocument(PdfReader reader, S.PdfStamper stamper, bool ownsStamper)
        {
            Reader = reader;
            Stamper = stamper;
            _ownsStamper = ownsStamper;
        }

        internal PdfReader Reader { get; }
        internal S.PdfStamper Stamper { get; }

        public int GetNumberOfPages() => Reader.Inner.NumberOfPages;

        public PdfPage GetPage(int pageNumber)
        {
            var box = Reader.Inner.GetPageSize(pageNumber);
            return new PdfPage(new Geom.Rectangle(box.Left, box.Bottom, box.Width, box.Height));
        }

        public void Dispose()
        {
            if (_ownsStamper) Stamper.Close();
        }
    }
}
