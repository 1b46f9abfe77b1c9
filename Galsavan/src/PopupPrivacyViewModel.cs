/*
 * Backs a privacy consent popup. IsAccepted holds the user's acceptance, and PrivacyPolicyCommand
 * opens the privacy statement PDF from the application's help folder in a content viewer popup. If
 * the root directory is unknown or the file is missing, a warning is logged and an error dialog is
 * shown instead.
 */
using ObnoNix.Models;
using ZalvoVel.Data;
using System.IO;
using ZalvoVel.UI;
using ZalvoVel.UI.Controls;
using ValbeRia.Logging;

namespace Galsavan
{
    public sealed class PopupPrivacyViewModel : ViewModelBase
    {
        #region Fields

        private bool _IsAccepted;

        #endregion

        #region Properties

        public PopupPrivacy View { get; private set; }
        public Command PrivacyPolicyCommand => RegisterCommand(() => new Command(PrivacyPolicyCommand_Execute));
        public bool IsAccepted { get => _IsAccepted; set => Set(ref _IsAccepted, value); }
        #endregion

        #region Constructors

        public PopupPrivacyViewModel(PopupPrivacy view)
        {
            View = view;
        }

        #endregion

        #region Command related

        private void PrivacyPolicyCommand_Execute()
        {
            if (Storage.Paths.ApplicationRootDirectory != null)
            {
                string filePath = Storage.ApplicationRootDirectory("help", "Datenschutz.pdf");
                if (filePath != null && File.Exists(filePath))
                {
                    PopupContentViewer popup = PopupContentViewer.CreatePdf("Datenschutzerklärung", Blob.FromFile(filePath));
                    popup.Show();
                    // Returning here skips the log entry and error dialog below, which run only
                    // when the PDF could not be opened.
                    return;
                }
            }

            Log.Write(LogEntrySeverity.Warning, LogEntrySource.Unknown, LogEntryType.Unknown, "File 'Datenschutz.pdf' not found.");
            Dialog.Error("'Datenschutz.pdf' konnte nicht geöffnet werden.");
        }
        #endregion
    }
}
