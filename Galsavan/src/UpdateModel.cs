/*
 * Tracks two flags that each hide the application content: a data-service installation in progress
 * and a required update.
 */
namespace Galsavan
{
    using ZalvoVel.UI.Data;

    public sealed class UpdateModel : ObservableObject
    {
        private bool _IsInstallingDataService;
        private bool _IsUpdateRequired;


        public bool IsInstallingDataService
        {
            get
            {
                return this._IsInstallingDataService;
            }
            set
            {
                this.Set(ref this._IsInstallingDataService, value, "IsInstallingDataService");
                // IsApplicationContentHidden is derived from both flags, so each setter raises its
                // notification by name to keep bindings current.
                this.RaisePropertyChanged("IsApplicationContentHidden");
            }
        }

        public bool IsUpdateRequired
        {
            get
            {
                return this._IsUpdateRequired;
            }
            set
            {
                this.Set(ref this._IsUpdateRequired, value, "IsUpdateRequired");
                this.RaisePropertyChanged("IsApplicationContentHidden");
            }
        }

        public bool IsApplicationContentHidden
        {
            get
            {
                // Content stays hidden while either flag is true and shows only when both are
                // false.
                return this.IsInstallingDataService || this.IsUpdateRequired;
            }
        }
    }
}
