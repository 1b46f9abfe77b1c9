/*
 * Code-behind for a popup that gives its view model a reference to itself, loads data once the
 * XAML is built, and closes after saving.
 */
using System.Windows;
using System.Windows.Controls;
using GalsavanData;
using ZalvoVel;
using Galsavan.ViewModels.Popups.Care;

namespace Galsavan;

public partial class PopupCareLicenseManagement : EditPopupBase
{
    public PopupCareLicenseManagementViewModel ViewModel { get; private set; }

    public PopupCareLicenseManagement()
    {
        // The view model is created before InitializeComponent, so it already exists while the
        // XAML loads.
        ViewModel = new PopupCareLicenseManagementViewModel(this);
        InitializeComponent();

        ViewModel.LoadData();
    }

    protected override void OnSave()
    {
        // Fermer le popup après la sauvegarde
        Close();
    }
}
