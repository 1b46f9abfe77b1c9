/*
 * Maps true to full opacity and false or null to the parameter's opacity.
 */
using ZalvoVel.UI;

namespace ObnoNix.Converters
{
    public sealed class BooleanToOpacityConverter : ConverterBase<bool?, double, double>
    {
        public override double Convert(bool? value, double parameter)
        {
            return value == true ? 1 : parameter;
        }
    }
}
