/*
 * Code-behind for a popup window that builds its view model around itself, then loads its XAML
 * layout.
 */
using System.Windows;
using System.Windows.Controls;

namespace Galsavan
{
    /// <summary>
    /// PopupEPrescriptionSetupMessage.xaml の相互作用ロジック
    /// </summary>
    public partial class PopupEPrescriptionSetupMessage : PopupBase
    {
        public PopupEPrescriptionSetupMessageViewModel ViewModel { get; private set; }

        public PopupEPrescriptionSetupMessage()
        {
            // Assigned before InitializeComponent, so ViewModel is already set while the XAML
            // content loads.
            ViewModel = new PopupEPrescriptionSetupMessageViewModel(this);
            InitializeComponent();
        }
    }
}
