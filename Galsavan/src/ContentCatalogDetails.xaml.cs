/*
 * Code-behind for a catalog details view that registers itself in Singletons.Views, takes its view
 * model from Singletons.ViewModels, opens product details from a package link and scrolls its
 * package list back to the start.
 */
using System.Windows;
using ObnoNix.Controls;
using ZalvoVel.UI;
using ValbeRia.Logging;

namespace Galsavan
{

	/// <summary>
	/// Interaction logic for ContentCatalogDetails.xaml
	/// </summary>

	public partial class ContentCatalogDetails : SubControlBase
	{

		#region - - - - - - - Properties - - - - - - - - - - -

		public ContentCatalogDetailsViewModel ViewModel
		{
			get
			{
				return Singletons.ViewModels.ContentCatalogDetails;
			}
		}

		#endregion


		#region - - - - - - - View events - - - - - - - - - - -

		public ContentCatalogDetails()
		{
			Log.Method(LogEntrySource.View, () =>
			{
				try
				{
					this.InitializeComponent();
				}
				finally
				{
					// This sits in finally, so the instance is registered even if
					// InitializeComponent throws.
					Singletons.Views.ContentCatalogDetails = this;
				}
			});
		}

		#endregion

		#region - - - - - - - Events - - - - - - - - - - - - - -

		private void lnkPackage_Click(object sender, RoutedEventArgs e)
		{
			// The search option is switched to Products, then the Pzn of the package found in the
			// clicked link's UI context is shown along with the catalog's current CatalogType.
			Singletons.ViewModels.MainWindowContent.SetSelectedSearchOption(ContentSearchOptionKey.Products);
			Singletons.ViewModels.ContentProducts.ShowProductDetails(UIContext.Find<GalsavanData.DataService.Entities.GalsavanProductPackage>(sender).Pzn, Singletons.ViewModels.ContentCatalog.CatalogType);
		}

		#endregion
		#region - - - - - - - IView methods - - - - - - - - - - -

		public void ScrollToTop()
		{
			// Brings index 0 into view.
			lstPackages.ScrollIndexIntoView(0);
		}

		#endregion
	}

}
