using System;
using System.Windows.Markup;
using System.Windows.Media;
using ObnoNix.UI;

namespace ObnoNix.Markup
{
	/// <summary>
	/// Lets XAML name an embedded font, as in {Font Heebo}, through GalsavanTheme.GetFont.
	/// </summary>
	public sealed class FontExtension : MarkupExtension
	{
		public FontFamily Value { get; set; }


		public FontExtension() { }
		public FontExtension(String fontFamily)
			: this()
		{
			Value = GalsavanTheme.GetFont(fontFamily);
		}


		public override Object ProvideValue(IServiceProvider serviceProvider)
		{
			return Value;
		}
	}
}
