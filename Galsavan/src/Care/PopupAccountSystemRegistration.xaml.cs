using System.Collections;
using System.Windows;
using System.Windows.Controls;

using ZalvoVel;
using ZalvoVel.Extensions;

namespace Galsavan.Care
{
    /// <summary>
    /// Popup for registering a care account system.
    /// </summary>
    public partial class PopupAccountSystemRegistration : EditPopupBase
    {
        private readonly System.Action _onClosed;

        /// <summary>
        /// Gets view model of this popup.
        /// </summary>
        public PopupAccountSystemRegistrationViewModel ViewModel { get; private set; }

        /// <summary>
        /// Constructor.
        /// </summary>
        public PopupAccountSystemRegistration(System.Action onClosed = null)
        {
            _onClosed = onClosed;
            // Set before InitializeComponent since the XAML binds to ViewModel.ServerName,
            // HardwareId and RequestedUserCount by ElementName.
            this.ViewModel = new PopupAccountSystemRegistrationViewModel(this);
            this.InitializeComponent();

            // Unlike the redistribution popup, Closed is subscribed only when a callback is given.
            if (onClosed != null)
            {
                this.Closed += PopupAccountSystemRegistration_Closed;
            }
        }

        /// <summary>
        /// Event handler for Closed window event.
        /// </summary>
        private void PopupAccountSystemRegistration_Closed(object sender, System.EventArgs e)
        {
            _onClosed?.Invoke();
        }

        /// <summary>
        /// Event handler for Validate popup base event.
        /// </summary>
        protected override void OnValidate()
        {
        }

        /// <summary>
        /// Event handler for Save popup base event.
        /// </summary>
        protected override void OnSave()
        {
            // Saving this popup means running the view model's server registration.
            this.ViewModel.RegisterServerCommand_Execute();
        }

        /// <summary>
        /// When requested dump all form values to calculate checksum.
        /// </summary>
        protected override IEnumerable OnGetState()
        {
            // ServerName and HardwareId are shown read-only, yet they are part of the state along
            // with the requested count.
            yield return this.ViewModel.RequestedUserCount;
            yield return this.ViewModel.HardwareId;
            yield return this.ViewModel.ServerName;
        }

        /// <summary>
        /// Creates new instance.
        /// </summary>
        public static PopupAccountSystemRegistration Create(System.Action onClosed = null)
        {
            return new PopupAccountSystemRegistration(onClosed);
        }
    }
}
