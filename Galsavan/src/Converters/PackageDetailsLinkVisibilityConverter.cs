using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Ink;
using GalsavanData.DataService.Enums;

namespace Galsavan.Converters
{
    public sealed class PackageDetailsLinkVisibilityConverter : IMultiValueConverter
    {
        // skip in case it is not drg catalog => allow to click the package to edit its details
        //skip in case the comment contains the warning message => allow to click the package to edit its details
        public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {

            // values[0] must be the entry type and values[1] the skip flag; both are cast
            // directly, so an unset or null binding value throws here.
            bool isdrgcatalogentry = (GalsavanMedPlanBlockEntryType)values[0] == GalsavanMedPlanBlockEntryType.DrgCatalog;
            bool shouldskip = ((bool)values[1] == true);

            if(isdrgcatalogentry && ( ! shouldskip ))
            {
                //show the button
                return Visibility.Visible;
            }
            // Hidden rather than Collapsed keeps the link's layout space, so rows do not shift
            // when the link appears.
            return Visibility.Hidden;

            
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
