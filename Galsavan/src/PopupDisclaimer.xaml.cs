/*
 * Disclaimer popup that creates its view model, passing itself, before loading its markup and
 * setting the window title.
 */
namespace Galsavan
{
    public partial class PopupDisclaimer : PopupBase
    {
        public PopupDisclaimerViewModel ViewModel { get; private set; }

        public PopupDisclaimer()
        {
            ViewModel = new PopupDisclaimerViewModel(this);

            InitializeComponent();
            this.Title = "data4doc - Haftungsausschluss";
        }
    }

}
