/*
 * Backing model for the imprint popup; it only keeps the view given to its constructor.
 */
using ObnoNix.Models;
using ZalvoVel.UI;

namespace Galsavan;

public sealed class PopupImprintViewModel : ViewModelBase
{
    public PopupImprint View { get; private set; }

    public PopupImprintViewModel(PopupImprint view)
    {
        View = view;
    }
}
