using System.Windows.Controls;
using GalsavanData.DataService.Entities;
using ZalvoVel;
using ZalvoVel.UI.Controls;
using ZalvoVel.UI.Extensions;
using Galsavan.Models.ReleaseManagement;

namespace Galsavan
{
	/// <summary>
	/// Verwalten von alternativen Packungen für Produkte zur Abrechnung.
	/// </summary>
	public partial class PopupRmAlternativePackages
	{
		public PopupRmAlternativePackagesViewModel ViewModel { get; private set; }

		public PopupRmAlternativePackages(RmAlternativePackagesResult rmAlternativePackages, GalsavanProductPackage originalPackage)
		{
			// The view model is created before InitializeComponent, so it already exists when the
			// markup is loaded.
			ViewModel = new PopupRmAlternativePackagesViewModel(this, rmAlternativePackages, originalPackage);
			InitializeComponent();
		}

		/// <summary>
		/// Bestaetigt die ausgewaehlte Packung.
		/// </summary>
		protected override void OnSave()
		{
			// Listeners are notified while the popup is still open, before Close.
			RaiseSaved();
			Close();
		}
	}
}
