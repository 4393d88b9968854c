// Stand-in for the iText 7 layout and image API (iText.Layout.*, iText.IO.Image) that GaldaLor.Core
// calls to draw the visible signature box. Written from the core's call sites; the drawing is handed
// on to iTextSharp.LGPLv2.Core's ColumnText.
using iText.Kernel.Colors;
using iText.Kernel.Font;
using iText.Kernel.Pdf;
using iText.Layout.Element;
using iText.Layout.Properties;
using Sharp = iTextSharp.text;
using S = iTextSharp.text.pdf;

namespace iText.Layout.Properties
{
    public enum TextAlignment { CENTER }
}

namespace iText.Layout.Element
{
    /// <summary>One paragraph of text with the styles the caller sets on it.</summary>
    public class Paragraph
    {
        internal string Text { get; }
        internal TextAlignment? Alignment { get; private set; }
        internal float FontSize { get; private set; } = 12f;
        internal bool Bold { get; private set; }
        internal Color FontColor { get; private set; } = ColorConstants.BLACK;
        internal float CharacterSpacing { get; private set; }
        /// <summary>
        /// The default leading here is 1, while an iText 7 Paragraph defaults to a multiplied
        /// leading of 1.35.
        /// </summary>
        internal float MultipliedLeading { get; private set; } = 1f;
        /// <summary>
        /// The default margins here are all zero, while an iText 7 Paragraph has 4-point top and
        /// bottom margins by default.
        /// </summary>
        internal (float Top, float Right, float Bottom, float Left) Margins { get; private set; }

        public Paragraph(string text) => Text = text;

        public Paragraph SetTextAlignment(TextAlignment alignment) { Alignment = alignment; return this; }
        public Paragraph SetFontSize(float size) { FontSize = size; return this; }
        public Paragraph SetBold() { Bold = true; return this; }
        public Paragraph SetFontColor(Color color) { FontColor = color; return this; }
        public Paragraph SetCharacterSpacing(float spacing) { CharacterSpacing = spacing; return this; }
        public Paragraph SetMultipliedLeading(float leading) { MultipliedLeading = leading; return this; }

        public Paragraph SetMargins(float top, float right, float bottom, float left)
        {
            Margins = (top, right, bottom, left);
            return this;
        }
    }
}

namespace iText.Layout
{
    /// <summary>Lays paragraphs out top-down inside a form XObject's bounding box.</summary>
    public class Canvas : IDisposable
    {
        private readonly S.PdfTemplate _template;
        private readonly S.ColumnText _column;
        private PdfFont? _font;

        public Canvas(PdfFormXObject xObject, PdfDocument document)
        {
            _template = xObject.Template;
            var box = _template.BoundingBox;
            _column = new S.ColumnText(_template);
            _column.SetSimpleColumn(box.Left, box.Bottom, box.Right, box.Top);
        }

        public Canvas SetFont(PdfFont font)
        {
            _font = font;
            return this;
        }

        public Canvas Add(Paragraph paragraph)
        {
            var baseFont = (_font ?? PdfFontFactory.CreateFont(S.BaseFont.HELVETICA)).Inner;
            var font = new Sharp.Font(baseFont, paragraph.FontSize, paragraph.Bold ? Sharp.Font.BOLD : Sharp.Font.NORMAL,
                paragraph.FontColor.Inner);
            var p = new Sharp.Paragraph(paragraph.Text, font)
            {
                Alignment = paragraph.Alignment == TextAlignment.CENTER ? Sharp.Element.ALIGN_CENTER : Sharp.Element.ALIGN_LEFT,
                SpacingBefore = paragraph.Margins.Top,
                SpacingAfter = paragraph.Margins.Bottom,
                IndentationLeft = paragraph.Margins.Left,
                IndentationRight = paragraph.Margins.Right,
            };
            p.SetLeading(0, paragraph.MultipliedLeading);
            // Tc is part of the graphics state, so it holds for the text this paragraph writes.
            _template.SetCharacterSpacing(paragraph.CharacterSpacing);
            _column.AddElement(p);
            _column.Go();
            _template.SetCharacterSpacing(0);
            return this;
        }

        public void Dispose() { }
    }
}

namespace iText.IO.Image
{
    public class ImageData
    {
        internal ImageData(Sharp.Image inner) => Inner = inner;
        internal Sharp.Image Inner { get; }
    }

    public static class ImageDataFactory
    {
        /// <summary>PNG or JPEG bytes.</summary>
        public static ImageData Create(byte[] bytes) => new(Sharp.Image.GetInstance(bytes));
    }
}
