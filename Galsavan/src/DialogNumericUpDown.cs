using System.Windows;

namespace Galsavan
{
	/// <summary>
	/// Represents a control that is used for entering numerical values.
	/// </summary>
	public sealed class DialogNumericUpDown : DialogControl
	{
		/// <summary>
		/// Gets or sets the value.
		/// </summary>
		public decimal? Value
		{
			get { return _Value; }
			// Null is passed to Set like any other value, so the control can start with no number
			// at all.
			set { Set(ref _Value, value, nameof(Value)); }
		}
		private decimal? _Value;

		/// <summary>
		/// Gets or sets the width.
		/// </summary>
		public double Width
		{
			get { return _Width; }
			set { Set(ref _Width, value, nameof(Width)); }
		}
		/// <summary>
		/// NaN means no width has been chosen; a WPF Width bound to it sizes automatically. Give a
		/// number for a fixed width.
		/// </summary>
		private double _Width = double.NaN;

		/// <summary>
		/// Initializes a new instance of <see cref="DialogNumericUpDown"/>.
		/// </summary>
		public DialogNumericUpDown() { }

		/// <summary>
		/// Initializes a new instance of <see cref="DialogNumericUpDown"/>.
		/// </summary>
		/// <param name="value">The value.</param>
		public DialogNumericUpDown(decimal? value) : this()
		{
			Value = value;
		}

		/// <summary>
		/// Initializes a new instance of <see cref="DialogNumericUpDown"/>.
		/// </summary>
		/// <param name="value">The value.</param>
		/// <param name="margin">The margin.</param>
		public DialogNumericUpDown(decimal? value, Thickness margin) : this(value)
		{
			Margin = margin;
		}
	}
}
