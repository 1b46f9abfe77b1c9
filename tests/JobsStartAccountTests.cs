using System;
using System.Linq;
using System.Threading.Tasks;
using GalsavanData.DataService;
using GalsavanData.DataService.Enums;
using GalsavanData.Update;
using GalsavanData.UserManagement;
using GalsavanData.UserManagement.Entities;
using GalsavanData.UserManagement.Results;
using GalsavanData.Vidal.Entities;
using GalsavanData.Vidal.Results;
using Newtonsoft.Json;
using Npgsql;
using ValbeRia.Fhir;
using ValbeRia.IO;
using ValbeRia.Sql;
using Xunit;

namespace Galsavan.Tests
{
    /// <summary>
    /// The jobs of start-up, account and session, updates and the debug menu
    /// through Config and Singletons.Session as the program joins them, against the stand-ins
    /// on the addresses of the shipped config.ini and the PostgreSQL database. The tests share
    /// Singletons.Session.Current: tests that log in belong to the collection "Session", which runs one test at a time.
    /// </summary>
    [Collection("Session")]
    public class JobsStartAccountTests
    {
        private static UserManagementClient Users => Singletons.Session.UserManagementClient;

        private static string NewEmail() => "jobs-" + Guid.NewGuid().ToString("N") + "@praxis.test";

        /// <summary>Registers a doctor as PopupRegisterVidal.OnSave does: remote account, then the local user.</summary>
        private static GalsavanUser RegisterDoctor(string email, string password, PopupRegisterViewModel form = null)
        {
            var doctor = (form ?? new PopupRegisterViewModel()).User;
            (doctor.Email, doctor.Salutation, doctor.FirstName, doctor.LastName, doctor.Lanr1) = (email, "Frau", "Erika", "Muster", "123456601");
            var remote = VidalUser.FromUser(doctor, 0);
            remote.SalutationId = DataLookup.GetSalutation(doctor.Salutation)?.Id;
            Assert.Equal(VidalCreateUserResult.Success, Singletons.Session.VidalClient.CreateUser(remote, password).Result);
            doctor.UserName = email.Split('@')[0];
            return StandIns.CreateUser(Users, doctor);
        }

        /// <summary>The e-mail link that completes a registration at the account server.</summary>
        private static async Task Confirm(string email, string password)
        {
            int id = Singletons.Session.VidalClient.Login(email, password).User.Id;
            using var http = new System.Net.Http.HttpClient();
            (await http.PostAsync(Config.Database.VidalUrl + "users/" + id + "/confirm", null)).EnsureSuccessStatusCode();
        }

        /// <summary>UserCommand "Login" (MainWindowViewModel): the login, then the session.</summary>
        private static GalsavanLogin LogIn(string userName, string password)
        {
            var login = Users.Login(Singletons.Session.DalverexClient, Singletons.Session.DataServiceClient, userName, password, Singletons.Session.Current.SetMedicAvailibility);
            if (login.User != null)
            {
                Singletons.Session.Current.Login(login.User, login.User.DalverexUserId.GetValueOrDefault().ToString(), login.User.IsDalverex ? password : null);
            }
            return login;
        }

        // MainWindowViewModel() tests both connections and reads whether the database is empty.
        [Fact]
        public void StartUpReachesDatabaseAndDataService()
        {
            StandIns.EnsureStarted();
            StandIns.LocalUser(Users, "Geheim-1");

            Assert.Equal(SqlConnectionTestResult.Success, Users.TestConnection());
            Assert.Equal(DataServiceClientAvailability.Available, Singletons.Session.DataServiceClient.TestConnection());
            Assert.False(Users.IsDatabaseEmpty());
        }

        // Error paths: config.ini without a database password, and no database server; the start ends with its message for each.
        [Fact]
        public void StartUpTellsAMissingPasswordFromAnUnreachableServer()
        {
            var noPassword = new UserManagementClient(new SqlConnectionString("127.0.0.1", "galsavan", null, "galsavan", 5432), 90, false);
            var noServer = new UserManagementClient(new SqlConnectionString("127.0.0.1", "galsavan", "galsavan", "galsavan", 9), 90, false);
            _ = new UserManagementClient(Config.Database.ConnectionString, 90, true);

            Assert.Equal(SqlConnectionTestResult.ServerOrPortWrong, noPassword.TestConnection());
            Assert.Equal(SqlConnectionTestResult.ServerNotAvailable, noServer.TestConnection());
        }

        // Without a former MSSQL database in config.ini nothing is migrated.
        [Fact]
        public void MigrationIsNotRequiredWithoutFormerMsSqlDatabase()
        {
            StandIns.EnsureStarted();
            var mssql = ConnectionEnvironment.Mssql;
            var pgsql = ConnectionEnvironment.Pgsql;

            var result = DataMigration.Migrate(
                new SqlConnectionString(mssql.Host, mssql.Username, mssql.Password, mssql.Database),
                new SqlConnectionString(pgsql.Host, pgsql.Username, pgsql.Password, pgsql.Database, pgsql.Port));

            Assert.Equal(DataMigrationResult.NotRequired, result);
            Assert.Equal(MigrationState.NotRequired, Users.CheckMigration());
        }

        // Error path: an MSSQL server that does not answer leaves the migration failed, to be retried at the next start.
        [Fact]
        public void MigrationFromUnreachableMsSqlFails()
        {
            StandIns.EnsureStarted();
            try
            {
                var result = DataMigration.Migrate(new SqlConnectionString("127.0.0.1", "sa", "geheim", "galsavan", 9), Config.Database.ConnectionString);

                Assert.Equal(DataMigrationResult.Failed, result);
                Assert.Equal(MigrationState.MigrationFailed, Users.CheckMigration());
            }
            finally
            {
                Users.SetDictionaryValue("MigrationState", null);
            }
        }

        // The lock compares the published drug-data release with the local drug date; a required update hides the content.
        [Fact]
        public void UpdateLockInputsComeFromTheServersAndTheLockHidesTheContent()
        {
            StandIns.EnsureStarted();

            var proRelease = GalsavanUpdate.GetReleaseDate(GalsavanUpdateSystem.ProMeso, Config.Update.UpdateBranch);
            var update = new UpdateModel { IsUpdateRequired = true };

            Assert.Equal(new DateTime(2026, 11, 15), proRelease);
            Assert.Null(GalsavanUpdate.GetCurrentVersion(GalsavanUpdateSystem.UpdateService, GalsavanData.Configuration.UpdateBranch.Pilot));
            Assert.Equal(new DateTime(2026, 12, 1), DataLookup.ProMetaData.DatabaseDrugDate);
            Assert.True(update.IsApplicationContentHidden);
        }

        // PopupRegisterVidal.OnSave creates the remote account and the local doctor; login waits for the e-mail link.
        [Fact]
        public void RegisteredDoctorCannotLogInBeforeConfirming()
        {
            StandIns.EnsureStarted();
            string email = NewEmail();
            var form = new PopupRegisterViewModel();
            // The form's LANR buttons: three slots, the second removed, so the third moves up.
            foreach (var lanr in new[] { "123456601", "123456602", "123456603" }) { form.AddLanrCommand.Execute(); form.User.SetLanr(form.User.LanrCount, lanr); }
            form.RemoveLanrCommand.Execute(2);

            var doctor = RegisterDoctor(email, "Geheim#9", form);

            Assert.Contains(Users.GetUsers(), user => user.Id == doctor.Id && user.IsDalverex && user.Roles.Any(role => role.IsDefault) && user.Lanrs.SequenceEqual(new[] { "123456601", "123456603" }));
            Assert.Equal(GalsavanLoginResult.NeedUnlock, Users.Login(Singletons.Session.DalverexClient, Singletons.Session.DataServiceClient, email, "Geheim#9", null).Result);
            Assert.Equal(VidalCreateUserResult.Error, Singletons.Session.VidalClient.CreateUser(VidalUser.FromUser(new GalsavanUser { Email = NewEmail() }, 0), "").Result);
            Assert.Equal(VidalCreateUserResult.UserAlreadyExists, Singletons.Session.VidalClient.CreateUser(VidalUser.FromUser(doctor, 0), "Anders#9").Result);
        }

        // The user menu's login signs the doctor in at the account server and opens the session with its privileges.
        [Fact]
        public async Task DoctorLogsInAndGetsTheSession()
        {
            StandIns.EnsureStarted();
            string email = NewEmail();
            RegisterDoctor(email, "Geheim#12");
            await Confirm(email, "Geheim#12");

            var login = LogIn(email, "Geheim#12");

            Assert.Equal(GalsavanLoginResult.Success, login.Result);
            Assert.Equal(login.User.DalverexUserId, Singletons.Session.Current.VidalUserId);
            Assert.True(Singletons.Session.Privileges.AdminUsers);
            Assert.True(Singletons.Session.Current.IsMedicAvailable);
            Assert.NotEmpty(Singletons.Session.DataServiceClient.GetInteractions(login.User.EffectiveMedicSessionId, new[] { 105, 106 }, GalsavanInteractionSeverity.NoInfo));
            Assert.Equal(GalsavanLoginResult.InvalidCredentials, Users.Login(Singletons.Session.DalverexClient, null, email, "Falsch#12", null).Result);
            Assert.Equal(GalsavanLoginResult.InvalidCredentials, Users.Login(Singletons.Session.DalverexClient, null, " ", "Geheim#12", null).Result);
        }

        // A local user without a password is let in, and the menu then asks for one (Password stays null until set).
        [Fact]
        public void LocalUserWithoutPasswordIsLetInToSetOne()
        {
            StandIns.EnsureStarted();
            var user = StandIns.LocalUser(Users, "Geheim-12");
            user.Password = null;
            Users.UpdateUser(user);

            var login = LogIn(user.UserName, "");

            Assert.Equal(GalsavanLoginResult.Success, login.Result);
            Assert.True(!login.User.IsDalverex && login.User.Password == null);
        }

        // PopupRegister.OnSave connects an existing account: the local user is created and the session is this user's.
        [Fact]
        public async Task ExistingAccountIsConnectedAndSignedIn()
        {
            StandIns.EnsureStarted();
            string email = NewEmail();
            var remote = VidalUser.FromUser(new GalsavanUser { Email = email, FirstName = "Max", LastName = "Muster", Lanr1 = "123456601" }, 0);
            Assert.Equal(VidalCreateUserResult.Success, Singletons.Session.VidalClient.CreateUser(remote, "Geheim#10").Result);
            await Confirm(email, "Geheim#10");
            var account = Singletons.Session.VidalClient.Login(email, "Geheim#10").User;
            var user = new GalsavanUser { IsVidal = true, UserName = email, VidalPassword = PasswordEncryption.Encrypt("Geheim#10"), VidalLoginTimeStamp = DateTime.Now };
            account.CopyTo(user);
            StandIns.CreateUser(Users, user);
            StandIns.LocalUser(Users, "Geheim-10");

            var login = LogIn(email, "Geheim#10");

            Assert.Equal(GalsavanLoginResult.Success, login.Result);
            Assert.Equal(user.Id, Singletons.Session.Current.User.Id);
            Assert.Equal("123456601", Singletons.Session.Current.User.Lanr1);
        }

        // Logging out ends the session and its privileges.
        [Fact]
        public void LogoutEndsTheSession()
        {
            StandIns.EnsureStarted();
            var user = StandIns.LocalUser(Users, "Geheim-14");
            Assert.Equal(GalsavanLoginResult.Success, LogIn(user.UserName, "Geheim-14").Result);

            Singletons.Session.Current.Logout();

            Assert.False(Singletons.Session.Current.IsLoggedIn);
            Assert.False(Singletons.Session.Privileges.AdminUsers);
        }

        // The reset mail is asked for a registered address only.
        [Fact]
        public void PasswordResetIsAskedForARegisteredAddressOnly()
        {
            StandIns.EnsureStarted();
            string email = NewEmail();
            RegisterDoctor(email, "Geheim#15");

            Assert.Equal(VidalResetPasswordResult.Success, Singletons.Session.VidalClient.ResetPassword(email));
            Assert.Equal(VidalResetPasswordResult.EmailAddressNotFound, Singletons.Session.VidalClient.ResetPassword(NewEmail()));
            Assert.Equal(VidalResetPasswordResult.Error, new GalsavanData.Vidal.VidalClient("http://127.0.0.1:9/", "token").ResetPassword(email));
        }

        // UserCommand "ChangePassword" for a doctor: checked and changed at the account server, stored locally.
        [Fact]
        public async Task DoctorChangesPassword()
        {
            StandIns.EnsureStarted();
            string email = NewEmail();
            RegisterDoctor(email, "Geheim#16");
            await Confirm(email, "Geheim#16");
            Assert.Equal(GalsavanLoginResult.Success, LogIn(email, "Geheim#16").Result);

            var login = Singletons.Session.DalverexClient.Login(email, "Geheim#16");
            Assert.True(Singletons.Session.DalverexClient.ChangePassword(login.User, "Neu#16ab"));
            Singletons.Session.Current.User.DalverexPassword = PasswordEncryption.Encrypt("Neu#16ab");
            Singletons.Session.Current.User.DalverexLoginTimeStamp = DateTime.Now;
            Users.UpdateUser(Singletons.Session.Current.User);

            Assert.Equal(GalsavanLoginResult.Success, LogIn(email, "Neu#16ab").Result);
            Assert.Equal(GalsavanLoginResult.InvalidCredentials, LogIn(email, "Geheim#16").Result);
        }

        // For a local user: the stored password is replaced.
        [Fact]
        public void LocalUserChangesPassword()
        {
            StandIns.EnsureStarted();
            var user = StandIns.LocalUser(Users, "Geheim-16");
            LogIn(user.UserName, "Geheim-16");

            Singletons.Session.Current.User.Password = PasswordEncryption.Encrypt("Neu-16");
            Users.UpdateUser(Singletons.Session.Current.User);

            Assert.Equal(GalsavanLoginResult.Success, LogIn(user.UserName, "Neu-16").Result);
            Assert.Equal(GalsavanLoginResult.InvalidCredentials, LogIn(user.UserName, "Geheim-16").Result);
        }

        // PopupUserSettings.OnSave for a doctor: saved at the account server under the session's account id, read back, stored locally with his staff.
        [Fact]
        public async Task DoctorProfileIsSavedRemotelyAndLocally()
        {
            StandIns.EnsureStarted();
            string email = NewEmail();
            RegisterDoctor(email, "Geheim#17");
            await Confirm(email, "Geheim#17");
            LogIn(email, "Geheim#17");
            var user = Users.GetUser(Singletons.Session.Current.User.Id);
            user.City = "Musterstadt";
            user.ZipCode = "12345";

            var remote = VidalUser.FromUser(user, Singletons.Session.Current.VidalUserId);
            remote.SalutationId = DataLookup.GetSalutation(user.Salutation)?.Id;
            Assert.Equal(VidalUpdateUserResult.Ok, Singletons.Session.VidalClient.UpdateUser(remote));
            var login = Singletons.Session.VidalClient.Login(user.Email, Singletons.Session.Current.VidalPassword);
            login.User.CopyTo(user);
            var staff = StandIns.LocalUser(Users, "Geheim-17");
            user.AssignedUsers.Add(staff);
            Users.UpdateUser(user, user.IsVidal, false, user.IsVidal, false, false);

            Assert.Equal(("Musterstadt", "Frau"), (login.User.City, login.User.Salutation));
            Assert.Equal("Musterstadt", Users.GetUser(user.Id).City);
            // The doctor's ticks are the staff member's doctors, and unticking on the staff side unlinks both.
            staff = Users.GetUser(staff.Id);
            Assert.Equal(user.Id, staff.SelectedAssignedUser.Id);
            staff.AssignedUsers.Clear();
            Users.UpdateUser(staff, true, false, true, true, true);
            Assert.Empty(Users.GetUser(user.Id).AssignedUsers);
        }

        // Error path: the account server does not answer.
        [Fact]
        public void ProfileSaveFailsWhenTheAccountServerDoesNotAnswer()
        {
            var unreachable = new GalsavanData.Vidal.VidalClient("http://127.0.0.1:9/", "token");

            Assert.Equal(VidalUpdateUserResult.Error, unreachable.UpdateUser(VidalUser.FromUser(new GalsavanUser { Email = NewEmail() }, 1)));
        }

        // Choosing another business unit in the user menu (LoginModel) is written to the user and announced.
        [Fact]
        public void ChosenBusinessUnitIsStoredForTheUser()
        {
            StandIns.EnsureStarted();
            var root = Users.GetBusinessUnits().First(unit => unit.ParentBusinessUnit == null);
            var branch = new GalsavanBusinessUnit { Name = "Filiale " + Guid.NewGuid().ToString("N"), ParentBusinessUnit = root, Bsnr = "123456700" };
            Users.CreateBusinessUnit(branch, Array.Empty<int>());
            var user = StandIns.LocalUser(Users, "Geheim-18", root, branch);
            LogIn(user.UserName, "Geheim-18");
            var model = new LoginModel();
            model.Initialize();
            bool announced = false;
            model.SelectedBusinessUnitChanged += (_, _) => announced = true;

            model.SelectedBusinessUnit = model.BusinessUnits.First(unit => unit.Id == branch.Id);

            Assert.True(model.CanSelectBusinessUnit);
            Assert.True(announced);
            Assert.Equal(branch.Id, Users.GetUser(user.Id).SelectedBusinessUnit.Id);
        }

        // "RefreshSession" reloads the user; a deactivated user is logged out.
        [Fact]
        public void RefreshSessionLogsOutADeactivatedUser()
        {
            StandIns.EnsureStarted();
            var user = StandIns.LocalUser(Users, "Geheim-79");
            LogIn(user.UserName, "Geheim-79");
            user.IsActive = false;
            Users.UpdateUser(user, false);

            Singletons.Session.Current.Refresh();

            Assert.False(Singletons.Session.Current.IsLoggedIn);
            Assert.Equal(GalsavanLoginResult.InactiveUser, Users.Login(null, null, user.UserName, "Geheim-79", null).Result);
        }

        // The REST debug window lists each client's calls under the name its filter reads, FHIR calls included.
        [Fact]
        public void RestDebugWindowFiltersCallsByClient()
        {
            StandIns.EnsureStarted();
            var model = new RestClientDebugWindowViewModel();
            ValbeRia.Rest.RestClientBase.DebugLoggingCall = (client, ms, method, baseUrl, uri, body) => model.AddItem(new Models.Debug.RestClientDebugCallItem { Client = client, FullUri = uri });
            ValbeRia.Rest.RestClientBase.EnableDebugLogging = true;
            try
            {
                Singletons.Session.DataServiceClient.TestConnection();
                Record.Exception(() => Singletons.Session.DataServiceClient.GetInteractions("none", new[] { 105 }, GalsavanInteractionSeverity.NoInfo));
                Singletons.Session.VidalClient.ResetPassword(NewEmail());
                Singletons.Session.CreateFhirClient(new FhirConnectionData("http://127.0.0.1:5108/", false, null, null), out _).GetBundleFromServer("none");
            }
            finally
            {
                ValbeRia.Rest.RestClientBase.EnableDebugLogging = false;
                ValbeRia.Rest.RestClientBase.DebugLoggingCall = null;
            }

            Assert.Contains(model.DebugCallItems, item => item.Client == "FhirClient");
            model.ShowTi = false;
            Assert.Equal(new[] { "MedicClient", "ProClient", "VidalClient" }, model.DebugCallItems.Select(item => item.Client).Distinct().OrderBy(name => name));
            model.ShowAll = true;
            Assert.Contains(model.DebugCallItems, item => item.Client == "FhirClient");
        }

        // The update-service client receives a notification while its connection is idle: it listens
        // (Initialize) and the thread of MainWindowViewModel.InitializeUpdateServiceClient waits on its connection.
        [Fact]
        public async Task UpdateServiceNotificationArrivesWhileIdle()
        {
            var client = Singletons.Session.UpdateServiceClient;
            if (!client.IsInitialized) client.Initialize();
            var received = new TaskCompletionSource<string>();
            client.Connection.Notification += (_, e) => received.TrySetResult(e.Payload);
            var wait = Task.Run(() => client.Connection.Wait(10000));

            await Users.WriteServiceCommand(new UpdateServiceCommand(UpdateServiceCommandType.Debug2) { Sender = UpdateServiceSenderType.Client, ExecutionTime = DateTime.Now });

            Assert.True(await wait);
            Assert.Equal(UpdateServiceCommandType.Debug2, JsonConvert.DeserializeObject<UpdateServiceCommand>(await received.Task).Type);
        }

        // "UpdateServiceDebug1" sends its command to the update service over the database.
        [Fact]
        public async Task DebugCommandReachesTheUpdateService()
        {
            StandIns.EnsureStarted();
            await using var listener = new NpgsqlConnection(Config.Database.ConnectionString.AsString());
            await listener.OpenAsync();
            var received = new TaskCompletionSource<string>();
            listener.Notification += (_, e) => received.TrySetResult(e.Payload);
            await using (var listen = new NpgsqlCommand("LISTEN " + UserManagementClient.ServiceNotificationChannel, listener))
            {
                await listen.ExecuteNonQueryAsync();
            }
            var wait = listener.WaitAsync(TimeSpan.FromSeconds(10));

            await Singletons.Session.UpdateServiceClient.SendCommand(new UpdateServiceCommand(UpdateServiceCommandType.Debug1));

            Assert.True(await wait);
            var command = JsonConvert.DeserializeObject<UpdateServiceCommand>(await received.Task);
            Assert.Equal((UpdateServiceCommandType.Debug1, UpdateServiceSenderType.Client), (command.Type, command.Sender));
            Assert.True(command.Id > 0);
        }
    }
}
