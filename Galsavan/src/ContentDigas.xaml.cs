/*
 * Code-behind for two views, a Diga details view and a Diga list view, each reading its view model
 * from Singletons.ViewModels and registering itself in Singletons.Views from its constructor. The
 * list view implements IContentView by forwarding every scroll and focus request to its
 * ScrollViewer. A Diga link click passes the module found in the sender's UI context to the view
 * model's ShowDigaDetails.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Telerik.Windows.Controls;
using ObnoNix.Controls;
using GalsavanData.DataService.Entities;
using ZalvoVel;
using ZalvoVel.UI;
using ZalvoVel.UI.Extensions;
using ValbeRia.Logging;
using GalsavanData.DataService;


namespace Galsavan
{

	/// <summary>
	/// Interaction logic for ContentDigaDetails.xaml
	/// </summary>

	public partial class ContentDigaDetails : SubControlBase
	{

		#region - - - - - - - Properties - - - - - - - - - - -

		public ContentDigaDetailsViewModel ViewModel
		{
			get
			{
				return Singletons.ViewModels.ContentDigaDetails;
			}
		}

		#endregion


		#region - - - - - - - View events - - - - - - - - - - -

		public ContentDigaDetails()
		{
			Log.Method(LogEntrySource.View, () =>
			{
				try
				{
					this.InitializeComponent();
				}
				finally
				{
					// Registration is in finally, so Singletons.Views holds the instance even when
					// InitializeComponent throws.
					Singletons.Views.ContentDigaDetails = this;
				}
			});
		}


		#endregion

		#region - - - - - - - Events - - - - - - - - - - - - - -

		/// <summary>
		/// Flips the toggle during the preview click; IsChecked is a nullable bool, so a null state
		/// stays null under the lifted negation.
		/// </summary>
		private void btnPrescription_PreviewClick(object sender, RoutedEventArgs e)
		{
			RadToggleButton sourceControl = (RadToggleButton)sender;
			sourceControl.IsChecked = !sourceControl.IsChecked;
		}

		#endregion
	}

	public partial class ContentDigas : SubControlBase, IContentView
	{
		#region - - - - - - - Properties - - - - - - - - - - -

		public ContentDigasViewModel ViewModel
		{
			get
			{
				return Singletons.ViewModels.ContentDigas;
			}
		}
		#endregion

		#region - - - - - - - View events - - - - - - - - - - -

		public ContentDigas()
		{
			Log.Method(LogEntrySource.View, () =>
			{
				try
				{
					this.InitializeComponent();
				}
				finally
				{
					Singletons.Views.ContentDigas = this;
				}
			});
		}

		#endregion
		#region - - - - - - - IView methods - - - - - - - - - - -

		public void ScrollToTop()
		{
			ScrollViewer.ScrollToTop();
		}

		public void FocusResultList()
		{
			ScrollViewer.Focus();
		}

		/// <summary>
		/// LineUp and LineDown move by one line, while PageUp and PageDown move by one viewport
		/// height.
		/// </summary>
		public void ScrollUp()
		{
			ScrollViewer.LineUp();
		}

		public void ScrollDown()
		{
			ScrollViewer.LineDown();
		}
		public void ScrollPageUp()
		{
			ScrollViewer.PageUp();
		}

		public void ScrollPageDown()
		{
			ScrollViewer.PageDown();
		}

		#endregion

		#region - - - - - - - Events - - - - - - - - - - - - - -

		private void txtDiga_LinkClicked(object sender, EventArgs e)
		{
			// The clicked link's data item, located through UIContext.Find, is the module whose
			// details are shown.
			ViewModel.ShowDigaDetails(UIContext.Find<GalsavanDigaModule>(sender));
		}

		#endregion
	}

}
