/*
 * Picks bold text when exactly one of value and parameter is true, so a true parameter inverts the
 * mapping.
 */
using System.Windows;
using ZalvoVel.UI;

namespace ObnoNix.Converters
{
    public sealed class BooleanToFontWeightConverter : ConverterBase<bool?, bool?, FontWeight>
    {
        public override FontWeight Convert(bool? value, bool? parameter)
        {
            return (value == true) ^ (parameter == true) ? FontWeights.Bold : FontWeights.Normal;
        }
    }
}
