using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using ZalvoVel.Extensions;

namespace ZalvoVel.Text
{
    /// <summary>
    /// Text composition for messages and printouts.
    /// </summary>
    public static class Wording
    {
        /// <summary>
        /// Joins the texts with separator, and the last two with lastSeparator: "A, B und C".
        /// </summary>
        public static string JoinStrings(string separator, string lastSeparator, IEnumerable<string> values)
        {
            string[] items = values?.ToArray() ?? new string[0];
            if (items.Length <= 1)
            {
                return items.FirstOrDefault() ?? string.Empty;
            }
            return string.Join(separator, items.Take(items.Length - 1)) + lastSeparator + items[items.Length - 1];
        }

        public static string TrimText(string text, int maxLength)
        {
            return text.TrimText(maxLength);
        }

        /// <summary>
        /// Breaks the text into lines of at most width characters at blanks. A word longer than
        /// width is split only with breakLongWords; otherwise it stands alone on its line.
        /// </summary>
        public static string WrapText(string text, int width, bool breakLongWords)
        {
            if (text == null)
            {
                return null;
            }
            List<string> lines = new List<string>();
            foreach (string paragraph in text.SplitToLines())
            {
                StringBuilder line = new StringBuilder();
                foreach (string word in paragraph.Split(' ', StringSplitOptions.RemoveEmptyEntries))
                {
                    string rest = word;
                    if (line.Length > 0 && line.Length + 1 + rest.Length > width)
                    {
                        lines.Add(line.ToString());
                        line.Clear();
                    }
                    while (breakLongWords && rest.Length > width)
                    {
                        lines.Add(rest.Substring(0, width));
                        rest = rest.Substring(width);
                    }
                    line.Append(line.Length > 0 ? " " : string.Empty).Append(rest);
                }
                lines.Add(line.ToString());
            }
            return string.Join(Environment.NewLine, lines);
        }
    }
}
