/*
 * Code-behind for a popup of prescribing alternatives: it takes a package-group collection from
 * the caller and passes it, together with the popup itself, to its view model before the markup
 * loads.
 */
using System.Windows;
using GalsavanData.DataService.Entities;
using GalsavanData.Dictionary;

namespace Galsavan
{
    /// <summary>
    /// Interaction logic for PopupPrescribingAlternatives.xaml
    /// </summary>
    public partial class PopupPrescribingAlternatives : PopupBase
    {
        public PopupPrescribingAlternativesViewModel ViewModel { get; private set; }


        public PopupPrescribingAlternatives(GalsavanArvPackageGroupCollection galsavanArvPackageGroupCollection)
        {
            // The collection goes straight to the view model; the popup itself keeps no reference
            // to it.
            ViewModel = new PopupPrescribingAlternativesViewModel(this, galsavanArvPackageGroupCollection);

            InitializeComponent();
        }
    }
}
