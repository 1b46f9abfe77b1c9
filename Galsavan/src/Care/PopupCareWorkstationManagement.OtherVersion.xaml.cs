using System.Windows;

using Galsavan.Care.ViewModel;
using ZalvoVel;
using ZalvoVel.Extensions;

namespace Galsavan.Care
{
    /// <summary>
    /// Popup for managing Care workstations.
    /// </summary>
    public partial class PopupCareWorkstationManagement : EditPopupBase
    {
        /// <summary>
        /// Gets view model of this popup.
        /// </summary>
        public PopupCareWorkstationManagementViewModel ViewModel { get; private set; }

        /// <summary>
        /// Creates new instance.
        /// </summary>
        public PopupCareWorkstationManagement()
        {
            // Created before InitializeComponent so bindings in the XAML find the view model.
            this.ViewModel = new PopupCareWorkstationManagementViewModel(this);
            this.InitializeComponent();
        }
    }
}
