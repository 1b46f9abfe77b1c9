/*
 * A dialog element that holds an optional date and a width, and raises change notifications
 * through the base Set method when either changes.
 */
using System;
using System.Diagnostics;
using System.Windows;
using Galsavan;

namespace ZalvoVel.UI
{
    [DebuggerDisplay("{DebuggerDisplay,nq}")]
    public sealed class DialogDatePicker : DialogControl
    {
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private string DebuggerDisplay
            => CSharp.DebuggerDisplay<DialogDatePicker>("Value = {0}", this.Value);

        private DateTime? _Value;

        public DateTime? Value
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
        /// Starts at NaN rather than 0, because in WPF a NaN Width means automatic sizing, while 0
        /// would collapse a bound element.
        /// </summary>
        private double _Width = double.NaN;

        public DialogDatePicker()
        {
        }

        /// <summary>
        /// Constructors chain, so each overload sets only the one value it adds.
        /// </summary>
        public DialogDatePicker(
            DateTime? value
        )
            : this()
        {
            this.Value = value;
        }

        public DialogDatePicker(
            DateTime? value,
            Thickness margin
        )
            : this(value)
        {
            this.Margin = margin;
        }
    }
}
