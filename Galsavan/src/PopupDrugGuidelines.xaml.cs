/*
 * Code-behind for a popup that lists drug guidelines. Its click handler opens the clicked entry in
 * one of two ways. A web address is passed to the shell. Any other file name is looked up under
 * the application's docs\amr folder and shown as a PDF.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;

using GalsavanData.DataService.Entities;

using ZalvoVel;
using ZalvoVel.Data;
using ZalvoVel.UI;


namespace Galsavan
{
    /// <summary>
    /// Interaction logic for PopupDrugGuidelines.xaml
    /// </summary>
    public partial class PopupDrugGuidelines : PopupBase
    {
        #region Constructor

        /// <summary>
        /// Gets the view model.
        /// </summary>
        public PopupDrugGuidelinesViewModel ViewModel { get; private set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="PopupDrugGuidelines" /> class.
        /// </summary>
        public PopupDrugGuidelines()
        {
            // Set view model
            ViewModel = new PopupDrugGuidelinesViewModel(this);

            // Init control
            InitializeComponent();
        }

        #endregion
       
        #region Control actions
        private void txt_Clicked(object sender, RoutedEventArgs e)
        {
            GalsavanDrugGuideline drugGuideline = UIContext.Find<GalsavanDrugGuideline>(sender);
            // A FileName that passes the URL check is treated as a web link; every other value is
            // treated as a file name.
            if (DataValidation.Url(drugGuideline.FileName))
            {
                // The external-site warning comes before the process starts.
                Dialog.Warning("Externe Website", Properties.TextResources.ExternalWebSite);
                // UseShellExecute lets the system's default handler open the address.
                Process.Start(new ProcessStartInfo(drugGuideline.FileName) { UseShellExecute = true });               
            }
            else
            {
                // Without a known root directory no path can be built, so control falls through to
                // the error message.
                if (Storage.Paths.ApplicationRootDirectory != null)
                {
                    string filePath = Storage.ApplicationRootDirectory(@"docs\amr", drugGuideline.FileName);
                    if (filePath != null && System.IO.File.Exists(filePath))
                    {
                        // Loads the file into a Blob and shows it in a PDF viewer titled with the
                        // guideline description; return skips the error below.
                        PopupContentViewer.CreatePdf(drugGuideline.Description, Blob.FromFile(filePath)).Show();
                        return;
                    }
                }

                // Reached when the root is unknown, the path is null or the file does not exist.
                Dialog.Error("'" + drugGuideline.FileName + "' konnte nicht gefunden werden.");
            }
        }
        #endregion
    }
}
