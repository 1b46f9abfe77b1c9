using ObnoNix.Models;

namespace Galsavan
{
    /// <summary>
    /// Holds the e-mail address whose remote account password is reset.
    /// </summary>
    public sealed class PopupResetPasswordViewModel : ViewModelBase
    {
        private string _Email;

        public PopupResetPassword View { get; private set; }

        public string Email
        {
            get { return _Email; }
            set { Set(ref _Email, value); }
        }

        public PopupResetPasswordViewModel(PopupResetPassword view)
        {
            View = view;
        }
    }
}
