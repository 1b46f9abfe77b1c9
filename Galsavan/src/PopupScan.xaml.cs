/*
 * Code-behind for the scan popup: it builds its view model with a reference to itself before
 * loading the markup.
 */
using System.Windows;
using System.Xml.Serialization;

namespace Galsavan
{
    /// <summary>
    /// Interaction logic for PopupScan.xaml
    /// </summary>
    public partial class PopupScan : PopupBase
    {
        public PopupScanViewModel ViewModel { get; private set; }

        public PopupScan()
        {
            ViewModel = new PopupScanViewModel(this);
            InitializeComponent();
        }
    }
}
