/*
 * Plain data holders: a lookup entry with a code and two names, and stamp text held as paragraphs
 * of inline runs, each run carrying its own text and font settings. Runs can be compared by
 * formatting alone, so two runs with different text can still count as alike.
 */
using System.Collections.Generic;

namespace Galsavan
{
    public sealed class MedPlanLookupValue
    {
        public string Code { get; set; }
        public string ShortName { get; set; }
        public string Name { get; set; }

        public MedPlanLookupValue()
        {
        }

        public MedPlanLookupValue(string code, string shortName, string name) : this()
        {
            Code = code;
            ShortName = shortName;
            Name = name;
        }
    }

    public sealed class StampParagraph
    {
        public List<StampInline> Inlines { get; private set; }

        public StampParagraph()
        {
            Inlines = new List<StampInline>();
        }

        /// <summary>
        /// Chaining to this() creates the list before AddRange runs; a null sequence makes AddRange
        /// throw.
        /// </summary>
        public StampParagraph(IEnumerable<StampInline> inlines) : this()
        {
            Inlines.AddRange(inlines);
        }
    }

    public sealed class StampInline
    {
        public string Text { get; set; }
        public string FontFamily { get; set; }
        public int FontSize { get; set; }
        public bool Bold { get; set; }
        public bool Italic { get; set; }
        public bool Underline { get; set; }

        public StampInline()
        {         
            // These defaults apply only when the parameterless constructor is used directly, for
            // example 10-point Courier New, not bold, with no text. The full constructor runs this
            // first and then overwrites every setting.
            FontFamily = "Courier New";
            FontSize = 10;
        }

        public StampInline(string text, string fontFamily, int fontSize, bool bold, bool italic, bool underline) : this()
        {
            Text = text;
            FontFamily = fontFamily;
            FontSize = fontSize;
            Bold = bold;
            Italic = italic;
            Underline = underline;
        }

        /// <summary>
        /// Text is ignored. String equality is case-sensitive, so "Arial" and "arial" count as
        /// different. Both arguments are dereferenced, so a null throws.
        /// </summary>
        public static bool IsFormattingEqual(StampInline inline1, StampInline inline2)
        {
            return inline1.FontFamily == inline2.FontFamily &&
                inline1.FontSize == inline2.FontSize &&
                inline1.Bold == inline2.Bold &&
                inline1.Italic == inline2.Italic &&
                inline1.Underline == inline2.Underline;
        }
    }
}
