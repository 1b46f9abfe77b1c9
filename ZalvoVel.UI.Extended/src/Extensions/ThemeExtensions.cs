/*
 * Attached color properties that let XAML recolor a Telerik theme brush for one element and
 * everything under it. Setting a color runs the change callback, which builds a frozen
 * SolidColorBrush and stores it in the element's own Resources under the theme's resource key.
 * Resource lookups from that element downward then find this brush before the theme's default. The
 * Fluent and Material classes work the same way and differ only in the key they replace.
 */
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Media;
using Telerik.Windows.Controls;
using ZalvoVel.UI.Extensions;

namespace ZalvoVel.UI.Extended.Extensions
{
    [ExcludeFromCodeCoverage]
    public static class FluentThemeExtensions
    {
        public static readonly DependencyProperty AlternativeColorProperty =
            DependencyProperty.RegisterAttached("AlternativeColor", typeof(Color), typeof(FluentThemeExtensions), new PropertyMetadata(AlternativeColorProperty_Changed));

        public static Color GetAlternativeColor(DependencyObject obj)
        {
            return obj.GetValue<Color>(AlternativeColorProperty);
        }

        public static void SetAlternativeColor(DependencyObject obj, Color value)
        {
            obj.SetValue(AlternativeColorProperty, value);
        }

        /// <summary>
        /// The element must be a FrameworkElement or the cast throws. Remove and then Add replaces
        /// any brush left by an earlier change, because Add throws when the key already exists.
        /// </summary>
        private static void AlternativeColorProperty_Changed(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            FrameworkElement element = (FrameworkElement) d;
            SolidColorBrush brush = new SolidColorBrush((Color) e.NewValue);

            // Freezing makes the brush immutable, which lets it be shared and used from other
            // threads.
            brush.Freeze();

            element.Resources.Remove(FluentResourceKey.AlternativeBrush);
            element.Resources.Add(FluentResourceKey.AlternativeBrush, brush);
        }
    }

    [ExcludeFromCodeCoverage]
    public static class MaterialThemeExtensions
    {
        public static readonly DependencyProperty PrimaryNormalColorProperty =
            DependencyProperty.RegisterAttached("PrimaryNormalColor", typeof(Color), typeof(MaterialThemeExtensions), new PropertyMetadata(PrimaryNormalColorProperty_Changed));

        public static Color GetPrimaryNormalColor(DependencyObject obj)
        {
            return obj.GetValue<Color>(PrimaryNormalColorProperty);
        }

        public static void SetPrimaryNormalColor(DependencyObject obj, Color value)
        {
            obj.SetValue(PrimaryNormalColorProperty, value);
        }

        /// <summary>
        /// Same steps as the Fluent callback, but it replaces the Material primary normal brush.
        /// </summary>
        private static void PrimaryNormalColorProperty_Changed(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            FrameworkElement element = (FrameworkElement) d;
            SolidColorBrush brush = new SolidColorBrush((Color) e.NewValue);

            brush.Freeze();

            element.Resources.Remove(MaterialResourceKey.PrimaryNormalBrush);
            element.Resources.Add(MaterialResourceKey.PrimaryNormalBrush, brush);
        }
    }
}
