/*
 * Code-behind for a license hint popup that records the user's "do not show again" choice when the
 * popup closes. The choice goes into a new UiConfig built from the current one, with only
 * SkipLicenseHint set. If the user opted out, a message says where a license can be bought later.
 */
using System.Dynamic;
using System.Management;
using System.Windows;
using GalsavanData.Dictionary;
using ObnoNix;
using GalsavanData.Configuration;
using GalsavanData.DataService.Entities;

namespace Galsavan
{
    /// <summary>
    /// Interaction logic for PopupLicenseHint.xaml
    /// </summary>
    public partial class PopupLicenseHint : EditPopupBase
    {
        public PopupLicenseHintViewModel ViewModel { get; private set; }


        public PopupLicenseHint()
        {
            ViewModel = new PopupLicenseHintViewModel(this);

            InitializeComponent();
        }


        private void PopupLicenseHint_Closed(object sender, System.EventArgs e)
        {
            // The configuration object is replaced rather than changed in place, and
            // SkipLicenseHint is written on every close, so unticking the box sets it back to
            // false.
            Config.ViewState.CurrentUiConfig = new UiConfig(Config.ViewState.CurrentUiConfig)
            {
                SkipLicenseHint = this.ViewModel.DoNotShowAgain
            };

            // The reminder appears only when the user opted out, since otherwise the hint will
            // show again anyway.
            if (this.ViewModel.DoNotShowAgain)
            {
                Dialog.Information("Lizenzhinweis", "Sie können jederzeit im Menü unter dem Punkt \"Verwaltung\" Unterpunkt \"Lizenzierung\" eine Lizenz erwerben.");
            }
        }
    }
}
