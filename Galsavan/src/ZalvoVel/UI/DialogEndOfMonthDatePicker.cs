/*
 * A dialog element that picks a month and a year and derives the last day of that month. Day is
 * computed, never stored, so both setters raise a change for Day as well as for their own
 * property.
 */
using System;
using System.Diagnostics;
using System.Windows;
using Galsavan;

namespace ZalvoVel.UI
{
    [DebuggerDisplay("{DebuggerDisplay,nq}")]
    public sealed class DialogEndOfMonthDatePicker : DialogControl
    {
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private string DebuggerDisplay
            => CSharp.DebuggerDisplay<DialogEndOfMonthDatePicker>("Month = {0}, Year = {1}", this.Month, this.Year);

        private int? _Month;

        public int? Month
        {
            get => _Month;
            set
            {
                Set(ref _Month, value);
                // Day has no setter of its own, so bindings learn of its new value only through
                // this notification.
                RaisePropertyChanged("Day");
            }
        }

        private int? _Year;

        public int? Year
        {
            get => _Year;
            set
            {
                Set(ref _Year, value);
                RaisePropertyChanged("Day");
            }
        }

        /// <summary>
        /// Lifted comparisons on null yield false, so a missing or out-of-range month or year gives
        /// null; Month 2 with Year 2024 gives 29.
        /// </summary>
        public int? Day
            => (Year >= 1 && Year <= 9999 && Month >= 1 && Month <= 12)
                ? new int?(DateTime.DaysInMonth(Year.Value, Month.Value))
                : null;

        public DialogEndOfMonthDatePicker()
        {
        }

        public DialogEndOfMonthDatePicker(
            int? month,
            int? year
        )
            : this()
        {
            this.Month = month;
            this.Year = year;
        }

        public DialogEndOfMonthDatePicker(
            int? month,
            int? year,
            Thickness margin
        )
            : this(month, year)
        {
            this.Margin = margin;
        }

        /// <summary>
        /// Builds the last day of the chosen month, for example Month 4 with Year 2023 gives 30
        /// April 2023; the Value reads are reached only when Day is set, and Day is set only when
        /// both parts are valid.
        /// </summary>
        public DateTime? AsDate()
        {
            return this.Day.HasValue
                ? new DateTime?(new DateTime(this.Year.Value, this.Month.Value, this.Day.Value))
                : (DateTime?)null;
        }
    }
}
