/*
 * WPF value converter that shows an element only when the bound processing step status equals the
 * status named in the converter parameter. A bool bound with no parameter maps directly, true to
 * Visible and false to Collapsed. Every other input is collapsed, and converting back is not
 * supported.
 */
using System;
using System.Windows;
using System.Windows.Data;
using ZalvoVel.Extensions;

namespace Galsavan.Care
{
    public class ProccessingStepStatusToVisibilityConverter : IValueConverter
    {
        public ProccessingStepStatusToVisibilityConverter()
        {
        }

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Null and DependencyProperty.UnsetValue both map to Collapsed.
            if (value == null || value == DependencyProperty.UnsetValue)
                return Visibility.Collapsed;

            PopupRegisterCareViewModel.ProcessingStepStatus? status;

            if (value is PopupRegisterCareViewModel.ProcessingStepStatus)
            {
                status = (PopupRegisterCareViewModel.ProcessingStepStatus)value;
            }
            else if (value is bool && parameter == null)
            {
                var isSelected = (bool)value;

                return isSelected ? Visibility.Visible : Visibility.Collapsed;
            }
            else
            {
                return Visibility.Collapsed;
            }

            // The parameter is compared as a case-sensitive string, and a non-string parameter
            // matches no case. For example, status InProgress with parameter "InProgress" gives
            // Visible, and with "Success" gives Collapsed.
            switch (parameter as string)
            {
                case "NotStarted":
                    return status == PopupRegisterCareViewModel.ProcessingStepStatus.NotStarted ? Visibility.Visible : Visibility.Collapsed;
                case "InProgress":
                    return status == PopupRegisterCareViewModel.ProcessingStepStatus.InProgress ? Visibility.Visible : Visibility.Collapsed;
                case "Success":
                    return status == PopupRegisterCareViewModel.ProcessingStepStatus.Success ? Visibility.Visible : Visibility.Collapsed;
                case "Failed":
                    return status == PopupRegisterCareViewModel.ProcessingStepStatus.Failed? Visibility.Visible : Visibility.Collapsed;
                case "Waiting":
                    return status == PopupRegisterCareViewModel.ProcessingStepStatus.Waiting? Visibility.Visible: Visibility.Collapsed;
                default:
                    return Visibility.Collapsed;
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
