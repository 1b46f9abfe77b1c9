using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security;
using System.Threading.Tasks;
using GalsavanData.Configuration;
using GalsavanData.Update;
using GalsavanData.UserManagement.Entities;
using GalsavanData.Vidal;
using GalsavanData.Vidal.Entities;
using GalsavanData.Vidal.Results;
using Xunit;
using AccountStub = GalsavanStubs.Account.AccountServer;

namespace Galsavan.Tests
{
    /// <summary>
    /// VidalClient (account and licence server), started in-process on a free port, and GalsavanUpdate
    /// against the update stand-in of config.ini.
    /// </summary>
    public class AccountsTests
    {
        /// <summary>Registers a doctor as PopupRegisterVidal does and confirms the e-mail link.</summary>
        internal static async Task<VidalClient> Register(string url, string email, string password)
        {
            // The "token" argument and the doctor data are fixed, so only the e-mail and password
            // differ between registrations.
            var client = new VidalClient(url, "token");
            var user = VidalUser.FromUser(new GalsavanUser { Email = email, FirstName = "Erika", LastName = "Muster", Lanr1 = "123456601" }, 0);
            user.SalutationId = client.GetSalutations().First(salutation => salutation.Name == "Frau").Id;
            var created = client.CreateUser(user, password);
            Assert.Equal(VidalCreateUserResult.Success, created.Result);
            Assert.NotNull(created.User.Guid);
            using var http = new HttpClient();
            (await http.PostAsync($"{url}/users/{created.User.Id}/confirm", null)).EnsureSuccessStatusCode();
            return client;
        }

        [Fact]
        public async Task LicenceRequestIsRefused()
        {
            var (app, url) = await StandIns.StartOnFreePort(AccountStub.Create);
            await using var _ = app;
            var client = await Register(url, "lisa@praxis.test", "Geheim#1");
            string guid = client.Login("lisa@praxis.test", "Geheim#1").User.Guid;

            Assert.Throws<SecurityException>(() => client.CreateUserLicense(guid, new VidalLicense
            {
                Product = "data4doc_base",
                CreatedDate = DateTime.Today,
                ExpiryDate = new DateTime(2099, 1, 1),
            }));
            // After the refusal the lookup returns null, not an empty list.
            Assert.Null(client.GetUserLicenses(guid));
        }

        [Fact]
        public void UpdateVersionAndReleaseDateAreRead()
        {
            StandIns.EnsureStarted();

            // Version equality needs all four parts, because "4.2" parses with build and revision
            // unset.
            Assert.Equal(new Version(4, 2, 0, 0), new Version(GalsavanUpdate.GetCurrentVersion(GalsavanUpdateSystem.GalsavanAppClient, UpdateBranch.Release)));
            Assert.Equal(new DateTime(2026, 11, 20), GalsavanUpdate.GetReleaseDate(GalsavanUpdateSystem.GalsavanAppClient, UpdateBranch.Release));
            // The Preview branch has no release date, which is null rather than an exception.
            Assert.Null(GalsavanUpdate.GetReleaseDate(GalsavanUpdateSystem.GalsavanAppClient, UpdateBranch.Preview));

            string file = Path.GetTempFileName();
            long received = 0;
            // The callback keeps only the last total it is given, so received ends as the final
            // reported total.
            GalsavanUpdate.Download(GalsavanUpdateSystem.Galsavan, UpdateBranch.Release, file, (bytes, total) => received = total, "4.2.0.0");
            Assert.Equal(GalsavanUpdate.GetDownloadSize(GalsavanUpdateSystem.Galsavan, UpdateBranch.Release), new FileInfo(file).Length);
            Assert.Equal(received, new FileInfo(file).Length);
            File.Delete(file);
        }
    }
}
