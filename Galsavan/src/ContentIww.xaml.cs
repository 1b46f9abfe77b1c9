/*
 * Shows a three-level tree of indications, their items and molecules for the session's selected
 * business unit, and passes the chosen node's entity to the shared view model. Becoming visible
 * triggers a load only when the view model's stored BSNR differs from the session's or no tree
 * exists yet. The tree and BSNR are stored together, and a no-data error from the service shows a
 * warning instead.
 */
using System.Windows;
using ZalvoVel.Extensions;
using Telerik.Windows.Controls;
using ObnoNix.Controls;
using ValbeRia.Entities;
using ValbeRia.Logging;
using GalsavanData.DataService.Entities;
using GalsavanData.DataService;

namespace Galsavan
{
	public partial class ContentIww : SubControlBase, IContentView
	{
		public ContentIwwViewModel ViewModel => Singletons.ViewModels.ContentIww;

		public ContentIww()
		{
			Log.Method(LogEntrySource.UI, () =>
			{
				try
				{
					this.InitializeComponent();
				}
				finally
				{
					// Assigned in finally so the view registry holds this instance even if
					// InitializeComponent throws; the exception still propagates.
					Singletons.Views.ContentIww = this;
				}
			});
		}

		private void ContentIww_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
		{
			if (this.IsVisible)
			{
				// Only refresh if BSNR changed
				var currentBsnr = Singletons.Session.Current.User?.SelectedBusinessUnit?.Bsnr;
				// The first display, or a switch to another business unit, reloads the tree;
				// showing it again with the same BSNR keeps the loaded tree.
				if (this.ViewModel.Bsnr != currentBsnr || this.ViewModel.IwwTree == null)
				{
					Async.Create(() =>
					{
						try
						{
							var iww = Singletons.Session.DataServiceClient.GetIwwTree(currentBsnr!);
							var items = new TreeViewItemBaseCollection();
							
							foreach (var indication in iww)
							{
								var categoryItem = new TreeViewItemBase { DataContext = indication };
								items.Add(categoryItem);
								
								foreach (var indicationItem in indication.Children)
								{
									var indicationItemTreeItem = new TreeViewItemBase { DataContext = indicationItem };
									categoryItem.Items.Add(indicationItemTreeItem);
									
									foreach (var molecule in indicationItem.Molecules)
									{
										var moleculeTreeItem = new TreeViewItemBase { DataContext = molecule };
										indicationItemTreeItem.Items.Add(moleculeTreeItem);
									}
								}
							}
							
							return items;
						}
						catch (DataServiceException ex) when (ex.ErrorCode == DataServiceException.NoDataErrorCode)
						{
							return null;
						}
					})
					.BusyIndicator(this)
					.Run(result =>
					{
						if (result == null)
						{
							Dialog.Warning("IWW", "Für die BSNR " + currentBsnr + " steht keine IWW Ansicht zur Verfügung.");
						}
						else
						{
							// The BSNR is stored only on success, so a unit without data is tried
							// again the next time the view becomes visible.
							this.ViewModel.Bsnr = currentBsnr;
							this.ViewModel.IwwTree = result;
						}
					});
				}
			}
		}

		private void treIww_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
		{
			var item = (TreeViewItemBase)((RadTreeView)sender).SelectedItem;
			// A cleared selection yields null; otherwise the node's DataContext is an indication,
			// item or molecule, cast to Entity.
			this.ViewModel.SelectedItem = (Entity)item?.DataContext;
			if (item != null)
			{
				item.IsExpanded = true;
			}
		}

		public void ScrollUp() { }
		public void ScrollDown() { }
		public void ScrollPageUp() { }
		public void ScrollPageDown() { }
	}
}
