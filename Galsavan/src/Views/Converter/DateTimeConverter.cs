using System;
using System.Globalization;
using ZalvoVel.UI;

namespace Galsavan.Views.Converter
{
    /// <summary>
    /// Shows a date and time as text in a fixed German format; DateMinutes gives "31.12.2026 15:30".
    /// </summary>
    public sealed class DateTimeConverter : ConverterBase<DateTime?, string>
    {
        public static readonly DateTimeConverter DateMinutes = new DateTimeConverter("dd.MM.yyyy HH:mm");

        private readonly string _Format;

        private DateTimeConverter(string format)
        {
            _Format = format;
        }

        public override string Convert(DateTime? value)
        {
            return value?.ToString(_Format, CultureInfo.InvariantCulture);
        }
    }
}
