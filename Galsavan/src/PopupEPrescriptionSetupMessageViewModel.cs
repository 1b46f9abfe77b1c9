/*
 * Keeps the popup view passed at construction and adds no further state or commands.
 */
namespace Galsavan;

public sealed class PopupEPrescriptionSetupMessageViewModel : ObnoNix.Models.ViewModelBase
{
    public PopupEPrescriptionSetupMessage View { get; private set; }

    public PopupEPrescriptionSetupMessageViewModel(PopupEPrescriptionSetupMessage view)
    {
        View = view;
    }
}
