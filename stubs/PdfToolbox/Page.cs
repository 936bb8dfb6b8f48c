// Part of the stand-in for the PDF toolbox: see Document.cs.
using PdfSharp.Pdf;
using PdfContent = PdfTools.FourHeights.PdfToolbox.Pdf.Content.Content;

namespace PdfTools.FourHeights.PdfToolbox.Pdf
{
    public class Page
    {
        /// <summary>
        /// The source page of a read page, or of a page that is copied whole.
        /// </summary>
        internal PdfPage Source;

        public PdfRectangle Size { get; internal set; }

        public PdfContent Content { get; } = new PdfContent();

        public static Page Create(Document document, PdfRectangle size)
        {
            return new Page { Size = size };
        }

        public static Page Copy(Document document, Page page, PageCopyOptions options)
        {
            return new Page { Source = page.Source, Size = page.Size };
        }
    }

    public class PageCopyOptions
    {
    }
}
