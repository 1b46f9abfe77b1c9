using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using ZalvoVel.UI;
using ZalvoVel.UI.Extensions;

namespace Galsavan
{
    /// <summary>
    /// Wraps an input and shows the error message found for its Key below it. Without its own
    /// ValidateCallback handler the key goes to the Validate event of the popup around it.
    /// </summary>
    public class ValidatorControl : ContentControl, IValidatorControl
    {
        public static readonly DependencyProperty KeyProperty = DependencyProperty.Register(nameof(Key), typeof(string), typeof(ValidatorControl));
        public static readonly DependencyProperty ErrorMessageProperty = DependencyProperty.Register(nameof(ErrorMessage), typeof(string), typeof(ValidatorControl));

        public event EventHandler<ValidationEventArgs> ValidateCallback;

        public string Key
        {
            get { return (string)GetValue(KeyProperty); }
            set { SetValue(KeyProperty, value); }
        }

        public string ErrorMessage
        {
            get { return (string)GetValue(ErrorMessageProperty); }
            set { SetValue(ErrorMessageProperty, value); }
        }

        public ValidatorControl()
        {
            // The template is built in code: the wrapped input on top, the message below it.
            FrameworkElementFactory panel = new FrameworkElementFactory(typeof(StackPanel));
            panel.AppendChild(new FrameworkElementFactory(typeof(ContentPresenter)));

            FrameworkElementFactory message = new FrameworkElementFactory(typeof(TextBlock));
            message.SetValue(TextBlock.ForegroundProperty, Brushes.Red);
            message.SetValue(TextBlock.TextWrappingProperty, TextWrapping.Wrap);
            message.SetBinding(TextBlock.TextProperty, new Binding(nameof(ErrorMessage)) { RelativeSource = RelativeSource.TemplatedParent });
            // An empty message is collapsed, so it takes no space under the input.
            message.SetBinding(VisibilityProperty, new Binding(nameof(ErrorMessage)) { RelativeSource = RelativeSource.TemplatedParent, Converter = new MessageVisibilityConverter() });
            panel.AppendChild(message);

            Template = new ControlTemplate(typeof(ValidatorControl)) { VisualTree = panel };
            // The wrapper is not focusable, so Tab moves straight to the wrapped input.
            Focusable = false;
        }

        public bool RaiseValidate()
        {
            return RaiseValidate(false);
        }

        /// <summary>
        /// ignoreValidation clears the message without asking. True when no error message is left.
        /// </summary>
        public bool RaiseValidate(bool ignoreValidation)
        {
            if (ignoreValidation)
            {
                ErrorMessage = null;
                return true;
            }

            ValidationEventArgs e = new ValidationEventArgs(Key);

            // If a handler is attached, the popup is not asked. If there is neither a handler nor
            // a PopupBase above, the arguments stay as constructed.
            if (ValidateCallback != null)
                ValidateCallback(this, e);
            else
                this.FindParent<PopupBase>(UITreeType.Logical)?.RaiseValidate(e);

            // The message is replaced on every check, so a passing check clears an old error.
            ErrorMessage = e.ErrorMessage;

            // An empty string counts as no error.
            return string.IsNullOrEmpty(ErrorMessage);
        }

        private sealed class MessageVisibilityConverter : ConverterBase<string, Visibility>
        {
            public override Visibility Convert(string value)
            {
                return string.IsNullOrEmpty(value) ? Visibility.Collapsed : Visibility.Visible;
            }
        }
    }
}
