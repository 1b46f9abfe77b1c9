using System.Windows;
using System.Windows.Controls;

namespace Galsavan
{
    /// <summary>
    /// A horizontal line between groups of settings.
    /// </summary>
    public class GalsavanLayoutSeparator : Separator
    {
        public GalsavanLayoutSeparator()
        {
            Margin = new Thickness(0, 8, 0, 8);
        }
    }
}
