using System;

namespace ZalvoVel.UI.Converters
{
    public enum ByteSizeUnit
    {
        Byte,
        Kilobyte,
        Megabyte,
        Gigabyte
    }

    /// <summary>
    /// Shows a byte count in a fixed unit with German number format, e.g. 5767168 bytes in
    /// megabytes gives "5,5 MB".
    /// </summary>
    public sealed class ByteSizeConverter : ConverterBase<long, string>
    {
        private static readonly string[] Symbols = { "B", "KB", "MB", "GB" };

        public ByteSizeUnit Unit { get; set; }

        public ByteSizeConverter(ByteSizeUnit unit)
        {
            Unit = unit;
        }

        public override string Convert(long value)
        {
            double size = value / Math.Pow(1024, (int)Unit);

            return Math.Round(size, 1).ToString("0.#", System.Globalization.CultureInfo.GetCultureInfo("de-DE")) + " " + Symbols[(int)Unit];
        }
    }
}
