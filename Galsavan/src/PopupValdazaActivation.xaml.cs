/*
 * Activation popup whose validation accepts the entered password only when its salted SHA-256 hash
 * equals a fixed stored value.
 */
using ZalvoVel.Cryptography;
using ZalvoVel.UI;

namespace Galsavan
{
    public partial class PopupValdazaActivation : PopupBase
    {
        public PopupValdazaActivationViewModel ViewModel { get; private set; }

        public PopupValdazaActivation()
        {
            this.ViewModel = new PopupValdazaActivationViewModel(this);
            this.InitializeComponent();
        }

        private void PopupValdazaActivation_Validate(object sender, ValidationEventArgs e)
        {
            switch (e.Key)
            {
                case "Password":
                    {
                        // The password is prefixed with a fixed salt and hashed via
                        // Hashes.Compute. Any mismatch sets the error message, and a match leaves
                        // ErrorMessage untouched.
                        if (Hashes.Compute("<PASSWORD_SALT>" + this.txtPassword.Password, HashType.SHA256, 100000) != "<PASSWORD_SHA256>")
                        {
                            e.ErrorMessage = "Aktivierungscode ungültig.";
                        }
                    }
                    break;
                default:
                    // Any key other than Password throws, so each validated field needs its own
                    // case here.
                    throw new System.ArgumentException($"Validation key '{e.Key}' not found.");
            }
        }
    }
}
