using System.Collections;
using System.Windows;
using System.Windows.Controls;

using GalsavanData.Care.Entities;
using ZalvoVel;
using ZalvoVel.Extensions;

namespace Galsavan.Care
{
    /// <summary>
    /// Popup for creating or editing a CareAccountSystem.
    /// </summary>
    public partial class PopupAccountSystem : EditPopupBase
    {
        /// <summary>
        /// Gets view model of this popup.
        /// </summary>
        public PopupAccountSystemViewModel ViewModel { get; private set; }

        /// <summary>
        /// Private constructor.
        /// </summary>
        private PopupAccountSystem(string facilityId, CareAccountSystem system = null)
        {
            // The view model is set before InitializeComponent because the XAML binds through
            // ElementName to ViewModel.System, and this property raises no change notification.
            this.ViewModel = new PopupAccountSystemViewModel(this, facilityId, system);
            this.InitializeComponent();
        }

        /// <summary>
        /// Event handler for Validate popup base event.
        /// </summary>
        private void PopupAccountSystem_Validate(object sender, ValidationEventArgs e)
        {
            // Keys not listed here leave ErrorMessage unset, so any other field passes.
            switch (e.Key)
            {
                case "Name":
                    if (!DataValidation.Mandatory(this.ViewModel.System.Name))
                    {
                        e.ErrorMessage = "Der Name des Systems ist ein Pflichtfeld.";
                    }
                    break;
                case "SystemId":
                    if (!DataValidation.Mandatory(this.ViewModel.System.SystemId))
                    {
                        e.ErrorMessage = "Die System-ID ist ein Pflichtfeld.";
                    }
                    break;
                case "UserCount":
                    // Zero and negative counts are rejected, matching the Minimum of 1 on the
                    // numeric field.
                    if (this.ViewModel.System.UserCount < 1)
                    {
                        e.ErrorMessage = "Die Benutzeranzahl muss mindestens 1 sein.";
                    }
                    break;
            }
        }

        /// <summary>
        /// Event handler for Validate popup base event.
        /// </summary>
        protected override void OnValidate()
        {
            // Only moves focus to the first empty required text box, Name before SystemId; the
            // user count is not checked here.
            if (string.IsNullOrEmpty(this.txtName.Text))
            {
                this.txtName.Focus();
                return;
            }

            if (string.IsNullOrEmpty(this.txtSystemId.Text))
            {
                this.txtSystemId.Focus();
                return;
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
            // Every editable field must be yielded here, or changes to it are not reflected in the
            // checksum.
            yield return this.ViewModel.System.Name;
            yield return this.ViewModel.System.SystemId;
            yield return this.ViewModel.System.UserCount;
        }

        /// <summary>
        /// Creates new instance.
        /// </summary>
        public static PopupAccountSystem Create(string facilityId)
        {
            return new PopupAccountSystem(facilityId);
        }

        /// <summary>
        /// Creates new instance.
        /// </summary>
        public static PopupAccountSystem Edit(string facilityId, CareAccountSystem system)
        {
            return new PopupAccountSystem(facilityId, system);
        }
    }
}
