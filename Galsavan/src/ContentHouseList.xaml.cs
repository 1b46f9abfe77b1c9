/*
 * Code-behind for a house list view that registers itself in Singletons.Views, opens product
 * details when a package link is clicked, and implements IContentView scrolling on its package
 * list.
 */
using System.Windows;
using System.Windows.Controls;
using ObnoNix.Controls;
using ZalvoVel.UI;
using ZalvoVel.UI.Extensions;
using ValbeRia.Logging;

namespace Galsavan
{

	/// <summary>
	/// Interaction logic for ContentHouseList.xaml
	/// </summary>

	public partial class ContentHouseList : SubControlBase, IContentView
	{
		#region - - - - - - - Properties - - - - - - - - - - -

		public ContentHouseListViewModel ViewModel
		{
			get
			{
				return Singletons.ViewModels.ContentHouseList;
			}
		}

		#endregion


		#region - - - - - - - View events - - - - - - - - - - -

		public ContentHouseList()
		{
			Log.Method(LogEntrySource.View, () =>
			{
				try
				{
					this.InitializeComponent();
				}
				finally
				{
					Singletons.Views.ContentHouseList = this;
				}
			});
		}


		#endregion

		#region - - - - - - - Events - - - - - - - - - - - - - -

		private void lnkPackage_LinkClicked(object sender, System.EventArgs e)
		{
			// Like the catalog link, except that the key passed with the package's Pzn is always
			// HouseList.
			Singletons.ViewModels.MainWindowContent.SetSelectedSearchOption(ContentSearchOptionKey.Products);
			Singletons.ViewModels.ContentProducts.ShowProductDetails(UIContext.Find<GalsavanData.DataService.Entities.GalsavanProductPackage>(sender).Pzn, ContentSearchOptionKey.HouseList);
		}
		#endregion

		#region - - - - - - - IView methods - - - - - - - - - - -

		public void ScrollUp()
		{
			// Each scroll method searches lstPackages' visual tree for a ScrollViewer on every
			// call, with a predicate that accepts any match. It then moves that viewer by a line
			// or a page.
			lstPackages.FindChild<ScrollViewer>(UITreeType.VisualTree, child => true).LineUp();
		}

		public void ScrollDown()
		{
			lstPackages.FindChild<ScrollViewer>(UITreeType.VisualTree, child => true).LineDown();
		}

		public void ScrollPageUp()
		{
			lstPackages.FindChild<ScrollViewer>(UITreeType.VisualTree, child => true).PageUp();
		}

		public void ScrollPageDown()
		{
			lstPackages.FindChild<ScrollViewer>(UITreeType.VisualTree, child => true).PageDown();
		}
		#endregion
	}

}
