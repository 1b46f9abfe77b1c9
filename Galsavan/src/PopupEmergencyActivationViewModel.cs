/*
 * Drives the emergency activation popup. ActivateCommand validates the typed password, decrypts an
 * embedded activator with a key built from it, and loads and runs it as an assembly. A zero result
 * from its entry point leads to storing the key it leaves in AppDomain data, then a restart. The
 * failure paths handled here are logged and each shows the same error dialog.
 */
using System;

namespace Galsavan
{
	public sealed class PopupEmergencyActivationViewModel : ObnoNix.Models.ViewModelBase
	{
		public PopupEmergencyActivation View { get; private set; }

		/// <summary>
		/// Hands RegisterCommand a factory that binds the command to ActivateCommand_Execute.
		/// </summary>
		public ZalvoVel.UI.Command ActivateCommand { get { return RegisterCommand(() => ActivateCommand, () => new ZalvoVel.UI.Command(ActivateCommand_Execute)); } }

		public PopupEmergencyActivationViewModel(PopupEmergencyActivation view)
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
					// The key is the fixed prefix followed by the typed password. A
					// SecurityException from this call reaches the outer catch.
					var decrypted = ZalvoVel.Cryptography.ContentEncryption.Decrypt(Galsavan.Properties.FileResources.EmergencyActivator, "ACTIVATOR_KEY_PREFIX" + View.txtPassword.Password);

					// Checks for the MZ signature that begins a Windows PE image before the bytes
					// are loaded.
					if (decrypted[0] == 'M' && decrypted[1] == 'Z')
					{
						try
						{
							// Puts the stored install date into AppDomain data, where code loaded
							// next into this domain can read it.
							System.AppDomain.CurrentDomain.SetData("InstallDate", Singletons.Session.UserManagementClient.GetDictionaryValue("InstallDate"));
							System.Reflection.Assembly.Load(decrypted);
							var result = System.Reflection.Assembly.Load(decrypted).EntryPoint.Invoke(null, new object[] { });
							// Only 0 counts as success. A null or non-integer result makes this
							// unboxing throw, which ends in the catch below.
							if ((Int32)result == 0)
							{
								// If no byte array was left under ReleaseE, the as-cast gives null
								// and ToBase64String throws into the catch.
								var emergencyModeKey = System.AppDomain.CurrentDomain.GetData("ReleaseE") as byte[];
								Singletons.Session.UserManagementClient.SetDictionaryValue("ReleaseE", Convert.ToBase64String(emergencyModeKey));
								
								Dialog.Information("Notfallpraxen Modul", "Das Notfallpraxen Modul wurde aktiviert. Anwendung wird nun neugestartet.");

								ValbeRia.Logging.Log.Write(ValbeRia.Logging.LogEntrySeverity.Information
									, ValbeRia.Logging.LogEntrySource.Core
									, ValbeRia.Logging.LogEntryType.Debug
									, "Activation of the emergency module successfull.");

								ZalvoVel.ApplicationBase.Restart(
									System.IO.Path.Combine(Galsavan.Storage.ApplicationRootDirectory(), App.ProductName + ".exe")
									, "-restart"
									, () => System.Windows.Application.Current.Shutdown());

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
                Dialog.Error("Fehler beim Aktivieren des Notfallpraxen Moduls.");
            }
        }
	}
}
