using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using System.Windows.Threading;
using ZalvoVel.UI.Controls;
using ZalvoVel.UI;

namespace Galsavan
{
    /// <summary>
    /// Shows a Dialog over the main window and waits, keeping the window responsive, until a
    /// button closes it. A dialog opened from a dialog shows on top and returns first.
    /// </summary>
    public partial class DialogPresenter : ObservableUserControl
    {
        public static readonly IValueConverter IsMultiLine = new MultiLineConverter();

        private readonly Stack<(Dialog Dialog, DispatcherFrame Frame)> _Open = new Stack<(Dialog, DispatcherFrame)>();
        private DialogResult _Result;

        public DialogPresenter()
        {
            InitializeComponent();
        }

        public Dialog Dialog => _Open.Count > 0 ? _Open.Peek().Dialog : null;

        /// <summary>
        /// Returns the result with the button clicked, or null when the dialog was cancelled.
        /// </summary>
        public DialogResult ShowDialog(Dialog dialog)
        {
            // Off the UI thread the call is marshalled to it, and the calling thread blocks until
            // the dialog closes.
            if (!Dispatcher.CheckAccess())
            {
                return Dispatcher.Invoke(() => ShowDialog(dialog));
            }
            dialog.Parent = this;
            DispatcherFrame frame = new DispatcherFrame();
            // Each dialog has its own frame. A dialog opened while this one waits pushes a nested
            // frame, which must end before this PushFrame returns.
            _Open.Push((dialog, frame));
            ShowTop();
            // Runs a nested message loop until Close sets Continue to false on this frame.
            Dispatcher.PushFrame(frame);
            // Close stored the result before ending the frame. It is reset so it never leaks into
            // the next dialog.
            DialogResult result = _Result;
            _Result = null;
            // Shows the dialog beneath, or collapses the presenter when none is left.
            ShowTop();
            return result;
        }

        /// <summary>
        /// Closes the dialog on top without a result.
        /// </summary>
        public void CloseDialog()
        {
            Close(null);
        }

        public void FocusDefaultControl()
        {
            Dialog dialog = Dialog;
            DialogControl control = dialog?.Controls.FirstOrDefault(item => item.IsFocused && item.Element != null) ?? dialog?.DefaultButton;
            if (control?.Element != null)
            {
                control.Focus();
            }
        }

        private void ShowTop()
        {
            Dialog dialog = Dialog;
            DataContext = dialog;
            // Buttons are listed in lstButtons, so they are kept out of the control list.
            lstControls.ItemsSource = dialog?.Controls.Where(control => control is not DialogButton).ToArray();
            lstButtons.ItemsSource = dialog?.Buttons.ToArray();
            Visibility = dialog == null ? Visibility.Collapsed : Visibility.Visible;
            RaisePropertyChanged(nameof(Dialog));
            if (dialog != null)
            {
                // Focus waits for Loaded priority, after the new items exist and Element_Loaded
                // has set their Element.
                Dispatcher.InvokeAsync(FocusDefaultControl, DispatcherPriority.Loaded);
            }
        }

        private void Close(DialogResult result)
        {
            // Closing with no open dialog does nothing.
            if (_Open.Count == 0)
            {
                return;
            }
            _Result = result;
            // The dialog is popped before its frame ends, so Dialog already names the one beneath
            // when ShowDialog resumes.
            _Open.Pop().Frame.Continue = false;
        }

        private void Element_Loaded(object sender, RoutedEventArgs e)
        {
            if (sender is FrameworkElement element && element.DataContext is DialogControl control)
            {
                control.Element = element;
            }
        }

        /// <summary>
        /// A cancel button closes without result. Another button first lets the dialog check its
        /// input (ValidateCallback); it closes only when every validation message is valid.
        /// </summary>
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            Dialog dialog = Dialog;
            DialogButton button = (DialogButton)((FrameworkElement)sender).DataContext;
            if (dialog == null || button.IsCancel)
            {
                CloseDialog();
                return;
            }
            DialogResult result = new DialogResult(dialog, button);
            // A button with a ClickAction closes without running the validation.
            if (dialog.ValidateCallback != null && button.ClickAction == null)
            {
                dialog.UpdateValidators(true);
                dialog.ValidateCallback(result);
                if (!dialog.IsValid || !dialog.GlobalIsValid)
                {
                    return;
                }
            }
            Close(result);
        }

        private void Hyperlink_Click(object sender, RoutedEventArgs e)
        {
            if (((FrameworkContentElement)sender).DataContext is DialogHyperlink { CloseDialogOnClick: true })
            {
                CloseDialog();
            }
        }

        private sealed class MultiLineConverter : IValueConverter
        {
            public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
            {
                // Anything that is not an int above 1, including null, gives false.
                return value is int lines && lines > 1;
            }

            public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            {
                throw new NotSupportedException();
            }
        }
    }
}
