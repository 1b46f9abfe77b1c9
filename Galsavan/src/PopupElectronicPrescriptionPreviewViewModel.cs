/*
 * View model for the electronic prescription preview popup; it keeps its view and an Html string
 * whose changes go through Set so bindings see them.
 */
using ObnoNix.Models;

namespace Galsavan
{
    public sealed class PopupElectronicPrescriptionPreviewViewModel : ViewModelBase
    {
        public PopupElectronicPrescriptionPreview View { get; private set; }

        private string _Html;

        public string Html
        {
            get { return _Html; }
            set { Set(ref _Html, value); }
        }

        public PopupElectronicPrescriptionPreviewViewModel(PopupElectronicPrescriptionPreview view)
        {
            View = view;
        }
    }
}
