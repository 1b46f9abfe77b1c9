using System.Collections;
using System.Windows;
using System.Windows.Controls;

using ZalvoVel;
using ZalvoVel.Extensions;

namespace Galsavan.Care
{
    /// <summary>
    /// Popup for displaying and confirming care account system redistribution requests.
    /// </summary>
    public partial class PopupAccountSystemRedistribution : EditPopupBase
    {
        private readonly System.Action _onClosed;

        /// <summary>
        /// Gets view model of this popup.
        /// </summary>
        public PopupAccountSystemRedistributionViewModel ViewModel { get; private set; }

        /// <summary>
        /// Constructor.
        /// </summary>
        public PopupAccountSystemRedistribution(System.Action onClosed = null)
        {
            _onClosed = onClosed;
            // The Closed handler is always attached; the null check inside it covers the case
            // where no callback was given.
            this.Closed += PopupAccountSystemRedistribution_Closed;
            // Created before InitializeComponent so the list's ElementName binding to
            // ViewModel.AccountSystems can find it.
            this.ViewModel = new PopupAccountSystemRedistributionViewModel(this);
            this.InitializeComponent();
        }

        /// <summary>
        /// Event handler for Closed window event.
        /// </summary>
        private void PopupAccountSystemRedistribution_Closed(object sender, System.EventArgs e)
        {
            _onClosed?.Invoke();
        }

        /// <summary>
        /// Event handler for Validate popup base event.
        /// </summary>
        private void PopupAccountSystemRedistribution_Validate(object sender, ValidationEventArgs e)
        {
            switch (e.Key)
            {
                case "Systems":
                    // The rule and its message live in the view model; this handler only passes
                    // them on for the Systems key.
                    if (this.ViewModel.HasValidationError)
                    {
                        e.ErrorMessage = this.ViewModel.ValidationMessage;
                    }
                    break;
            }
        }

        /// <summary>
        /// Event handler for Validate popup base event.
        /// </summary>
        protected override void OnValidate()
        {
            if (this.ViewModel.HasValidationError)
            {
                this.lstAccountSystems.Focus();
            }
        }

        /// <summary>
        /// Event handler for Save popup base event.
        /// </summary>
        protected override void OnSave()
        {
            this.ViewModel.SaveCommand_Execute();
        }

        /// <summary>
        /// When requested dump all form values to calculate checksum.
        /// </summary>
        protected override IEnumerable OnGetState()
        {
            // Nothing is yielded before the systems are loaded. Each system adds one entry of name
            // and count, e.g. "Main:5"; its other properties do not affect the checksum.
            if (this.ViewModel.AccountSystems != null)
            {
                foreach (var system in this.ViewModel.AccountSystems)
                {
                    yield return $"{system.Name}:{system.UserCount}";
                }
            }
        }

        /// <summary>
        /// Creates new instance.
        /// </summary>
        public static PopupAccountSystemRedistribution Create(System.Action onClosed = null)
        {
            return new PopupAccountSystemRedistribution(onClosed);
        }
    }
}
