/*
 * Carries the key being validated, fixed at construction, together with an error message that can
 * be set afterwards.
 */
using System;

namespace Galsavan
{
    public sealed class ValidationEventArgs : EventArgs
    {
        #region Properties

        public string Key { get; private set; }

        public string ErrorMessage { get; set; }

        #endregion

        #region Constructors

        public ValidationEventArgs(string key)
        {
            Key = key;
        }

        #endregion
    }
}
