using GalsavanData.DataService.Entities;
using ObnoNix.Models;

namespace Galsavan
{
    /// <summary>
    /// The packages found for the selected molecules, filled by ContentMoleculesViewModel.
    /// </summary>
    public sealed class ContentMoleculeDetailsViewModel : ViewModelBase
    {
        public ContentMoleculeDetails View => Singletons.Views.ContentMoleculeDetails;

        private MoleculeSearchMode _SearchMode;
        public MoleculeSearchMode SearchMode
        {
            get { return _SearchMode; }
            set { Set(ref _SearchMode, value); }
        }

        private GalsavanMoleculeCollection _Molecules;
        public GalsavanMoleculeCollection Molecules
        {
            get { return _Molecules; }
            set { Set(ref _Molecules, value); }
        }

        private GalsavanProductPackageCollection _Packages;
        public GalsavanProductPackageCollection Packages
        {
            get { return _Packages; }
            set { Set(ref _Packages, value); }
        }

        private string _Title;
        public string Title
        {
            get { return _Title; }
            set { Set(ref _Title, value); }
        }

        public void ScrollToTop()
        {
            // A null Packages makes the lifted comparison false, so the view scrolls only when at
            // least one package is listed.
            if (Packages?.Count > 0)
            {
                // View can be null while the view does not exist yet.
                View?.ScrollToTop();
            }
        }
    }
}
