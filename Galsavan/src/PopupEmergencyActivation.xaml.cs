using ZalvoVel;
using ZalvoVel.Cryptography;

namespace Galsavan
{
    /// <summary>
    /// Interaction logic for PopupEmergencyActivation.xaml
    /// </summary>
    public partial class PopupEmergencyActivation : PopupBase
    {
        #region Constructor

        /// <summary>
        /// Gets the view model.
        /// </summary>
        public PopupEmergencyActivationViewModel ViewModel { get; private set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="PopupEmergencyActivation" /> class.
        /// </summary>
        public PopupEmergencyActivation()
        {
            // Set view model
            ViewModel = new PopupEmergencyActivationViewModel(this);

            // The view model is created before InitializeComponent so bindings find it.
            InitializeComponent();
        }

        #endregion

        #region Events

        private void PopupEmergencyActivation_Validate(object sender, ValidationEventArgs e)
        {
           // Password is the only key handled here. Any other key throws so unmapped fields are
           // noticed.
           if (e.Key == "Password") {
                // The code is never compared directly. It is prefixed, hashed with many
                // iterations, and the result is compared with a fixed digest. Any mismatch sets
                // the error.
                if (Hashes.Compute("9ZE9UKnlki" + txtPassword.Password, HashType.Pbkdf2HmacSha2512, 100000) != "65f09e4a3b78206861c5e835755e0e36a18a0eb7cddf231fc952f5c0f87b7977")
                   e.ErrorMessage = "Aktivierungscode ungültig.";
            }
            else
                throw new System.ArgumentException("Validation key '" + e.Key + "' not found.");
        }
        #endregion
    }
}
