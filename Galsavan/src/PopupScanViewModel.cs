/*
 * Minimal view model for a scan popup that only keeps a reference to its view.
 */
using ObnoNix.Models;
using ZalvoVel.UI;
using ZalvoVel.UI.Controls;

namespace Galsavan
{
    public sealed class PopupScanViewModel : ViewModelBase
    {
        #region Properties

        public PopupScan View { get; private set; }

        #endregion

        #region Constructors

        public PopupScanViewModel(PopupScan view)
        {
            View = view;
        }

        #endregion
    }
}
