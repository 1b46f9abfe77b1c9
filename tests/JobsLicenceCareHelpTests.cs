using System;
using System.Linq;
using System.Net.Http;
using System.Security;
using System.Threading.Tasks;
using GalsavanData.Care;
using GalsavanData.Care.Entities;
using GalsavanData.Care.Results;
using GalsavanData.Configuration;
using GalsavanData.OrderServer;
using GalsavanData.OrderServer.Templates;
using GalsavanData.UserManagement;
using GalsavanData.UserManagement.Entities;
using GalsavanData.UserManagement.Results;
using Newtonsoft.Json.Linq;
using Npgsql;
using ValbeRia.IO;
using ZalvoVel.Cryptography;
using Xunit;

namespace Galsavan.Tests
{
    /// <summary>
    /// The jobs of care sessions and workstations, licences and activations, care licence and
    /// systems, help and ads, through the program's clients as its popups and MainWindowViewModel
    /// call them, against the stand-ins of config.ini and PostgreSQL. Every licence, order and
    /// activation is refused. The session-limit tests share the session table, so they stay in this class.
    /// </summary>
    public class JobsLicenceCareHelpTests
    {
        /// <summary>
        /// One shared session client, so state written by one test is visible to the others.
        /// </summary>
        private static UserManagementClient Users => Singletons.Session.UserManagementClient;

        /// <summary>
        /// Each name carries a fresh 32-digit hex GUID, for example "jobsD-" plus 32 characters, so
        /// accounts, workstations and users never collide in the shared database across tests or
        /// runs.
        /// </summary>
        private static string NewName() => "jobsD-" + Guid.NewGuid().ToString("N");

        /// <summary>A care account registered and logged in as PopupRegisterCare.OnSave does.</summary>
        private static (CareClient Client, string FacilityId) CareLogin()
        {
            StandIns.EnsureStarted();
            var client = new CareClient(Config.Database.CareUrl, NewName());
            var account = new CareAccount { Email = NewName() + "@pflege.test", Password = "Geheim-123" };
            // Registration has to succeed before the login below can find the account.
            Assert.Equal(CareResponseStatus.Success, client.Registration(new CareFacility { Name = "Haus Sonnenhof" }, account).Status);
            var login = client.Login(account.Email, account.Password);
            Assert.Equal(CareResponseStatus.Success, login.Status);
            return (client, login.FacilityId);
        }

        private static GalsavanWorkstation NewWorkstation()
        {
            var workstation = new GalsavanWorkstation { MachineName = NewName(), HardwareId = NewName(), UiConfig = new UiConfig() };
            Users.CreateWorkstation(workstation);
            return workstation;
        }

        /// <summary>A session row of the workstation, as an earlier login left it.</summary>
        private static void InsertSession(GalsavanWorkstation workstation)
        {
            // The row goes in with plain SQL, because the client refuses to create a session
            // without a licence (see WithoutLicenceTheWorkstationGetsNoSession).
            using var connection = new NpgsqlConnection(Config.Database.ConnectionString.AsString());
            connection.Open();
            using var insert = new NpgsqlCommand("INSERT INTO workstation_sessions (workstation_id) VALUES (@id)", connection);
            insert.Parameters.AddWithValue("id", workstation.Id);
            insert.ExecuteNonQuery();
        }

        // PopupCareSessionManagementViewModel.LoadData / DeleteSessionCommand.
        [Fact]
        public void SessionsAreListedAgainstTheLicensedMaximumAndEnded()
        {
            StandIns.EnsureStarted();
            var workstation = NewWorkstation();
            InsertSession(workstation);

            // Sessions may have no workstation, hence the null-conditional; Single requires
            // exactly one session for this fresh workstation.
            var session = Users.GetSessions().Single(s => s.Workstation?.Id == workstation.Id);
            Assert.Equal(workstation.MachineName, session.Workstation.MachineName);
            // With no care licence in the config the maximum is 0, yet the session inserted above
            // is still listed, so listing does not apply the limit.
            Assert.Equal(0, Users.GetMaxAllowedSessions(new UiConfig()));
            // Other tests share the session table, so only a lower bound holds.
            Assert.True(Users.GetActiveSessionCount() >= 1);

            Users.DeleteSession(session.Id);
            Assert.DoesNotContain(Users.GetSessions(), s => s.Id == session.Id);
            // The workstation is removed last, after its session has been deleted.
            Users.DeleteWorkstation(workstation.Id);
        }

        // PopupCareWorkstationManagement and PopupCareWorkstationEdit save and delete.
        [Fact]
        public void WorkstationIsAddedEditedAndDeleted()
        {
            StandIns.EnsureStarted();
            var workstation = NewWorkstation();

            workstation.Notes = "Stationszimmer 2";
            Users.UpdateWorkstation(workstation, false);
            Assert.Equal("Stationszimmer 2", Users.GetWorkstations().Single(w => w.Id == workstation.Id).Notes);

            Users.DeleteWorkstation(workstation.Id);
            Assert.DoesNotContain(Users.GetWorkstations(), w => w.Id == workstation.Id);
        }

        // SettingsCommand "Activation": the cancellation mail goes out; the licence server
        // creates no licence for an order (PopupActivation.OnSave; AccountsTests.LicenceRequestIsRefused).
        [Fact]
        public async Task OrderCancellationMailGoesOutAndTheLicenceServerCreatesNoLicence()
        {
            StandIns.EnsureStarted();
            string mail = CancelOrderMailTemplate.GenerateMailTemplate("Praxis Muster", "Hauptstr. 1", "10115", "Berlin", "erika@praxis.test", null, "030 123", DateTime.Now, "guid-jobsD", "Basis");

            Assert.True(OrderServerClient.MailTemplate("data4doc: Stornierung der Bestellung", mail));
            using var http = new HttpClient();
            Assert.Contains("Hauptstr. 1", await http.GetStringAsync(OrderServerClient.ServerUrl + "received/mail"));

            // PopupActivation.OnSave of a practice without licensed users: the order says so under its own name.
            string mailInfo = null;
            string order = OrderMailTemplate.GenerateMailTemplate("Praxis Muster", "Hauptstr. 1", "10115", "Berlin", "erika@praxis.test", null, "030 123", null, "guid-jobsD", new[] { "Basis" }, null, null, false, ref mailInfo);
            // Passing false for the existing-practice-users flag must render the "Nein" row in the
            // order table.
            Assert.Contains("<b>Bestehende Praxisbenutzer</b></td><td>Nein", order);
        }

        // SettingsCommand "OfferRequest" -> OrderServerClient.RequestOffer.
        [Fact]
        public async Task OfferRequestIsSentAndOneWithoutEmailIsRefused()
        {
            StandIns.EnsureStarted();
            string address = NewName();

            Assert.True(OrderServerClient.RequestOffer("Individuelles Angebot", address, "Erika Muster", "030 123", "erika@praxis.test", "Fünf Arbeitsplätze"));
            // An empty email makes RequestOffer return false.
            Assert.False(OrderServerClient.RequestOffer("Individuelles Angebot", address, "Erika Muster", "030 123", "", "ohne Adresse"));
            using var http = new HttpClient();
            // Both requests used the same unique address, so exactly one recorded offer proves the
            // request without an email was never sent. The property name is matched
            // case-insensitively to accept either JSON casing.
            Assert.Single(JArray.Parse(await http.GetStringAsync(OrderServerClient.ServerUrl + "received/offer")), offer => (string)((JObject)offer).GetValue("Address", StringComparison.OrdinalIgnoreCase) == address);
        }

        // SettingsCommand "ActivateFullVersion": DiGA flag off on the user, UpdateUser.
        [Fact]
        public void FullVersionClearsTheDigaModeOfTheUser()
        {
            StandIns.EnsureStarted();
            var user = StandIns.CreateUser(Users, new GalsavanUser { UserName = NewName(), FirstName = "Erika", LastName = "Muster", Password = PasswordEncryption.Encrypt("Geheim#1"), UiConfig = new UiConfig { IsDigaMode = true } });

            user.UiConfig.IsDigaMode = false;
            Users.UpdateUser(user, false, true, false, false, false);

            Assert.False(Users.GetUsers().Single(u => u.UserName == user.UserName).UiConfig.IsDigaMode);
        }

        // PopupEmergencyActivationViewModel.ActivateCommand, PopupValdazaActivationViewModel.ActivateCommand,
        // PopupPalliativeActivationViewModel.ActivateCommand (the remote licence is refused,
        // AccountsTests.LicenceRequestIsRefused): the activator does not open and the module stays off.
        [Theory]
        [InlineData("Emergency")]
        [InlineData("ValdaZa")]
        [InlineData("Palliative")]
        public void ActivatorStaysLockedAndTheModuleOff(string module)
        {
            StandIns.EnsureStarted();
            var (activator, key) = module switch
            {
                "Emergency" => (Properties.FileResources.EmergencyActivator, "ACTIVATOR_KEY_PREFIX" + "123456"),
                "ValdaZa" => (Properties.FileResources.ValdaZaActivator, "ACTIVATOR_KEY_PREFIX" + "123456"),
                "Palliative" => (Properties.FileResources.PalliativeActivator, "<ACTIVATOR_PASSWORD_PREFIX>" + "123456"),
                _ => throw new ArgumentOutOfRangeException(nameof(module)),
            };

            // With these keys, decryption of the embedded activator must throw SecurityException;
            // that is the locked state the activation popups run into.
            Assert.Throws<SecurityException>(() => ContentEncryption.Decrypt(activator, key));
            // The default arm stands for "Palliative"; any other value was already rejected by the
            // switch above.
            Assert.False(module switch { "Emergency" => Config.App.IsEmergency, "ValdaZa" => Config.App.IsValdaza, _ => Config.App.IsPalliative });
        }

        // PopupRegisterCareViewModel loads partners, licences and modules; PopupRegisterCare.OnSave
        // registers, logs in and orders: the order is refused.
        [Fact]
        public void CareWizardListsTheOffersAndTheOrderIsRefused()
        {
            var (client, _) = CareLogin();

            Assert.NotEmpty(client.GetPartners().Partners);
            Assert.NotEmpty(client.GetOrderLicenses().Licenses);
            Assert.NotEmpty(client.GetOrderModules().Modules);
            // Ordering the first listed licence must fail; no order is ever accepted here.
            Assert.Equal(CareResponseStatus.OrderFailed, client.PostOrder(new CareOrder { LicenseId = client.GetOrderLicenses().Licenses[0].Id }).Status);
        }

        [Fact]
        public void RegistrationWithAnUsedEmailIsRefused()
        {
            StandIns.EnsureStarted();
            var client = new CareClient(Config.Database.CareUrl, NewName());
            var account = new CareAccount { Email = NewName() + "@pflege.test", Password = "Geheim-123" };
            // Only the outcome of the second registration with this account matters, so this
            // result is not checked.
            client.Registration(new CareFacility { Name = "Haus A" }, account);

            Assert.Equal(CareResponseStatus.UserAlreadyExists, client.Registration(new CareFacility { Name = "Haus B" }, account).Status);
            // An account without an email is refused as a missing parameter before any duplicate
            // check.
            Assert.Equal(CareResponseStatus.MissingParameter, client.Registration(new CareFacility { Name = "Haus C" }, new CareAccount { Password = "x" }).Status);
        }

        // PopupCareLicenseManagementViewModel / PopupFacilitySettingsViewModel.
        [Fact]
        public void FacilityDataIsSavedAndACancellationIsRefused()
        {
            var (client, facilityId) = CareLogin();

            Assert.Equal(CareResponseStatus.Success, client.UpdateFacility(new CareFacility { Name = "Haus Abendrot", City = "Kiel" }, facilityId).Status);
            Assert.Equal("Kiel", client.GetFacility(facilityId).Facility.City);
            // An empty facility name is refused by validation.
            Assert.Equal(CareResponseStatus.ValidationFailed, client.UpdateFacility(new CareFacility { Name = "" }, facilityId).Status);
            Assert.Equal(CareResponseStatus.CancelFailed, client.PostCancellation(new CareCancellation { LicenseId = "lic-basis", NextPossibleDate = true }).Status);
        }

        // PopupAccountSystemRegistration.RegisterServerCommand: no system without a licence.
        [Fact]
        public void SystemRegistrationIsRefusedWithoutLicence()
        {
            var (client, facilityId) = CareLogin();

            var added = client.AddAccountSystem(facilityId, new CareAccountSystem { SystemId = client.HardwareId, Name = "Server", UserCount = 2 });

            Assert.Equal(CareResponseStatus.LicenseNotFound, added.Status);
            // A refused registration must leave no system behind.
            Assert.Empty(client.GetAccountSystems(facilityId).Systems);
        }

        // The care login (UserManagementClient.Login with the CareClient of App.StartCareChecks) goes
        // through the care account; after a restart MainWindowViewModel.UpdateCareLicense is Unauthorized,
        // logs in again with the refresh token stored on the workstation, then the licence is missing.
        [Fact]
        public void CareLoginAndLicenceCheckReLoginWithTheStoredTokenFindNoLicence()
        {
            StandIns.EnsureStarted();
            var client = new CareClient(Config.Database.CareUrl, NewName());
            var account = new CareAccount { Email = NewName() + "@pflege.test", Password = "Geheim-123" };
            string facilityId = client.Registration(new CareFacility { Name = "Haus Sonnenhof" }, account).FacilityId;
            var workstation = new GalsavanWorkstation { MachineName = NewName(), HardwareId = client.HardwareId, UiConfig = new UiConfig() };
            Users.CreateWorkstation(workstation);
            // The workstation above carries the client's hardware id so that this care login can
            // store its refresh token on that row (read back below). The returned user is deleted
            // in finally.
            var registered = Users.LoginCare(client, null, account.Email, account.Password, null, null, client.HardwareId, new UiConfig());
            try
            {
                // Users.CareClient is shared by every test; it is reset to null in finally so
                // later logins do not go through the care account.
                Users.CareClient = new CareClient(Config.Database.CareUrl, client.HardwareId);
                Assert.Equal(GalsavanLoginResult.InvalidCredentials, Users.Login(null, null, account.Email, "falsch", null).Result);
                Assert.Equal(GalsavanLoginResult.Success, Users.Login(null, null, account.Email, account.Password, null).Result);
                Assert.Equal(CareResponseStatus.Success, Users.CareClient.GetFacility(facilityId).Status);

                // A new client with the same hardware id holds no access token, so it gets
                // Unauthorized until it refreshes.
                var restarted = new CareClient(Config.Database.CareUrl, client.HardwareId);
                Assert.Equal(CareResponseStatus.Unauthorized, restarted.GetLicense(facilityId, client.HardwareId).Status);
                // The refresh token is read from the workstation row, as a restarted program would
                // find it.
                Assert.Equal(CareResponseStatus.Success, restarted.Refresh(Users.GetWorkstations().Single(w => w.Id == workstation.Id).CareRefreshToken).Status);
                var license = restarted.GetLicense(facilityId, client.HardwareId);
                Assert.Equal(CareResponseStatus.LicenseNotFound, license.Status);
                Assert.Null(license.License);
                // An unknown refresh token is refused rather than ignored.
                Assert.Equal(CareResponseStatus.InvalidRefreshToken, restarted.Refresh(NewName()).Status);
            }
            finally
            {
                Users.CareClient = null;
                Users.DeleteUser(registered.User.Id);
                Users.DeleteWorkstation(workstation.Id);
            }
        }

        [Fact]
        public void CareServerThatDoesNotAnswerIsNotAvailable()
        {
            // Port 9 on loopback is the discard port, which normally has nothing listening, so the
            // availability check must fail instead of hanging on an answer.
            Assert.False(new CareClient("http://127.0.0.1:9/", NewName()).IsServerAvailable());
        }

        // App.StartCareChecks on login: without an unlocked licence no session is granted nor an
        // old one renewed, and PopupCareSessionLimitWarning shows a maximum of 0.
        [Fact]
        public void WithoutLicenceTheWorkstationGetsNoSession()
        {
            StandIns.EnsureStarted();
            var workstation = NewWorkstation();
            var (client, facilityId) = CareLogin();
            // A freshly registered facility has no licence, so the config carries a null
            // CareLicense.
            var uiConfig = new UiConfig { CareLicense = client.GetLicense(facilityId, client.HardwareId).License };

            Assert.False(Users.CanCreateNewSession(uiConfig));
            Assert.False(Users.CreateOrUpdateSessionForWorkstation(workstation, uiConfig));
            Assert.Equal(0, Users.GetMaxAllowedSessions(uiConfig));
            Assert.DoesNotContain(Users.GetSessions(), s => s.Workstation?.Id == workstation.Id);
            // An existing session row is not renewed either when no licence is present.
            InsertSession(workstation);
            Assert.False(Users.CreateOrUpdateSessionForWorkstation(workstation, uiConfig));
            Users.DeleteWorkstation(workstation.Id);
        }

        // AdModel.GetProductBanner through GalsavanData.Ads.AdServer: the zone's banner for one of the
        // product's keywords (its second package's PZN); none where the server has no banner.
        [Fact]
        public async Task ProductBannerMatchingTheKeywordsIsFetched()
        {
            StandIns.EnsureStarted();
            // ElementAt(1) needs the product to have at least two packages; the banner keyword is
            // the second package's PZN.
            var product = Singletons.Session.DataServiceClient.GetProductsByPzn(new[] { "10000012" }).Single();
            // The unique body keeps a banner left by an earlier run from satisfying the assertion.
            string value = "<html><body>" + NewName() + "</body></html>";
            using var http = new HttpClient();
            (await http.PostAsync(GalsavanData.Ads.AdServer.ServerUrl + "banners", new StringContent(
                new JObject { ["zone"] = "Product", ["value"] = value, ["keyword"] = "PZN", ["keywordValue"] = product.Packages.ElementAt(1).Pzn }.ToString(), System.Text.Encoding.UTF8, "application/json"))).EnsureSuccessStatusCode();

            // The model's constructor reads the Windows registry, so its banner request runs on an uninitialised instance.
            var ads = System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(typeof(AdModel));
            // GetProductBanner is private, so it is called by reflection; Invoke returns object,
            // hence the cast.
            var banner = (GalsavanData.Ads.AdBanner)typeof(AdModel).GetMethod("GetProductBanner", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).Invoke(ads, new object[] { product });

            Assert.Equal(value, banner.Value);
            // A zone without a stored banner yields null, not an empty banner.
            Assert.Null(GalsavanData.Ads.AdServer.GetBanner(GalsavanData.Ads.AdZone.ProductPalliative));
        }
    }
}
