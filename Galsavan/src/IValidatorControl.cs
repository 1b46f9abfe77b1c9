/*
 * Exposes an error message, a ValidateCallback event and two RaiseValidate overloads, one taking
 * ignoreValidation.
 */
using System;

namespace Galsavan
{
    public interface IValidatorControl
    {
        string ErrorMessage { get; set; }

        event EventHandler<ValidationEventArgs> ValidateCallback;

        bool RaiseValidate();

        bool RaiseValidate(bool ignoreValidation);
    }
}
