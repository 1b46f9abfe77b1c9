/*
 * Code-behind for a palliative activation popup that checks an entered activation code during
 * validation. For the "Password" key, the code is prefixed with a fixed string and hashed with
 * PBKDF2. The result is compared to a stored hash, and a mismatch sets an error message. Any other
 * validation key throws.
 */
using System.Windows;
using GalsavanData.Dictionary;
using ZalvoVel.Cryptography;

namespace Galsavan
{
    /// <summary>
    /// Interaction logic for PopupPalliativeActivation.xaml
    /// </summary>
    public partial class PopupPalliativeActivation : PopupBase
    {
        public PopupPalliativeActivationViewModel ViewModel { get; private set; }


        public PopupPalliativeActivation()
        {
            ViewModel = new PopupPalliativeActivationViewModel(this);

            InitializeComponent();
        }

        private void PopupPalliativeActivation_Validate(object sender, ValidationEventArgs e)
        {
            switch (e.Key)
            {
                case "Password":

                    // The entered text is joined to a fixed prefix and hashed with PBKDF2 over
                    // 100000 iterations. Only the hash is compared, so the code itself is never
                    // held in plain text here.
                    if (Hashes.Compute("<activation-salt>" + this.txtPassword.Password, HashType.Pbkdf2, 100000) != "<activation-code-hash>")
                    {
                        // On a mismatch, the error message ("activation code invalid") is set and
                        // the method returns at once.
                        e.ErrorMessage = "Aktivierungscode ungültig.";
                        return;
                    }

                    break;

                default:
                    // An unknown key throws, so a misspelled or new key in the markup shows up at
                    // once instead of passing unchecked.
                    throw new System.ArgumentException("Validation key '" + e.Key + "' not found.");
            }
        }
    }
}
