using System;
using GalsavanData.Ti.Enums;

namespace Galsavan
{
    /// <summary>
    /// Interaction logic for PopupPinEntryRequired.xaml
    /// </summary>
    public partial class PopupPinEntryRequired : PopupBase
    {
        #region Constructor

        /// <summary>
        /// Gets the view model.
        /// </summary>
        public PopupPinEntryRequiredViewModel ViewModel { get; private set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="PopupPinEntryRequired" /> class.
        /// </summary>
        public PopupPinEntryRequired(TiCardType cardType, string cardHandle, bool isPinActivation)
        {
            // Set view model
            ViewModel = new PopupPinEntryRequiredViewModel(this, cardType, cardHandle, isPinActivation);

            // Init control
            InitializeComponent();
        }
        #endregion

        #region Events

        private void PopupPinEntryRequired_Opened(object sender, EventArgs e)
        {
            // Checking starts only once the popup is actually shown.
            ViewModel.StartCheck();
        }

        private void PopupPinEntryRequired_Closed(object sender, EventArgs e)
        {
            // Checking stops on close, so it does not keep running after the popup is gone.
            ViewModel.StopCheck();
        }
        #endregion
    }
}
