using System.Windows;
using System.Windows.Media;

namespace Galsavan
{
    /// <summary>
    /// Looks up the application's resources (App.xaml).
    /// </summary>
    public static class AppResources
    {
        public static T Resource<T>(string key)
        {
            return (T)Application.Current.FindResource(key);
        }

        /// <summary>
        /// Draws an icon, given as the key of a Geometry resource or as path data, in one colour.
        /// </summary>
        public static ImageSource SvgImage(string icon, Color color)
        {
            var geometry = Application.Current.TryFindResource(icon) as Geometry ?? Geometry.Parse(icon);
            var image = new DrawingImage(new GeometryDrawing(new SolidColorBrush(color), null, geometry));
            image.Freeze();
            return image;
        }
    }
}
