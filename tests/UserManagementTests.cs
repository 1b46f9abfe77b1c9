using System;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using GalsavanData.Configuration;
using GalsavanData.Update;
using GalsavanData.UserManagement;
using GalsavanData.UserManagement.Entities;
using GalsavanData.UserManagement.Results;
using GalsavanData.Vidal;
using Newtonsoft.Json;
using Npgsql;
using ValbeRia.IO;
using Xunit;

namespace Galsavan.Tests
{
    /// <summary>
    /// The program database through UserManagementClient, connected with the shipped config.ini
    /// (PostgreSQL on 127.0.0.1:5432, database/user/password galsavan).
    /// </summary>
    public class UserManagementTests
    {
        /// <summary>The settings file shipped in 001_Galsavan/config, found above the test binaries or this source file.</summary>
        private static string ShippedConfig(string fileName, [CallerFilePath] string sourceFile = "")
        {
            foreach (var start in new[] { AppContext.BaseDirectory, Path.GetDirectoryName(sourceFile) })
            {
                for (var directory = new DirectoryInfo(start); directory != null; directory = directory.Parent)
                {
                    var path = Path.Combine(directory.FullName, "001_Galsavan", "config", fileName);
                    if (File.Exists(path))
                    {
                        return path;
                    }
                }
            }
            throw new FileNotFoundException("001_Galsavan/config/" + fileName + " not found.");
        }

        private static UserManagementClient CreateClient()
        {
            var config = new ServerConfig(ShippedConfig("config.ini"));
            return new UserManagementClient(config.ConnectionString, 90, true);
        }

        [Fact]
        public void CreatedUserLogsInWithItsPasswordOnly_AndKeepsRolesAndBusinessUnits()
        {
            var client = CreateClient();
            Assert.Equal(SqlConnectionTestResult.Success, client.TestConnection());
            var user = StandIns.LocalUser(client, "Geheim-1");
            bool? medicAvailable = null;

            var login = client.Login(null, null, user.UserName, "Geheim-1", available => medicAvailable = available);
            var refused = client.Login(null, null, user.UserName, "falsch", null);

            Assert.Equal(GalsavanLoginResult.Success, login.Result);
            Assert.Equal(user.Id, login.User.Id);
            Assert.Contains("Admin.Users", login.User.Roles.SelectMany(role => role.PrivilegeNames));
            Assert.Equal(login.User.BusinessUnits.Single().Id, login.User.SelectedBusinessUnit.Id);
            Assert.False(medicAvailable);
            Assert.Equal(GalsavanLoginResult.InvalidCredentials, refused.Result);
            Assert.Null(refused.User);
            Assert.False(client.IsDatabaseEmpty());
        }

        [Fact]
        public void RegisteredDoctorKeepsBsnrAndBillingEmail()
        {
            var client = CreateClient();
            var user = new GalsavanUser { UserName = "test-" + Guid.NewGuid().ToString("N"), Bsnr = "123456700", BillingEmail = "rechnung@praxis.test" };
            client.CreateUser(user);

            var stored = client.GetUser(user.Id);

            Assert.Equal(("123456700", "rechnung@praxis.test"), (stored.Bsnr, stored.BillingEmail));
        }

        [Theory]
        [InlineData(30, GalsavanLoginResult.VidalServerUnreachable)]
        [InlineData(91, GalsavanLoginResult.FallbackExpired)]
        public void DoctorLogsInOfflineOnlyWithin90DaysOfTheLastServerLogin(int daysSinceServerLogin, GalsavanLoginResult expected)
        {
            var client = CreateClient();
            var user = StandIns.LocalUser(client, null);
            user.IsVidal = true;
            user.Email = user.UserName + "@praxis.test";
            user.VidalPassword = PasswordEncryption.Encrypt("Geheim-2");
            user.VidalLoginTimeStamp = DateTime.Now.AddDays(-daysSinceServerLogin);
            client.UpdateUser(user);
            var unreachable = new VidalClient("http://127.0.0.1:9/", "token");

            Assert.Equal(expected, client.Login(unreachable, null, user.Email, "Geheim-2", null).Result);
            Assert.Equal(GalsavanLoginResult.NoRemoteAccessAndLocalLoginFailed, client.Login(unreachable, null, user.Email, "falsch", null).Result);
        }

        [Fact]
        public void DictionaryValueIsStoredAndRead()
        {
            var client = CreateClient();
            var key = "Test." + Guid.NewGuid().ToString("N");

            client.SetDictionaryValue(key, "http://127.0.0.1:5108/");
            Assert.Equal("http://127.0.0.1:5108/", client.GetDictionaryValue(key));
            client.SetDictionaryValue(key, null);
            Assert.Null(client.GetDictionaryValue(key));
        }

        [Fact]
        public void UiConfigOfAUserIsSavedAndReadBack()
        {
            var client = CreateClient();
            var user = StandIns.LocalUser(client, "Geheim-3");
            user.UiConfig = new UiConfig(user.UiConfig)
            {
                LicenseWasOrdered = true,
                SelectedStamp = "Stempel 2",
                License = new UserLicense { ModuleBase = true, ModuleBaseExpiry = new DateTime(2099, 1, 1), PracticeName = "Praxis Muster" }
            };

            try
            {
                client.UpdateUser(user, false, true);
                var read = client.GetUser(user.Id);

                Assert.True(read.UiConfig.LicenseWasOrdered);
                Assert.Equal("Stempel 2", read.UiConfig.SelectedStamp);
                Assert.Equal("Praxis Muster", read.UiConfig.License.PracticeName);
                Assert.True(read.UiConfig.License.IsActive);
                Assert.Equal(user.Password, read.Password);
            }
            finally
            {
                // No licensed user or pending order outlives the test (others would count as a group practice).
                client.DeleteUser(user.Id);
            }
        }

        // The time of a scheduled update travels with the command; J79_DebugCommandReachesTheUpdateService
        // covers the command's type, sender and id.
        [Fact]
        public async Task ServiceCommandIsWrittenAndNotified()
        {
            var client = CreateClient();
            client.TestConnection();
            await using var listener = new NpgsqlConnection(client.ConnectionString.ToString());
            await listener.OpenAsync();
            var received = new TaskCompletionSource<string>();
            listener.Notification += (_, e) => received.TrySetResult(e.Payload);
            await using (var listen = new NpgsqlCommand("LISTEN updateservicenotification", listener))
            {
                await listen.ExecuteNonQueryAsync();
            }

            var wait = listener.WaitAsync(TimeSpan.FromSeconds(10));
            await client.WriteServiceCommand(new UpdateServiceCommand(UpdateServiceCommandType.ScheduleUpdate)
            {
                Sender = UpdateServiceSenderType.Client,
                ExecutionTime = DateTime.Now,
                Time = new TimeSpan(18, 30, 0)
            });

            Assert.True(await wait);
            var command = JsonConvert.DeserializeObject<UpdateServiceCommand>(await received.Task);
            Assert.Equal(UpdateServiceCommandType.ScheduleUpdate, command.Type);
            Assert.Equal(new TimeSpan(18, 30, 0), command.Time);
        }

        [Fact]
        public void SettingsFilesAreReadAndWritten()
        {
            var server = new ServerConfig(ShippedConfig("config.ini"));
            var user = new UserConfig(ShippedConfig("userconfig.ini"));
            Assert.Equal("127.0.0.1", server.ConnectionString.Host);
            Assert.Equal(5432, server.ConnectionString.Port);
            Assert.Equal("http://127.0.0.1:5102/", server.VidalUrl);
            Assert.Null(user.FhirUrl);

            var directory = Directory.CreateTempSubdirectory().FullName;
            server.ProUrl = "http://127.0.0.1:5999/";
            server.Save(Path.Combine(directory, "config.ini"));
            var reread = new ServerConfig(Path.Combine(directory, "config.ini"));
            Assert.Equal("http://127.0.0.1:5999/", reread.ProUrl);
            Assert.Equal("galsavan", reread.ConnectionString.Password);
            Assert.Equal(UpdateBranch.Release, reread.UpdateBranch);

            File.WriteAllText(Path.Combine(directory, "userconfig.ini"), "SkipOnlineCheck=true");
            Assert.Throws<FormatException>(() => new UserConfig(Path.Combine(directory, "userconfig.ini")));
            Assert.Null(new ServerConfig(Path.Combine(directory, "missing.ini")).ConnectionString.Password);
        }
    }
}
