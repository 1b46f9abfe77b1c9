using System;
using System.Collections.Generic;
using System.Linq;
using GalsavanData.DataService.Entities;
using ObnoNix.Models;
using ZalvoVel;
using ZalvoVel.Extensions;

namespace Galsavan
{
    /// <summary>
    /// Product search: free text, optionally narrowed by an ATC or ICD code chosen in a catalogue
    /// (shown as a search tag). A result opens the product details.
    /// </summary>
    public sealed class ContentProductsViewModel : ViewModelBase, IContentViewModel
    {
        #region Properties

        public ContentProducts View => Singletons.Views.ContentProducts;

        IContentView IContentViewModel.View => View;

        private string _SearchText;
        public string SearchText
        {
            get { return _SearchText; }
            set { Set(ref _SearchText, value); }
        }

        private CatalogType? _CatalogFilterType;
        public CatalogType? CatalogFilterType
        {
            get { return _CatalogFilterType; }
            set { Set(ref _CatalogFilterType, value); }
        }

        private GalsavanCatalogEntry _CatalogFilter;
        public GalsavanCatalogEntry CatalogFilter
        {
            get { return _CatalogFilter; }
            set { Set(ref _CatalogFilter, value); }
        }

        private GalsavanProductCollection _Products;
        public GalsavanProductCollection Products
        {
            get { return _Products; }
            set { Set(ref _Products, value); }
        }

        private int _ItemCount;
        public int ItemCount
        {
            get { return _ItemCount; }
            set { Set(ref _ItemCount, value); }
        }

        #endregion

        #region IContentViewModel

        public bool SetSearchText(string searchText)
        {
            // While another search runs the text is refused and SearchText keeps its old value.
            if (Singletons.ViewModels.MainWindowContent.IsBusy)
                return false;

            searchText = searchText?.Trim();
            // Switching back to the tab repeats its text; the results already shown are kept.
            if (searchText == SearchText && Products != null)
                return true;
            // Each term must be at least three characters long unless a catalogue filter narrows
            // the search.
            if (!DataValidation.SearchProducts(searchText, CatalogFilter != null))
            {
                Dialog.Warning("Produktsuche", "Bitte geben Sie mindestens 3 Zeichen ein.");
                return false;
            }
            // SearchText is set before Search, which reads it instead of taking a parameter.
            SearchText = searchText;
            Search();
            return true;
        }

        public IEnumerable<SearchTag> GetSearchTags()
        {
            if (CatalogFilter != null)
            {
                // The entry itself is the tag's value; RemoveSearchTag recognises the tag by
                // comparing it with CatalogFilter.
                yield return new SearchTag(CatalogFilterType == CatalogType.Icd ? SearchTagContext.Icd : SearchTagContext.Atc, CatalogFilter.Code + " " + CatalogFilter.Name, CatalogFilter);
            }
        }

        public void RemoveSearchTag(SearchTag tag)
        {
            if (tag?.Value == CatalogFilter)
            {
                // The type is cleared with the entry; Search uses the type to decide whether the
                // code goes out as ATC or ICD.
                CatalogFilter = null;
                CatalogFilterType = null;
                Search();
            }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Called from the ATC/ICD catalogue and from the product details: the search then lists the
        /// products of that code.
        /// </summary>
        public void SetCatalogFilter(CatalogType catalogType, GalsavanCatalogEntry entry)
        {
            // The old text is dropped so that only the code selects the products.
            SearchText = null;
            CatalogFilterType = catalogType;
            CatalogFilter = entry;
            Search();
        }

        private void Search()
        {
            string text = SearchText;
            // At most one of the two codes is set, depending on CatalogFilterType.
            string atcCode = CatalogFilterType == CatalogType.Atc ? CatalogFilter?.Code : null;
            string icdCode = CatalogFilterType == CatalogType.Icd ? CatalogFilter?.Code : null;
            // Nothing to search for: the list is emptied without asking the service.
            if (text.IsNullOrEmpty() && atcCode == null && icdCode == null)
            {
                Products = null;
                ItemCount = 0;
                return;
            }

            // Convert.ToInt32 gives 0 for a null IKNR, so iknr always has a value here. It comes
            // from the first insurance company of the selected group.
            int? iknr = System.Convert.ToInt32(Singletons.ViewModels.MainWindow.PatientModel.SelectedInsuranceCompanyGroup?.InsuranceCompanies?.First()?.Iknr);
            Async.Create(() =>
            {
                try
                {
                    Singletons.ViewModels.MainWindowContent.IsBusy = true;
                    var products = Singletons.Session.DataServiceClient.SearchProducts(text, atcCode, icdCode, iknr, Config.ViewState.CurrentUiConfig.SearchShowSamplePackages);
                    // The thin products are fetched on the worker too, so the list shows their
                    // flags as soon as it appears.
                    AssociateThinProducts(products, iknr);
                    return products;
                }
                finally
                {
                    Singletons.ViewModels.MainWindowContent.IsBusy = false;
                }
            })
            .BusyIndicator(View)
            .Run(products =>
            {
                Products = products;
                // A null result from the service shows as an empty list with count 0.
                ItemCount = products?.Count ?? 0;
                Singletons.ViewModels.MainWindow.AdModel?.UpdateProductSearchBanner(products);
                View?.ScrollToTop();
            });
        }

        /// <summary>
        /// The thin products carry the house-list and HZV flags of the user's business unit.
        /// </summary>
        private static void AssociateThinProducts(GalsavanProductCollection products, int? iknr)
        {
            // Without products the thin products are not requested.
            if (products == null || products.None())
                return;
            var user = Singletons.Session.Current.User;
            // The LANR is the user's selected one, else Lanr1.
            var thinProducts = Singletons.Session.DataServiceClient.GetThinProductsById(products.Select(product => product.Id).ToArray(), iknr, user?.SelectedBusinessUnit?.Bsnr, user?.SelectedLanr ?? user?.Lanr1, Config.ViewState.CurrentUiConfig.SearchShowSamplePackages);
            foreach (var product in products)
            {
                // A product the service returned no thin product for gets an empty one with its
                // own Id, so every product ends up with an associated thin product.
                product.AssociateProductThin(thinProducts?.FirstOrDefault(thin => thin.Id == product.Id) ?? new GalsavanProductThin { Id = product.Id, Packages = new GalsavanProductPackageThinCollection() });
            }
        }

        public void ShowProductDetails(GalsavanProductThin productThin)
        {
            // The PZN of the thin product's first package is used, else the one of the first
            // package of the listed product with the same Id. Without either, nothing opens.
            string pzn = productThin?.Packages?.FirstOrDefault()?.Pzn ?? Products?.FirstOrDefault(product => product.Id == productThin?.Id)?.Packages?.FirstOrDefault()?.Pzn;
            if (pzn != null)
            {
                ShowProductDetails(pzn);
            }
        }

        /// <summary>
        /// Loads the product of the PZN with its thin product, ARV and AMR and opens the details.
        /// alternativeNavigateBack is the search option or catalogue the details' close returns to.
        /// </summary>
        public void ShowProductDetails(string pzn, object alternativeNavigateBack = null)
        {
            int? iknr = System.Convert.ToInt32(Singletons.ViewModels.MainWindow.PatientModel.SelectedInsuranceCompanyGroup?.InsuranceCompanies?.First()?.Iknr);
            var user = Singletons.Session.Current.User;
            Async.Create(() =>
            {
                // Only the first product found for the PZN is used.
                var product = Singletons.Session.DataServiceClient.GetProductsByPzn(new[] { pzn }, iknr).FirstOrDefault();
                // null makes the UI side show the "no product" warning instead of opening the
                // details.
                if (product == null)
                    return null;
                AssociateThinProducts(new GalsavanProductCollection(new[] { product }), iknr);
                var arv = Singletons.Session.DataServiceClient.GetArv(product.Id, user?.SelectedBusinessUnit?.Bsnr, user?.SelectedLanr ?? user?.Lanr1);
                return Tuple.Create(product, arv);
            })
            .BusyIndicator(View)
            .Run(result =>
            {
                if (result == null)
                {
                    Dialog.Warning("Produktsuche", "Zu der PZN " + pzn + " wurde kein Produkt gefunden.");
                    return;
                }
                var details = Singletons.ViewModels.ContentProductDetails;
                details.Product = result.Item1;
                // AssociatedProductThin was set by AssociateThinProducts on the worker.
                details.ProductThin = result.Item1.AssociatedProductThin;
                details.Arv = result.Item2;
                details.Amr = result.Item1.Amr;
                details.Companies = result.Item1.Companies;
                // The price comparison lists the packages of a package's comparison group.
                details.HasPriceComparison = result.Item1.Packages?.Any(package => !package.PriceComparisonGroup2.IsNullOrWhiteSpace()) == true;
                details.UpdateVigie();
                Singletons.ViewModels.MainWindow.AdModel?.UpdateProductBanner(result.Item1);

                // Set on every call, so a null clears the target of an earlier call.
                Singletons.ViewModels.MainWindowContent.SelectedSearchOption.AlternativeNavigateBack = alternativeNavigateBack;
                Singletons.ViewModels.MainWindowContent.SelectedSearchOption.DetailsVisible = true;
            });
        }

        public void FocusResultList()
        {
            View?.FocusResultList();
        }

        #endregion
    }
}
