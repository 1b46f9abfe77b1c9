/*
 * Turns a Color into a SolidColorBrush for bindings, with a new brush for each conversion.
 */
using System.Windows.Media;
using ZalvoVel.UI;

namespace ObnoNix.Converters
{
	public sealed class ColorToBrushConverter : ConverterBase<Color, Brush>
	{
		public override Brush Convert(Color value)
		{
			return new SolidColorBrush(value);
		}
	}
}
