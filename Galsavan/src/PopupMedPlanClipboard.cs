/*
 * Code-behind for a medication-plan clipboard popup that ties the view model's clipboard checking
 * to the popup's lifetime. Checking starts when the popup opens and stops when it closes, so it
 * only runs while the popup is visible.
 */
using System.Dynamic;
using System.Windows;
using GalsavanData.Dictionary;
using ObnoNix;
using GalsavanData.Configuration;
using GalsavanData.DataService.Entities;
using System.Windows.Controls;
using ZalvoVel.UI;

namespace Galsavan
{
    /// <summary>
    /// Interaction logic for PopupMedPlanClipboard.xaml
    /// </summary>
    public partial class PopupMedPlanClipboard : PopupBase
    {
        public PopupMedPlanClipboardViewModel ViewModel { get; private set; }


        public PopupMedPlanClipboard()
        {
            ViewModel = new PopupMedPlanClipboardViewModel(this);

            InitializeComponent();
        }

        private void PopupMedPlanClipboard_Opened(object sender, System.EventArgs e)
        {
            // Started on Opened rather than in the constructor, so checking begins only once the
            // popup is actually shown.
            ViewModel.StartClipboardCheck();
        }

        private void PopupMedPlanClipboard_Closed(object sender, System.EventArgs e)
        {
            // Pairs with StartClipboardCheck; without it, checking would keep running after the
            // popup is gone.
            ViewModel.StopClipboardCheck();
        }
    }
}
