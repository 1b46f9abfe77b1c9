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
    /// DiGA catalogue: lists the modules of all DiGAs from the cached catalogue, filtered by the
    /// search text; a module opens its details.
    /// </summary>
    public sealed class ContentDigasViewModel : ViewModelBase, IContentViewModel
    {
        public ContentDigas View => Singletons.Views.ContentDigas;

        IContentView IContentViewModel.View => View;

        private string _SearchText;
        public string SearchText
        {
            get { return _SearchText; }
            set { Set(ref _SearchText, value); }
        }

        private GalsavanDigaModuleCollection _Modules;
        public GalsavanDigaModuleCollection Modules
        {
            get { return _Modules; }
            set { Set(ref _Modules, value); }
        }

        private int _ItemCount;
        public int ItemCount
        {
            get { return _ItemCount; }
            set { Set(ref _ItemCount, value); }
        }

        public bool SetSearchText(string searchText)
        {
            // While another search runs the new text is refused; false tells the caller it was not
            // taken and SearchText keeps its old value.
            if (Singletons.ViewModels.MainWindowContent.IsBusy)
                return false;
            searchText = searchText?.Trim();
            // false: no catalogue filter exists here, so the minimum term length always applies.
            if (!DataValidation.SearchDigas(searchText, false))
            {
                Dialog.Warning("DiGA-Suche", "Bitte geben Sie mindestens 3 Zeichen ein.");
                return false;
            }
            SearchText = searchText;
            // An empty text gives no terms, and All over no terms is true, so every module of the
            // catalogue is listed. Terms hold no spaces, so joining the two names with a space
            // never lets a term match across them.
            string[] terms = searchText.IsNullOrEmpty() ? new string[0] : searchText.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            Async.Create(() =>
            {
                try
                {
                    // The busy flag is set on the worker and reset in finally, so a failing lookup
                    // does not leave later searches refused.
                    Singletons.ViewModels.MainWindowContent.IsBusy = true;
                    // A term matches the DiGA's name, the module's name or a PZN of the module.
                    return new GalsavanDigaModuleCollection(DataLookup.DigaCache
                        .SelectMany(diga => diga.Modules)
                        .Where(module => terms.All(term => (module.Diga?.Name + " " + module.Name).Contains(term, SpecialStringComparisons.Any) || module.PrescriptionUnits?.Any(unit => unit.Pzn == term) == true))
                        .OrderBy(module => module.Diga?.Name));
                }
                finally
                {
                    Singletons.ViewModels.MainWindowContent.IsBusy = false;
                }
            })
            .BusyIndicator(View)
            .Run(modules =>
            {
                // Modules and ItemCount are replaced together on the UI thread, so the count
                // always belongs to the list shown.
                Modules = modules;
                ItemCount = modules.Count;
                View?.ScrollToTop();
            });
            return true;
        }

        public IEnumerable<SearchTag> GetSearchTags()
        {
            yield break;
        }

        public void RemoveSearchTag(SearchTag tag)
        {
        }

        public void ShowDigaDetails(GalsavanDigaModule module)
        {
            // A null module is ignored and the details stay closed.
            if (module == null)
                return;
            // The module is set before the details are made visible.
            Singletons.ViewModels.ContentDigaDetails.Module = module;
            Singletons.ViewModels.MainWindowContent.SelectedSearchOption.DetailsVisible = true;
        }
    }
}
