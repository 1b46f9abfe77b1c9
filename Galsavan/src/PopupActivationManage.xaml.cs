/*
 * Code-behind for the activation management popup: creates its view model, handing it this popup,
 * and then loads the markup.
 */
using ZalvoVel;
using ZalvoVel.Extensions;

namespace Galsavan
{
    /// <summary>
    /// Interaktionslogik für PopupActivationManage.xaml
    /// </summary>
    public partial class PopupActivationManage : EditPopupBase
    {

        public PopupActivationManageViewModel ViewModel { get; private set; }

        public PopupActivationManage()
        {
            // The view model is created before InitializeComponent, so it already exists when the
            // markup is loaded.
            ViewModel = new PopupActivationManageViewModel(this);
            InitializeComponent();
        }
    }
}
