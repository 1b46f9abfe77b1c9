using System;
using System.IO;
using System.Runtime.CompilerServices;
using GalsavanData.Configuration;
using GalsavanData.Update;
using GalsavanData.UserManagement;
using GalsavanData.UserManagement.Entities;
using GalsavanData.UserManagement.Results;
using GalsavanData.Vidal;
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
        /// <summary>The settings file shipped in Galsavan/config, found above the test binaries or this source file.</summary>
        private static string ShippedConfig(string fileName, [CallerFilePath] string sourceFile = "")
        {
            // Searching up from both the binaries and this source file finds the config whether
            // tests run from the build output or from the source tree.
            foreach (var start in new[] { AppContext.BaseDirectory, Path.GetDirectoryName(sourceFile) })
            {
                // Walks up to the filesystem root, where Parent is null.
                for (var directory = new DirectoryInfo(start); directory != null; directory = directory.Parent)
                {
                    var path = Path.Combine(directory.FullName, "Galsavan", "config", fileName);
                    if (File.Exists(path))
                    {
                        return path;
                    }
                }
            }
            // Thrown only when neither starting point reaches the file.
            throw new FileNotFoundException("Galsavan/config/" + fileName + " not found.");
        }

        private static UserManagementClient CreateClient()
        {
            var config = new ServerConfig(ShippedConfig("config.ini"));
            return new UserManagementClient(config.ConnectionString, 90, true);
        }

        [Fact]
        public void RegisteredDoctorKeepsBsnrAndBillingEmail()
        {
            var client = CreateClient();
            // A fresh GUID name keeps the user unique across runs in the shared database.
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
            // 30 days lies inside the 90-day window and gives VidalServerUnreachable; 91 days lies
            // past it and gives FallbackExpired.
            user.VidalLoginTimeStamp = DateTime.Now.AddDays(-daysSinceServerLogin);
            client.UpdateUser(user);
            // Loopback port 9 is expected to refuse the connection, so the server is unreachable
            // and login takes the offline path.
            var unreachable = new VidalClient("http://127.0.0.1:9/", "token");

            Assert.Equal(expected, client.Login(unreachable, null, user.Email, "Geheim-2", null).Result);
            // A wrong password fails whatever the age of the last server login.
            Assert.Equal(GalsavanLoginResult.NoRemoteAccessAndLocalLoginFailed, client.Login(unreachable, null, user.Email, "falsch", null).Result);
        }

        [Fact]
        public void UiConfigOfAUserIsSavedAndReadBack()
        {
            var client = CreateClient();
            var user = StandIns.LocalUser(client, "Geheim-3");
            // Starts from the user's current UiConfig and overrides three settings.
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
                // An expiry far in the future makes the licence count as active.
                Assert.True(read.UiConfig.License.IsActive);
                // Saving the UI settings leaves the stored password unchanged.
                Assert.Equal(user.Password, read.Password);
            }
            finally
            {
                // No licensed user or pending order outlives the test (others would count as a group practice).
                client.DeleteUser(user.Id);
            }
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

            // Files are written to a fresh temp directory, so the shipped ones stay untouched.
            var directory = Directory.CreateTempSubdirectory().FullName;
            server.ProUrl = "http://127.0.0.1:5999/";
            server.Save(Path.Combine(directory, "config.ini"));
            var reread = new ServerConfig(Path.Combine(directory, "config.ini"));
            Assert.Equal("http://127.0.0.1:5999/", reread.ProUrl);
            // The password survives the write and the read back.
            Assert.Equal("galsavan", reread.ConnectionString.Password);
            Assert.Equal(UpdateBranch.Release, reread.UpdateBranch);

            File.WriteAllText(Path.Combine(directory, "userconfig.ini"), "SkipOnlineCheck=true");
            // A bare key=value file is not accepted as userconfig.ini.
            Assert.Throws<FormatException>(() => new UserConfig(Path.Combine(directory, "userconfig.ini")));
            // A missing file does not throw; the connection then has no password.
            Assert.Null(new ServerConfig(Path.Combine(directory, "missing.ini")).ConnectionString.Password);
        }
    }
}
