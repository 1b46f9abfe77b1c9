using System;
using System.Drawing;
using System.Linq;

namespace ValbeRia.Printing
{
    /// <summary>
    /// Page of a PDF print in centimetres; measures text with the metrics of a Helvetica-like font,
    /// as the PDF is written.
    /// </summary>
    public class PdfPrintDocument
    {
        private const float _CentimetresPerPoint = 2.54f / 72f;

        public string FontName { get; set; } = "Arial";

        /// <summary>
        /// Size of the text in centimetres: the widest line and the height of all lines.
        /// </summary>
        public SizeF MeasureText(string text, float fontSizePoints, bool bold = false)
        {
            string[] lines = (text ?? "").Replace("\r\n", "\n").Split('\n');
            float widthEm = lines.Max(line => line.Sum(c => CharWidth(c, bold)));
            float width = widthEm * fontSizePoints * _CentimetresPerPoint;
            float height = lines.Length * fontSizePoints * 1.15f * _CentimetresPerPoint;
            return new SizeF(width, height);
        }

        // Average advance widths (in em) of Helvetica per character class.
        private static float CharWidth(char c, bool bold)
        {
            float width = c switch
            {
                ' ' or '.' or ',' or ':' or ';' or '!' or 'i' or 'j' or 'l' or '|' or '\'' => 0.28f,
                'f' or 't' or 'r' or 'I' or '(' or ')' or '/' or '-' => 0.33f,
                'm' or 'M' or 'W' => 0.83f,
                'w' => 0.72f,
                _ when char.IsUpper(c) => 0.68f,
                _ when char.IsDigit(c) => 0.56f,
                _ => 0.53f
            };
            return bold ? width * 1.06f : width;
        }
    }
}
