/*
 * Shows system information in a popup whose content comes from the view model. The view model is
 * created with a reference to the window before InitializeComponent, so it is already set when the
 * XAML loads.
 */
using System.Management;
using System.Net.NetworkInformation;
using System.Security;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Markup;

namespace Galsavan
{
    /// <summary>
    /// Interaction logic for PopupSystemInformation.xaml
    /// </summary>
    public partial class PopupSystemInformation : PopupBase
    {
        public PopupSystemInformationViewModel ViewModel { get; private set; }


        public PopupSystemInformation()
        {
            ViewModel = new PopupSystemInformationViewModel(this);
            InitializeComponent();
        }
    }
}
