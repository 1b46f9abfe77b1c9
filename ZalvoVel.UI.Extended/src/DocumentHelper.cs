/*
 * Converts HTML to PDF bytes through the Telerik document model and wraps PDF bytes in a source a
 * viewer can display. HtmlToPdf imports the HTML into a RadDocument, applies the page margins, and
 * then exports the document with Deflate image compression.
 */
using System.IO;
using System.Windows;
using Telerik.Windows.Documents.Fixed;
using Telerik.Windows.Documents.FormatProviders.Html;
using Telerik.Windows.Documents.FormatProviders.Pdf;
using Telerik.Windows.Documents.Layout;
using Telerik.Windows.Documents.Model;

namespace ZalvoVel.UI.Extended
{
    public static class DocumentHelper
    {
        public static byte[] HtmlToPdf(string html, Thickness pageMargin)
        {
            HtmlFormatProvider htmlProvider = new HtmlFormatProvider();
            RadDocument doc = htmlProvider.Import(html);

            // Padding takes integers, so fractional margins are truncated toward zero, for example
            // 10.7 becomes 10.
            doc.SectionDefaultPageMargin = new Padding((int) pageMargin.Left, (int) pageMargin.Top, (int) pageMargin.Right, (int) pageMargin.Bottom);

            PdfFormatProvider pdfProvider = new PdfFormatProvider();
            pdfProvider.ExportSettings.ImagesCompressionMode = PdfImagesCompressionMode.Deflate;
            // 9 is the highest Deflate level: it gives the smallest images at the cost of export
            // time.
            pdfProvider.ExportSettings.ImagesDeflaterCompressionLevel = 9;

            return pdfProvider.Export(doc);
        }

        public static PdfDocumentSource CreatePdfDocumentSource(byte[] pdf)
        {
            // The source keeps reading the stream after it is returned, so it is not disposed here.
            return new PdfDocumentSource(new MemoryStream(pdf));
        }
    }
}
