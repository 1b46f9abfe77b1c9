/*
 * A popup for editing the current user's settings: it builds its view model before its components,
 * checks each bound field by validation key, and keeps a select-all box in step with the
 * assigned-user check boxes. OnValidate copies the checked assigned users into the user. OnSave
 * then takes one of two paths. For IsVidal users it sends an update to the Vidal client in the
 * background, logs in again and copies the server's user data back before storing it. Other users
 * go straight to the user-management client.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using Telerik.Windows.Controls;
using Galsavan;
using ZalvoVel.Extensions;
using ZalvoVel.UI;
using ValbeRia.Entities;
using GalsavanData.Vidal.Results;

/*-------------------------------------------------------------------------------
  PopupUserSettings
  ---------------------------------------------------------------------------------*/
namespace Galsavan
{
	/// <summary>
	/// Interaction logic for PopupUserSettings.xaml
	/// </summary>
	public partial class PopupUserSettings : EditPopupBase
	{
		/*-----------------------------------------------------
		  ViewModel
		  ---------------------------------------------------*/
		public PopupUserSettingsViewModel ViewModel { get; private set; }

		/*-----------------------------------------------------
		  PopupUserSettings
		  ---------------------------------------------------*/
		public PopupUserSettings()
		{
			// The view model is created before InitializeComponent, so it already exists when the
			// components are built.
			ViewModel = new PopupUserSettingsViewModel( this );

			// The components must exist before UpdateSelectAll, which writes to
			// chkAllAssignedUsers.
			InitializeComponent();

			// MVVM-Binding hackery
			UpdateSelectAll();
		}

		/*-----------------------------------------------------
		  (Event Handlers)
		  ---------------------------------------------------*/
		private void chkAllAssignedUsers_CheckedChanged(object sender, RoutedEventArgs e)
		{
			// IsChecked is nullable and .Value throws when it is null, so this handler expects the
			// box to be either checked or unchecked.
			var check = chkAllAssignedUsers.IsChecked.Value;

			// Only visible entries are changed; hidden entries keep their current check state.
			ViewModel.AssignedUsers
				.SelectVisible()
				.SetChecked(check);

			// The clicked value is written back in case item check events ran UpdateSelectAll
			// during SetChecked and set this box to a mixed state.
			chkAllAssignedUsers.IsChecked = check;
		}

		// MVVM-Binding hackery
		private void chkAssignedUser_CheckedChanged(object sender, RoutedEventArgs e)
		{
			// Recomputes the select-all box from the visible entries after any single box changes.
			UpdateSelectAll();
		}

		/*-----------------------------------------------------
		  Validation
		  ---------------------------------------------------*/
		private void PopupUserSettings_Validate(object sender, ValidationEventArgs e)
		{
			// Each case sets ErrorMessage for the first rule that fails in its chain and leaves it
			// unset otherwise; an unknown key throws (default case).
			switch( e.Key )
			{
				case "UserName":
					// The duplicate check leaves out the user with the same Id, so keeping one's
					// own unchanged name is not reported as a duplicate.
					if( !DataValidation.Mandatory( ViewModel.User.UserName ) )
						e.ErrorMessage = "Benutzername ist ein Pflichtfeld";
					else if( !DataValidation.UserName( ViewModel.User.UserName ) )
						e.ErrorMessage = "Benutzername muss alphanumerisch sein";
					else if( !DataValidation.NoDuplicate( ViewModel.User.UserName, ViewModel.Users.Where( u => u.Id != ViewModel.User.Id ).Select( u => u.UserName ) ) )
						e.ErrorMessage = "Dieser Benutzername ist bereits in Verwendung";
					break;
				case "Email":
					// An email is required only for IsVidal users, but the format, umlaut and
					// duplicate checks run for every user.
					if( ViewModel.User.IsVidal && !DataValidation.Mandatory( ViewModel.User.Email ) )
						e.ErrorMessage = "E-Mail-Adresse ist ein Pflichtfeld";
					else if( !DataValidation.EmailAddress( ViewModel.User.Email ) )
						e.ErrorMessage = "E-Mail-Adresse ist ungültig";
					else if (!DataValidation.VidalEmailUmlautRestriction(ViewModel.User.Email))
						e.ErrorMessage = "Die Eingabe von Umlauten wird nicht unterstützt. Bitte verwenden Sie eine alternative E-Mail-Adresse.";
					else if( !DataValidation.NoDuplicate( ViewModel.User.Email, ViewModel.Users.Where( u => u.Id != ViewModel.User.Id ).Select( u => u.Email ), true, true ) )
						e.ErrorMessage = "Diese E-Mail-Adresse ist bereits in Verwendung";
					break;
				case "Salutation":
					if( ViewModel.User.IsVidal && !DataValidation.Mandatory( ViewModel.User.Salutation ) )
						e.ErrorMessage = "Anrede ist ein Pflichtfeld";
					break;
				case "FirstName":
					if( ViewModel.User.IsVidal && !DataValidation.Mandatory( ViewModel.User.FirstName ) )
						e.ErrorMessage = "Vorname ist ein Pflichtfeld";
					break;
				case "LastName":
					if( ViewModel.User.IsVidal && !DataValidation.Mandatory( ViewModel.User.LastName ) )
						e.ErrorMessage = "Nachname ist ein Pflichtfeld";
					break;
				case "Phone":
					if( !DataValidation.PhoneNumber( ViewModel.User.Phone ) )
						e.ErrorMessage = "Telefonnummer ist ungültig";
					break;
				case "City":
					if( !DataValidation.ZipCode( ViewModel.User.ZipCode ) )
						e.ErrorMessage = "Postleitzahl ist ungültig";
					break;
				case "Profession":
					if( ViewModel.User.IsVidal && !DataValidation.Mandatory( ViewModel.Profession ) )
						e.ErrorMessage = "Beruf ist ein Pflichtfeld";
					break;
				case "Discipline":
					// A discipline is required only when the chosen profession has disciplines.
					// With no profession, the ?. gives null, null == true is false, and no error
					// is set.
					if( ViewModel.User.IsVidal && ViewModel.Profession?.Disciplines.Any() == true && !DataValidation.Mandatory( ViewModel.Discipline ) )
						e.ErrorMessage = "Fachgebiet ist ein Pflichtfeld";
					break;

				case "Lanr1":
					// Both LANR checks on the first slot apply only to IsVidal users; the other
					// slots are checked for format for every user.
					if( ViewModel.User.IsVidal && !DataValidation.Mandatory( ViewModel.User.Lanr1 ) )
						e.ErrorMessage = "LANR ist ein Pflichtfeld";
					else if( ViewModel.User.IsVidal && !DataValidation.Lanr( ViewModel.User.Lanr1 ) )
						e.ErrorMessage = "LANR ist ungültig";
					break;
				case "Lanr2":
					// Each slot is compared only against the first n entries of Lanrs, where n is
					// one less than the slot number; for example, Lanr4 is checked against
					// Take(3). A repeated value is therefore reported on the later field.
					if( !DataValidation.Lanr( ViewModel.User.Lanr2 ) )
						e.ErrorMessage = "LANR ist ungültig";
					else if( !DataValidation.NoDuplicate( ViewModel.User.Lanr2, ViewModel.User.Lanrs.Take( 1 ), true, true ) )
						e.ErrorMessage = "LANR darf nicht mehrmals verwendet werden";
					break;
				case "Lanr3":
					if( !DataValidation.Lanr( ViewModel.User.Lanr3 ) )
						e.ErrorMessage = "LANR ist ungültig";
					else if( !DataValidation.NoDuplicate( ViewModel.User.Lanr3, ViewModel.User.Lanrs.Take( 2 ), true, true ) )
						e.ErrorMessage = "LANR darf nicht mehrmals verwendet werden";
					break;
				case "Lanr4":
					if( !DataValidation.Lanr( ViewModel.User.Lanr4 ) )
						e.ErrorMessage = "LANR ist ungültig";
					else if( !DataValidation.NoDuplicate( ViewModel.User.Lanr4, ViewModel.User.Lanrs.Take( 3 ), true, true ) )
						e.ErrorMessage = "LANR darf nicht mehrmals verwendet werden";
					break;
				case "Lanr5":
					if( !DataValidation.Lanr( ViewModel.User.Lanr5 ) )
						e.ErrorMessage = "LANR ist ungültig";
					else if( !DataValidation.NoDuplicate( ViewModel.User.Lanr5, ViewModel.User.Lanrs.Take( 4 ), true, true ) )
						e.ErrorMessage = "LANR darf nicht mehrmals verwendet werden";
					break;

				case "AssignedUsers":
					// For IsVidal users, each unchecked entry is checked for whether any
					// assignment is left apart from this user. Example: a staff member whose only
					// assignment is this user, once unchecked, has none left, so an error is set.
					if( ViewModel.User.IsVidal && ViewModel.AssignedUsers
					    .SelectChecked( false )
					    .Any( u => u.AssignedUsers.Where( u2 => u2.Id != ViewModel.User.Id ).None() ) )
					{
						e.ErrorMessage = "Die aktuelle Auswahl würde dazu führen, dass ein oder mehrere Mitarbeiter keinem Arzt mehr zugeordnet wären";
					}
					break;

				default:
					throw new ArgumentException( "Validation key '" + e.Key + "' not found." );
			}
		}

		/*-----------------------------------------------------
		  OnValidate
		  ---------------------------------------------------*/
		protected override void OnValidate()
		{
			// Focus goes to the first empty field among user name, profession and specialty, then
			// always moves to the save button.
			if( string.IsNullOrEmpty( txtUserName.Text ) )
				txtUserName.Focus();
			else if( string.IsNullOrEmpty( cmBxProfession.Text ) )
				cmBxProfession.Focus();
			else if( string.IsNullOrEmpty( cmBxSpecialty.Text ) )
				cmBxSpecialty.Focus();

			btnSave.Focus();

			ViewModel.User.Wellform();

			if( ViewModel.User.IsVidal )
			{
				// Update assigned users
				ViewModel.User.AssignedUsers.Clear();
				// The user's assignments are replaced by the checked entries only for IsVidal
				// users; other users keep their existing list.
				ViewModel.User.AssignedUsers.AddRange( ViewModel.AssignedUsers.SelectChecked() );
			}
		}

		/*-----------------------------------------------------
		  OnSave
		  ---------------------------------------------------*/
		protected override void OnSave()
		{
			// save to vidal
			if( ViewModel.User.IsVidal )
			{
				// The background call returns either a VidalLogin, after a successful update, or
				// the VidalUpdateUserResult when the update did not succeed. The Run callback
				// branches on which of the two it gets.
				Async.Create<object>( () =>
				{
					// Salutation, title, profession and discipline are sent as ids looked up from
					// the edited values; each id is null when its lookup or selection is null.
					var u = GalsavanData.Vidal.Entities.VidalUser.FromUser( ViewModel.User, Singletons.Session.Current.VidalUserId );

					u.SalutationId = DataLookup.GetSalutation( ViewModel.User.Salutation )?.Id;
					u.TitleId = DataLookup.GetTitle( ViewModel.User.Title )?.Id;
					u.ProfessionId = ViewModel.Profession?.Id;
					u.DisciplineId = ViewModel.Discipline?.Id;

					VidalUpdateUserResult result = Singletons.Session.VidalClient.UpdateUser(u);

					// Logging in again with the email just saved and the session's stored password
					// fetches the updated settings.
					if( result == VidalUpdateUserResult.Ok )
					{
						// force refresh of vidal-based settings
						return Singletons.Session.VidalClient.Login( ViewModel.User.Email, Singletons.Session.Current.VidalPassword );
					}
					else
					{
						return result;
					}


				} ).BusyIndicator( this ).Run( login =>
				{
					if( login is VidalLogin login2 )
					{
						// On a successful login the server's user data overwrites the edited user.
						// It is saved locally, becomes the session user, and the popup closes with
						// true.
						if( login2.Result == VidalLoginResult.Ok )
						{
							// update user settings from vidal
							login2.User.CopyTo( ViewModel.User );
							ViewModel.User.Wellform();

							Singletons.Session.UserManagementClient.UpdateUser( ViewModel.User, ViewModel.User.IsVidal, false, ViewModel.User.IsVidal, false, false );
							Singletons.Session.Current.User = ViewModel.User;

							Close( true );
						}
						else
						{
							Dialog.Error( "Beim Speichern der Benutzerdaten ist ein Fehler aufgetreten." );
						}
					}
					else if( login is VidalUpdateUserResult result )
					{
						// Ok never reaches this branch because it leads to a login. An Error
						// result shows a message, and any other value throws.
						if( result == VidalUpdateUserResult.Error )
							Dialog.Error( "Beim Speichern der Benutzerdaten ist ein Fehler aufgetreten." );
						else
							throw new InvalidEnumArgumentException();
					}
					else
						throw new NotSupportedException();
				} );
			}
			else
			{
				// Users without IsVidal are saved locally only and the popup closes without a
				// Vidal round trip.
				Singletons.Session.UserManagementClient.UpdateUser( ViewModel.User, ViewModel.User.IsVidal, false, ViewModel.User.IsVidal, false, false ); // save to galsavan only
				Singletons.Session.Current.User = ViewModel.User;
				Close();
			}
		}

		/*-------------------------------------------------------------------------------
		  OnGetState
		  ---------------------------------------------------------------------------------*/
		protected override IEnumerable OnGetState()
		{
			// The yielded sequence covers every edited field plus each assigned user's Id and
			// check state, so a change to any of them changes the sequence. A new editable field
			// has to be added here to be part of the state.
			yield return ViewModel.User.UserName;
			yield return ViewModel.User.Email;
			yield return ViewModel.User.FirstName;
			yield return ViewModel.User.LastName;
			yield return ViewModel.User.Salutation;
			yield return ViewModel.User.Title;
			yield return ViewModel.User.Phone;
			yield return ViewModel.User.Street;
			yield return ViewModel.User.ZipCode;
			yield return ViewModel.User.City;
			yield return ViewModel.Profession?.Id;
			yield return ViewModel.Discipline?.Id;
			yield return ViewModel.User.Lanr1;
			yield return ViewModel.User.Lanr2;
			yield return ViewModel.User.Lanr3;
			yield return ViewModel.User.Lanr4;
			yield return ViewModel.User.Lanr5;
			yield return ViewModel.User.TelematikId;

			foreach( var user in ViewModel.AssignedUsers )
			{
				yield return user.Id;
				yield return user.IsChecked;
			}
		}

		/// <summary>
		/// Hacky update select all checkbox
		/// </summary>
		public void UpdateSelectAll()
		{
			// Only visible entries count, matching the select-all handler, which also changes only
			// visible entries.
			chkAllAssignedUsers.IsChecked = ViewModel.AssignedUsers.SelectVisible().GetCheckedState();
		}
	}
}
