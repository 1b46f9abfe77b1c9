/*
 * Stores an unknown LANR in one of a user's five LANR slots. The constructor preselects a radio
 * button from the user's LanrCount, and the radio handlers update that choice by control name. On
 * save the choice may move up one slot before the value is written, and the user is then updated
 * through the user-management client. A panel in the popup can start the same save when the user
 * doesn't yet hold the LANR.
 */
using Npgsql;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using ZalvoVel.Extensions;

namespace Galsavan
{
	public partial class PopupUnkownLanr : EditPopupBase
	{
		#region Starter

		public PopupUnkownLanrViewModel ViewModel { get; private set; }

		/// <summary>
		/// The view model is built and given the new LANR before InitializeComponent, so it already
		/// exists when the XAML loads.
		/// </summary>
		public PopupUnkownLanr(string unkownLanr, int userId) : base()
		{
			ViewModel = new PopupUnkownLanrViewModel(this, userId);

			ViewModel.NewUnkownLanr = unkownLanr;

			InitializeComponent();

			// Select the radio button according to the current
			// LanrCount, because those labeled Lanr1, Lanr2... don't
			// necessarily correspond to User.Lanr1, User.Lanr2...
			switch (ViewModel.User.LanrCount) {
				case 1:
					ViewModel.SelectedLanr = PopupUnkownLanrViewModel.SelectedLanrs.Lanr1;
					break;
				case 2:
					ViewModel.SelectedLanr = PopupUnkownLanrViewModel.SelectedLanrs.Lanr2;
					break;
				case 3:
					ViewModel.SelectedLanr = PopupUnkownLanrViewModel.SelectedLanrs.Lanr3;
					break;
				case 4:
					ViewModel.SelectedLanr = PopupUnkownLanrViewModel.SelectedLanrs.Lanr4;
					break;
			}
		}

		#endregion

		protected override void OnSave()
		{
			PopupUnkownLanrViewModel.SelectedLanrs lanrSelection = ViewModel.SelectedLanr;

			// This increments up to radLanr4, not
			// just the ViewModel.User.LanrCount.
			if (ViewModel.User.LanrCount <= 4) {
				if (lanrSelection == PopupUnkownLanrViewModel.SelectedLanrs.Lanr1)
					lanrSelection = PopupUnkownLanrViewModel.SelectedLanrs.Lanr2;
				else if (lanrSelection == PopupUnkownLanrViewModel.SelectedLanrs.Lanr2)
					lanrSelection = PopupUnkownLanrViewModel.SelectedLanrs.Lanr3;
				else if (lanrSelection == PopupUnkownLanrViewModel.SelectedLanrs.Lanr3)
					lanrSelection = PopupUnkownLanrViewModel.SelectedLanrs.Lanr4;
				else if (lanrSelection == PopupUnkownLanrViewModel.SelectedLanrs.Lanr4)
					lanrSelection = PopupUnkownLanrViewModel.SelectedLanrs.Lanr5;
			}

			string selectedLanrString = ViewModel.NewUnkownLanr;

			switch (lanrSelection) {
				case PopupUnkownLanrViewModel.SelectedLanrs.Lanr1:
					ViewModel.User.Lanr1 = selectedLanrString;
					break;

				case PopupUnkownLanrViewModel.SelectedLanrs.Lanr2:
					ViewModel.User.Lanr2 = selectedLanrString;
					break;

				case PopupUnkownLanrViewModel.SelectedLanrs.Lanr3:
					ViewModel.User.Lanr3 = selectedLanrString;
					break;

				case PopupUnkownLanrViewModel.SelectedLanrs.Lanr4:
					ViewModel.User.Lanr4 = selectedLanrString;
					break;

				case PopupUnkownLanrViewModel.SelectedLanrs.Lanr5:
					ViewModel.User.Lanr5 = selectedLanrString;
					break;
			}

			// In this branch the update and the changes to the session run on the background task
			// under a busy indicator. RaiseSaved and Close(true) run only after it ends. The
			// session user object itself is kept, and only its selected user and LANR fields
			// change.
			if (ViewModel.User.IsVidal) {
				Async.Create(() => {
					Singletons.Session.UserManagementClient.UpdateUser(ViewModel.User, ViewModel.User.IsVidal, false, false, false, false);
					Singletons.Session.Current.User.SelectedAssignedUser = ViewModel.User;
					Singletons.Session.Current.User.SelectedLanr = ViewModel.NewUnkownLanr;
					Singletons.Session.Current.User.SelectedAssignedLanr = ViewModel.NewUnkownLanr;
				}).BusyIndicator(this).Run(() => {
					RaiseSaved();
					Close(true);
				});
			} else {
				// In this branch the update runs on the calling thread, and the session user is
				// replaced by the edited user.
				Singletons.Session.UserManagementClient.UpdateUser(ViewModel.User, ViewModel.User.IsVidal, false, false, false, false);
				Singletons.Session.Current.User = ViewModel.User;
				RaiseSaved();
				Close();
			}
		}

		private void RadioButton_Checked(object sender, RoutedEventArgs e)
		{
			// Buttons are matched by their XAML name; any name outside radLanr1 to radLanr5 leaves
			// the selection unchanged.
			switch (((FrameworkElement)sender).Name) {
				case "radLanr1":
					ViewModel.SelectedLanr = PopupUnkownLanrViewModel.SelectedLanrs.Lanr1;
					break;
				case "radLanr2":
					ViewModel.SelectedLanr = PopupUnkownLanrViewModel.SelectedLanrs.Lanr2;
					break;
				case "radLanr3":
					ViewModel.SelectedLanr = PopupUnkownLanrViewModel.SelectedLanrs.Lanr3;
					break;
				case "radLanr4":
					ViewModel.SelectedLanr = PopupUnkownLanrViewModel.SelectedLanrs.Lanr4;
					break;
				case "radLanr5":
					ViewModel.SelectedLanr = PopupUnkownLanrViewModel.SelectedLanrs.Lanr5;
					break;
			}
		}
	}

	/// <summary>
	/// The LANR choice of PopupUnkownLanr. HandleSaved saves it as the save button does, unless
	/// the user already has the LANR (the popup was saved before it closed).
	/// </summary>
	public class LanrInformationPanel : StackPanel
	{
		public void HandleSaved()
		{
			// If User is null, the comparison gives null rather than false, so nothing is saved.
			if (Parent is PopupUnkownLanr popup && popup.ViewModel.User?.Lanrs.Contains(popup.ViewModel.NewUnkownLanr) == false)
				popup.Save();
		}
	}
}
