/*
 * Popup that builds its view model from an import or export mode and an optional dosage entry,
 * then passes the select-all check box state into it.
 */
using System.Windows;
using System.Windows.Controls;
using ZalvoVel.UI;
using GalsavanData.DataService.Entities;
using GalsavanData.Data;
using GalsavanData.DataService;
using ValbeRia;

namespace Galsavan
{
    public partial class PopupDosageTemplateExportImport : EditPopupBase
    {

        public PopupDosageTemplateExportImportViewModel ViewModel { get; set; }
        public PopupDosageTemplateExportImport(DosageImportExportMode mode, GalsavanDosageBlockEntry dosage = null)
        {
            ViewModel = new PopupDosageTemplateExportImportViewModel(this,mode,dosage);
            InitializeComponent();
            // This must come after InitializeComponent, which creates the check box. Changing it
            // to true raises Checked, so every entry starts selected.
            checkAllCheckBox.IsChecked = true;
        }

        private void checkAllCheckBox_Checked(object sender, RoutedEventArgs e)
        {
            CheckBox ch = (CheckBox)sender;
            // Checked and Unchecked only fire for true or false, so this cast always has a value.
            ViewModel.CheckAllEntries = (bool)ch.IsChecked;
        }

        private void checkAllCheckBox_Unchecked(object sender, RoutedEventArgs e)
        {
            CheckBox ch = (CheckBox)sender;
            ViewModel.CheckAllEntries = (bool)ch.IsChecked;
        }
    }
}
