/*
 * Code-behind for a module-management popup: it creates its view model before loading the markup,
 * and when saving it raises the saved notification and then closes.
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
    /// Interaction logic for PopupActivationManageModules.xaml
    /// </summary>
    public partial class PopupActivationManageModules : EditPopupBase
    {
        public PopupActivationManageModulesViewModel ViewModel { get; private set; }


        public PopupActivationManageModules()
        {
            // ViewModel is assigned before InitializeComponent, so it is already set when the
            // markup is loaded.
            ViewModel = new PopupActivationManageModulesViewModel(this);

            InitializeComponent();
        }

        protected override void OnSave()
        {
            // Raised before Close, so listeners are told about the save while the popup is still
            // open.
            RaiseSaved();

            Close();
        }
    }
}
