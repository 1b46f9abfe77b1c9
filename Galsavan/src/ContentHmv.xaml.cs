/*
 * Code-behind for the Hmv view, which loads a four-level tree of groups, places, subgroups and
 * types from the data service the first time it becomes visible. Each node is wrapped in a
 * TreeViewItemBase and registered with the view model. The finished tree is handed to
 * ViewModel.HmvTree, or a warning is shown when the service reports no data. Tree selection feeds
 * ViewModel.SelectedItem. An extension class scrolls a product into view inside nested item lists,
 * matching products by Code.
 */
using System;
using ZalvoVel.Extensions;
using System.Windows;
using System.Windows.Controls;
using Telerik.Windows.Controls;
using ObnoNix.Controls;
using GalsavanData.DataService;
using GalsavanData.DataService.Entities;
using ValbeRia.Entities;
using ValbeRia.Logging;
using ZalvoVel.UI;

namespace Galsavan
{
	/// <summary>
	/// Interaction logic for ContentHmv.xaml
	/// </summary>
	public partial class ContentHmv : SubControlBase, IContentView
	{
		#region constants

		/// <summary>
		/// These three values are passed unchanged as the start index, max index and only-count
		/// arguments of every GetHaevgAuxiliaryTree call.
		/// </summary>
		private const int HaevgAuxiliaryTreeStartIndex = 0;
		private const int HaevgAuxiliaryTreeMaxIndex = 0;
		private const bool HaevgAuxiliaryTreeOnlyCount = false;

		#endregion

		#region - - - - - - - Properties - - - - - - - - - - -

		public ContentHmvViewModel ViewModel
		{
			get
			{
				return Singletons.ViewModels.ContentHmv;
			}
		}

		#endregion

		#region - - - - - - - View events - - - - - - - - - - -

		public ContentHmv()
		{
			Log.Method(LogEntrySource.View, () =>
			{
				try
				{
					this.InitializeComponent();
				}
				finally
				{
					Singletons.Views.ContentHmv = this;
				}
			});
		}

		#endregion

		#region - - - - - - - Events - - - - - - - - - - - - - -

		/// <summary>
		/// IsVisibleChanged fires on hiding as well as showing, hence the IsVisible check. A
		/// no-data result leaves HmvTree null, so the load is attempted again the next time the
		/// view becomes visible.
		/// </summary>
		private void ContentHmv_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
		{
			//Show treeview if it is visible for the first time
			if (this.IsVisible && ViewModel.HmvTree == null)
			{
				Async.Create(() =>
				{
					try
					{
						// Every entity becomes the DataContext of its own tree item and is passed
						// to AddHmvEntity with its name, code and a level tag: group, place,
						// subGroup or type.
						GalsavanHaevgAuxiliaryGroupCollection groups = Singletons.Session.DataServiceClient.GetHaevgAuxiliaryTree(
							HaevgAuxiliaryTreeStartIndex,
							HaevgAuxiliaryTreeMaxIndex,
							HaevgAuxiliaryTreeOnlyCount);
						TreeViewItemBaseCollection result = new TreeViewItemBaseCollection();

						foreach (GalsavanHaevgAuxiliaryGroup group in groups)
						{
							TreeViewItemBase itemGroup = new TreeViewItemBase { DataContext = group };
							result.Add(itemGroup);
							ViewModel.AddHmvEntity(group.Name, group.Code, "group");

							foreach (GalsavanHaevgAuxiliaryPlace place in group.HaevgAuxiliaryPlaces)
							{
								TreeViewItemBase itemPlace = new TreeViewItemBase { DataContext = place };
								itemGroup.Items.Add(itemPlace);
								ViewModel.AddHmvEntity(place.Name, place.Code, "place");

								foreach (GalsavanHaevgAuxiliarySubGroup subGroup in place.HaevgAuxiliarySubGroups)
								{
									TreeViewItemBase itemSubGroup = new TreeViewItemBase { DataContext = subGroup };
									itemPlace.Items.Add(itemSubGroup);
									ViewModel.AddHmvEntity(subGroup.Name, subGroup.Code, "subGroup");

									foreach (GalsavanHaevgAuxiliaryType type in subGroup.HaevgAuxiliaryTypes)
									{
										TreeViewItemBase itemType = new TreeViewItemBase { DataContext = type };
										itemSubGroup.Items.Add(itemType);
										ViewModel.AddHmvEntity(type.Name, type.Code, "type");
									}
								}
							}
						}

						return result;
					}
					catch (DataServiceException ex)
					{
						// Only the no-data error becomes a null result, which the callback reports
						// as a warning; any other DataServiceException is rethrown.
						if (ex.ErrorCode == DataServiceException.NoDataErrorCode)
						{
							return null;
						}
						throw;
					}
				}).BusyIndicator(this).Run((result) =>
				{
					if (result == null)
					{
						Dialog.Warning("Hilfsmittel", "Es steht keine Hilfsmittel Ansicht zur Verfügung.");
					}
					else
					{
						// HmvTree is assigned only here, on a non-null result.
						ViewModel.HmvTree = result;
					}
				});
			}
		}

		#endregion

		#region - - - - - - - IView methods - - - - - - - - - - -

		public void ScrollUp()
		{
		}

		public void ScrollDown()
		{
		}

		public void ScrollPageUp()
		{
		}

		public void ScrollPageDown()
		{
		}

		#endregion

		/// <summary>
		/// An empty selection sets SelectedItem to null. Otherwise the wrapped entity is selected
		/// and the node expanded, so its children show.
		/// </summary>
		private void treHmv_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			TreeViewItemBase item = (TreeViewItemBase)((RadTreeView)sender).SelectedItem;
			ViewModel.SelectedItem = (Entity)item?.DataContext;
			if (item != null)
			{
				item.IsExpanded = true;
			}
		}

		/// <summary>
		/// Same nullable toggle flip as in the Diga details view.
		/// </summary>
		private void btnPrescription_PreviewClick(object sender, RoutedEventArgs e)
		{
			RadToggleButton sourceControl = (RadToggleButton)sender;
			sourceControl.IsChecked = !sourceControl.IsChecked;
		}
	}

	public static class HmvContentExtensions
	{
		/// <summary>
		/// The work is queued on the calling thread's dispatcher at Background priority, so it runs
		/// after higher-priority work such as layout. It then takes the container of the outer
		/// control's current item and the ItemsControl inside it, and looks the product up there by
		/// Code.
		/// </summary>
		public static void ScrollIntoView(this ItemsControl control, GalsavanHmvProduct item)
		{
			System.Action scrollIntoView = new System.Action(() =>
			{
				FrameworkElement element = control.ItemContainerGenerator.ContainerFromItem(control.Items.CurrentItem) as FrameworkElement;
				ItemsControl innerItemsControl = element.FindChildByType<ItemsControl>();
				int index = item != null ? innerItemsControl.Items.IndexOfItem(item) : -1; //-1 if not found

				if (index == -1)
				{
					// When the item is null or not found, the outer element is brought into view
					// using a zero-size rectangle 200 units above its top.
					element.BringIntoView(new Rect(0, -200, 0, 0));
					return;
				}

				// When the item is found, the inner container at the matching index is scrolled
				// into view.
				FrameworkElement container = innerItemsControl.ItemContainerGenerator.ContainerFromIndex(index) as FrameworkElement;
				container.BringIntoView();

			});

			System.Windows.Threading.Dispatcher.CurrentDispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, scrollIntoView);
		}

		/// <summary>
		/// Linear search by Code rather than by reference, so a different instance with the same
		/// Code matches. For codes A, B, C and an item coded B it returns 1; with no match it
		/// returns -1.
		/// </summary>
		private static int IndexOfItem(this ItemCollection collection, GalsavanHmvProduct item)
		{
			for (int i = 0; i < collection.Count; i++)
			{
				if ((collection[i] as GalsavanHmvProduct).Code == item.Code)
				{
					return i;
				}
			}
			return -1;
		}
	}

}
