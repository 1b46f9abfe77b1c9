/*
 * Code-behind for a privacy popup that creates its view model before loading the markup. When it
 * closes, it stores the current privacy policy version as the accepted one.
 */
using System.Dynamic;
using System.Windows;
using GalsavanData.Dictionary;
using ObnoNix;
using GalsavanData.Configuration;
using GalsavanData.DataService.Entities;
using System.Windows.Controls;
using ZalvoVel.UI;

namespace Galsavan
{
    /// <summary>
    /// Interaction logic for PopupPrivacy.xaml
    /// </summary>
    public partial class PopupPrivacy : PopupBase
    {
        public PopupPrivacyViewModel ViewModel { get; private set; }


        public PopupPrivacy()
        {
            ViewModel = new PopupPrivacyViewModel(this);

            InitializeComponent();
        }

        private void PopupPrivacy_Closed(object sender, System.EventArgs e)
        {
            // No condition is checked here, so each run of this handler marks the current policy
            // version as accepted.
            Config.App.PrivacyPolicyAcceptedVersion = Config.App.PrivacyPolicyCurrentVersion;
        }
    }
}
