using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Galsavan;
using GalsavanData.UserManagement;
using GalsavanData.UserManagement.Entities;
using Microsoft.AspNetCore.Builder;
using ValbeRia.IO;
using Xunit;

// The tests share the program's session, settings and database, as one running program does: one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Starts every stand-in server once per test run, on the addresses that the program's own
/// config.ini names, so that tests can go through Config and Singletons as the program does.
/// </summary>
internal static class StandIns
{
    private static readonly Lazy<List<WebApplication>> Servers = new Lazy<List<WebApplication>>(Start);

    public static void EnsureStarted() => _ = Servers.Value;

    private static List<WebApplication> Start()
    {
        var config = Config.ServerConfig;
        config.ApplyServerUrls();
        var servers = new List<WebApplication>
        {
            GalsavanStubs.Data.DataServer.Create(Urls(config.ProUrl)),
            GalsavanStubs.Account.AccountServer.Create(Urls(config.VidalUrl)),
            GalsavanStubs.Newsletter.NewsletterServer.Create(Urls(config.NewsletterUrl)),
            GalsavanStubs.Order.OrderServer.Create(Urls(config.OrderServerUrl)),
            GalsavanStubs.Update.UpdateServer.Create(Urls(config.UpdateServerUrl)),
            GalsavanStubs.Ads.AdServer.Create(Urls(config.AdServerUrl)),
            GalsavanStubs.Ti.TiServer.Create(Urls(config.EasyTiUrl)),
            GalsavanStubs.Care.CareServer.Create(Urls(config.CareUrl)),
            GalsavanStubs.Fhir.FhirServer.Create(Urls("http://127.0.0.1:5108/")),
        };
        Task.WaitAll(servers.ConvertAll(s => s.StartAsync()).ToArray());
        return servers;
    }

    private static string[] Urls(string url) => new[] { "--urls", new Uri(url).GetLeftPart(UriPartial.Authority) };

    /// <summary>Starts a stand-in of the test's own on a free port; the URL has no trailing slash.</summary>
    public static async Task<(WebApplication App, string Url)> StartOnFreePort(Func<string[], WebApplication> create)
    {
        var app = create(new[] { "--urls", "http://127.0.0.1:0" });
        await app.StartAsync();
        return (app, app.Urls.First());
    }

    /// <summary>An address on this machine where nothing listens.</summary>
    public static string DeadUrl()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return $"http://127.0.0.1:{port}/";
    }

    /// <summary>Types the PIN at the card terminal of the TI stand-in at tiUrl.</summary>
    public static void TypePinAtTerminal(string tiUrl, string cardHandle, string pin)
    {
        using var http = new HttpClient();
        http.PostAsync(tiUrl.TrimEnd('/') + "/terminal/cards/" + cardHandle + "/input", new StringContent("{\"Pin\":\"" + pin + "\"}", Encoding.UTF8, "application/json")).Result.EnsureSuccessStatusCode();
    }

    /// <summary>A local user Erika Muster with the password (none if null), stored as CreateUser does.</summary>
    public static GalsavanUser LocalUser(UserManagementClient users, string password, params GalsavanBusinessUnit[] units)
    {
        var user = new GalsavanUser { UserName = "test-" + Guid.NewGuid().ToString("N"), FirstName = "Erika", LastName = "Muster", Password = password == null ? null : PasswordEncryption.Encrypt(password) };
        return CreateUser(users, user, units);
    }

    /// <summary>Stores the user with the default roles in the given business units (the root unit if none).</summary>
    public static GalsavanUser CreateUser(UserManagementClient users, GalsavanUser user, params GalsavanBusinessUnit[] units)
    {
        user.Roles.AddRange(users.GetRoles().Where(role => role.IsDefault));
        user.BusinessUnits.AddRange(units.Length > 0 ? units : new[] { users.GetBusinessUnits().First(unit => unit.ParentBusinessUnit == null) });
        users.CreateUser(user);
        return user;
    }
}
