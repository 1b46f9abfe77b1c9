/*
 * Backs a tree view of a hierarchical catalog, either ATC or ICD as chosen by CatalogType, and
 * filters that tree by free search text. The constructor loads the tree once, and GetCatalog marks
 * entries checked by depth, pruning deep ICD entries, before handing them out. SetSearchText sorts
 * search words into code words and name words, builds a filtered copy of the tree on a background
 * task while the main content is flagged busy, and then publishes the copy and its match count.
 * The two commands pass a selected entry on to the products view or load its packages into the
 * catalog details view model.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using GalsavanData.DataService;
using GalsavanData.DataService.Entities;
using ZalvoVel;
using ZalvoVel.Extensions;
using ZalvoVel.UI;
using ObnoNix.Models;
using ValbeRia.Logging;

namespace Galsavan
{
    public sealed class ContentCatalogViewModel : ViewModelBase, IContentViewModel
    {
        /// <summary>
        /// Catalog type in effect at the last accepted SetSearchText call; comparing it with
        /// CatalogType makes the same text rerun when only the catalog type was switched.
        /// </summary>
        private CatalogType CurrentCatalogType;

        #region Properties

        public ContentCatalog View { get { return Singletons.Views.ContentCatalog; } }
        IContentView IContentViewModel.View { get { return View; } }

        public Command<GalsavanCatalogEntry> ViewProductsCommand
        {
            get
            {
                return RegisterCommand(() => ViewProductsCommand, () =>
                {
                    return new Command<GalsavanCatalogEntry>(
                        ViewProductsCommand_Execute);
                });
            }
        }

        public Command<GalsavanCatalogEntry> ViewPackagesCommand
        {
            get
            {
                return RegisterCommand(() => ViewPackagesCommand, () =>
                {
                    return new Command<GalsavanCatalogEntry>(
                        ViewPackagesCommand_Execute);
                });
            }
        }

        #endregion

		#region Fields

        private string _SearchText;
        public string SearchText
        {
            get { return _SearchText; }
            set { Set(ref _SearchText, value, "SearchText"); }
        }

	    private string _HighlightSearchCode;
	    public string HighlightSearchCode
	    {
	        get { return _HighlightSearchCode; }
            set{ Set( ref _HighlightSearchCode, value, "HighlightSearchCode" ); }
	    }

	    private string _HighlightSearchName;
        public string HighlightSearchName
        {
            get { return _HighlightSearchName; }
            set { Set(ref _HighlightSearchName, value, "HighlightSearchName"); }
        }

		private int _ItemCount;
        public int ItemCount
        {
            get { return _ItemCount; }
            set { Set(ref _ItemCount, value, "ItemCount"); }
        }
		
		private CatalogType _CatalogType;
        public CatalogType CatalogType
        {
            get { return _CatalogType; }
            set { Set(ref _CatalogType, value, "CatalogType"); }
        }

        private GalsavanCatalogEntryCollection _Catalog;
        public GalsavanCatalogEntryCollection Catalog
        {
            get { return _Catalog; }
            set { Set(ref _Catalog, value, "Catalog"); }
        }

        #endregion

        #region Constructor

        public ContentCatalogViewModel()
        {
            try
            {
                // GetCatalog throws InvalidEnumArgumentException for any type other than Atc or
                // Icd; that failure and any lookup failure are logged, and an empty collection is
                // bound instead.
                Catalog = GetCatalog();
            }
            catch (Exception exc)
            {
                Log.Write(LogEntrySeverity.Warning, LogEntrySource.Application, LogEntryType.Unknown, "Exception caught while retrieving catalog.");
                Log.Exception(LogEntrySeverity.Warning, LogEntrySource.Application, exc);
                Catalog = new GalsavanCatalogEntryCollection();
            }
        }

        #endregion

        #region Interface

        public bool SetSearchText(string searchText)
        {
            // While busy, the call is rejected before SearchText or CurrentCatalogType is updated,
            // so a later call with the same text still counts as a change.
            if (Singletons.ViewModels.MainWindowContent.IsBusy)
                return false;

            searchText = searchText?.Trim();
            // Computed before the assignments below, which would otherwise make both comparisons
            // equal.
            var changed = searchText != SearchText || CatalogType != CurrentCatalogType;
            SearchText = searchText;
            CurrentCatalogType = CatalogType;

            if (changed)
            {
                Async.Create(() =>
                {
                    try
                    {
                        // IsBusy is raised inside the background work and cleared in the finally
                        // block, so an exception while filtering cannot leave the main content
                        // stuck busy.
                        Singletons.ViewModels.MainWindowContent.IsBusy = true;
                        if (SearchText.IsNullOrEmpty())
                        {
                            // An empty search shows the full prepared tree with an item count of
                            // 0.
                            var result = GetCatalog();
                            return Tuple.Create(0, result);
                        }

                        // Splitting on spaces and dropping empty pieces turns "  A10  insulin "
                        // into "A10" and "insulin".
                        var searchStrings = SearchText.Split(new[] {' '}, StringSplitOptions.RemoveEmptyEntries);
                        // A word is a code word only if it equals some code in the flat list,
                        // ignoring case. For ICD that list holds only codes of at most 5
                        // characters. GetCatalogFlat is called again for each word.
                        var searchCodes = searchStrings.Where(s => GetCatalogFlat().Any(entry => entry.Code.Equals(s, StringComparison.OrdinalIgnoreCase))).ToArray();
                        var searchNames = searchStrings.Except(searchCodes).ToArray();

                        HighlightSearchCode = searchCodes.AsString(" ");
                        HighlightSearchName = searchNames.AsString(" ");

                        // visible needs every name word to occur in the name, which holds
                        // trivially when there are no name words. When code words exist, the code
                        // must also start with one of them. The true result for a match anywhere
                        // below keeps ancestors of hits: with code word "A10", an entry "A10BA02"
                        // is visible and its parents are kept.
                        bool MatchesSearch(GalsavanCatalogEntry entry, out bool visible, out bool childrenVisible)
                        {
                            visible = searchNames.All(s => entry.Name.IndexOf(s, StringComparison.OrdinalIgnoreCase) != -1);
                            if (searchCodes.Any())
                            {
                                visible &= searchCodes.Any(s => entry.Code.StartsWith(s, StringComparison.OrdinalIgnoreCase));
                            }

                            // This recursion walks the whole subtree and is repeated for each
                            // level by SetEntries.
                            childrenVisible = entry.Children.Any(child => MatchesSearch(child, out _, out _));
                            return visible | childrenVisible;
                        }

                        // Copies matching entries into a new tree so the prepared catalog keeps
                        // all its entries. Only entries that match themselves are counted.
                        // Ancestors kept only for their descendants get IsVisible false, and every
                        // copied entry is expanded so the hits are on view.
                        int SetEntries(GalsavanCatalogEntryCollection dest, GalsavanCatalogEntryCollection source)
                        {
                            var itemCount = 0;

                            foreach (var orgEntry in source)
                            {
                                bool visible;
                                bool childrenVisible;
                                if (MatchesSearch(orgEntry, out visible, out childrenVisible))
                                {
                                    if (visible)
                                    {
                                        itemCount++;
                                    }

                                    var entry = new GalsavanCatalogEntry
                                    {
                                        Code = orgEntry.Code,
                                        Name = orgEntry.Name,
                                        IsChecked = orgEntry.IsChecked,
                                        IsVisible = visible,
                                        IsExpanded = true
                                    };
                                    dest.Add(entry);

                                    // Descendant matches are added to this level's count, so the
                                    // total covers the whole tree.
                                    itemCount += SetEntries(entry.Children, orgEntry.Children);
                                }
                            }

                            return itemCount;
                        }

                        var newEntries = new GalsavanCatalogEntryCollection();
                        // GetCatalog runs the check-and-prune pass again before the copy is made.
                        var resultNew = SetEntries(newEntries, GetCatalog());
                        return Tuple.Create(resultNew, newEntries);
                    }
                    finally
                    {
                        Singletons.ViewModels.MainWindowContent.IsBusy = false;
                    }
                }).Run((result) =>
                {
                    // Item1 is the match count and Item2 the filtered tree, both assigned in the
                    // Run callback.
                    ItemCount = result.Item1;
                    Catalog = result.Item2;
                });
                // True means a search was started, not that it has finished.
                return true;
            }

            return false;
        }

        public IEnumerable<SearchTag> GetSearchTags()
        {
            yield break;
        }

        public void RemoveSearchTag(SearchTag tag)
        {
        }

        #endregion

        #region Methods

        /// <summary>
        /// The collection from DataLookup is modified in place by CheckAndExpandCatalog before it
        /// is returned.
        /// </summary>
        private GalsavanCatalogEntryCollection GetCatalog()
        {
            GalsavanCatalogEntryCollection catalog;

            switch (CatalogType)
            {
                case CatalogType.Atc: catalog = DataLookup.AtcCatalog; break;
                case CatalogType.Icd: catalog = DataLookup.IcdCatalog; break;
                default: throw new InvalidEnumArgumentException();
            }

            CheckAndExpandCatalog( catalog );

            return catalog;
        }

        private GalsavanCatalogEntryCollection GetCatalogFlat()
        {
            switch(CatalogType)
            {
                case CatalogType.Atc: return DataLookup.AtcCatalogFlat;
                // Only ICD codes of at most 5 characters are offered for classifying search words
                // as codes. A new collection is built on each call.
                case CatalogType.Icd: return new GalsavanCatalogEntryCollection(DataLookup.IcdCatalogFlat.Where(entry => entry.Code.Length <= 5));
                default: throw new InvalidEnumArgumentException();
            }
        }

        #endregion

        #region Helper Methods

        /// <summary>
        /// hierarchy is the depth, with roots at 0. ATC entries are checked from depth 2 on. ICD
        /// entries are checked from depth 2 only when the code has no '-'.
        /// </summary>
        private void CheckAndExpandCatalog( GalsavanCatalogEntryCollection tree, int hierarchy = 0 )
        {
            if ( CatalogType == CatalogType.Icd && hierarchy >= 2 )
            {
                // Runs before the loop, so removed entries' subtrees are never visited. At depth 2
                // "ABCDEF" is removed, while "AB-CD" is kept but left unchecked.
                tree.RemoveAll( entry => entry.Code.Length > 5 && !entry.Code.Contains( "-" ) );
            }

            foreach ( var entry in tree )
            {
                entry.IsChecked = CatalogType == CatalogType.Icd ? hierarchy >= 2 && !entry.Code.Contains( "-" ) : hierarchy >= 2;
                CheckAndExpandCatalog( entry.Children, hierarchy + 1 );
            }
        }

        #endregion

        #region Event Handlers

        private void ViewProductsCommand_Execute(GalsavanCatalogEntry parameter)
        {
            // The products search text is cleared before the catalog filter is applied, and only
            // then is the products option selected.
            Singletons.ViewModels.MainWindowContent.GetSearchOption(ContentSearchOptionKey.Products).SearchText = null;
            Singletons.ViewModels.ContentProducts.SetCatalogFilter(CatalogType, parameter);
            Singletons.ViewModels.MainWindowContent.SetSelectedSearchOption(ContentSearchOptionKey.Products);
        }

        private void ViewPackagesCommand_Execute(GalsavanCatalogEntry parameter)
        {
            // Only the code slot matching the current catalog type is filled, and the other stays
            // null. The insurance number comes from the first company of the selected group and is
            // null when there is no group or company list. The view shows a busy indicator during
            // the call.
            Async.Create(() =>
                Singletons.Session.DataServiceClient.GetPackagesByCatalogEntry( CatalogType == CatalogType.Atc ? parameter.Code : null,
                                                                                CatalogType == CatalogType.Icd ? parameter.Code : null,
                                                                                Singletons.ViewModels.MainWindow.PatientModel.SelectedInsuranceCompanyGroup?.InsuranceCompanies?.First().Iknr.ToInt(),
                                                                                Config.ViewState.CurrentUiConfig.SearchShowSamplePackages ) )
                .BusyIndicator(View)
                .Run( packages =>
                {
                    // On success the details view model gets the entry and its packages and
                    // scrolls to the top, and then the details pane is shown.
                    Singletons.ViewModels.ContentCatalogDetails.CatalogEntry = parameter;
                    Singletons.ViewModels.ContentCatalogDetails.Packages = packages;
                    Singletons.ViewModels.ContentCatalogDetails.ScrollToTop();

                    Singletons.ViewModels.MainWindowContent.SelectedSearchOption.DetailsVisible = true;
                } );
        }

        #endregion
    }
}
