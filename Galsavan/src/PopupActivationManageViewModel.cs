using System;
using System.Collections.Generic;
using System.Linq;
using GalsavanData.Configuration;
using GalsavanData.OrderServer;
using GalsavanData.OrderServer.Templates;
using GalsavanData.Vidal.Entities;
using ObnoNix.Models;
using ZalvoVel.Extensions;
using ZalvoVel.UI;

namespace Galsavan
{
    /// <summary>
    /// View model of the management of an active licence: shows the booked modules, books or
    /// cancels the additional modules (ad-free, HZV), and cancels the licence at month end.
    /// </summary>
    public sealed class PopupActivationManageViewModel : ViewModelBase
    {
        private UserLicense _License;

        public PopupActivationManage View { get; private set; }

        public Command ManageModulesCommand => RegisterCommand(() => ManageModulesCommand, () => new Command(ManageModulesCommand_Execute));

        public Command CancelLicenseCommand => RegisterCommand(() => CancelLicenseCommand, () => new Command(CancelLicenseCommand_Execute));

        public UserLicense License
        {
            get { return _License; }
            set
            {
                Set(ref _License, value);
                RaisePropertyChanged(nameof(LicenseNames));
            }
        }

        public string LicenseNames => License == null ? null : string.Join(", ", VidalLicenseNames.GetLicenseName(License, true, false));

        public PopupActivationManageViewModel(PopupActivationManage view)
        {
            View = view;
            // The licence is built from the current UI config; the config is replaced only in
            // SaveLicense.
            License = new UserLicense(Config.ViewState.CurrentUiConfig.License);
        }

        /// <summary>
        /// This is read anew each time. For example, on the 15th of March: 1 March, plus one month
        /// is 1 April, minus one day is 31 March. In December it gives 31 December of the same
        /// year.
        /// </summary>
        private static DateTime EndOfMonth => new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1).AddMonths(1).AddDays(-1);

        /// <summary>
        /// The practice name comes first, then the group practice, then the person. An empty last
        /// name gives an empty string even if a first name is set.
        /// </summary>
        private string ClientName => !License.PracticeName.IsNullOrEmpty() ? License.PracticeName
            : !License.GroupPracticeName.IsNullOrEmpty() ? License.GroupPracticeName
            : License.LastName.IsNullOrEmpty() ? string.Empty : License.FirstName + " " + License.LastName;

        private void ManageModulesCommand_Execute()
        {
            var popup = new PopupActivationManageModules();
            // Modules change only when the dialog is saved.
            popup.HandleSaved(() => ChangeModules(popup.ViewModel.ModuleAdFree, popup.ViewModel.ModuleHzv));
            popup.Show();
        }

        /// <summary>
        /// New modules are ordered by mail and booked at the licence server; dropped modules are
        /// cancelled by mail, end with the month at the licence server and are switched off here.
        /// </summary>
        private void ChangeModules(bool adFree, bool hzv)
        {
            // Booked as the dialog shows it: by the licence's flags, which a dropped module clears and
            // a cancelled licence keeps until its modules run out.
            var changes = new[]
            {
                (Product: "data4doc_adfree", Booked: License.ModuleAdFree, Wanted: adFree),
                (Product: "data4doc_hzv", Booked: License.ModuleHzv, Wanted: hzv),
            };
            // For example, with ad-free booked and only HZV wanted, added holds HZV and removed
            // holds ad-free.
            string[] added = changes.Where(c => c.Wanted && !c.Booked).Select(c => c.Product).ToArray();
            string[] removed = changes.Where(c => !c.Wanted && c.Booked).Select(c => c.Product).ToArray();
            string guid = Singletons.Session.Current.User.VidalGuid;

            if (added.Any())
            {
                string mailInfo = string.Empty;
                string template = OrderMailTemplate.GenerateMailTemplate(ClientName, License.Street, License.ZipCode, License.City, License.Email, License.BillingEmail, License.Phone,
                    License.SelectedPrimarySystemProduct, guid, VidalLicenseNames.GetLicenseName(License, false, false),
                    added.Select(product => VidalLicenseNames.GetDisplayName(product, false)).ToArray(), null, false, ref mailInfo);

                // If the order mail fails, nothing is booked, no cancellation is sent and the
                // local licence stays as it was.
                if (!OrderServerClient.MailTemplate("data4doc: Bestellung", template, mailInfo))
                {
                    Dialog.Information("Lizenzierung", "Beim Bestellvorgang ist ein Fehler aufgetreten.");
                    return;
                }

                // Remote licences are created only after the order mail went out.
                foreach (string product in added)
                    Singletons.Session.VidalClient.CreateUserLicense(guid, new VidalLicense { Product = product, CreatedDate = DateTime.Today, ExpiryDate = new DateTime(2099, 1, 1) });
            }

            if (removed.Any())
            {
                string body = CancelLicenseMailTemplate.GenerateMailTemplate(ClientName, License.Street, License.ZipCode, License.City, License.Email, License.BillingEmail, License.Phone,
                    EndOfMonth, guid, string.Join(", ", removed.Select(product => VidalLicenseNames.GetDisplayName(product, false))));

                if (!OrderServerClient.MailTemplate("data4doc: Kündigung", body))
                {
                    Dialog.Information("Lizenzierung", "Bei der Kündigung ist ein Fehler aufgetreten.");
                    return;
                }

                EndRemoteLicenses(guid, removed);
            }

            var license = new UserLicense(License);
            // Only modules that were actually added or removed get new flags and expiry dates; the
            // others keep theirs.
            if (added.Contains("data4doc_adfree") || removed.Contains("data4doc_adfree"))
            {
                license.ModuleAdFree = adFree;
                // A dropped module loses its flag at once but keeps running until the end of the
                // month.
                license.ModuleAdFreeExpiry = adFree ? new DateTime(2099, 1, 1) : EndOfMonth;
            }
            if (added.Contains("data4doc_hzv") || removed.Contains("data4doc_hzv"))
            {
                license.ModuleHzv = hzv;
                license.ModuleHzvExpiry = hzv ? new DateTime(2099, 1, 1) : EndOfMonth;
            }
            // The licence is saved even when nothing changed; the message below only shows for a
            // change.
            SaveLicense(license);

            if (added.Any() || removed.Any())
                Dialog.Information("Lizenzierung", "Ihre Änderung der Module wurde übermittelt.");
        }

        private void CancelLicenseCommand_Execute()
        {
            if (License.IsCancellationInProgress)
            {
                // While a cancellation is in progress, CancellationDate is expected to have a
                // value.
                Dialog.Information("Lizenzierung", "Die Lizenz ist bereits zum " + License.CancellationDate.Value.ToString("dd.MM.yyyy") + " gekündigt.");
                return;
            }

            if (!Dialog.Confirmation("Lizenz kündigen", "Möchten Sie Ihre Lizenz zum " + EndOfMonth.ToString("dd.MM.yyyy") + " kündigen?", "Kündigen", "Abbrechen"))
                return;

            string guid = Singletons.Session.Current.User.VidalGuid;
            string body = CancelLicenseMailTemplate.GenerateMailTemplate(ClientName, License.Street, License.ZipCode, License.City, License.Email, License.BillingEmail, License.Phone,
                EndOfMonth, guid, LicenseNames);

            if (!OrderServerClient.MailTemplate("data4doc: Kündigung", body))
            {
                Dialog.Information("Lizenzierung", "Bei der Kündigung ist ein Fehler aufgetreten.");
                return;
            }

            // With null, every remote licence of the user is cut back to the end of the month.
            var licenses = EndRemoteLicenses(guid, null);
            var license = new UserLicense(License) { CancellationDate = EndOfMonth };
            // The remote date wins, and after EndRemoteLicenses it is at most the end of the
            // month. Without a remote licence, the local date is capped at the end of the month.
            // Null stays null, because a comparison with null is false.
            DateTime? Expiry(string product, DateTime? current) => licenses.FirstOrDefault(l => l.Product.Equals(product, StringComparison.OrdinalIgnoreCase))?.ExpiryDate ?? (current > EndOfMonth ? EndOfMonth : current);
            license.ModuleBaseExpiry = Expiry("data4doc_base", license.ModuleBaseExpiry);
            license.ModuleAdditionalDoctorExpiry = Expiry("data4doc_additionaldoctor", license.ModuleAdditionalDoctorExpiry);
            license.ModuleDentistExpiry = Expiry("data4doc_dentist", license.ModuleDentistExpiry);
            license.ModuleDentistGroupExpiry = Expiry("data4doc_dentistgroup", license.ModuleDentistGroupExpiry);
            license.ModulePsychotherapistExpiry = Expiry("data4doc_psychotherapist", license.ModulePsychotherapistExpiry);
            license.ModulePsychotherapistGroupExpiry = Expiry("data4doc_psychotherapistgroup", license.ModulePsychotherapistGroupExpiry);
            license.ModuleAdFreeExpiry = Expiry("data4doc_adfree", license.ModuleAdFreeExpiry);
            license.ModuleHzvExpiry = Expiry("data4doc_hzv", license.ModuleHzvExpiry);
            SaveLicense(license);

            Dialog.Information("Lizenzierung", "Ihre Lizenz wurde zum " + EndOfMonth.ToString("dd.MM.yyyy") + " gekündigt.");
            View.Close(true);
        }

        /// <summary>
        /// Cuts the remote licences of the given products (all when null) back to the end of the
        /// month; licences ending earlier keep their date.
        /// </summary>
        private static IEnumerable<VidalLicense> EndRemoteLicenses(string guid, string[] products)
        {
            // A null result from the client counts as no licences.
            VidalLicense[] licenses = Singletons.Session.VidalClient.GetUserLicenses(guid) ?? new VidalLicense[0];

            foreach (var license in licenses.Where(l => products == null || products.Contains(l.Product, StringComparer.OrdinalIgnoreCase)))
            {
                // A missing expiry date counts as open-ended and is cut back as well.
                if (license.ExpiryDate == null || license.ExpiryDate > EndOfMonth)
                {
                    license.ExpiryDate = EndOfMonth;
                    Singletons.Session.VidalClient.UpdateUserLicense(guid, license);
                }
            }

            // This returns every fetched licence, not only the filtered ones; the changed dates
            // are already set on them.
            return licenses;
        }

        private void SaveLicense(UserLicense license)
        {
            // A new UiConfig is built with the licence replaced, and then the user is updated at
            // the server.
            Config.ViewState.CurrentUiConfig = new UiConfig(Config.ViewState.CurrentUiConfig) { License = license };
            Singletons.Session.UserManagementClient.UpdateUser(Singletons.Session.Current.User, false, true, true, false, false);
            // Reassigning License raises the LicenseNames change for the view.
            License = new UserLicense(license);
        }
    }
}
