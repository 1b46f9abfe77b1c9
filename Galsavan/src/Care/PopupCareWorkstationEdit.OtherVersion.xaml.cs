using System.Windows;
using Galsavan.Care.ViewModel;
using GalsavanData.UserManagement.Entities;
using ZalvoVel;

namespace Galsavan.Care
{
    /// <summary>
    /// Popup for editing a Care workstation.
    /// </summary>
    public partial class PopupCareWorkstationEdit : EditPopupBase
    {
        /// <summary>
        /// Gets view model of this popup.
        /// </summary>
        public PopupCareWorkstationEditViewModel ViewModel { get; private set; }

        /// <summary>
        /// Gets dialog result of this popup.
        /// </summary>
        public bool? DialogResult { get; set; }

        /// <summary>
        /// Creates new instance.
        /// </summary>
        public PopupCareWorkstationEdit(GalsavanWorkstation workstation = null)
        {
            // Without an argument the view model receives a null workstation; it is created before
            // the XAML is initialised.
            this.ViewModel = new PopupCareWorkstationEditViewModel(this, workstation);
            this.InitializeComponent();
        }
    }
}
