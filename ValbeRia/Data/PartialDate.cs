using System;
using System.Globalization;
using ValbeRia.Entities;

namespace ValbeRia.Data
{
    /// <summary>
    /// Output formats of a PartialDate.
    /// </summary>
    public enum PartialDateFormat
    {
        /// <summary>yyyyMMdd, unknown parts as 0 (e.g. 19800000).</summary>
        Number,
        /// <summary>yyyy-MM-dd, yyyy-MM or yyyy as far as known (FHIR date).</summary>
        YearMonthDay,
        /// <summary>dd.MM.yyyy, MM.yyyy or yyyy as far as known.</summary>
        German
    }

    /// <summary>
    /// A date of which only the year, or year and month, may be known (as on insurance cards).
    /// </summary>
    public sealed class PartialDate : Entity
    {
        private int? _Year;
        private int? _Month;
        private int? _Day;

        public PartialDate()
        {
        }

        public PartialDate(int? year, int? month, int? day)
        {
            _Year = year;
            _Month = month;
            _Day = day;
        }

        public PartialDate(PartialDate other)
            : this(other?.Year, other?.Month, other?.Day)
        {
        }

        public int? Year { get => _Year; set => Set(ref _Year, value); }

        public int? Month { get => _Month; set => Set(ref _Month, value); }

        public int? Day { get => _Day; set => Set(ref _Day, value); }

        /// <summary>
        /// The date with unknown month or day as 1; null without a year or for an impossible date.
        /// </summary>
        public DateTime? AsDate()
        {
            int year = Year ?? 0;
            int month = Month ?? 1;
            int day = Day ?? 1;
            if (year < 1 || year > 9999 || month < 1 || month > 12 || day < 1 || day > DateTime.DaysInMonth(year, month))
            {
                return null;
            }
            return new DateTime(year, month, day);
        }

        public string AsString(PartialDateFormat format)
        {
            if (Year == null)
            {
                return null;
            }
            CultureInfo c = CultureInfo.InvariantCulture;
            switch (format)
            {
                case PartialDateFormat.Number:
                    return Year.Value.ToString("0000", c) + (Month ?? 0).ToString("00", c) + (Day ?? 0).ToString("00", c);
                case PartialDateFormat.German:
                    return (Day != null && Month != null ? Day.Value.ToString("00", c) + "." : "") + (Month != null ? Month.Value.ToString("00", c) + "." : "") + Year.Value.ToString("0000", c);
                default:
                    return Year.Value.ToString("0000", c) + (Month != null ? "-" + Month.Value.ToString("00", c) + (Day != null ? "-" + Day.Value.ToString("00", c) : "") : "");
            }
        }

        /// <summary>
        /// Reads yyyy, yyyy-MM or yyyy-MM-dd; null for empty or unreadable text.
        /// </summary>
        public static PartialDate Parse(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return null;
            }
            string[] parts = text.Trim().Split('-');
            int?[] values = new int?[3];
            for (int i = 0; i < parts.Length && i < 3; i++)
            {
                if (!int.TryParse(parts[i], NumberStyles.None, CultureInfo.InvariantCulture, out int value))
                {
                    return null;
                }
                values[i] = value;
            }
            return new PartialDate(values[0], values[1], values[2]);
        }

        public override string ToString() => AsString(PartialDateFormat.YearMonthDay);

        /// <summary>
        /// Equal when year, month and day are equal, so the same birthday read twice is one date.
        /// </summary>
        public override bool Equals(object obj) => obj is PartialDate other && Year == other.Year && Month == other.Month && Day == other.Day;

        public override int GetHashCode() => HashCode.Combine(Year, Month, Day);

        public static bool operator ==(PartialDate left, PartialDate right) => left?.Equals(right) ?? right is null;

        public static bool operator !=(PartialDate left, PartialDate right) => !(left == right);
    }
}
