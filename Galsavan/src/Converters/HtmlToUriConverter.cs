using System;
using System.Text;
using System.Windows.Data;

namespace Galsavan.Converters
{
    /// <summary>
    /// Lets a WebView2 show an HTML string (an ad banner) through its Source: the HTML becomes a
    /// data URI; no HTML gives an empty page.
    /// </summary>
    public sealed class HtmlToUriConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return value is string html && html.Length > 0
                ? new Uri("data:text/html;charset=utf-8;base64," + System.Convert.ToBase64String(Encoding.UTF8.GetBytes(html)))
                : new Uri("about:blank");
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
