using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Newtonsoft.Json;
using ValbeRia.Json;
using ValbeRia.Printing;
using ZalvoVel.UI.Data;

namespace Galsavan
{
    /// <summary>
    /// A doctor's stamp for paper prescriptions: paragraphs of formatted runs, stored as JSON in
    /// the dictionary key "Stamp". Identifier stays the same for the life of the stamp.
    /// </summary>
    public sealed class Stamp : ObservableObject
    {
        private string _Name;
        private string _Lanr;
        private List<StampParagraph> _Paragraphs = new List<StampParagraph>();

        public Stamp()
        {
            Identifier = Guid.NewGuid().ToString();
        }

        public Stamp(string name) : this()
        {
            Name = name;
        }

        public string Identifier { get; set; }

        public string Name
        {
            get { return _Name; }
            set { Set(ref _Name, value); }
        }

        public string Lanr
        {
            get { return _Lanr; }
            set { Set(ref _Lanr, value); }
        }

        public List<StampParagraph> Paragraphs
        {
            get { return _Paragraphs; }
            set { Set(ref _Paragraphs, value ?? new List<StampParagraph>()); }
        }

        /// <summary>
        /// The stamp as lines of text, one per paragraph. Setting it keeps the formatting of the
        /// first run of each existing line; new lines are Courier New 10.
        /// </summary>
        [JsonIgnore]
        public string Text
        {
            get { return string.Join(Environment.NewLine, Paragraphs.Select(paragraph => string.Concat(paragraph.Inlines.Select(inline => inline.Text)))); }
            set
            {
                string[] lines = (value ?? "").Replace("\r\n", "\n").Split('\n');
                var paragraphs = new List<StampParagraph>();

                for (int i = 0; i < lines.Length; i++)
                {
                    StampInline format = i < Paragraphs.Count ? Paragraphs[i].Inlines.FirstOrDefault() : null;
                    var inline = format == null ? new StampInline() : new StampInline(null, format.FontFamily, format.FontSize, format.Bold, format.Italic, format.Underline);
                    inline.Text = lines[i];
                    paragraphs.Add(new StampParagraph(new[] { inline }));
                }

                // A trailing line break adds no empty paragraph.
                while (paragraphs.Count > 0 && paragraphs.Last().Inlines.All(inline => string.IsNullOrEmpty(inline.Text)))
                    paragraphs.RemoveAt(paragraphs.Count - 1);

                Paragraphs = paragraphs;
                RaisePropertyChanged();
            }
        }

        /// <summary>
        /// Printed size in centimetres: the widest paragraph and the height of all paragraphs.
        /// </summary>
        public SizeF Measure(PdfPrintDocument document)
        {
            float width = 0;
            float height = 0;

            foreach (StampParagraph paragraph in Paragraphs)
            {
                float lineWidth = 0;
                float lineHeight = 0;

                foreach (StampInline inline in paragraph.Inlines)
                {
                    document.FontName = inline.FontFamily;
                    SizeF size = document.MeasureText(inline.Text, inline.FontSize, inline.Bold);
                    lineWidth += size.Width;
                    lineHeight = Math.Max(lineHeight, size.Height);
                }

                width = Math.Max(width, lineWidth);
                height += lineHeight;
            }

            return new SizeF(width, height);
        }

        public static string Serialize(Stamp[] stamps)
        {
            return stamps == null || stamps.Length == 0 ? null : JSerialize.Serialize(stamps);
        }

        /// <summary>
        /// No stored value gives no stamps.
        /// </summary>
        public static Stamp[] Deserialize(string json)
        {
            return string.IsNullOrWhiteSpace(json) ? new Stamp[0] : JSerialize.Deserialize<Stamp[]>(json) ?? new Stamp[0];
        }
    }
}
