/*
 * Popup that requests a password reset for the account registered under an entered e-mail address.
 * The Email key is validated in a fixed order: mandatory first, then format, then no umlauts, so
 * only the first failing rule's message is shown. On save, the reset call runs asynchronously
 * behind a busy indicator. Its result either closes the popup with a confirmation or leaves it
 * open with a warning or error.
 */
using System;
using System.ComponentModel;
using Telerik.Windows.Controls;
using GalsavanData.Vidal.Results;
using ZalvoVel.Extensions;

namespace Galsavan
{
	public partial class PopupResetPassword : EditPopupBase
	{
		public new PopupResetPasswordViewModel ViewModel { get; private set; }

		public PopupResetPassword() : base()
		{
			ViewModel = new PopupResetPasswordViewModel(this);
			InitializeComponent();
		}




		#region PopupResetPassword members




		/// <summary>
		/// Gives the e-mail box keyboard focus once it has loaded.
		/// </summary>
		private void txtEmail_Loaded(object sender, System.Windows.RoutedEventArgs e)
		{
			(sender as RadWatermarkTextBox).Focus();
		}

		private void PopupResetPassword_Validate(object sender, ValidationEventArgs e)
		{
			switch (e.Key)
			{
				case "Email":
					{
						if (DataValidation.Mandatory(ViewModel.Email) == false)
						{
							e.ErrorMessage = "E-Mail-Adresse ist ein Pflichtfeld";
						}
						else if (DataValidation.EmailAddress(ViewModel.Email) == false)
						{
							e.ErrorMessage = "E-Mail-Adresse ist ungültig";
						}
						else if (DataValidation.VidalEmailUmlautRestriction(ViewModel.Email) == false)
						{
							e.ErrorMessage = "Die Eingabe von Umlauten wird nicht unterstützt. Bitte verwenden Sie eine alternative E-Mail-Adresse.";
						}
						break;
					}
				default:
					{
						// Any key other than Email throws, so every validation key raised by this
						// popup needs a case here.
						throw new ArgumentException($"Validation key '{e.Key}' not found.");
					}
			}
		}




		#endregion




		#region PopupBase & EditPopupBase members




		protected override void OnSave()
		{
			// try to reset password of Vidal account using the given email address
			Async.Create(() => Singletons.Session.VidalClient.ResetPassword(ViewModel.Email))
				.BusyIndicator(this)
				.Run(result =>
				{
					switch (result)
					{
						case VidalResetPasswordResult.Success:
							{
								// The popup closes before the confirmation appears. For the other
								// results it stays open so the address can be corrected.
								Close();
								Dialog.Information("Passwort zurücksetzen", "Sie erhalten in Kürze eine E-Mail, mit der Sie Ihr Passwort zurücksetzen können.");
								break;
							}
						case VidalResetPasswordResult.EmailAddressNotFound:
							{
								Dialog.Warning("Passwort zurücksetzen", "Eine Registrierung unter der angegebenen E-Mail Adresse konnte nicht gefunden werden.");
								break;
							}
						case VidalResetPasswordResult.Error:
							{
								Dialog.Error("Beim Zurücksetzen des Passworts ist ein Fehler aufgetreten.");
								break;
							}
						default:
							{
								// An unlisted result value throws inside the callback instead of
								// being silently ignored.
								throw new InvalidEnumArgumentException();
							}
					}
				});
		}




		#endregion
	}
}
