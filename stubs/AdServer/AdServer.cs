// Stand-in for the ad server behind GalsavanData.Ads.AdServer: banners are given to it per zone
// (optionally for one keyword, e.g. ATC=N02BE01) and kept in memory; a banner request gets the
// zone's banner for a matching keyword first, else the zone's general one, else no content.
// Start: dotnet run --project stubs/AdServer -- --urls http://127.0.0.1:5106
using System.Collections.Concurrent;
using System.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace GalsavanStubs.Ads
{
    public sealed record Banner(string Zone, string Value, string Keyword, string KeywordValue);

    public static class AdServer
    {
        public static WebApplication Create(string[] args)
        {
            var app = WebApplication.CreateBuilder(args).Build();
            var banners = new ConcurrentQueue<Banner>();

            app.MapPost("/banners", (Banner banner) =>
            {
                banners.Enqueue(banner);
                return Results.Ok(new { count = banners.Count });
            });
            app.MapGet("/banner", (HttpRequest request) =>
            {
                string zone = request.Query["zone"];
                var inZone = banners.Where(banner => banner.Zone == zone).ToArray();
                var match = inZone.FirstOrDefault(banner => banner.Keyword != null
                                && request.Query[banner.Keyword].ToString().Split(',').Select(value => value.Trim()).Contains(banner.KeywordValue))
                            ?? inZone.FirstOrDefault(banner => banner.Keyword == null);
                return match == null ? Results.NoContent() : Results.Ok(new { value = match.Value });
            });

            return app;
        }
    }

    public static class Program
    {
        public static void Main(string[] args) => AdServer.Create(args).Run();
    }
}
