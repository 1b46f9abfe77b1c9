/*
 * Imprint popup that creates its view model, handing it this window, before loading its markup.
 */
namespace Galsavan
{
    public partial class PopupImprint : PopupBase
    {
        public PopupImprintViewModel ViewModel { get; private set; }

        public PopupImprint()
        {
            ViewModel = new PopupImprintViewModel(this);

            InitializeComponent();
        }
    }

}
