using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using ZalvoVel.Extensions;

namespace ZalvoVel.IO.Csv
{
    /// <summary>
    /// One field of a CSV row.
    /// </summary>
    public sealed class CsvCell
    {
        public CsvCell(string value)
        {
            Value = value;
        }

        public string Value { get; }

        public override string ToString()
        {
            return Value;
        }
    }

    /// <summary>
    /// A CSV text split into rows and fields. The separator (semicolon, comma or tab) is the one
    /// found in the first line; fields may be enclosed in double quotes ("" stands for ").
    /// </summary>
    public sealed class CsvFile
    {
        private CsvFile(IReadOnlyList<CsvCell[]> rows)
        {
            Rows = rows;
        }

        public IReadOnlyList<CsvCell[]> Rows { get; }

        /// <summary>
        /// True when every row has exactly count fields.
        /// </summary>
        public bool CheckColumnCount(int count)
        {
            return Rows.All(row => row.Length == count);
        }

        /// <summary>
        /// Reads UTF-8 bytes (a byte order mark is skipped); empty lines are left out.
        /// </summary>
        public static CsvFile FromBinary(byte[] content)
        {
            string text = new UTF8Encoding(false).GetString(content ?? new byte[0]).TrimStart('\uFEFF');
            string[] lines = text.SplitToLines();
            string firstLine = lines.FirstOrDefault(line => line.Length > 0) ?? string.Empty;
            char separator = firstLine.Contains(';') ? ';' : firstLine.Contains('\t') ? '\t' : ',';
            return new CsvFile(lines.Where(line => line.Length > 0).Select(line => ParseLine(line, separator)).ToArray());
        }

        private static CsvCell[] ParseLine(string line, char separator)
        {
            List<CsvCell> cells = new List<CsvCell>();
            StringBuilder field = new StringBuilder();
            bool quoted = false;
            for (int i = 0; i < line.Length; i++)
            {
                char c = line[i];
                if (quoted)
                {
                    if (c == '"' && i + 1 < line.Length && line[i + 1] == '"')
                    {
                        field.Append('"');
                        i++;
                    }
                    else if (c == '"')
                    {
                        quoted = false;
                    }
                    else
                    {
                        field.Append(c);
                    }
                }
                else if (c == '"')
                {
                    quoted = true;
                }
                else if (c == separator)
                {
                    cells.Add(new CsvCell(field.ToString()));
                    field.Clear();
                }
                else
                {
                    field.Append(c);
                }
            }
            cells.Add(new CsvCell(field.ToString()));
            return cells.ToArray();
        }
    }
}
