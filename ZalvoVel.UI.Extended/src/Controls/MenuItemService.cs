/*
 * Lets XAML give a RadMenuItem an icon from an image source. Setting the attached ImageSource
 * property runs the change callback, which wraps the new value in a fresh Image and assigns it as
 * the item's Icon.
 */
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Telerik.Windows.Controls;
using ZalvoVel.UI.Extensions;

namespace ZalvoVel.UI.Extended.Controls
{
    [ExcludeFromCodeCoverage]
    public static class MenuItemService
    {
        public static readonly DependencyProperty ImageSourceProperty =
            DependencyProperty.RegisterAttached("ImageSource", typeof(ImageSource), typeof(RadMenuItem), new FrameworkPropertyMetadata(Changed));

        public static ImageSource GetImageSource(DependencyObject dependencyObject)
        {
            return dependencyObject.GetValue<ImageSource>(ImageSourceProperty);
        }


        public static void SetImageSource(DependencyObject dependencyObject, ImageSource value)
        {
            dependencyObject.SetValue(ImageSourceProperty, value);
        }

        /// <summary>
        /// The target must be a RadMenuItem, because the cast is unchecked. A new Image is built on
        /// every change, including when the new source is null.
        /// </summary>
        private static void Changed(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs e)
        {
            ((RadMenuItem)dependencyObject).Icon = new Image { Source = GetImageSource(dependencyObject) };
        }
    }
}
