/*
 * Backing model for the disclaimer popup. Its link command opens the product-information popup for
 * the key "DisclaimerProductInformation" and throws ArgumentException for any other parameter,
 * including null.
 */
using System;
using ObnoNix.Models;
using ZalvoVel.UI;

namespace Galsavan;

public sealed class PopupDisclaimerViewModel : ViewModelBase
{
    public PopupDisclaimer View { get; private set; }

    public Command<String> LinkCommand
    {
        get { return RegisterCommand(() => LinkCommand, () => { return new Command<String>(LinkCommand_Execute); }); }
    }

    public PopupDisclaimerViewModel(PopupDisclaimer view)
    {
        View = view;
    }

    #region Methods

    private void LinkCommand_Execute(String parameter)
    {
        if (parameter == "DisclaimerProductInformation")
        {
            new PopupDisclaimerProductInformation().Show();
        }
        else
        {
            throw new ArgumentException("'" + parameter + "' is not a valid parameter.");
        }
    }

    #endregion
}
