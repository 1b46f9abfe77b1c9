/*
 * Shows HTML in a popup browser. The constructor puts the HTML in the view model, the Opened
 * handler loads it into the browser, and the Closed handler disposes the browser.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using WindowClosedEventHandler = Telerik.Windows.Controls.WindowClosedEventHandler;

namespace Galsavan
{
	public partial class PopupElectronicPrescriptionPreview : PopupBase
	{
		#region Starter

		public PopupElectronicPrescriptionPreviewViewModel ViewModel { get; private set; }

		public PopupElectronicPrescriptionPreview(string html) : base()
		{
			ViewModel = new PopupElectronicPrescriptionPreviewViewModel(this) { Html = html };

			InitializeComponent();
		}

		private void PopupElectronicPrescriptionPreview_Opened(object sender, EventArgs e)
		{
			WebBrowser.NavigateToString(ViewModel.Html);
		}

		private void PopupElectronicPrescriptionPreview_Closed(object sender, EventArgs e)
		{
			WebBrowser?.Dispose();
		}
		#endregion

		private void WebBrowser_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
		{
			// Marking F5 as handled keeps that key from reaching the browser, while every other
			// key passes through.
			e.Handled = e.Key == System.Windows.Input.Key.F5;
		}
	}
}
