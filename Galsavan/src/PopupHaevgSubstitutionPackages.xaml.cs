/*
 * Shows a popup over a set of substitution packages and the original product package, both handed
 * to its view model together with the popup itself; saving calls RaiseSaved and then closes the
 * popup.
 */
using Galsavan.ViewModels.Popups;
using GalsavanData.DataService.Entities;

namespace Galsavan
{
    public partial class PopupHaevgSubstitutionPackages
    {
        public Galsavan.ViewModels.Popups.PopupHaevgSubstitutionPackagesViewModel ViewModel { get; set; }
        public PopupHaevgSubstitutionPackages(GalsavanHaevgSubstitutionPackageCollection haevgSubstitutionPackages, GalsavanProductPackage originalPackage)
        {
            ViewModel = new PopupHaevgSubstitutionPackagesViewModel(this, haevgSubstitutionPackages, originalPackage);
            InitializeComponent();
        }

        protected override void OnSave()
        {
            RaiseSaved();
            Close();
        }
    }
}
