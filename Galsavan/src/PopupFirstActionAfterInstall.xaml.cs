using ZalvoVel.UI;
using ValbeRia;
using ZalvoVel;

namespace Galsavan
{
    /// <summary>
    /// Interaction logic for PopupFirstActionAfterInstall.xaml
    /// </summary>
    public partial class PopupFirstActionAfterInstall : EditPopupBase
    {
        #region Constructor

        /// <summary>
        /// Gets the view model.
        /// </summary>
        public PopupFirstActionAfterInstallViewModel ViewModel { get; private set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="PopupFirstActionAfterInstall" /> class.
        /// </summary>
        public PopupFirstActionAfterInstall()
        {
            // Set view model
            ViewModel = new PopupFirstActionAfterInstallViewModel(this);

            // Init control
            InitializeComponent();
        }

        /// <summary>
        /// Open popup to register at vidal.
        /// </summary>
        public void OpenRegisterCommand_Execute()
        {
            // This dialog closes before the next one opens, so only one of them is shown at a
            // time.
            Close();
            // Registration at the service uses its own dialog.
            new PopupRegisterVidal().Show();
        }

        /// <summary>
        /// Open popup to register.
        /// </summary>
        public void OpenLoginCommand_Execute()
        {
            Close();
            // The login choice opens the general registration dialog.
            new PopupRegister().Show();
        }

        /// <summary>
        /// Open popup to register at vidal and activate afterwards.
        /// </summary>
        public void OpenPopupRegisterVidalAndActivationCommand_Execute()
        {
            // This also closes first. The opened dialog handles both registration and activation.
            Close();
            new PopupRegisterVidalAndActivation().Show();
        }
        #endregion
    }
}
