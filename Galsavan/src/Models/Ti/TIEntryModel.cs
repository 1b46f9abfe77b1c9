using System.Collections.ObjectModel;
using Galsavan.Models.Ti.Interfaces;
using ZalvoVel.UI.Data;

namespace Galsavan.Models.Ti
{
    /// <summary>
    /// One easyTI connection (URL and login) of a practice with several BSNRs, with the cards read
    /// through it. Cards hold HBA and SMC-B entries; their ErpObject is read late-bound because
    /// practitioner and organization share no base type.
    /// </summary>
    public sealed class TIEntryModel : ObservableObject
    {
        private string _Url;
        private string _UserName;
        private string _Password;

        public string Url
        {
            get { return _Url; }
            set { Set(ref _Url, value); }
        }

        public string UserName
        {
            get { return _UserName; }
            set { Set(ref _UserName, value); }
        }

        public string Password
        {
            get { return _Password; }
            set { Set(ref _Password, value); }
        }

        public ObservableCollection<ITIEntryCard<dynamic>> Cards { get; } = new ObservableCollection<ITIEntryCard<dynamic>>();

        public override string ToString()
        {
            return Url;
        }
    }
}
