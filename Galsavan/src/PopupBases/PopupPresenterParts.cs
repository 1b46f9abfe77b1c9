using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;

namespace Galsavan
{
    /// <summary>
    /// Shows the popup that is its DataContext, with the popup's title above it.
    /// </summary>
    public class PopupContent : ContentControl
    {
        public PopupContent()
        {
            SetBinding(ContentProperty, new Binding());

            FrameworkElementFactory title = new FrameworkElementFactory(typeof(TextBlock));
            title.SetBinding(TextBlock.TextProperty, new Binding("Content.Title") { RelativeSource = RelativeSource.TemplatedParent });
            title.SetValue(TextBlock.FontWeightProperty, FontWeights.Bold);
            title.SetValue(TextBlock.MarginProperty, new Thickness(10, 10, 10, 0));
            title.SetValue(DockPanel.DockProperty, Dock.Top);

            FrameworkElementFactory panel = new FrameworkElementFactory(typeof(DockPanel));
            panel.AppendChild(title);
            panel.AppendChild(new FrameworkElementFactory(typeof(ContentPresenter)));

            FrameworkElementFactory border = new FrameworkElementFactory(typeof(Border));
            border.SetValue(Border.BackgroundProperty, Brushes.White);
            border.AppendChild(panel);

            Template = new ControlTemplate(typeof(PopupContent)) { VisualTree = border };
        }
    }

    /// <summary>
    /// Cursor.Show gives an element the arrow cursor, so popups show it over a busy main window.
    /// </summary>
    public static class Cursor
    {
        public static readonly DependencyProperty ShowProperty = DependencyProperty.RegisterAttached("Show", typeof(bool), typeof(Cursor), new PropertyMetadata(false, ShowProperty_Changed));

        public static bool GetShow(DependencyObject element)
        {
            return (bool)element.GetValue(ShowProperty);
        }

        public static void SetShow(DependencyObject element, bool value)
        {
            element.SetValue(ShowProperty, value);
        }

        private static void ShowProperty_Changed(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is FrameworkElement element)
                element.Cursor = (bool)e.NewValue ? Cursors.Arrow : null;
        }
    }

    public sealed class BooleanToVisibilityConverter : MarkupExtension, IValueConverter
    {
        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            return this;
        }

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value is bool isVisible && isVisible ? Visibility.Visible : Visibility.Collapsed;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value is Visibility visibility && visibility == Visibility.Visible;
        }
    }

    /// <summary>
    /// True when any of the bound values is true.
    /// </summary>
    public sealed class MultiAnyTrueValuesConverter : MarkupExtension, IMultiValueConverter
    {
        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            return this;
        }

        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            return values.Any(value => value is bool flag && flag);
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }

    /// <summary>
    /// One case of an EnumSwitchConverter. It stands among the bindings of the MultiBinding and
    /// binds to itself, so the converter receives it as a value.
    /// </summary>
    public sealed class EnumSwitchCase : Binding
    {
        /// <summary>
        /// Comma separated enum names this case applies to.
        /// </summary>
        public string Case { get; set; }

        /// <summary>
        /// The result as text for the target type; "[Name.Member]" is replaced by that member of a
        /// bound value, e.g. "-[Padding.Left],0,0,0".
        /// </summary>
        public string Value { get; set; }

        public EnumSwitchCase()
        {
            Source = this;
        }
    }

    /// <summary>
    /// Picks the case whose names hold the first bound value (an enum) and turns its Value into the
    /// target type. The other bound values are the popup layout figures, named after their paths:
    /// Alignment, ActualWidth, ActualHeight, Width, Height, ContainerWidth, ContainerHeight,
    /// Padding. Without a matching case the target keeps its default.
    /// </summary>
    public sealed class EnumSwitchConverter : MarkupExtension, IMultiValueConverter
    {
        private static readonly string[] Names = { "Alignment", "ActualWidth", "ActualHeight", "Width", "Height", "ContainerWidth", "ContainerHeight", "Padding" };
        private static readonly Regex Placeholder = new Regex(@"\[(\w+)\.(\w+)\]");

        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            return this;
        }

        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            string name = values.FirstOrDefault()?.ToString();
            EnumSwitchCase match = values.OfType<EnumSwitchCase>().FirstOrDefault(c => c.Case != null && c.Case.Split(',').Any(n => n.Trim() == name));

            if (match == null || match.Value == null)
                return DependencyProperty.UnsetValue;

            Dictionary<string, object> named = new Dictionary<string, object>();
            for (int i = 0; i < Names.Length && i < values.Length; i++)
                named[Names[i]] = values[i];

            string text = Placeholder.Replace(match.Value, m => Member(named, m.Groups[1].Value, m.Groups[2].Value));
            // "-" before a negative number gives "--", which is a plus.
            text = text.Replace("--", string.Empty);

            return TypeDescriptor.GetConverter(targetType).ConvertFromInvariantString(text);
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }

        private static string Member(Dictionary<string, object> named, string name, string member)
        {
            if (!named.TryGetValue(name, out object value) || value == null || value == DependencyProperty.UnsetValue)
                return "0";

            object memberValue = value.GetType().GetProperty(member)?.GetValue(value);

            return System.Convert.ToString(memberValue ?? 0, CultureInfo.InvariantCulture);
        }
    }
}
