using System;
using System.Diagnostics;
using System.Windows;
using ZalvoVel;

namespace Galsavan
{
	/// <summary>
	/// Represents a radio button for use in modal windows.
	/// </summary>
	[DebuggerDisplay("{DebuggerDisplay,nq}")]
	public sealed class DialogRadioButton : DialogControl
	{
		#region DebuggerDisplay

		/// <summary>
		/// Gets debugger display info.
		/// </summary>
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private string DebuggerDisplay => CSharp.DebuggerDisplay<DialogRadioButton>
		(
			"Text = {0}, IsChecked = {1}",
			new ZalvoVel.Text.QuotedString(Text),
			IsChecked
		);

		#endregion DebuggerDisplay

		#region Text

		/// <summary>
		/// Gets or sets the text.
		/// </summary>
		public string Text { get => _Text; set => Set(ref _Text, value, nameof(Text)); }
		private string _Text;

		#endregion Text

		#region Group

		/// <summary>
		/// Gets or sets the group.
		/// </summary>
		public string Group { get => _Group; set => Set(ref _Group, value, nameof(Group)); }
		/// <summary>
		/// Group is only stored; this class never unchecks other buttons that share it.
		/// </summary>
		private string _Group;

		#endregion Group

		#region IsChecked

		/// <summary>
		/// Occurs when <see cref="IsChecked"/> has been changed.
		/// </summary>
		public event EventHandler CheckedChanged;

		/// <summary>
		/// Gets or sets the is checked value.
		/// </summary>
		public bool IsChecked
		{
			get => _IsChecked;
			// CheckedChanged is raised after Set on every assignment, whether or not the value
			// changed. Handlers therefore always read the new value and must tolerate repeated
			// events.
			set { Set(ref _IsChecked, value, nameof(IsChecked)); CheckedChanged?.Invoke(this, EventArgs.Empty); }
		}
		private bool _IsChecked;

		#endregion IsChecked

		/// <summary>
		/// Initializes a new instance of <see cref="DialogRadioButton"/>.
		/// </summary>
		public DialogRadioButton() { }

		/// <summary>
		/// Initializes a new instance of <see cref="DialogRadioButton"/>.
		/// </summary>
		/// <param name="text">The text.</param>
		public DialogRadioButton(string text) : this()
		{
			Text = text;
		}

		/// <summary>
		/// Initializes a new instance of <see cref="DialogRadioButton"/>.
		/// </summary>
		/// <param name="text">The text.</param>
		/// <param name="group">The group.</param>
		public DialogRadioButton(string text, string group) : this(text)
		{
			Group = group;
		}

		/// <summary>
		/// Initializes a new instance of <see cref="DialogRadioButton"/>.
		/// </summary>
		/// <param name="text">The text.</param>
		/// <param name="group">The group.</param>
		/// <param name="isChecked">The is checked value.</param>
		public DialogRadioButton(string text, string group, bool isChecked) : this(text, group)
		{
			// This raises CheckedChanged too, but no handler can be subscribed during
			// construction, so nothing observes it. To get the event, subscribe first and then
			// assign IsChecked.
			IsChecked = isChecked;
		}

		/// <summary>
		/// Initializes a new instance of <see cref="DialogRadioButton"/>.
		/// </summary>
		/// <param name="text">The text.</param>
		/// <param name="group">The group.</param>
		/// <param name="isChecked">The is checked value.</param>
		/// <param name="margin">The margin.</param>
		public DialogRadioButton(string text, string group, bool isChecked, Thickness margin) : this(text, group, isChecked)
		{
			Margin = margin;
		}
	}
}
