using System.Windows;

using ZalvoVel;
using ZalvoVel.Extensions;

namespace Galsavan.Care
{
    /// <summary>
    /// Popup for managing Care user sessions. Allows administrators to list and terminate sessions.
    /// </summary>
    public partial class PopupCareSessionManagement : EditPopupBase
    {
        /// <summary>
        /// Gets view model of this popup.
        /// </summary>
        public PopupCareSessionManagementViewModel ViewModel { get; private set; }

        /// <summary>
        /// Constructor.
        /// </summary>
        public PopupCareSessionManagement()
        {
            // The view model is created before InitializeComponent so ElementName bindings in the
            // XAML can reach it.
            this.ViewModel = new PopupCareSessionManagementViewModel(this);
            this.InitializeComponent();
        }
    }
}
