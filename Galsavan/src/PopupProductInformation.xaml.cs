/*
 * Shows a product document of a given type inside an embedded content control, with a resizable
 * split layout and a search box. The constructor fills the view model, loads its Content into the
 * control and restores the splitter width from the stored UI configuration. Dragging the splitter
 * writes the new width back. Closing the popup disposes the content control. Keyboard handlers
 * route Ctrl+F, Ctrl+P, Return and F3 to search and print.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using GalsavanData.Configuration;
using GalsavanData.DataService.Entities;
using GalsavanData.DataService.Enums;
using ZalvoVel.Extensions;
using ZalvoVel.UI;

namespace Galsavan
{

    public partial class PopupProductInformation : PopupBase
    {      
        private PopupProductInformationViewModel _ViewModel;
        public PopupProductInformationViewModel ViewModel { get => _ViewModel; set => Set(ref _ViewModel, value); }

        public PopupProductInformation(GalsavanDocumentType type, string productName, GalsavanDocument? document)
        {
            ViewModel = new PopupProductInformationViewModel(this)
            {
                DocumentType = type,
                ProductName = productName,
                Document = document
            };
            InitializeComponent();
            Title = type.GetDescription() + " zu " + productName;
            // A width is restored only when one was saved; otherwise the layout from XAML stays.
            if (Config.ViewState.CurrentUiConfig.ProductInformationGridSplitterPosition != null)
            {
                grdMain.ColumnDefinitions[0].Width = new GridLength(Config.ViewState.CurrentUiConfig.ProductInformationGridSplitterPosition.Value, GridUnitType.Pixel);
            }
            // This runs after InitializeComponent, because ctrlContent exists only from then on.
            ctrlContent.NavigateToString(ViewModel.Content);
        }

        private void PopupProductInformation_Closed(object sender, System.EventArgs? e)
        {
            ctrlContent.Dispose();
        }

        private void GridSplitter_DragCompleted(object sender, System.Windows.Controls.Primitives.DragCompletedEventArgs e)
        {
            // The configuration is replaced by a copy carrying the new first-column width rather
            // than being edited in place.
            Config.ViewState.CurrentUiConfig = new UiConfig(Config.ViewState.CurrentUiConfig)
            {
                ProductInformationGridSplitterPosition = grdMain.ColumnDefinitions[0].Width.Value
            };
        }

        private void ctrlContent_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == Key.F5)
            {
                // F5 is marked handled, so the content control never receives it.
                e.Handled = true;
            }
            else if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
            {
                if (e.Key == Key.F)   //Ctrl-F
                {
                    // Ctrl+F moves focus to the search box and selects its text, so typing
                    // replaces the previous search term.
                    txtSearch.Focus();
                    txtSearch.SelectAll();
                    e.Handled = true;
                }
                else if (e.Key == Key.P)  //CTRL-P
                {
                    ViewModel.PrintCommand.Execute();
                    e.Handled = true;
                }
            }
        }

        private void txtSearch_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            switch (e.Key)
            {
                // Return and F3 both run the search with the FindNext argument. Other keys pass
                // through unchanged, and the event is not marked handled.
                case Key.Return:
                case Key.F3:
                    ViewModel.SearchCommand.Execute("FindNext");
                    break;
                default:
                    break;
            }
        }
    }
}
