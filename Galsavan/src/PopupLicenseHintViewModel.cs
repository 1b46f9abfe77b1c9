/*
 * View model for a license hint popup: it holds the view it was created with and a DoNotShowAgain
 * flag stored through Set, and its open-license command swaps this popup for the activation
 * window.
 */
using System;
using ObnoNix.Models;
using GalsavanData;
using GalsavanData.DataService.Entities;
using GalsavanData.DataService.Enums;
using ValbeRia;
using ZalvoVel.UI;
using ValbeRia.Entities;

namespace Galsavan
{
    public sealed class PopupLicenseHintViewModel : ViewModelBase
    {

        public PopupLicenseHint View { get; private set; }

        public Command OpenLicenseCommand { get { return RegisterCommand<Command>(() => OpenLicenseCommand, () => { return new Command(OpenLicenseCommand_Execute); }); } }


        private Boolean _DoNotShowAgain;
        public Boolean DoNotShowAgain
        {
            get { return _DoNotShowAgain; }
            set { Set(ref _DoNotShowAgain, value, () => DoNotShowAgain); }
        }

 

        public PopupLicenseHintViewModel(PopupLicenseHint view)
        {
            View = view;
        }


        private void OpenLicenseCommand_Execute()
        {
            // The hint is closed before the new PopupActivation is created and shown, so only the
            // activation window remains open.
            View.Close();
            new PopupActivation().Show();
        }
    }
}
