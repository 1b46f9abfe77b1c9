/*
 * Backing model for the product-information disclaimer popup; it only keeps the view passed to its
 * constructor.
 */
using ObnoNix.Models;
using ZalvoVel.UI;

namespace Galsavan;

public sealed class PopupDisclaimerProductInformationViewModel : ViewModelBase
{
    public PopupDisclaimerProductInformation View { get; private set; }

    public PopupDisclaimerProductInformationViewModel(PopupDisclaimerProductInformation view)
    {
        View = view;
    }
}
