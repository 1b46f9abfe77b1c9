/*
 * Code-behind for a popup that shows one GalsavanDigaDocument; the constructor builds its view
 * model from the popup and the document before the XAML is initialized.
 */
using System.Windows;
using System.Windows.Controls;
using ZalvoVel.UI;
using GalsavanData.DataService.Entities;
using GalsavanData.Data;
using GalsavanData.DataService;
using ValbeRia;

namespace Galsavan
{
    public partial class PopupDigaDocumentViewer : PopupBase
    {

        public PopupDigaDocumentViewerViewModel ViewModel { get; private set; }

        public PopupDigaDocumentViewer(GalsavanDigaDocument digaDocument)
            : base()
        {
            // Assigned before InitializeComponent, so ViewModel is already set while the markup
            // loads.
            ViewModel = new PopupDigaDocumentViewerViewModel(this, digaDocument);
            InitializeComponent();
        }

    }
}
