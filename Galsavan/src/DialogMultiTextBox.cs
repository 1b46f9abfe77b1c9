using System.Diagnostics;
using System.Windows;
using ZalvoVel;

namespace Galsavan
{
	/// <summary>
	/// Represents a text box with multiple rows.
	/// </summary>
	[DebuggerDisplay("{DebuggerDisplay,nq}")]
	public sealed class DialogMultiTextBox : DialogControl
	{
		#region DebuggerDisplay

		/// <summary>
		/// Gets debugger display info.
		/// </summary>
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private string DebuggerDisplay => CSharp.DebuggerDisplay<DialogMultiTextBox>
		(
			"Text = {0}",
			new ZalvoVel.Text.QuotedString(Text)
		);

		#endregion DebuggerDisplay

		/// <summary>
		/// Gets or sets the text.
		/// </summary>
		public string Text
		{
			get { return _Text; }
			set { Set(ref _Text, value, nameof(Text)); }
		}
		private string _Text;

		/// <summary>
		/// Gets or sets the watermark.
		/// </summary>
		public string Watermark
		{
			get { return _Watermark; }
			set { Set(ref _Watermark, value, nameof(Watermark)); }
		}
		private string _Watermark;

		/// <summary>
		/// Gets or sets the max length.
		/// </summary>
		public int MaxLength
		{
			get { return _MaxLength; }
			set { Set(ref _MaxLength, value, nameof(MaxLength)); }
		}
		/// <summary>
		/// Stays 0 unless set. A WPF TextBox given a MaxLength of 0 applies no limit.
		/// </summary>
		private int _MaxLength;

		/// <summary>
		/// Gets or sets the height.
		/// </summary>
		public double Height
		{
			get { return _Height; }
			set { Set(ref _Height, value, nameof(Height)); }
		}
		private double _Height;

		/// <summary>
		/// Gets or sets the width.
		/// </summary>
		public double Width
		{
			get { return _Width; }
			set { Set(ref _Width, value, nameof(Width)); }
		}
		private double _Width;

		/// <summary>
		/// Initializes a new instance of <see cref="DialogMultiTextBox"/>.
		/// </summary>
		public DialogMultiTextBox()
		{
			// Every other constructor chains here, so these sizes apply first and later arguments
			// build on them. Handlers cannot be attached yet, so no one receives the notifications
			// these assignments raise.
			Height = 30;
			Width = 350;
		}

		/// <summary>
		/// Initializes a new instance of <see cref="DialogMultiTextBox"/>.
		/// </summary>
		/// <param name="text">The text.</param>
		public DialogMultiTextBox(string text) : this()
		{
			// Null text is stored as given; nothing here replaces it with an empty string.
			Text = text;
		}

		/// <summary>
		/// Initializes a new instance of <see cref="DialogMultiTextBox"/>.
		/// </summary>
		/// <param name="text">The text.</param>
		/// <param name="watermark">The watermark.</param>
		public DialogMultiTextBox(string text, string watermark) : this(text)
		{
			Watermark = watermark;
		}

		/// <summary>
		/// Initializes a new instance of <see cref="DialogMultiTextBox"/>.
		/// </summary>
		/// <param name="text">The text.</param>
		/// <param name="watermark">The watermark.</param>
		/// <param name="margin">The margin.</param>
		public DialogMultiTextBox(string text, string watermark, Thickness margin) : this(text, watermark)
		{
			// Margin is assigned last, after text and watermark from the chained constructors.
			Margin = margin;
		}
	}
}
