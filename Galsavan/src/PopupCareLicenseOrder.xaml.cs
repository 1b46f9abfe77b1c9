using System;
using System.Windows;
using Galsavan.ViewModels.Popups.Care;

namespace Galsavan
{
    /// <summary>
    /// Interaction logic for PopupCareLicenseOrder.xaml
    /// </summary>
    public partial class PopupCareLicenseOrder : EditPopupBase
    {
        public PopupCareLicenseOrderViewModel ViewModel { get; private set; }

        private readonly Action<bool> _onClosed;

        public PopupCareLicenseOrder(string orderType = null, Action<bool> onClosed = null)
        {
            _onClosed = onClosed;
            ViewModel = new PopupCareLicenseOrderViewModel(this, orderType);
            InitializeComponent();
            ViewModel.LoadData();
            
            if (onClosed != null)
            {
                this.Closed += PopupCareLicenseOrder_Closed;
            }
        }

        /// <summary>
        /// Runs only when a callback was passed in. It reports HasOrdered as it stands at closing,
        /// so the caller learns whether an order was placed at any point while the popup was open.
        /// </summary>
        private void PopupCareLicenseOrder_Closed(object sender, EventArgs e)
        {
            _onClosed?.Invoke(ViewModel.HasOrdered);
        }

        protected override void OnSave()
        {
            // Order Button wurde geklickt
            if (ViewModel.CanOrder)
            {
                // The order is placed without closing, so the user can see the result before
                // cancelling.
                ViewModel.Order();
            }
            else
            {
                // Feedback, wenn Eingaben fehlen
                Dialog.Information("Bestellung", "Bitte füllen Sie alle erforderlichen Felder aus, bevor Sie die Bestellung aufgeben.");
            }
            
            // Popup sollte geöffnet bleiben, bis Cancel geklickt wird
            // Keine Close() oder DialogResult = true/false hier aufrufen
        }
    }
}
