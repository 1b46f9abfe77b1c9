/*
 * Keeps at most one interactions popup open through a static reference. Show closes any popup
 * still open before it opens a new one with the given message. The Closed handler clears that
 * reference and, if the user ticked "do not show again", records it in the view state.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace Galsavan
{
	public partial class PopupInteractionsPreview : PopupBase
	{
		private static PopupInteractionsPreview Singleton;

		private PopupInteractionsPreviewViewModel _ViewModel;
		public PopupInteractionsPreviewViewModel ViewModel
		{
			get => _ViewModel;
			set => Set(ref _ViewModel, value);
		}

		PopupInteractionsPreview()
		{
			ViewModel = new PopupInteractionsPreviewViewModel(this);

			InitializeComponent();
		}

		public static void Show(string message)
		{
			if (Singleton != null) {
				Singleton.Close();
				Singleton = null;
			}

			Singleton = new  PopupInteractionsPreview();
			Singleton.ViewModel.Message = message;
			// This calls the instance Show inherited from the base class, not this static
			// overload.
			Singleton.Show();
		}

		private void PopupInteractionsPreview_Closed(object sender, EventArgs e)
		{
			Singleton = null;

			// The flag is stored only when ticked; closing with it unticked leaves any earlier
			// value unchanged.
			if (ViewModel.DoNotShowAgain) {
				Config.ViewState.AmtsDialogShown = true;
			}
		}
	}
}
