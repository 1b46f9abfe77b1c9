/*
 * Lets an administrator edit TI settings in one of two modes: a single connection with Url, user
 * name and password, or multiple BSNRs with selectable entries. The password boxes are kept in
 * step with the view model by change handlers and by the constructor. The Validate handler checks
 * each field by its key, and the checks depend on the mode. OnValidate trims the user name. OnSave
 * may run a connection test first, then calls Save, which writes config, credentials and logging
 * flags, and closes the popup.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Windows.Input;
using ZalvoVel.UI;
using ZalvoVel.UI.Extensions;
using ZalvoVel.UI.Controls;
using System.Windows.Controls;
using System.Windows;
using Galsavan.Models.Ti;
using ZalvoVel.Extensions;
using ValbeRia.Logging;

namespace Galsavan
{
	/// <summary>
	/// Popup zum Anpassen der Admin TI-Einstellungen.
	/// </summary>
	public partial class PopupSettingsAdminTi
	{
		public PopupSettingsAdminTiViewModel ViewModel { get; private set; }

		/// <summary>
		/// The change handlers below copy this value into the view model on every change.
		/// </summary>
		public string Password
		{
			get { return txtPassword.Password; }
			set { txtPassword.Password = value; }
		}

		public string MultiBSNRsPassword
		{
			get { return txtMultiBSNRsPassword.Password; }
			set { txtMultiBSNRsPassword.Password = value; }
		}

		public PopupSettingsAdminTi()
		{
			ViewModel = new PopupSettingsAdminTiViewModel(this);
			InitializeComponent();

			// The boxes are filled only after InitializeComponent, because they exist only from
			// that point.
			Password = ViewModel.Password;
			MultiBSNRsPassword = ViewModel.MultiBSNRsPassword;

			// Multi-BSNR mode shows "Schliessen" and a 700-wide popup. Single mode shows
			// "Abbrechen" at 500.
			btnCancel.Text = ViewModel.UseMultipleBSNRs ? "Schliessen" : "Abbrechen";
			this.PopupWidth = ViewModel.UseMultipleBSNRs ? 700 : 500;
		}

		private void txtPassword_PasswordChanged(object sender, RoutedEventArgs e)
		{
			ViewModel.Password = Password;
		}

		private void txtMultiBSNRsPassword_PasswordChanged(object sender, RoutedEventArgs e)
		{
			ViewModel.MultiBSNRsPassword = MultiBSNRsPassword;
		}

		private void PopupSettingsAdminTi_Validate(object sender, ValidationEventArgs e)
		{
			switch(e.Key)
			{
				case "Url":
					// Only a Url longer than one character is checked. An empty, null or
					// one-character Url passes.
					if(!ViewModel.UseMultipleBSNRs && !DataValidation.Url(ViewModel.Url) && ViewModel.Url?.Length > 1)
					{
						e.ErrorMessage = "Url ist ungültig";
					}
					break;

				case "UserName":
					// User name and password are required as a pair. Each error appears only when
					// the other field is filled, so both empty passes.
					if(!ViewModel.UseMultipleBSNRs && !DataValidation.Mandatory(ViewModel.UserName) && DataValidation.Mandatory(Password))
					{
						e.ErrorMessage = "Benutzername ist ein Pflichtfeld";
					}
					break;

				case "Password":
					if(!ViewModel.UseMultipleBSNRs && !DataValidation.Mandatory(Password) && DataValidation.Mandatory(ViewModel.UserName))
					{
						e.ErrorMessage = "Bitte geben Sie ein Passwort ein";
					}
					break;

				case "MultiBSNRsUrl":
					if(ViewModel.UseMultipleBSNRs)
					{
						// In multi-BSNR mode the Url is required and must also be valid.
						if(!DataValidation.Mandatory(ViewModel.MultiBSNRsUrl) || !DataValidation.Url(ViewModel.MultiBSNRsUrl))
						{
							e.ErrorMessage = "Url ist ungültig";
						}
					}
					break;

				case "MultiBSNRsUserName":
					if(ViewModel.UseMultipleBSNRs && !DataValidation.Mandatory(ViewModel.MultiBSNRsUserName))
					{
						e.ErrorMessage = "Benutzername ist ein Pflichtfeld";
					}
					break;

				case "MultiBSNRsPassword":
					if(ViewModel.UseMultipleBSNRs && !DataValidation.Mandatory(MultiBSNRsPassword))
					{
						e.ErrorMessage = "Bitte geben Sie ein Passwort ein";
					}
					break;

				// An unknown key throws, so every validation key used by the popup needs a case
				// here.
				default: throw new ArgumentException("Validation key '" + e.Key + "' not found.");
			}
		}

		/// <summary>
		/// Speichert die Untereinstellungen für TI Admin.
		/// </summary>
		public void Save()
		{
			// Only single mode writes the Url and credentials. Empty credentials go to the user
			// management dictionary as null.
			if(!ViewModel.UseMultipleBSNRs)
			{
				Config.Database.EasyTiUrl = ViewModel.Url;
				Singletons.Session.UserManagementClient.SetDictionaryValue("Ti.UserName", ViewModel.UserName.IsNullOrEmpty() ? null : ViewModel.UserName);
				Singletons.Session.UserManagementClient.SetDictionaryValue("Ti.Auth", ViewModel.Password.IsNullOrEmpty() ? null : ViewModel.Password);
				Singletons.Session.TiClient.ConnectionData.Username = ViewModel.UserName;
				Singletons.Session.TiClient.ConnectionData.Password = ViewModel.Password;
			}
			Config.App.UseMultipleBSNRs = ViewModel.UseMultipleBSNRs;

			Config.Logging.EasyTI = this.ViewModel.Logging;
			Config.Logging.EasyTICards = this.ViewModel.LoggingCards;

			// The flags are written to config and also set on Log directly.
			Log.LogEasyTI = this.ViewModel.Logging;
			Log.LogEasyTICards = this.ViewModel.LoggingCards;
		}

		protected override void OnValidate()
		{
			if(!ViewModel.UseMultipleBSNRs)
			{
				if(string.IsNullOrEmpty(txtUserName.Text))
				{
					txtUserName.Focus();
				}
				else if(string.IsNullOrEmpty(txtPassword.Password))
				{
					txtPassword.Focus();
				}
				btnSave.Focus();


				// A null user name stays null.
				ViewModel.UserName = ViewModel.UserName?.Trim();
			}
		}

		protected override void OnSave()
		{
			if(!ViewModel.UseMultipleBSNRs)
			{
				// A test runs only when the Url differs from the stored one, is longer than one
				// character, has no successful test yet, and both credentials are set. Otherwise
				// the popup saves at once.
				if(ViewModel.Url != Config.Database.EasyTiUrl && ViewModel.Url.Length > 1 && !ViewModel.IsConnectionTestSuccessful && !ViewModel.UserName.IsNullOrEmpty() && !ViewModel.Password.IsNullOrEmpty())
				{
					ViewModel.TestConnection(ViewModel.Url, ViewModel.UserName, ViewModel.Password).Run(result =>
					{
						// A failed test shows a warning and leaves the popup open without saving.
						if(!result)
						{
							Dialog.Warning("Verbindung", "Die Verbindung ist fehlgeschlagen.");
						}
						else
						{
							Save();
							this.Close();
						}
					});

				}
				else
				{
					Save();
					this.Close();
				}
			}
			else
			{
				Save();
				this.Close();
			}
		}

		/// <summary>
		/// The multi-BSNR password and the mode flag are not yielded.
		/// </summary>
		protected override IEnumerable OnGetState()
		{
			yield return ViewModel.UserName;
			yield return ViewModel.Password;
			yield return ViewModel.Url;
			yield return ViewModel.Entries;
		}

		/// <summary>
		/// Manuelle Behandlung der Änderung des TextBox-Wertes diese werden benötigt.
		/// Bei der Changed-Methode kommt diese Änderung nicht an.
		/// </summary>
		private void EntryListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			// A cleared selection gives null, which empties the password box.
			TIEntryModel entry = EntryListBox.SelectedItem as TIEntryModel;
			ViewModel.SelectedEntry = entry;
			txtMultiBSNRsPassword.Password = entry?.Password;
		}
	}
}
