/*
 * Maps a processing step's status to either a state string or a Visibility for XAML bindings. The
 * multi-value path expects the status, a count and a total count. Only when the parameter is "Tag"
 * does it yield "Success", "Failed", "Active" or "Inactive"; any other parameter yields Collapsed.
 * The single-value path shows one of four indicators (number, spinner, check, X) by matching the
 * parameter to a single status. Both conversions are one-way, and converting back throws.
 */
#region using

using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

#endregion using

namespace Galsavan
{
    public class ProcessingStepStatusToVisibilityConverter : IMultiValueConverter, IValueConverter
    {
        /// <summary>
        /// Returns "Active" whenever fewer than three values arrive or any of them is unset, before
        /// the parameter is looked at, so even a non-Tag binding gets a string in that case.
        /// </summary>
        public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // values order: [0]=ProcessingStepStatus, [1]=Count, [2]=TotalCount
            if (values.Length < 3 || values[0] == DependencyProperty.UnsetValue ||
                values[1] == DependencyProperty.UnsetValue || values[2] == DependencyProperty.UnsetValue)
                return "Active";

            if (parameter?.ToString() == "Tag")
            {
                var status = (Care.PopupRegisterCareViewModel.ProcessingStepStatus)values[0];
                // These are unboxing casts, so the bindings must deliver boxed int values; a boxed
                // long or double would throw InvalidCastException.
                var count = (int)values[1];
                var totalCount = (int)values[2];

                if (status == Care.PopupRegisterCareViewModel.ProcessingStepStatus.Success) return "Success";
                if (status == Care.PopupRegisterCareViewModel.ProcessingStepStatus.Failed) return "Failed";
                if (status == Care.PopupRegisterCareViewModel.ProcessingStepStatus.InProgress) return "Active";

                // With no terminal or running status, the step's position decides. For example,
                // count 3 against total 2 gives "Success", 2 against 2 gives "Active", and 1
                // against 2 gives "Inactive".
                return count > totalCount ? "Success" :
                       count == totalCount ? "Active" : "Inactive";
            }

            return Visibility.Collapsed;
        }

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Null or unset values collapse every indicator here, before the unboxing cast below,
            // which would throw on null.
            if (value == null || value == DependencyProperty.UnsetValue)
                return Visibility.Collapsed;

            var status = (Care.PopupRegisterCareViewModel.ProcessingStepStatus)value;

            // Each parameter names one indicator that is visible for exactly one status; an
            // unknown or null parameter gives Collapsed.
            return (parameter?.ToString()) switch
            {
                "Number" => status == Care.PopupRegisterCareViewModel.ProcessingStepStatus.Waiting ? Visibility.Visible : Visibility.Collapsed,
                "Spinner" => status == Care.PopupRegisterCareViewModel.ProcessingStepStatus.InProgress ? Visibility.Visible : Visibility.Collapsed,
                "Check" => status == Care.PopupRegisterCareViewModel.ProcessingStepStatus.Success ? Visibility.Visible : Visibility.Collapsed,
                "X" => status == Care.PopupRegisterCareViewModel.ProcessingStepStatus.Failed ? Visibility.Visible : Visibility.Collapsed,
                _ => Visibility.Collapsed
            };
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
