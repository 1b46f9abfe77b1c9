/*
 * Popup that shows plain text, a PDF, HTML or a XAML control, depending on which static factory
 * sets the view model. The constructor is private, so every instance comes from a factory. Each
 * factory fills one view model property after the constructor has already run InitializeComponent.
 * HTML is pushed into the browser only when the popup opens. Closing the popup shuts any open find
 * dialog windows and disposes the browser.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Telerik.Windows.Controls;
using Telerik.Windows.Documents.Fixed;
using Telerik.Windows.Controls.FixedDocumentViewersUI.Dialogs;
using ZalvoVel.Data;
using ZalvoVel.Extensions;
using ZalvoVel.UI;
using ZalvoVel.UI.Extended;
using ZalvoVel.UI.Extensions;

namespace Galsavan
{
	public partial class PopupContentViewer : PopupBase
	{
		public new PopupContentViewerViewModel ViewModel { get; private set; }
		public bool CloseOnPrinted { get; set; }
		/// <summary>
		/// Each access searches the visual tree under ContentPresenter again and returns the first
		/// RadPdfViewer it finds, because the predicate accepts every match.
		/// </summary>
		public RadPdfViewer PdfViewer => ContentPresenter.FindChild<RadPdfViewer>(UITreeType.Visual, child => true);
		public WebBrowser WebBrowser => ContentPresenter.FindChild<WebBrowser>(UITreeType.Visual, child => true);

		private Action PrintDelegate;

		private PopupContentViewer(string title)
			: base()
		{
			ViewModel = new PopupContentViewerViewModel(this);
			InitializeComponent();
			Title = title;
		}




		#region PopupContentViewer members




		private void PopupContentViewer_Opened(object sender, EventArgs e)
		{
			if (ViewModel.HtmlSource != null)
			{
				WebBrowser.NavigateToString(ViewModel.HtmlSource);
			}
		}

		private void PopupContentViewer_Closed(object sender, EventArgs e)
		{
			// Find dialogs are separate top-level windows, so every application window is scanned
			// and each one hosting a FindDialog is closed.
			System.Windows.Application.Current.Windows.Cast<Window>()
				.Where(window => window.Content is FindDialog)
				.ForEach(window => window.Close());
			// WebBrowser is null when the visual tree holds no browser.
			WebBrowser?.Dispose();
		}

		#region Create members

		public static PopupContentViewer CreatePlainText(string title, string text)
		{
			return new PopupContentViewer(title)
			{
				ViewModel = { PlainTextContent = text ?? "" }
			};
		}

		public static PopupContentViewer CreatePdf(string title, Blob pdf)
		{
			return new PopupContentViewer(title)
			{
				ViewModel =
				{
					PdfFile   = pdf,
					PdfSource = DocumentHelper.CreatePdfDocumentSource(pdf.Content)
				}
			};
		}

		public static PopupContentViewer CreateHtml(string title, string html)
		{
			return new PopupContentViewer(title)
			{
				ViewModel =
				{
					HtmlSource = html
				}
			};
		}

		public static PopupContentViewer CreateXaml(string title, Control control)
		{
			return new PopupContentViewer(title)
			{
				ViewModel =
				{
					XamlContent = control
				}
			};
		}

		#endregion

		#region Print members

		public PopupContentViewer HandlePrinted(Action action)
		{
			PrintDelegate = action;
			// Returns the popup itself so this call can be chained onto a factory call.
			return this;
		}

		public void RaisePrinted()
		{
			// The callback runs before the close step. Without a registered handler, only the
			// close can happen.
			PrintDelegate?.Invoke();
			if (CloseOnPrinted)
			{
				Close();
			}
		}

		#endregion

		#region PdfViewer members

		private void PdfViewer_DocumentChanged(object sender, DocumentChangedEventArgs e)
		{
			(sender as RadPdfViewer).FitToWidth();
		}

		#endregion

		#region HtmlViewer members

		private void WebBrowser_Navigated(object sender, System.Windows.Navigation.NavigationEventArgs e)
		{
			ViewModel.HtmlCanGoBack    = WebBrowser.CanGoBack;
			ViewModel.HtmlCanGoForward = WebBrowser.CanGoForward;
		}

		private void WebBrowser_PreviewKeyDown(object sender, KeyEventArgs e)
		{
			// F5 is marked as handled so the browser never receives it. All other keys pass
			// through unchanged.
			e.Handled = e.Key == Key.F5;
		}

		#endregion




		#endregion
	}
}
