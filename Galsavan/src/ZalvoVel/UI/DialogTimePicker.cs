/*
 * A dialog element that holds an optional time of day as a TimeSpan and a width, with change
 * notifications from the base Set method.
 */
using System;
using System.Windows;
using Galsavan;

namespace ZalvoVel.UI
{
    public sealed class DialogTimePicker : DialogControl
    {
        private TimeSpan? _Value;

        public TimeSpan? Value
        {
            get => _Value;
            set => Set(ref _Value, value);
        }

        public double Width
        {
            get => _Width;
            set => Set(ref _Width, value);
        }

        /// <summary>
        /// NaN, not 0, so that a bound element sizes itself automatically instead of collapsing.
        /// </summary>
        private double _Width = double.NaN;

        public DialogTimePicker()
        {
        }

        /// <summary>
        /// Chains to the parameterless constructor and then sets the value, and the margin overload
        /// builds on this one.
        /// </summary>
        public DialogTimePicker(
            TimeSpan? value
        )
            : this()
        {
            this.Value = value;
        }

        public DialogTimePicker(
            TimeSpan? value,
            Thickness margin
        )
            : this(value)
        {
            this.Margin = margin;
        }
    }
}
