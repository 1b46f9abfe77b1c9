using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;

namespace GalsavanData.OrderServer.Templates
{
    /// <summary>Builds the HTML of the mails the order server passes on: a heading and a table of fields.</summary>
    internal sealed class MailBuilder
    {
        /// <summary>
        /// Rows appear in the mail in the order the Row calls are made.
        /// </summary>
        private readonly StringBuilder _Rows = new StringBuilder();
        private readonly string _Heading;

        public MailBuilder(string heading)
        {
            _Heading = heading;
        }

        public MailBuilder Row(string label, string value)
        {
            // Label and value are HTML-encoded, so text from the order form shows literally
            // instead of as markup. A null value gives an empty cell.
            _Rows.Append("<tr><td><b>").Append(WebUtility.HtmlEncode(label)).Append("</b></td><td>")
                 .Append(WebUtility.HtmlEncode(value ?? string.Empty)).Append("</td></tr>");
            return this;
        }

        /// <summary>
        /// A null list gives an empty cell. Null items inside the list become empty entries between
        /// the commas.
        /// </summary>
        public MailBuilder Row(string label, IEnumerable<string> values) => Row(label, string.Join(", ", values ?? Enumerable.Empty<string>()));

        /// <summary>
        /// Trim removes the space left when zip code or city is missing; with both missing the cell
        /// is empty.
        /// </summary>
        public MailBuilder Address(string name, string street, string zipCode, string city, string email, string billingEmail, string phone)
            => Row("Praxis / Name", name).Row("Straße", street).Row("PLZ / Ort", $"{zipCode} {city}".Trim())
               .Row("E-Mail", email).Row("Rechnungs-E-Mail", billingEmail).Row("Telefon", phone);

        /// <summary>
        /// The heading is encoded too. Each call builds the whole document again, so calling it
        /// twice gives the same text.
        /// </summary>
        public override string ToString()
            => $"<html><body><h2>{WebUtility.HtmlEncode(_Heading)}</h2><table>{_Rows}</table></body></html>";

        /// <summary>The colour that marks an order in the order inbox: promo code orders stand out.</summary>
        public static string MailInfo(string promoCode, bool groupPractice)
            => !string.IsNullOrEmpty(promoCode) ? "#FFF2CC" : groupPractice ? "#DDEBF7" : "#FFFFFF";
    }

    public static class OrderMailTemplate
    {
        /// <param name="singleLicense">True when licensed users of the practice exist already, so the order adds a licence to them.</param>
        public static string GenerateMailTemplate(string practiceName, string street, string zipCode, string city, string email, string billingEmail, string phone,
            string primarySystem, string vidalGuid, string[] modules, string[] additionalModules, string promoCode, bool singleLicense, ref string mailInfo)
        {
            // Passes false for the group practice, so a single order is never marked with the
            // group colour.
            mailInfo = MailBuilder.MailInfo(promoCode, false);
            return new MailBuilder("Bestellung").Address(practiceName, street, zipCode, city, email, billingEmail, phone)
                .Row("Primärsystem", primarySystem).Row("Konto-ID", vidalGuid).Row("Module", modules).Row("Zusatzmodule", additionalModules)
                .Row("Gutscheincode", promoCode).Row("Bestehende Praxisbenutzer", singleLicense ? "Ja" : "Nein").Row("Bestellt am", DateTime.Now.ToString("dd.MM.yyyy HH:mm"))
                .ToString();
        }
    }

    public static class OrderMailGroupPracticeTemplate
    {
        public static string GenerateMailTemplate(string practiceName, string street, string zipCode, string city, string email, string billingEmail, string phone,
            string primarySystem, string vidalGuid, string creatorGuid, Dictionary<string, string> practiceUsers, string[] modules, string[] additionalModules,
            string promoCode, bool hasGroupPracticeUsers, string previousCosts, string newCosts, string totalCosts, ref string mailInfo)
        {
            mailInfo = MailBuilder.MailInfo(promoCode, true);
            var mail = new MailBuilder("Bestellung Gemeinschaftspraxis").Address(practiceName, street, zipCode, city, email, billingEmail, phone)
                .Row("Primärsystem", primarySystem).Row("Konto-ID", vidalGuid).Row("Konto-ID des Praxisinhabers", creatorGuid);
            // A null dictionary adds no rows. Otherwise each user gets one row, labelled with its
            // key, in the dictionary's enumeration order.
            foreach (var user in practiceUsers ?? new Dictionary<string, string>())
            {
                mail.Row("Praxisbenutzer " + user.Key, user.Value);
            }
            return mail.Row("Module", modules).Row("Zusatzmodule", additionalModules).Row("Gutscheincode", promoCode)
                .Row("Bestehende Praxisbenutzer", hasGroupPracticeUsers ? "Ja" : "Nein")
                .Row("Bisherige Kosten", previousCosts).Row("Neue Kosten", newCosts).Row("Gesamtkosten", totalCosts)
                .Row("Bestellt am", DateTime.Now.ToString("dd.MM.yyyy HH:mm"))
                .ToString();
        }
    }

    public static class CancelOrderMailTemplate
    {
        public static string GenerateMailTemplate(string clientName, string street, string zipCode, string city, string email, string invoiceEmail, string phone,
            DateTime cancellationDate, string vidalId, string modules)
        {
            return new MailBuilder("Stornierung der Bestellung").Address(clientName, street, zipCode, city, email, invoiceEmail, phone)
                .Row("Konto-ID", vidalId).Row("Module", modules).Row("Storniert am", cancellationDate.ToString("dd.MM.yyyy HH:mm"))
                .ToString();
        }
    }

    public static class CancelLicenseMailTemplate
    {
        public static string GenerateMailTemplate(string clientName, string street, string zipCode, string city, string email, string invoiceEmail, string phone,
            DateTime terminationDate, string vidalId, string modules)
        {
            // Only the day is shown here, unlike the cancellation mail, which also shows the time.
            return new MailBuilder("Kündigung").Address(clientName, street, zipCode, city, email, invoiceEmail, phone)
                .Row("Konto-ID", vidalId).Row("Module", modules).Row("Gekündigt zum", terminationDate.ToString("dd.MM.yyyy"))
                .ToString();
        }
    }

    public static class OrderEasyTiMailTemplate
    {
        public static string GenerateMailTemplate(string practiceName, string street, string zipCode, string city, string email, string billingEmail, string phone,
            string vidalGuid, bool tosAccepted)
        {
            // Sets no mailInfo colour and lists no modules, unlike the other order mails.
            return new MailBuilder("easy TI Bestellung").Address(practiceName, street, zipCode, city, email, billingEmail, phone)
                .Row("Konto-ID", vidalGuid).Row("AGB akzeptiert", tosAccepted ? "Ja" : "Nein").Row("Bestellt am", DateTime.Now.ToString("dd.MM.yyyy HH:mm"))
                .ToString();
        }
    }

    public static class OrderEasyTiMailGroupPracticeTemplate
    {
        public static string GenerateMailTemplate(string practiceName, string street, string zipCode, string city, string email, string billingEmail, string phone,
            string vidalGuid, bool tosAccepted)
        {
            return new MailBuilder("easy TI Bestellung Gemeinschaftspraxis").Address(practiceName, street, zipCode, city, email, billingEmail, phone)
                .Row("Konto-ID", vidalGuid).Row("AGB akzeptiert", tosAccepted ? "Ja" : "Nein").Row("Bestellt am", DateTime.Now.ToString("dd.MM.yyyy HH:mm"))
                .ToString();
        }
    }
}
