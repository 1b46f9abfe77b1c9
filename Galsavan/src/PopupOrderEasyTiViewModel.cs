using System;
using System.Linq;
using System.Windows.Controls;
using ObnoNix;
using ObnoNix.Models;
using GalsavanData.Configuration;
using GalsavanData.UserManagement.Entities;
using ZalvoVel;
using ZalvoVel.Data;
using ZalvoVel.Extensions;
using ZalvoVel.UI;

namespace Galsavan
{

	/// <summary>
	/// Picks the practice user whose licence supplies the billing address for an order and opens
	/// the terms PDF.
	/// </summary>
	public sealed class PopupOrderEasyTiViewModel : ViewModelBase
	{

		public PopupOrderEasyTi View { get; private set; }

		public Command TosCommand { get { return RegisterCommand(() => TosCommand, () => new Command(TosCommand_Execute)); } }

		private UserLicense _License;
		private GalsavanUser _User;
		private bool _TosAccepted;

		private UiConfig _UiConfig;

		private bool _IsGroupPractice;

		private bool _ExistsUserLicense;

		public GalsavanUser User { get { return _User; } set { Set(ref _User, value); } }

		public UserLicense License { get { return _License; } set { Set(ref _License, value); } }
		public bool TosAccepted { get { return _TosAccepted; } set { Set(ref _TosAccepted, value); } }

		public UiConfig UiConfig { get { return _UiConfig; } set { Set(ref _UiConfig, value); } }

		public bool IsGroupPractice { get { return _IsGroupPractice; } set { Set(ref _IsGroupPractice, value); } }

		public bool ExistsUserLicense { get { return _ExistsUserLicense; } set { Set(ref _ExistsUserLicense, value); } }

		public PopupOrderEasyTiViewModel(PopupOrderEasyTi view)
		{
			View = view;

			User = GetUserForBillingAddress();
			ExistsUserLicense = User != null;
			License = User?.UiConfig?.License;
		}


		public GalsavanUser GetUserForBillingAddress()
		{
			
			// An empty or missing user list yields null, which leaves ExistsUserLicense false and
			// License null.
			GalsavanUserCollection allUsers = Singletons.Session.UserManagementClient.GetUsers();
			if (allUsers == null || !allUsers.Any())
			{
				return null;
			}

			// Set before the search so the flag stays true only when a group practice user is
			// found below.
			IsGroupPractice = true;

			// A group practice user must be a Vidal user with a non-empty group practice name and
			// a doctor or dentist licence; the lowest Id wins so the choice is stable.
			GalsavanUser groupPracticeAdmin = allUsers
				.Where(u =>
					u.IsVidal &&
					!u.UiConfig?.License?.GroupPracticeName.IsNullOrEmpty() == true &&
					(u.UiConfig?.License?.IsDoctor == true || u.UiConfig?.License?.IsDentist == true))
				.OrderBy(u => u.Id)
				.FirstOrDefault();

			if (groupPracticeAdmin == null)
			{
				IsGroupPractice = false;

				// Fallback for single practices: the lowest-Id Vidal user holding any base,
				// dentist or psychotherapist module that has not expired.
				groupPracticeAdmin = allUsers
					.Where(user => user.IsVidal && (IsModuleBasePractice(user) || IsModuleDentistPractice(user) || IsModulePsychotherapistPractice(user)))
					.OrderBy(u => u.Id)
					.FirstOrDefault();
			}

			return groupPracticeAdmin;
		}



		private void TosCommand_Execute()
		{

			// Both a missing root directory and a missing file fall through to the log entry and
			// error dialog below.
			if (Storage.Paths.ApplicationRootDirectory != null)
			{
				string pdfPath = Storage.ApplicationRootDirectory("help", "AGB.pdf");

				if (pdfPath != null && System.IO.File.Exists(pdfPath))
				{
					PopupContentViewer.CreatePdf(
						"Allgemeinen Geschäftsbedingungen",
						Blob.FromFile(pdfPath)
					).Show();

					// Return so the error path runs only when the PDF could not be shown.
					return;
				}
			}

			ValbeRia.Logging.Log.Write(
				ValbeRia.Logging.LogEntrySeverity.CRITICAL,
				ValbeRia.Logging.LogEntrySource.UiLoginView,
				ValbeRia.Logging.LogEntryType.BUG,
				"File 'AGB.pdf' not found."
			);

			Dialog.Error(
				"'AGB.pdf' konnte nicht geöffnet werden."
			);

		}

		private static bool IsModuleBasePractice(GalsavanUser user)
		{
			// A module with no expiry date compares as false, so it never counts; an expiry of
			// today still counts.
			return (
				user.UiConfig?.License?.ModuleBase == true &&
				user.UiConfig?.License?.ModuleBaseExpiry?.Date >= DateTime.Today
			);
		}

		private static bool IsModuleDentistPractice(GalsavanUser user)
		{
			return (
				user.UiConfig?.License?.ModuleDentist == true &&
				user.UiConfig?.License?.ModuleDentistExpiry?.Date >= DateTime.Today
			);
		}

		private static bool IsModulePsychotherapistPractice(GalsavanUser user)
		{
			return (
				user.UiConfig?.License?.ModulePsychotherapist == true &&
				user.UiConfig?.License?.ModulePsychotherapistExpiry?.Date >= DateTime.Today
			);
		}
	}
}
