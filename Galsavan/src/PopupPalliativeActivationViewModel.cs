/*
 * Activates a palliative-medicine module from a popup once the password field validates. It first
 * makes sure the current user holds the "solnorex_palliative" Vidal license, then decrypts an
 * embedded activator assembly with a key built from the entered password, loads it in-process and
 * invokes its entry point. Data passes between the application and the activator through AppDomain
 * data slots, and the returned key is persisted to the user-management dictionary. Every failure
 * path logs a warning and shows the same error dialog, and only success restarts the application.
 */
using System;
using System.Linq;
using ObnoNix.Models;
using ValbeRia.Logging;
using GalsavanData.Vidal.Entities;
using ZalvoVel.UI;
using ZalvoVel.UI.Controls;


namespace Galsavan
{
    public sealed class PopupPalliativeActivationViewModel : ViewModelBase
    {
        #region Properties

        public PopupPalliativeActivation View { get; private set; }

        public Command ActivateCommand => RegisterCommand(() => new Command(ActivateCommand_Execute));
        #endregion

        #region Constructors

        public PopupPalliativeActivationViewModel(PopupPalliativeActivation view)
        {
            View = view;
        }

        #endregion

        #region Command related

        /// <summary>
        /// This runs only if the password field validates. It adds the user license if the user has
        /// none, decrypts the activator with the entered password and runs it. The application
        /// restarts only when the activator returns 0.
        /// </summary>
        private void ActivateCommand_Execute()
        {
            // All four failure paths share this local function, so the user sees one message
            // whatever the cause.
            void ShowErrorDialog() => Dialog.Error("Fehler beim Aktivieren des Palliativmedizin Moduls.");

            // When validation fails, the method returns without a dialog or log entry of its own.
            if (View.valPassword.RaiseValidate())
            {
                // The outer handler catches only SecurityException, so any other exception from
                // the license calls or the decryption propagates to the caller.
                try
                {
                    // vidal user license hinzufuegen, wenn nicht vorhanden
                    if (Singletons.Session.Current.User.VidalGuid != null)
                    {
                        // When the user has no VidalGuid, the license step is skipped and
                        // activation still continues.
                        VidalLicense[] licenses = Singletons.Session.VidalClient.GetUserLicenses(Singletons.Session.Current.User.VidalGuid);
                        // A null license array is treated like a missing license, and the product
                        // name is matched by exact, case-sensitive string equality.
                        if (licenses is null || !licenses.Any(license => license.Product == "solnorex_palliative"))
                        {
                            // The new license starts today with a fixed expiry; an existing
                            // matching license is left untouched, so repeated activations add no
                            // duplicates.
                            Singletons.Session.VidalClient.CreateUserLicense(Singletons.Session.Current.User.VidalGuid, new VidalLicense()
                            {
                                Product = "solnorex_palliative",
                                CreatedDate = DateTime.Today,
                                ExpiryDate = new DateTime(2099, 01, 01),
                            });
                        }
                    }


                    // The key is a fixed prefix followed by the entered password, so a different
                    // password yields different bytes.
                    byte[] palliativerDll = ZalvoVel.Cryptography.ContentEncryption.Decrypt(Galsavan.Properties.FileResources.PalliativeActivator, "<ACTIVATOR_PASSWORD_PREFIX>" + View.txtPassword.Password);
                    // Checks the two-byte "MZ" header of a Windows executable. A wrong password
                    // fails here or throws a SecurityException during decryption.
                    if (palliativerDll[0] == 0x4D && palliativerDll[1] == 0x5A)
                    {
                        try
                        {
                            // The activator reads InstallDate from AppDomain data and, on success,
                            // leaves its result under "ReleaseP". That result is stored
                            // base64-encoded in the dictionary.
                            AppDomain.CurrentDomain.SetData("InstallDate", Singletons.Session.UserManagementClient.GetDictionaryValue("InstallDate"));
                            System.Reflection.Assembly ass = System.Reflection.Assembly.Load(palliativerDll);
                            // The entry point is called with an empty argument array. If it
                            // returns void, the null result fails the unboxing cast with a
                            // NullReferenceException, which the inner catch handles.
                            int ret = (int)ass.EntryPoint.Invoke(null, new object[] { });
                            if (ret == 0)
                            {
                                // The as-cast gives null when the slot is empty or not a byte
                                // array. Convert.ToBase64String then throws ArgumentNullException,
                                // which lands in the inner catch.
                                var lizenzKeyValidiert = AppDomain.CurrentDomain.GetData("ReleaseP") as byte[];
                                Singletons.Session.UserManagementClient.SetDictionaryValue("ReleaseP", Convert.ToBase64String(lizenzKeyValidiert));
                                Dialog.Information("Palliativmedizin Modul", "Das Palliativmedizin Modul wurde aktiviert. Anwendung wird nun neugestartet.");
                                Log.Write(LogEntrySeverity.Information, LogEntrySource.None, LogEntryType.Unknown, "Activation of the palliative module successfull.");
                                // The application relaunches its own executable from the root
                                // directory with "-restart" and passes Shutdown as the callback.
                                // The following log line is written only after Restart returns.
                                ZalvoVel.ApplicationBase.Restart(System.IO.Path.Combine(Storage.ApplicationRootDirectory(), App.ProductName + ".exe"), "-restart", () => System.Windows.Application.Current.Shutdown());
                                Log.Write(LogEntrySeverity.Information, LogEntrySource.None, LogEntryType.Unknown, "Application will restart.");
                            }
                            else
                            {
                                Log.Write(LogEntrySeverity.Warning, LogEntrySource.Unknown, LogEntryType.Unknown, "Activator returned and error status.");
                                ShowErrorDialog();
                            }
                        }
                        catch (Exception ex)
                        {
                            // This catch also covers the load, the dictionary writes and the
                            // restart, and reports all of them as an invocation failure.
                            Log.Write(LogEntrySeverity.Warning, LogEntrySource.Unknown, LogEntryType.Unknown, "Invoking activator failed.");
                            Log.Exception(LogEntrySeverity.Warning, LogEntrySource.Unknown, ex);
                            ShowErrorDialog();
                        }
                    }
                    else
                    {
                        Log.Write(LogEntrySeverity.Warning, LogEntrySource.Unknown, LogEntryType.Unknown, "Decrypted activator invalid.");
                        ShowErrorDialog();
                    }
                }
                catch (System.Security.SecurityException)
                {
                    Log.Write(LogEntrySeverity.Warning, LogEntrySource.Unknown, LogEntryType.Unknown, "Error decrypting activator.");
                    ShowErrorDialog();
                }
            }

            #endregion
        }
    }
}
