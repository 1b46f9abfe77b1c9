using System;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using GalsavanData.OrderServer;
using GalsavanData.OrderServer.Templates;
using GalsavanData.Ti;
using GalsavanData.Ti.Entities;
using GalsavanData.Ti.Enums;
using GalsavanData.UserManagement.Entities;
using Galsavan.Models.Ti;
using ValbeRia.Data;
using ValbeRia.Fhir;
using ValbeRia.Fhir.Entities;
using Xunit;
using R4 = ValbeRia.Fhir.Entities.R4;

namespace Galsavan.Tests
{
    /// <summary>
    /// The jobs of TI, patient context and settings through the program's own classes (Ti, PatientModel,
    /// MaintenanceModel, Config, Singletons.Session) against the stand-ins that StandIns starts.
    /// </summary>
    public class JobsPatientTiSettingsTests
    {
        private const string TiUrl = "http://127.0.0.1:5107/";
        private const string FhirUrl = "http://127.0.0.1:5108/";

        /// <summary>Saves the easyTI login as PopupSettingsAdminTi.Save does (single BSNR).</summary>
        private static void SaveTiSettings(string password = "easyti-test")
        {
            StandIns.EnsureStarted();
            Singletons.Session.UserManagementClient.SetDictionaryValue("Ti.UserName", "praxis");
            // The login is written both to the stored settings and to the live connection data, so
            // the running client uses it without a restart.
            Singletons.Session.UserManagementClient.SetDictionaryValue("Ti.Auth", password);
            Singletons.Session.TiClient.ConnectionData.Username = "praxis";
            Singletons.Session.TiClient.ConnectionData.Password = password;
        }

        private static void PutPvsBundle(string id, R4.GalsavanBundlePvsGalsavan bundle)
        {
            using var http = new HttpClient();
            var content = new StringContent(bundle.ToJson());
            // StringContent defaults to text/plain, so the FHIR JSON media type is set explicitly.
            content.Headers.ContentType = MediaTypeHeaderValue.Parse("application/fhir+json; fhirVersion=4.0");
            // Result blocks, because the helper is synchronous.
            http.PutAsync(FhirUrl + "Bundle/" + id, content).Result.EnsureSuccessStatusCode();
        }

        [Fact]
        public void TiSettingsSavedAsThePopupDoes_ReachTheConnectorAndItsCards()
        {
            // The wrong password is saved first to capture the refusal text; the correct one is
            // saved right after, so every later call uses a valid login.
            SaveTiSettings("falsch");
            var refused = Ti.CanCreateERecipe();
            SaveTiSettings();

            var cards = Ti.GetCardInfos();

            Assert.StartsWith("Die Zugangsdaten zur Telematikinfrastruktur (TI) sind nicht korrekt.", refused);
            Assert.True(Ti.CanTiClientBeUsed);
            // Sorting makes the check independent of the order in which the connector lists the
            // cards.
            Assert.Equal(new[] { TiCardType.HBACard, TiCardType.SmbCard }, cards.Select(card => card.CardType).OrderBy(type => type));
            Assert.Equal("verbunden", Ti.GetConnectorState());
            Assert.True(bool.Parse(Ti.CanCreateERecipe()));
            // An unreachable connector gives null rather than an exception.
            Assert.Null(Ti.GetCardInfos(new TIEntryModel { Url = StandIns.DeadUrl(), UserName = "praxis", Password = "easyti-test" }));
        }

        [Fact]
        public void IssuerDataOfTheHbaIsSavedToEasyTi_AndAnOrganizationWithoutIdIsRefused()
        {
            SaveTiSettings();
            var entry = new TIEntryModel { Url = TiUrl, UserName = "praxis", Password = "easyti-test" };
            var hba = new TIHbaCard(Ti.GetCardInfos(entry).Single(card => card.CardType == TiCardType.Hba)) { Parent = entry };
            // When no practitioner is stored for this Telematik-ID, the object read from the card
            // is saved instead.
            hba.ErpObject = Ti.PractitionerByTelematikId(hba.ErpObject.TelematikId) ?? hba.ErpObject;

            hba.LastName = "Beispiel-Neu";
            var saved = Ti.SavePractitioner(hba.Parent, hba.ErpObject);
            var refused = Ti.SaveOrganization(entry, new TiOrganization { Name = "Praxis ohne Kennung" });

            // A null result means the save produced no error message.
            Assert.Null(saved);
            Assert.Equal("Beispiel-Neu", Ti.PractitionerByTelematikId(hba.CardInfo.TelematikId).LastName);
            Assert.StartsWith("Beim Versuch, die Daten der Betriebsstätte zu speichern", refused);
        }

        [Fact]
        public void PinTypedAtTheTerminalIsVerified_ThenComfortSignatureIsActive()
        {
            SaveTiSettings();
            var hba = Ti.GetCardInfos().Single(card => card.CardType == TiCardType.HBACard);

            // Activation is tried before the PIN as well; either call may report the comfort
            // signature active, but afterwards the status query must.
            var beforePin = Ti.ActivateComfortSignature(hba.CardHandle);
            StandIns.TypePinAtTerminal(TiUrl, hba.CardHandle, "123456");
            var verified = Ti.VerifyPinByByType(hba.CardHandle, TiCardType.HBACard);

            Assert.Equal(TiPinOperationResult.Success, verified);
            Assert.Equal(TiPinStatus.Verified, Ti.GetPinStateByCardHandleAndCardType(hba.CardHandle, TiCardType.HBACard));
            Assert.True(Ti.ActivateComfortSignature(hba.CardHandle).Active || beforePin.Active);
            Assert.True(Ti.GetComfortSignatureStatus(hba.CardHandle).Active);
            // An unknown card handle gives a null state.
            Assert.Null(Ti.GetPinStateByCardHandleAndCardType("KEINE-KARTE", TiCardType.HBACard));
        }

        [Fact]
        public void IssuedPrescriptionIsRevokedOnce_ThenEasyTiReportsItUnknown()
        {
            SaveTiSettings();
            var hba = Ti.GetCardInfos().Single(card => card.CardType == TiCardType.HBACard);
            // The PIN has to be typed at the terminal and verified, otherwise the card cannot sign
            // the prescription.
            StandIns.TypePinAtTerminal(TiUrl, hba.CardHandle, "123456");
            Ti.VerifyPinByByType(hba.CardHandle, TiCardType.HBACard);
            var client = Singletons.Session.TiClient;
            var created = client.CreateErpEntireDocument(new TiErpEntireDocument
            {
                Patient = new TiErpPatient { InsurantId = "X110411675", FirstName = "Max", LastName = "Mustermann", IdentifierType = TiIdentifierType.KVID },
                Organization = new TiErpOrganization { Identifier = "123456789", IdentifierType = TiOrganizationIdentifierType.Bsnr, Name = "Praxis Beispiel" },
                Practitioner = new TiErpPractitioner { Identifier = "123456601", IdentifierType = TiPractitionerIdentifierType.ANR, LastName = "Beispiel" },
                MedicationRequest = new TiErpPrescription { Medication = new TiPznMedication { Code = "06313728", Text = "Ibuprofen 400 mg", NormSize = TiNormSize.N1 }, Quantity = 1, DosageInstruction = "1-0-1" }
            });
            // Signing comes before transmitting; each step returns its result in Data.
            var issued = client.TransmitStatelessDocuments(client.SignStatelessDocuments(new[] { created.Data }).Data).Data;
            // The patient printout is a readable PDF: its cross-reference table stands where startxref says; it lists the Rezept-ID.
            var printout = System.Text.Encoding.Latin1.GetString(client.PdfStatelessDocument(issued));
            // first starts non-null so that its being set to null proves the first cancellation
            // succeeded; second receives the error of the repeat.
            string first = "alt", second = null;

            Ti.ElectronicPrescriptionCancellation(issued, ref first);
            // Revoking the same prescription again must fail, because it is already revoked.
            Ti.ElectronicPrescriptionCancellation(issued, ref second);

            // Latin1 maps each byte to one char, so a character index equals a byte offset. The
            // number on the line after "startxref" is the offset of the cross-reference table: for
            // "startxref\n1234\n" the text from index 1234 must start with "xref".
            Assert.StartsWith("xref", printout.Substring(int.Parse(printout.Split("startxref\n")[1].Split('\n')[0])));
            Assert.Contains(issued.Single().Filename, printout);
            Assert.Null(first);
            Assert.StartsWith("Beim Versuch, ein E-Rezept zu stornieren", second);
            // The words that the cancellation popup reads as "already revoked".
            Assert.Contains("not found", second);
        }

        [Fact]
        public void PvsBundleIsFetchedByIdFromTheServerThePvsNamed_AndItsPatientImported()
        {
            StandIns.EnsureStarted();
            var id = "ctx-" + Guid.NewGuid().ToString("N").Substring(0, 12);
            // A random nine-digit LANR (100000000 to 999999998, the upper bound is exclusive)
            // keeps the user distinct across runs; the BSNR below is "9" followed by it, ten
            // digits.
            var lanr = new Random().Next(100000000, 999999999).ToString();
            StandIns.CreateUser(Singletons.Session.UserManagementClient, new GalsavanUser { UserName = "test-" + id, FirstName = "Hans", LastName = "Arzt", Lanr1 = lanr });
            PutPvsBundle(id, new R4.GalsavanBundlePvsGalsavan
            {
                GalsavanOrganization = new R4.GalsavanOrganization { Name = "Praxis Beispiel", OrganizationIdentifier = "9" + lanr },
                GalsavanPatient = new R4.GalsavanPatient { HumanName = { LastName = "Muster", FirstNames = { "Erika" } }, Gender = GalsavanPatientGender.Other, Birthday = new PartialDate(1964, 8, null) },
                GalsavanPractitioners = { new R4.GalsavanPractitioner { Identifiers = { new ValbeRia.Fhir.Entities.R4.Helper.GalsavanIdentifier { System = R4.GalsavanPractitioner.SystemUrlLanr, Value = lanr } } } },
                GalsavanCoverage = new R4.GalsavanCoverage { Iknr = "108310400", IkName = "AOK (PVS)", InsuranceProvider = GalsavanCoverageInsuranceProvider.Soz, Bpg = GalsavanCoveragePersonsSpecialGroup.Ahwpsa }
            });

            // An unreachable server yields null (asserted at the end) rather than throwing.
            var unreachable = Singletons.Session.CreateFhirClient(new FhirConnectionData(StandIns.DeadUrl(), false, null, null), out _).GetBundleFromServer(id);
            // effective returns the connection data actually used, which must be the one passed
            // in.
            var client = Singletons.Session.CreateFhirClient(new FhirConnectionData(FhirUrl, false, null, null), out var effective);
            var data = client.GetBundleFromServer(id);
            var bundle = Assert.IsType<R4.GalsavanBundlePvsGalsavan>(data.Data);
            var patient = GalsavanSqlFilters.NewPatientsFilterFromFhirR4Data(Singletons.Session.DataServiceClient.GetPatient(bundle), bundle, null, out var requiredBsnr, out var requiredLanr);
            var stu3 = new ValbeRia.Fhir.Entities.Stu3.GalsavanBundlePvsGalsavan { GalsavanCoverage = new ValbeRia.Fhir.Entities.Stu3.GalsavanCoverage { PayorIdentifierValue = "108310400", CostUnitType = GalsavanCoverageCostUnitType.SOZ } };
            var stu3Patient = GalsavanSqlFilters.NewPatientsFilterFromFhirStu3Data(Singletons.Session.DataServiceClient.GetPatient(stu3), stu3, null, out _, out _);

            Assert.Equal(FhirUrl, effective.BaseUrl);
            Assert.Equal(FhirOperationState.Ok, data.State);
            Assert.Equal("Praxis Beispiel", bundle.GalsavanOrganization.Name);
            // The bundle's gender Other is imported as Undefined.
            Assert.Equal(("Erika", "Muster", new PartialDate(1964, 8, null), PatientGender.Undefined), (patient.FirstName, patient.LastName, patient.Birthday, patient.Gender));
            // The insurer's name is the group name the data service holds for IKNR 108310400, not
            // the IkName written in the bundle.
            Assert.Equal(("AOK Bayern", PatientInsuranceProvider.NationalNursingInsurance, PatientBpg.SvaFlatrate), (patient.InsuranceCompanyName, patient.InsuranceProvider, patient.Bpg));
            Assert.Equal(("9" + lanr, null), (requiredBsnr, requiredLanr));
            // The same cost unit type imports differently from STU3: SOZ gives SocialWelfare,
            // while the R4 Soz above gives NationalNursingInsurance.
            Assert.Equal(("AOK Bayern", PatientInsuranceProvider.SocialWelfare), (stu3Patient.InsuranceCompanyName, stu3Patient.InsuranceProvider));
            // An id the server does not know gives null.
            Assert.Null(client.GetBundleFromServer("ctx-unbekannt"));
            Assert.Null(unreachable);
        }

        [Fact]
        public void BundleViewerShowsTheBundlesEntries()
        {
            var data = new FhirOperationResult { IsR4 = true, Data = new R4.GalsavanBundlePvsGalsavan { GalsavanPatient = new R4.GalsavanPatient { HumanName = { LastName = "Muster" } } } };

            // The serialized result nests the bundle as FHIR JSON under Data, so the patient's
            // family name is at entry[0].resource.name[0].family.
            var shown = Newtonsoft.Json.Linq.JObject.Parse(ValbeRia.Json.JSerialize.Serialize(data, true));

            Assert.Equal("Muster", (string)shown.SelectToken("Data.entry[0].resource.name[0].family"));
        }

        [Fact]
        public void FhirSettingsSavedAsThePopupDoes_AreUsedForThePvsConnection()
        {
            StandIns.EnsureStarted();
            var users = Singletons.Session.UserManagementClient;
            users.SetDictionaryValue("Fhir.BaseUrl", FhirUrl);
            users.SetDictionaryValue("Fhir.IsTls", false.ToString());
            // Null user name and auth mean the connection is made without credentials.
            users.SetDictionaryValue("Fhir.UserName", null);
            users.SetDictionaryValue("Fhir.Auth", null);

            // Without connection data passed in, the client is built from the stored Fhir.*
            // settings.
            var client = Singletons.Session.CreateFhirClient(null, out var effective);

            Assert.NotNull(client);
            Assert.Equal(FhirUrl, effective.BaseUrl);
            Assert.False(effective.IsTlsConnection);
            Assert.Null(client.GetBundleFromServer("ctx-unbekannt"));
        }

        [Fact]
        public void InsuranceGroupsComeFromTheDataServiceWithTheirIknrs()
        {
            StandIns.EnsureStarted();

            var model = new PatientModel();

            Assert.Contains(model.InsuranceCompanyGroups, group => group.Name == "AOK Bayern" && group.Iknrs.Contains("108310400"));
        }

        [Fact]
        public void PlannedMaintenanceIsLoadedByEveryClientForTheWarningCountdown()
        {
            StandIns.EnsureStarted();
            var message = "Test-Wartung " + Guid.NewGuid().ToString("N");
            // Start 20 minutes ahead with a timer of 60 is expected to put the window in its
            // warning phase: timer active, window not yet active.
            Singletons.Session.UserManagementClient.CreateMaintenanceWindow(new GalsavanMaintenance { StartTime = DateTime.Now.AddMinutes(20), EndTime = DateTime.Now.AddMinutes(50), Timer = 60, Exit = true, Message = message });
            var model = new MaintenanceModel();

            model.RefreshMaintenanceWindows();
            var planned = model.MaintenanceWindows.Single(window => window.Message == message);
            var warns = planned.IsTimerActive && !planned.IsActive;
            // Moving the window a day into the past ends it, so no other client or later test sees
            // a pending maintenance; warns was taken before that.
            planned.StartTime = planned.EndTime = DateTime.Now.AddDays(-1);
            Singletons.Session.UserManagementClient.UpdateMaintenanceWindow(planned);

            Assert.True(warns);
            Assert.False(string.IsNullOrEmpty(planned.TimerCountdownString));
        }

        [Fact]
        public void StampThatFitsIsStored_AndAnOversizedOneIsDetected()
        {
            StandIns.EnsureStarted();
            // Stamps are shared configuration; the previous list is restored in finally.
            var previous = Config.Printer.Stamps;
            var stamp = new Stamp("Stempel " + Guid.NewGuid().ToString("N")) { Text = "Dr. Anna Beispiel\nHauptstr. 1\n12345 Musterstadt" };
            // Eighty wide glyphs must exceed the width limit.
            var oversized = new Stamp("Zu groß") { Text = new string('W', 80) };
            var document = new ValbeRia.Printing.PdfPrintDocument();
            try
            {
                Config.Printer.Stamps = previous.Append(stamp).ToArray();

                var size = stamp.Measure(document);
                // 5.5 by 3.5 are the limits a stamp has to fit within.
                Assert.True(size.Width <= 5.5 && size.Height <= 3.5);
                Assert.True(oversized.Measure(document).Width > 5.5);
                Assert.Equal(stamp.Text, Config.Printer.Stamps.Single(read => read.Identifier == stamp.Identifier).Text);
            }
            finally
            {
                Config.Printer.Stamps = previous;
            }
        }

        [Fact]
        public void EasyTiOrderGoesOutAsAMailOnly_AndAnEmptyOrderIsRefused()
        {
            StandIns.EnsureStarted();
            var body = OrderEasyTiMailTemplate.GenerateMailTemplate("Praxis Beispiel", "Hauptstr. 1", "12345", "Musterstadt", "praxis@beispiel.example", null, "0123 456", Guid.NewGuid().ToString(), true);

            Assert.True(OrderServerClient.MailTemplate("solnorex: easy TI Bestellung", body));
            // An empty body must be refused.
            Assert.False(OrderServerClient.MailTemplate("solnorex: easy TI Bestellung", ""));
        }

        [Fact]
        public void HzvConnectionTestGoesThroughTheProService()
        {
            StandIns.EnsureStarted();
            // The settings popup writes the HZV settings into the Pro service's service.conf (here the test's folder).
            var client = Singletons.Session.DataServiceClient;
            // The file sits in the Pro service's installation path; it is deleted in finally so no
            // secret is left behind.
            var conf = System.IO.Path.Combine(GalsavanData.Update.GalsavanUpdate.GetInstallationPath(GalsavanData.Update.GalsavanUpdateSystem.Server, client.ProServiceName), "service.conf");
            try
            {
                System.IO.File.WriteAllLines(conf, new[] { "haevg.url=http://127.0.0.1:5101/hzv", "haevg.systemOid=1.2.276.0.76.3.1.4711", "haevg.secret=hzv-geheim" });
                Assert.True(client.HaevgTestConnection());
                // Only the secret differs from the accepted file, so the failure comes from the
                // secret alone.
                System.IO.File.WriteAllLines(conf, new[] { "haevg.url=http://127.0.0.1:5101/hzv", "haevg.systemOid=1.2.276.0.76.3.1.4711", "haevg.secret=falsch" });
                Assert.False(client.HaevgTestConnection());
            }
            finally
            {
                System.IO.File.Delete(conf);
            }
        }

        [Fact]
        public void RoleGivesItsUsersThePrivileges_AndIsNotDeletedWhileUsed()
        {
            StandIns.EnsureStarted();
            var users = Singletons.Session.UserManagementClient;
            var user = new GalsavanUser { UserName = "test-" + Guid.NewGuid().ToString("N"), FirstName = "Erika", LastName = "Muster" };
            user.BusinessUnits.Add(Singletons.Session.DefaultBusinessUnit);
            users.CreateUser(user);
            var role = new GalsavanRole { Name = "Rolle " + Guid.NewGuid().ToString("N") };
            // The privilege is taken from the existing roles; First throws if no role holds
            // Admin.Users.
            role.Privileges.Add(users.GetRoles().SelectMany(existing => existing.Privileges).First(privilege => privilege.Name == "Admin.Users"));

            users.CreateRole(role, new[] { user.Id });
            var privileges = users.GetUser(user.Id).Roles.Where(held => held.Id == role.Id).SelectMany(held => held.PrivilegeNames).ToArray();
            // Deleting a role that still has a user must be refused.
            var refused = users.DeleteRole(role.Id);
            // An empty user list removes the assignment, so the next delete can succeed.
            users.UpdateRole(role, new int[0]);

            Assert.Equal(new[] { "Admin.Users" }, privileges);
            Assert.False(refused);
            Assert.True(users.DeleteRole(role.Id));
            users.DeleteUser(user.Id);
        }
    }
}
