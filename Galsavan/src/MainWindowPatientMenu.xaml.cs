/*
 * Code-behind for a patient menu bar with three layered menus. The constructor registers it as the
 * shared instance. Each menu's drop-down arrow is placed under the centre of that menu. Opening
 * the insurance menu scrolls its group list to the current selection, and choosing a group clears
 * the group search box.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using ObnoNix.Controls;
using ZalvoVel.Extensions;
using ValbeRia.Logging;

namespace Galsavan
{
    public partial class MainWindowPatientMenu : SubControlBase
    {
        public MainWindowViewModel ViewModel { get { return Singletons.ViewModels.MainWindow; } }

        public MainWindowPatientMenu()
        {
            Log.Method(LogEntrySource.UI, () =>
            {
                try
                {
                    InitializeComponent();
                }
                finally
                {
                    Singletons.Views.MainWindowPatientMenu = this;
                }
            });
        }


        private void LayeredMenu_CoerceArrowOffset(object sender, ZalvoVel.Data.ObjectEventArgs<double> e)
        {
            var menus = new[] { mnuPatient, mnuInsuranceCompany, mnuPrimarySystem };
            var index = menus.IndexOf((LayeredMenu)sender);
            // The offset is the sum of the widths of the menus before the sender in the array,
            // plus half the sender's width, minus 4. For example, with widths 100, 80 and 60, the
            // middle menu gets 100 + 40 − 4 = 136.
            e.Value = menus.Take(index).Sum(menu => menu.ActualWidth) + (menus[index].ActualWidth / 2) - 4;
        }


        private void mnuInsuranceCompany_DropDownOpened(object sender, System.EventArgs e)
        {
            ScrollSelectedInsuranceCompanyGroupIntoView();
        }

        private void lstInsuranceCompanyGroups_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Clearing the search text after a choice stops a stale filter from showing the next
            // time the list opens.
            txtSearchInsuranceCompanyGroups.Text = null;
        }


        public void ScrollSelectedInsuranceCompanyGroupIntoView()
        {
            // With no selected group, the value 0 is passed to ScrollIntoView instead of a list
            // item.
            if (ViewModel.PatientModel.SelectedInsuranceCompanyGroup == null)
            {
                lstInsuranceCompanyGroups.ScrollIntoView(0);
            }
            else
            {
                lstInsuranceCompanyGroups.ScrollIntoView(ViewModel.PatientModel.SelectedInsuranceCompanyGroup);
            }
        }
    }
}
