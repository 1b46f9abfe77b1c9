using GalsavanData.DataService.Entities;
using ObnoNix.Models;
using ZalvoVel.UI;

namespace Galsavan
{
    /// <summary>
    /// The packages of one ATC or ICD catalogue entry, filled by ContentCatalogViewModel.
    /// </summary>
    public sealed class ContentCatalogDetailsViewModel : ViewModelBase
    {
        public ContentCatalogDetails View => Singletons.Views.ContentCatalogDetails;

        /// <summary>
        /// Back to the catalogue tree.
        /// </summary>
        public Command CloseCommand
        {
            // Closing only hides the details of the selected search option; CatalogEntry and
            // Packages keep their values.
            get { return RegisterCommand(() => CloseCommand, () => new Command(() => Singletons.ViewModels.MainWindowContent.SelectedSearchOption.DetailsVisible = false)); }
        }

        private GalsavanCatalogEntry _CatalogEntry;
        public GalsavanCatalogEntry CatalogEntry
        {
            get { return _CatalogEntry; }
            set { Set(ref _CatalogEntry, value); }
        }

        private GalsavanProductPackageCollection _Packages;
        public GalsavanProductPackageCollection Packages
        {
            get { return _Packages; }
            set { Set(ref _Packages, value); }
        }

        public void ScrollToTop()
        {
            // A null or empty Packages makes this false, so the view is only scrolled when there
            // is at least one package to show.
            if (Packages?.Count > 0)
            {
                View?.ScrollToTop();
            }
        }
    }
}
