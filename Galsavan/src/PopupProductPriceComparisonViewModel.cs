using System;
using System.Linq;
using GalsavanData.DataService.Entities;
using ObnoNix.Models;
using ZalvoVel;
using ZalvoVel.Extensions;
using ZalvoVel.UI;

namespace Galsavan
{
    /// <summary>
    /// Price comparison of a product: for the chosen package size, the comparable packages of other
    /// products with their prices; a package opens its product.
    /// </summary>
    public sealed class PopupProductPriceComparisonViewModel : ViewModelBase
    {
        public PopupProductPriceComparison View { get; }

        /// <summary>
        /// The product search text the comparison was opened from; it is restored when a compared
        /// product is opened.
        /// </summary>
        public string SearchText { get; }

        public Command<GalsavanProductPackage> NavigateToProductCommand
        {
            get { return RegisterCommand(() => NavigateToProductCommand, () => new Command<GalsavanProductPackage>(NavigateToProductCommand_Execute)); }
        }

        private GalsavanProductPackageCollection _Packages;
        /// <summary>
        /// One package of the product per comparison group (package size).
        /// </summary>
        public GalsavanProductPackageCollection Packages
        {
            get { return _Packages; }
            set
            {
                Set(ref _Packages, value);
                // Choosing the first package starts its comparison load. A null or empty
                // collection leaves no selection, which clears ComparisonPackages.
                SelectedPackage = value?.FirstOrDefault();
            }
        }

        private GalsavanProductPackage _SelectedPackage;
        public GalsavanProductPackage SelectedPackage
        {
            get { return _SelectedPackage; }
            set
            {
                // The comparison is reloaded only when Set reports a real change, so assigning the
                // same package again costs no service call.
                if (Set(ref _SelectedPackage, value))
                {
                    LoadComparisonPackages();
                }
            }
        }

        private GalsavanProductPackageCollection _ComparisonPackages;
        public GalsavanProductPackageCollection ComparisonPackages
        {
            get { return _ComparisonPackages; }
            set { Set(ref _ComparisonPackages, value); }
        }

        public PopupProductPriceComparisonViewModel(PopupProductPriceComparison view, string searchText)
        {
            View = view;
            SearchText = searchText;
        }

        private void LoadComparisonPackages()
        {
            var package = SelectedPackage;
            if (package == null)
            {
                ComparisonPackages = null;
                return;
            }
            // Convert.ToInt32 turns a null IKNR into 0, not null, so without an insurance group
            // the service is asked with 0. First() throws if the group has an empty company list.
            int? iknr = System.Convert.ToInt32(Singletons.ViewModels.MainWindow.PatientModel.SelectedInsuranceCompanyGroup?.InsuranceCompanies?.First()?.Iknr);
            Async.Create(() => Singletons.Session.DataServiceClient.GetPriceComparisonPackages(package.Pzn, iknr))
                 .BusyIndicator(View)
                 .Run(packages =>
                 {
                     // The lookup runs in the background, so the selection may have changed before
                     // it returns. A late result for an older package is dropped so it cannot
                     // overwrite the comparison of the current one.
                     if (package == SelectedPackage)
                     {
                         ComparisonPackages = packages;
                     }
                 });
        }

        private void NavigateToProductCommand_Execute(GalsavanProductPackage parameter)
        {
            if (parameter == null)
                return;
            View.Close();
            // The search text is restored before the products option is selected, so the products
            // view opens on the search the comparison came from.
            Singletons.ViewModels.MainWindowContent.GetSearchOption(ContentSearchOptionKey.Products).SearchText = SearchText;
            Singletons.ViewModels.MainWindowContent.SetSelectedSearchOption(ContentSearchOptionKey.Products);
            Singletons.ViewModels.ContentProducts.ShowProductDetails(parameter.Pzn);
        }
    }
}
