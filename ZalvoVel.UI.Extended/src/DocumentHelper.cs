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
            HtmlFormatProvider provider = new HtmlFormatProvider();
            RadDocument doc = provider.Import(html);

            // Padding takes whole numbers, so each margin is truncated toward zero: a Thickness of
            // 12.7 becomes 12.
            doc.SectionDefaultPageMargin = new Padding((int) pageMargin.Left, (int) pageMargin.Top, (int) pageMargin.Right, (int) pageMargin.Bottom);

            PdfFormatProvider tp = new PdfFormatProvider();
            // Images are deflate-compressed at level 9, the strongest deflate setting, trading
            // export time for a smaller file.
            tp.ExportSettings.ImagesCompressionMode = PdfImagesCompressionMode.Deflate;
            tp.ExportSettings.ImagesDeflaterCompressionLevel = 9;

            return tp.Export(doc);
        }

        public static PdfDocumentSource CreatePdfDocumentSource(byte[] pdf)
        {
            // The source keeps reading the stream after it is returned, so it is not disposed here.
            MemoryStream ms = new MemoryStream(pdf);
            return new PdfDocumentSource(ms);
        }
    }
}
