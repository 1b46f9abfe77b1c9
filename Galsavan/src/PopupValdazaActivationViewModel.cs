/*
 * ActivateCommand validates the typed password and decrypts the embedded ValdaZa activator with a
 * key built from it. It loads and runs the activator only if the bytes carry an executable header.
 * A zero result from the entry point leads to storing the key, a release-management update, an
 * information dialog and a restart. The failure paths handled here log and show one shared error
 * dialog.
 */
using System;

namespace Galsavan;

/// <summary>
/// Unlocks the ValdaZa module in the same way as the emergency activation, and also updates
/// release management for the default business unit.
/// </summary>
public sealed class PopupValdazaActivationViewModel : ObnoNix.Models.ViewModelBase
{
	public PopupValdazaActivation View { get; }

	/// <summary>
	/// Hands RegisterCommand a factory that binds the command to ActivateCommand_Execute.
	/// </summary>
	public ZalvoVel.UI.Command ActivateCommand { get { return RegisterCommand(() => ActivateCommand, () => new ZalvoVel.UI.Command(ActivateCommand_Execute)); } }

	public PopupValdazaActivationViewModel(PopupValdazaActivation view)
	{
		View = view;
	}


	private void ActivateCommand_Execute()
	{
		// If the password field fails validation, nothing else runs.
		if (View.valPassword.RaiseValidate())
		{
			try
			{
				// The key is the fixed prefix followed by the typed password. Only a
				// SecurityException from here is caught, by the outer catch.
				var decrypted = ZalvoVel.Cryptography.ContentEncryption.Decrypt(Galsavan.Properties.FileResources.ValdaZaActivator, "ACTIVATOR_KEY_PREFIX" + View.txtPassword.Password);

				// Checks for the MZ signature that begins a Windows PE image before loading the
				// bytes as an assembly.
				if (decrypted[0] == 'M' && decrypted[1] == 'Z')
				{
					try
					{
						// Puts the stored install date into AppDomain data, where code loaded next
						// into this domain can read it.
						AppDomain.CurrentDomain.SetData("InstallDate", Singletons.Session.UserManagementClient.GetDictionaryValue("InstallDate"));
						System.Reflection.Assembly.Load(decrypted);

						var result = System.Reflection.Assembly.Load(decrypted).EntryPoint.Invoke(null, new object[] { });
						// Only 0 counts as success. A null or non-integer result makes this
						// unboxing throw, which ends in the catch below.
						if ((Int32)result == 0)
						{
							// The activator leaves its key in AppDomain data under "ValdaZaMode";
							// it is stored base64-encoded so it survives the restart.
							var pgxMode = AppDomain.CurrentDomain.GetData("ValdaZaMode") as byte[];
							// If nothing was left under ValdaZaMode, the as-cast gives null and
							// ToBase64String throws into the catch.
							Singletons.Session.UserManagementClient.SetDictionaryValue("ValdaZaMode", Convert.ToBase64String(pgxMode));
							// This runs after the key is stored. If it throws, the error dialog
							// appears even though the key is already saved.
							Singletons.Session.UserManagementClient.UpdateReleaseManagementForDefaultBusinessUnit(Singletons.Session.DefaultBusinessUnit, true);

							Dialog.Information("ValdaZa Modul", "Das ValdaZa Modul wurde aktiviert. Anwendung wird nun neugestartet.");

							ValbeRia.Logging.Log.Write(ValbeRia.Logging.LogEntrySeverity.Information
								, ValbeRia.Logging.LogEntrySource.Core
								, ValbeRia.Logging.LogEntryType.Debug
								, "Activation of the valdaza module successfull.");

							// Restarts the product executable from the application root with
							// "-restart" and hands over a callback that shuts down the current
							// application.
							ZalvoVel.ApplicationBase.Restart(
								System.IO.Path.Combine(Galsavan.Storage.ApplicationRootDirectory(), App.ProductName + ".exe")
								, "-restart"
								, () => System.Windows.Application.Current.Shutdown());

							// Written only once Restart has returned.
							ValbeRia.Logging.Log.Write(ValbeRia.Logging.LogEntrySeverity.Information
								, ValbeRia.Logging.LogEntrySource.Core
								, ValbeRia.Logging.LogEntryType.Debug
								, "Application will restart.");
						}
						else
						{
							ValbeRia.Logging.Log.Write(ValbeRia.Logging.LogEntrySeverity.Error
								, ValbeRia.Logging.LogEntrySource.General
								, ValbeRia.Logging.LogEntryType.Debug
								, "Activator returned and error status.");
							ShowErrorDialog();
						}
					}
					catch (Exception ex)
					{
						ValbeRia.Logging.Log.Write(ValbeRia.Logging.LogEntrySeverity.Error
							, ValbeRia.Logging.LogEntrySource.General
							, ValbeRia.Logging.LogEntryType.Debug
							, "Invoking activator failed.");
						ValbeRia.Logging.Log.Exception(ValbeRia.Logging.LogEntrySeverity.Error
							, ValbeRia.Logging.LogEntrySource.General
							, ex);

						ShowErrorDialog();
					}
				}
				else
				{
					ValbeRia.Logging.Log.Write(ValbeRia.Logging.LogEntrySeverity.Error
						, ValbeRia.Logging.LogEntrySource.General
						, ValbeRia.Logging.LogEntryType.Debug
						, "Decrypted activator invalid.");
					ShowErrorDialog();
				}
			}
			catch (System.Security.SecurityException)
			{
				ValbeRia.Logging.Log.Write(ValbeRia.Logging.LogEntrySeverity.Error
							, ValbeRia.Logging.LogEntrySource.General
							, ValbeRia.Logging.LogEntryType.Debug
							, "Error decrypting activator.");
				ShowErrorDialog();
			}
		}

        // This local function is shared by every failure branch above.
        void ShowErrorDialog()
        {
            Dialog.Error("Fehler beim Aktivieren des ValdaZa Moduls.");
        }
	}
}
