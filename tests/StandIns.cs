using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Galsavan;
using Microsoft.AspNetCore.Builder;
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
}
