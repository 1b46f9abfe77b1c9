/*
 * Popup for notes on product texts that creates its view model with itself, then loads its markup
 * and sets the window title.
 */
namespace Galsavan
{
    public partial class PopupDisclaimerProductInformation : PopupBase
    {
        public PopupDisclaimerProductInformationViewModel ViewModel { get; private set; }

        public PopupDisclaimerProductInformation()
        {
            ViewModel = new PopupDisclaimerProductInformationViewModel(this);

            InitializeComponent();
            this.Title = "data4doc - Hinweise zu den Präparatetexten";
        }
    }

}
