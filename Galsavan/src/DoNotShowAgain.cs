namespace Galsavan
{
	/// <summary>
	/// Represents options for showing a particular message again.
	/// </summary>
	public class DoNotShowAgain
	{
		/// <summary>
		/// Gets or sets the message.
		/// </summary>
		public string Message { get; set; }

		/// <summary>
		/// Gets or sets the is checked value.
		/// </summary>
		public bool IsChecked { get; set; }

		/// <summary>
		/// Initializes a new instance of <see cref="DoNotShowAgain"/>.
		/// </summary>
		public DoNotShowAgain()
		{
			// This class raises no change notifications. The one-argument constructor always
			// overwrites this default, even when it is given null.
			Message = "Diese Meldung nicht erneut anzeigen";
		}

		/// <summary>
		/// Initializes a new instance of <see cref="DoNotShowAgain"/>.
		/// </summary>
		/// <param name="message">The message.</param>
		public DoNotShowAgain(string message) : this()
		{
			Message = message;
		}
	}
}
