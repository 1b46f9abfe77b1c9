using System;
using ObnoNix.Models;

namespace Galsavan
{
    /// <summary>
    /// The program's name and version and the version and date of the installed drug data.
    /// </summary>
    public sealed class PopupAboutViewModel : ViewModelBase
    {
        public PopupAbout View { get; private set; }

        public string ProductName => App.ProductName;

        public string Version => ZalvoVel.ApplicationBase.Version?.ToString();

        public string DataVersion => DataLookup.ProMetaData?.Version;

        public DateTime? DataDate => DataLookup.ProMetaData?.DatabaseDrugDate;

        public string Copyright => "© " + DateTime.Today.Year + " " + App.ProductName;

        public PopupAboutViewModel(PopupAbout view)
        {
            View = view;
        }
    }
}
