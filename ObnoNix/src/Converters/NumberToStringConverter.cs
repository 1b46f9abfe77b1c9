/*
 * Formats a value through GalsavanConvert.NumberToString, passing the flag parameter, or false
 * when it is null.
 */
using ZalvoVel.UI;

namespace ObnoNix.Converters
{
    public sealed class NumberToStringConverter : ConverterBase<object, bool?, string>
    {
        public override string Convert(object value, bool? parameter)
        {
            return GalsavanConvert.NumberToString(value, parameter ?? false);
        }
    }
}
