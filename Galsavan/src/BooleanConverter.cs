using System.Windows;
using ZalvoVel.UI;

namespace Galsavan
{
    /// <summary>
    /// Converters from bool for views. BooleanToVisibility shows the element for true; the
    /// parameter True turns that round.
    /// </summary>
    public sealed class BooleanConverter : ConverterBase<bool, bool, Visibility>
    {
        public static readonly BooleanConverter BooleanToVisibility = new BooleanConverter();

        public override Visibility Convert(bool value, bool invert)
        {
            return value != invert ? Visibility.Visible : Visibility.Collapsed;
        }
    }
}
