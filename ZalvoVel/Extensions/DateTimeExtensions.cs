using System;

namespace ZalvoVel.Extensions
{
    /// <summary>
    /// Parts of a date/time that GetPart keeps; everything smaller is cut off.
    /// </summary>
    public enum DateTimePart
    {
        Year,
        Month,
        MonthOfYear,
        Day,
        Hour,
        Minute,
        Second
    }

    public static class DateTimeExtensions
    {
        /// <summary>
        /// The date cut down to the given part, e.g. Month gives the first day of its month at 0:00.
        /// </summary>
        public static DateTime GetPart(this DateTime value, DateTimePart part)
        {
            switch (part)
            {
                case DateTimePart.Year:
                    return new DateTime(value.Year, 1, 1, 0, 0, 0, value.Kind);
                case DateTimePart.Month:
                case DateTimePart.MonthOfYear:
                    return new DateTime(value.Year, value.Month, 1, 0, 0, 0, value.Kind);
                case DateTimePart.Day:
                    return value.Date;
                case DateTimePart.Hour:
                    return new DateTime(value.Year, value.Month, value.Day, value.Hour, 0, 0, value.Kind);
                case DateTimePart.Minute:
                    return new DateTime(value.Year, value.Month, value.Day, value.Hour, value.Minute, 0, value.Kind);
                default:
                    return new DateTime(value.Year, value.Month, value.Day, value.Hour, value.Minute, value.Second, value.Kind);
            }
        }

        public static DateTime SubtractDays(this DateTime value, double days)
        {
            return value.AddDays(-days);
        }

        /// <summary>
        /// Age in whole years on today's date for this birthday.
        /// </summary>
        public static int CalculateAgeFromBirthday(this DateTime birthday)
        {
            DateTime today = DateTime.Today;
            int age = today.Year - birthday.Year;
            if (birthday.Date > today.AddYears(-age))
            {
                age--;
            }
            return age;
        }
    }
}
