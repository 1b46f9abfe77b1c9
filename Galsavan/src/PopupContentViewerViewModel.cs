/*
 * Holds what a viewer popup shows, one bindable property per kind: plain text, a PDF blob with its
 * document source, an HTML source with back and forward flags, and a XAML control. Toolbar actions
 * arrive as string names on NavigateCommand, which forwards them to the view's PDF viewer or web
 * browser, or saves the PDF blob to disk. Both print actions also raise the view's printed
 * notification after starting the print.
 */
using System.IO;
using System.Windows.Controls;
using Telerik.Windows.Documents.Fixed;
using Telerik.Windows.Documents.Fixed.UI;
using ZalvoVel.Data;
using ZalvoVel.UI;
using ZalvoVel.UI.Dialogs;
using ObnoNix.Models;

namespace Galsavan
{
    public sealed class PopupContentViewerViewModel : ViewModelBase
    {
        private string _PlainTextContent;
        /// <summary>
        /// Save reads Name for the suggested file name and Content for the bytes written; PdfSource
        /// is kept apart from it.
        /// </summary>
        private Blob _PdfFile;
        private PdfDocumentSource _PdfSource;
        private bool _PdfTextSelection;
        private string _HtmlSource;
        private bool _HtmlCanGoBack;
        private bool _HtmlCanGoForward;
        private Control _XamlContent;


        public PopupContentViewer View { get; private set; }

        public Command<string> NavigateCommand
        {
            get { return RegisterCommand(() => NavigateCommand, () => new Command<string>(NavigateCommand_Execute)); }
        }

        public string PlainTextContent
        {
            get { return _PlainTextContent; }
            set { Set(ref _PlainTextContent, value, nameof(PlainTextContent)); }
        }

        public Blob PdfFile
        {
            get { return _PdfFile; }
            set { Set(ref _PdfFile, value, nameof(PdfFile)); }
        }

        public PdfDocumentSource PdfSource
        {
            get { return _PdfSource; }
            set { Set(ref _PdfSource, value, nameof(PdfSource)); }
        }

        public bool PdfTextSelection
        {
            get { return _PdfTextSelection; }
            set { Set(ref _PdfTextSelection, value, nameof(PdfTextSelection)); }
        }

        public string HtmlSource
        {
            get { return _HtmlSource; }
            set { Set(ref _HtmlSource, value, nameof(HtmlSource)); }
        }

        public bool HtmlCanGoBack
        {
            get { return _HtmlCanGoBack; }
            set { Set(ref _HtmlCanGoBack, value, nameof(HtmlCanGoBack)); }
        }

        public bool HtmlCanGoForward
        {
            get { return _HtmlCanGoForward; }
            set { Set(ref _HtmlCanGoForward, value, nameof(HtmlCanGoForward)); }
        }

        public Control XamlContent
        {
            get { return _XamlContent; }
            set { Set(ref _XamlContent, value, nameof(XamlContent)); }
        }


        public PopupContentViewerViewModel(PopupContentViewer view)
        {
            View = view;
        }


        private void NavigateCommand_Execute(string parameter)
        {
            // Each name maps to one action; a null or unknown name falls to the default case and
            // throws, so the view may only bind the names listed here.
            switch (parameter)
            {
                // PDF
                case "PdfSave":
                    string fileName = FileDialogs.Save(PdfFile.Name, "pdf");
                    // When the dialog yields null nothing is written; otherwise File.WriteAllBytes
                    // replaces any existing file with the blob's bytes.
                    if (fileName != null) File.WriteAllBytes(fileName, PdfFile.Content);
                    break;
                case "PdfPrint":
                    // Runs the viewer's own print command with no argument; RaisePrinted follows
                    // once Execute returns.
                    View.PdfViewer.CommandDescriptors.PrintCommandDescriptor.Command.Execute(null);
                    View.RaisePrinted();
                    break;
                case "PdfZoomIn":
                    View.PdfViewer.CommandDescriptors.ZoomInCommandDescriptor.Command.Execute(null);
                    break;
                case "PdfZoomOut":
                    View.PdfViewer.CommandDescriptors.ZoomOutCommandDescriptor.Command.Execute(null);
                    break;
                case "PdfFind":
                    View.PdfViewer.CommandDescriptors.ShowFindDialogCommandDescriptor.Command.Execute(null);
                    break;
                case "PdfTextSelection":
                    // Reads the bound flag rather than the parameter, so the toggle must update
                    // PdfTextSelection before the command runs: true selects text, false pans.
                    View.PdfViewer.Mode = PdfTextSelection ? FixedDocumentViewerMode.TextSelection : FixedDocumentViewerMode.Pan;
                    break;
                // HTML
                case "HtmlBack":
                    View.WebBrowser.GoBack();
                    break;
                case "HtmlPrint":
                    // Printing goes through the page's script engine, where execScript evaluates
                    // window.print() as JavaScript inside the loaded document.
                    View.WebBrowser.InvokeScript("execScript", "window.print();", "JavaScript");
                    View.RaisePrinted();
                    break;
                case "HtmlForward":
                    View.WebBrowser.GoForward();
                    break;
                // Invalid
                default:
                    throw new System.ArgumentException("'" + parameter + "' is not a valid parameter.");
            }
        }
    }
}
