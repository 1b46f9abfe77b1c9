/*
 * Shows electronic prescription cancellation documents in an embedded browser and manages card
 * checks around the popup. On open, unless multiple BSNRs are used, cards load and checking
 * starts, and the first document is selected. A tab or list selection change renders the selected
 * document's HTML. With multiple BSNRs, a tab change also picks the SMC-B card for that document.
 * The PIN buttons pause card checking while a PIN popup is open and resume it when that popup
 * closes.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using ZalvoVel;
using GalsavanData.Ti.Enums;
using Galsavan;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ZalvoVel.Extensions;
using ZalvoVel.UI;
using Galsavan.Models.Ti;
using Telerik.Windows.Controls;
using System.ComponentModel;
using Galsavan.Controls.AirspaceFixer;

namespace Galsavan
{
    public partial class PopupElectronicPrescriptionCancellation : PopupBase
    {
        public PopupElectronicPrescriptionCancellationViewModel ViewModel { get; private set; }

        public PopupElectronicPrescriptionCancellation(ObservableCollection<ElectronicPrescriptionCancellationDocument> documents, ObservableCollection<TISmcBCard> smcBCards)
        {
            // ViewModel is assigned before InitializeComponent, so it already exists while the
            // XAML markup loads.
            this.ViewModel = new PopupElectronicPrescriptionCancellationViewModel(this, documents, smcBCards);
            this.InitializeComponent();
        }

        private void PopupElectronicPrescriptionCancellation_Opened(object sender, EventArgs e)
        {
            if (!Config.App.UseMultipleBSNRs)
            {
                this.ViewModel.CardModel.LoadCards();
                this.ViewModel.CardModel.StartCheck(true);
            }

            // If ViewModel or the collection is null, the chain yields null and the comparison is
            // false. An empty list is skipped the same way, so nothing is selected.
            if (this.ViewModel?.CancellationDocuments?.Count >= 1)
            {
                this.ViewModel.SelectedDocument = this.ViewModel.CancellationDocuments[0];
            }
        }

        private void PopupElectronicPrescriptionCancellation_Closed(object sender, EventArgs e)
        {
            // Stops card checking even when UseMultipleBSNRs meant it was never started on open.
            this.ViewModel.CardModel.StopCheck();
            this.WebBrowser?.Dispose();
        }

        public void RadTabControl_SelectionChanged(object sender, Telerik.Windows.Controls.RadSelectionChangedEventArgs e)
        {
            // Comparing with false skips the body when any link in the chain is null, as well as
            // when the HTML is empty.
            if (this.ViewModel?.SelectedDocument?.Html.IsNullOrEmpty() == false)
            {
                if (Config.App.UseMultipleBSNRs)
                {
                    // With multiple BSNRs, the SMC-B card follows the selected document's
                    // Identifier instead of being loaded on open.
                    this.ViewModel.SetSmcBCard(this.ViewModel.SelectedDocument?.Identifier);
                }

                this.WebBrowser?.NavigateToString(this.ViewModel.SelectedDocument?.Html);
            }
        }

        private void WebBrowser_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Disable F5 key
            e.Handled = e.Key == Key.F5;
        }

        private void PopupElectronicPrescriptionCancellation_Closing(object sender, CancelEventArgs e)
        {
            // The confirmation appears only while documents exist and the app is not in
            // stand-alone mode; otherwise closing goes ahead unasked.
            if (this.ViewModel.CancellationDocuments.Any() && !Config.App.UseElectronicPrescriptionStandAlone)
            {
                // FixAirspace is set while the dialog shows and reset only if closing is
                // cancelled; on confirm the popup closes with it still set.
                this.AirspacePanel.FixAirspace = true;
                if (!Dialog.Confirmation("E-Rezept Stornierung", "Möchten Sie den Stornierungs-Dialog wirklich schließen? Wenn ja, wird die Stornierung abgebrochen. Möchten Sie erneut den Stornierungs-Dialog öffnen, müssen Sie die Daten über Ihr PVS übergeben.", "Ja, schließen", "Abbrechen"))
                {
                    e.Cancel = true;
                    this.AirspacePanel.FixAirspace = false;
                }
            }
        }

        private void HbaButton_Click(object sender, RoutedEventArgs e)
        {
            this.AirspacePanel.FixAirspace = true;
            // Card checking pauses while the PIN popup uses the card handle and restarts in its
            // Closed handler, whatever the PIN outcome.
            this.ViewModel.CardModel.StopCheck();
            var popupPinEntryRequired = new PopupPinEntryRequired(TiCardType.eHBA, this.ViewModel.CardModel.CurrentHbaCard.CardHandle, true);
            popupPinEntryRequired.Closed += (senderPopup, argsPopup) =>
            {
                this.AirspacePanel.FixAirspace = false;
                this.ViewModel.CardModel.StartCheck(true);
            };
            popupPinEntryRequired.Show();
        }

        private void SmcbButton_Click(object sender, RoutedEventArgs e)
        {
            this.AirspacePanel.FixAirspace = true;
            this.ViewModel.CardModel.StopCheck();

            var popupPinEntryRequired = new PopupPinEntryRequired(TiCardType.SMC_B, this.ViewModel.CardModel.CurrentSmcBCard.CardHandle, true);
            popupPinEntryRequired.Closed += (senderPopup, argsPopup) =>
            {
                this.AirspacePanel.FixAirspace = false;
                this.ViewModel.CardModel.StartCheck(true);
            };
            popupPinEntryRequired.Show();
        }

        public void ListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (this.ViewModel?.SelectedDocument?.Html.IsNullOrEmpty() == false)
            {
                // Unlike the tab handler, this path never changes the SMC-B card, even with
                // multiple BSNRs.
                this.WebBrowser?.NavigateToString(this.ViewModel.SelectedDocument?.Html);
            }
        }
    }
}
