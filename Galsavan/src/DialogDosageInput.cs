using System;
using System.Diagnostics;
using System.Windows;
using GalsavanData.Data;
using ZalvoVel;
using ZalvoVel.Extensions;

namespace Galsavan
{
	/// <summary>
	/// Represents a control that is used for user input of a dosage amount.
	/// </summary>
	[DebuggerDisplay("{DebuggerDisplay,nq}")]
	public sealed class DialogDosageInput : DialogControl
	{
		#region DebuggerDisplay

		/// <summary>
		/// Gets debugger display info.
		/// </summary>
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private string DebuggerDisplay => CSharp.DebuggerDisplay<DialogDosageInput>(
			"Number = {0}, Fraction = {1}",
			Value.Number, Value.Fraction);

		#endregion DebuggerDisplay

		#region Value

		/// <summary>
		/// Gets or sets the dosage value.
		/// </summary>
		public DosageValue Value
		{
			get => _Value;
			// Value and Text are independent. Setting one never updates the other, so code that
			// parses the typed text must assign Value itself.
			set => Set(ref _Value, value, nameof(Value));
		}
		/// <summary>
		/// Stays at the default of its type until the value constructor or the setter assigns it.
		/// </summary>
		private DosageValue _Value;

		#endregion Value

		#region Text

		/// <summary>
		/// Gets or sets the text typed by the user.
		/// </summary>
		public string Text
		{
			get => _Text;
			// Raw input is kept as typed. It is not checked against the known fractions or against
			// Value.
			set => Set(ref _Text, value, nameof(Text));
		}
		private string _Text;

		#endregion Text

		#region DosageFractions

		/// <summary>
		/// Gets known dosage fractions.
		/// </summary>
		public static Tuple<DosageFraction?, string>[] DosageFractions => new Tuple<DosageFraction?, string>[]
		{
			Tuple.Create<DosageFraction?, string>(null, null),
			Tuple.Create<DosageFraction?, string>(DosageFraction.HalfFraction, DosageFraction.HalfFraction.GetDescription()),
			Tuple.Create<DosageFraction?, string>(DosageFraction.ThreeQuarterFraction, DosageFraction.ThreeQuarterFraction.GetDescription()),
			Tuple.Create<DosageFraction?, string>(DosageFraction.ThirdFraction, DosageFraction.ThirdFraction.GetDescription()),
			Tuple.Create<DosageFraction?, string>(DosageFraction.QuarterFraction, DosageFraction.QuarterFraction.GetDescription()),
			Tuple.Create<DosageFraction?, string>(DosageFraction.FifthFraction, DosageFraction.FifthFraction.GetDescription()),
			Tuple.Create<DosageFraction?, string>(DosageFraction.SixthFraction, DosageFraction.SixthFraction.GetDescription())
		};

		#endregion DosageFractions

		/// <summary>
		/// Initializes a new instance of <see cref="DialogDosageInput"/>.
		/// </summary>
		public DialogDosageInput() { }

		/// <summary>
		/// Initializes a new instance of <see cref="DialogDosageInput"/>.
		/// </summary>
		/// <param name="value">The value.</param>
		public DialogDosageInput(DosageValue value) : this()
		{
			Value = value;
		}

		/// <summary>
		/// Initializes a new instance of <see cref="DialogDosageInput"/>.
		/// </summary>
		/// <param name="value">The value.</param>
		/// <param name="text">The text.</param>
		public DialogDosageInput(DosageValue value, string text) : this(value)
		{
			// Text is assigned after Value, and neither is derived from the other. A pair that
			// does not match is kept exactly as given.
			Text = text;
		}

		/// <summary>
		/// Initializes a new instance of <see cref="DialogDosageInput"/>.
		/// </summary>
		/// <param name="value">The value.</param>
		/// <param name="text">The text.</param>
		/// <param name="margin">The margin.</param>
		public DialogDosageInput(DosageValue value, string text, Thickness margin) : this(value, text)
		{
			// Margin is applied last, after the chained constructors have set Value and Text.
			Margin = margin;
		}
	}
}
