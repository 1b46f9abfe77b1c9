/*
 * Displays a molecule's details with its package list; clicking a package link switches the main
 * search to products and opens that package's product details by its PZN.
 */
using System.Windows;
using Telerik.Windows;
using Telerik.Windows.Controls.GridView;
using ZalvoVel.UI;
using ZalvoVel.UI.Extensions;
using ObnoNix.Controls;
using GalsavanData.DataService.Entities;
using ValbeRia.Logging;

namespace Galsavan
{
	public partial class ContentMoleculeDetails : SubControlBase
	{
		public ContentMoleculeDetailsViewModel ViewModel => Singletons.ViewModels.ContentMoleculeDetails;

		public ContentMoleculeDetails()
		{
			Log.Method(LogEntrySource.UI, () =>
			{
				try
				{
					this.InitializeComponent();
				}
				finally
				{
					Singletons.Views.ContentMoleculeDetails = this;
				}
			});
		}

		private void lnkPackage_Click(object sender, RoutedEventArgs e)
		{
			// Switches to the products search first, then asks the products view model for the
			// package found from the clicked link.
			Singletons.ViewModels.MainWindowContent.SetSelectedSearchOption(ContentSearchOptionKey.Products);
			Singletons.ViewModels.ContentProducts.ShowProductDetails(UIContext.Find<GalsavanProductPackage>(sender).Pzn);
		}

		public void ScrollToTop()
		{
			this.lstPackages.ScrollIndexIntoView(0);
		}
	}
}
