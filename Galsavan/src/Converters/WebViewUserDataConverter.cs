/*
 * Ignores the bound value and returns what Storage.AppDataDirectory gives for "WebViewCache".
 * Converting back is not supported.
 */
using System;
using System.Windows.Data;

namespace Galsavan.Converters
{
    public class WebViewUserDataConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter,
            System.Globalization.CultureInfo culture)
        {
            return Storage.AppDataDirectory("WebViewCache");
        }

        public object ConvertBack(object value, Type targetType, object parameter,
            System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
