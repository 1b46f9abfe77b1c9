using ObnoNix;
using ObnoNix.Models;
using GalsavanData.DataService.Entities;
using ZalvoVel.UI;

namespace Galsavan
{

	/// <summary>
	/// Holds the view and the document it displays; DigaDocument raises change notification through
	/// Set.
	/// </summary>
	public sealed class PopupDigaDocumentViewerViewModel : ViewModelBase
	{

		private GalsavanDigaDocument _DigaDocument;

		public PopupDigaDocumentViewerViewModel(PopupDigaDocumentViewer view, GalsavanDigaDocument digaDocument)
		{
			View = view;
			DigaDocument = digaDocument;
		}

		public PopupDigaDocumentViewer View { get; private set; }

		public GalsavanDigaDocument DigaDocument { get { return _DigaDocument; } set { Set(ref _DigaDocument, value); } }
	}

}
