using System;
using System.ComponentModel;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace ZalvoVel.UI
{
    /// <summary>
    /// Typed value converter for bindings. A bound value of another type than TValue gives
    /// DependencyProperty.UnsetValue, so the binding falls back.
    /// </summary>
    public abstract class ConverterBase<TValue, TResult> : IValueConverter
    {
        public abstract TResult Convert(TValue value);

        public virtual TValue ConvertBack(TResult value)
        {
            throw new NotSupportedException();
        }

        object IValueConverter.Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return ConverterValues.TryCast(value, out TValue typed) ? Convert(typed) : DependencyProperty.UnsetValue;
        }

        object IValueConverter.ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return ConverterValues.TryCast(value, out TResult typed) ? ConvertBack(typed) : DependencyProperty.UnsetValue;
        }
    }

    /// <summary>
    /// Typed converter with a parameter; a string parameter from XAML is parsed invariantly into
    /// TParameter.
    /// </summary>
    public abstract class ConverterBase<TValue, TParameter, TResult> : IValueConverter
    {
        public abstract TResult Convert(TValue value, TParameter parameter);

        public virtual TValue ConvertBack(TResult value, TParameter parameter)
        {
            throw new NotSupportedException();
        }

        object IValueConverter.Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (!ConverterValues.TryCast(value, out TValue typed))
                return DependencyProperty.UnsetValue;

            return Convert(typed, ConverterValues.Parameter<TParameter>(parameter));
        }

        object IValueConverter.ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (!ConverterValues.TryCast(value, out TResult typed))
                return DependencyProperty.UnsetValue;

            return ConvertBack(typed, ConverterValues.Parameter<TParameter>(parameter));
        }
    }

    internal static class ConverterValues
    {
        /// <summary>
        /// Null passes as default(T) when T accepts null; any other value must be a T.
        /// </summary>
        public static bool TryCast<T>(object value, out T result)
        {
            if (value is T typed)
            {
                result = typed;
                return true;
            }

            result = default(T);
            return value == null && default(T) == null;
        }

        public static T Parameter<T>(object parameter)
        {
            if (parameter is T typed)
                return typed;

            if (parameter is string text && typeof(T) != typeof(object))
                return (T)TypeDescriptor.GetConverter(typeof(T)).ConvertFromInvariantString(text);

            return default(T);
        }
    }
}
