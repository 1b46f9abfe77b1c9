using System;

namespace Galsavan
{
    /// <summary>
    /// Shows the forms of the prescription pool with the TI card state and issues them; the view
    /// model is the shared one, so the e-prescription popups see the same cards.
    /// </summary>
    public partial class PopupPrescription : PopupBase
    {
        public PopupPrescriptionViewModel ViewModel => Singletons.ViewModels.PopupPrescription;

        public PopupPrescription()
        {
            ViewModel.View = this;
            InitializeComponent();
            Singletons.Views.PopupPrescription = this;
            Opened += PopupPrescription_Opened;
            Closed += PopupPrescription_Closed;
        }

        private void PopupPrescription_Opened(object sender, EventArgs e)
        {
            ViewModel.Open();
        }

        private void btnCancel_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            Close();
        }

        private void PopupPrescription_Closed(object sender, EventArgs e)
        {
            ViewModel.StopCheck();
        }
    }
}
