using System;
using System.Collections.Generic;
using System.Linq;
using ObnoNix.Models;
using ZalvoVel.UI;
using ZalvoVel.UI.Data;

namespace Galsavan
{
    /// <summary>
    /// One tab of the search bar: its content, its search text and whether its details show.
    /// </summary>
    public sealed class ContentSearchOption : ObservableObject
    {
        /// <summary>
        /// This is a factory, so the content view model is looked up on every access. ATC and ICD
        /// both resolve to ContentCatalog.
        /// </summary>
        private readonly Func<IContentViewModel> _ViewModel;
        private string _SearchText;
        private bool _DetailsVisible;
        private bool _IsVisible = true;

        public ContentSearchOption(ContentSearchOptionKey key, string title, Func<IContentViewModel> viewModel)
        {
            Key = key;
            Title = title;
            _ViewModel = viewModel;
        }

        public ContentSearchOptionKey Key { get; }

        public string Title { get; }

        /// <summary>
        /// Callers use ?. on this and treat a null result as a tab without content.
        /// </summary>
        public IContentViewModel ViewModel => _ViewModel();

        public string SearchText
        {
            get => _SearchText;
            set => Set(ref _SearchText, value);
        }

        public bool DetailsVisible
        {
            get => _DetailsVisible;
            set => Set(ref _DetailsVisible, value);
        }

        /// <summary>
        /// Where closing the details goes back to: a ContentSearchOptionKey or a CatalogType.
        /// </summary>
        public object AlternativeNavigateBack { get; set; }

        public bool IsVisible
        {
            get => _IsVisible;
            set => Set(ref _IsVisible, value);
        }
    }

    /// <summary>
    /// Holds the tabs of the search bar, the selected tab and the busy flag.
    /// </summary>
    public sealed class MainWindowContentViewModel : ViewModelBase
    {
        private ContentSearchOption _SelectedSearchOption;
        private bool _IsBusy;
        private IEnumerable<ContentSearchOption> _VisibleSearchOptions;

        public MainWindowContentViewModel()
        {
            SearchOptions = new[]
            {
                new ContentSearchOption(ContentSearchOptionKey.Products, "Produkte", () => Singletons.ViewModels.ContentProducts),
                new ContentSearchOption(ContentSearchOptionKey.HouseList, "Hausliste", () => Singletons.ViewModels.ContentHouseList),
                new ContentSearchOption(ContentSearchOptionKey.Atc, "ATC", () => Singletons.ViewModels.ContentCatalog),
                new ContentSearchOption(ContentSearchOptionKey.Icd, "ICD-10", () => Singletons.ViewModels.ContentCatalog),
                new ContentSearchOption(ContentSearchOptionKey.Molecules, "Wirkstoffe", () => Singletons.ViewModels.ContentMolecules),
                new ContentSearchOption(ContentSearchOptionKey.Hmv, "Hilfsmittel", () => Singletons.ViewModels.ContentHmv),
                new ContentSearchOption(ContentSearchOptionKey.Iww, "IWW", () => Singletons.ViewModels.ContentIww),
                new ContentSearchOption(ContentSearchOptionKey.RedHandLetters, "Rote-Hand-Briefe", () => Singletons.ViewModels.ContentRedHandLetters),
                new ContentSearchOption(ContentSearchOptionKey.Digas, "DiGA", () => Singletons.ViewModels.ContentDigas),
            };
            // This must run before the selection is set. _SelectedSearchOption is still null here,
            // so it does not try to switch tabs, but it does fill VisibleSearchOptions for
            // First().
            RefreshSearchOptions();
            // The house list opens first if the settings ask for it and it is shown.
            ContentSearchOption houseList = GetSearchOption(ContentSearchOptionKey.HouseList);
            // The field is set directly, so construction applies no search text and raises no
            // change. First() needs a visible tab; in DiGA mode the DiGA tab always stays visible.
            _SelectedSearchOption = houseList.IsVisible && ZalvoVel.CSharp.Try(() => Config.App.StartupHouseList) ? houseList : VisibleSearchOptions.First();
        }

        public IReadOnlyList<ContentSearchOption> SearchOptions { get; }

        public IEnumerable<ContentSearchOption> VisibleSearchOptions
        {
            get => _VisibleSearchOptions;
            private set => Set(ref _VisibleSearchOptions, value);
        }

        public ContentSearchOption SelectedSearchOption
        {
            get => _SelectedSearchOption;
            set
            {
                // Null is ignored, for example when a list binding clears its selection. The
                // current tab is skipped too, because SetSelectedSearchOption would close its
                // details.
                if (value != null && value != _SelectedSearchOption)
                {
                    SetSelectedSearchOption(value.Key);
                }
            }
        }

        /// <summary>
        /// True while a content loads; the contents refuse a new search meanwhile.
        /// </summary>
        public bool IsBusy
        {
            get => _IsBusy;
            set => Set(ref _IsBusy, value);
        }

        /// <summary>
        /// Searches the selected tab with its text (the parameter is not used).
        /// </summary>
        public Command<int> SearchCommand => RegisterCommand(() => SearchCommand, () => new Command<int>(_ => ApplySearchText(SelectedSearchOption)));

        public ContentSearchOption GetSearchOption(ContentSearchOptionKey key)
        {
            // This throws for a key that has no tab in SearchOptions.
            return SearchOptions.First(option => option.Key == key);
        }

        public void SetSelectedSearchOption(ContentSearchOptionKey key)
        {
            ContentSearchOption option = GetSearchOption(key);
            // Choosing the current tab again only closes its details and runs no new search.
            if (option == _SelectedSearchOption)
            {
                option.DetailsVisible = false;
                return;
            }
            // The property name is passed explicitly because the field backs SelectedSearchOption.
            Set(ref _SelectedSearchOption, option, nameof(SelectedSearchOption));
            if (key == ContentSearchOptionKey.HouseList)
            {
                // The house list refreshes its packages on every switch to it.
                Singletons.ViewModels.ContentHouseList.UpdatePackages();
            }
            // Switching applies the tab's stored text, which also closes its details.
            ApplySearchText(option);
        }

        /// <summary>
        /// Searches for the text in products, e.g. a product name clicked in the details.
        /// </summary>
        public void Search(string text)
        {
            ContentSearchOption products = GetSearchOption(ContentSearchOptionKey.Products);
            products.SearchText = text;
            SetSelectedSearchOption(ContentSearchOptionKey.Products);
            ApplySearchText(products);
        }

        /// <summary>
        /// Shows the tabs that fit the session: in DiGA mode (no active licence) only the DiGA tab.
        /// </summary>
        public void RefreshSearchOptions()
        {
            // A missing user, UI config or licence counts as not active, so DiGA mode applies.
            bool isDigaMode = Config.App.IsDigaMode && Singletons.Session.Current.User?.UiConfig?.License?.IsActive != true;
            foreach (ContentSearchOption option in SearchOptions)
            {
                option.IsVisible = !isDigaMode || option.Key == ContentSearchOptionKey.Digas;
            }
            VisibleSearchOptions = SearchOptions.Where(option => option.IsVisible).ToArray();
            // The null check is needed because the constructor calls this before a tab is
            // selected.
            if (_SelectedSearchOption != null && !_SelectedSearchOption.IsVisible)
            {
                SetSelectedSearchOption(VisibleSearchOptions.First().Key);
            }
        }

        /// <summary>
        /// A search shows the tab's list, so its details close.
        /// </summary>
        private void ApplySearchText(ContentSearchOption option)
        {
            option.DetailsVisible = false;
            if (option.Key == ContentSearchOptionKey.Atc || option.Key == ContentSearchOptionKey.Icd)
            {
                // The catalog type is switched before the text is set, so the search runs in the
                // right catalog.
                Singletons.ViewModels.ContentCatalog.CatalogType = option.Key == ContentSearchOptionKey.Atc ? CatalogType.Atc : CatalogType.Icd;
            }
            option.ViewModel?.SetSearchText(option.SearchText);
        }
    }
}
