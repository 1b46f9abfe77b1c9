/*
 * Popup that compares prices across a product's packages. The constructor creates the view model
 * with the search text and a package collection reduced to one package per PriceComparisonGroup2,
 * then builds the view. A product link click sends the clicked package to the view model's
 * navigation command.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using GalsavanData.DataService.Entities;
using ZalvoVel.Extensions;
using ZalvoVel.UI;
using ZalvoVel.UI.Extensions;
using ValbeRia.Logging;

namespace Galsavan
{
    public partial class PopupProductPriceComparison : PopupBase
    {
        public PopupProductPriceComparisonViewModel ViewModel { get; private set; }


        public PopupProductPriceComparison(GalsavanProduct product, string searchText)
        {
            // The view model is created before InitializeComponent, so it is already set when the
            // XAML loads.
            ViewModel = new PopupProductPriceComparisonViewModel(this, searchText)
            {
                Packages = new GalsavanProductPackageCollection(product.Packages.DistinctBy(package => package.PriceComparisonGroup2))
            };

            InitializeComponent();
            // This must run after InitializeComponent, which creates the list. Sorting by pharmacy
            // sale price is applied only when the module flag equals false.
            if (Singletons.Session.Current.IsHzvModuleActive == false)
            {
                lstPriceComparisonPackages.SortColumn = nameof(GalsavanProductPackage.PricePharmacySale);
            }
        }


        private void lnkProduct_Click(object sender, RoutedEventArgs e)
        {
            ViewModel.NavigateToProductCommand.Execute(sender.Find<GalsavanProductPackage>());
        }
    }
}
