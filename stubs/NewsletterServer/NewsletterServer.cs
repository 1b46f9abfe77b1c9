// Stand-in for the newsletter server behind GelbeListeClient: records per account Guid whether the
// newsletter is ordered, and answers it back.
// Start: dotnet run --project stubs/NewsletterServer -- --urls http://127.0.0.1:5103
// (the client's URL is then http://127.0.0.1:5103/api/v2/users)
using System.Collections.Concurrent;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace GalsavanStubs.Newsletter
{
    public sealed record Subscription(bool Subscribed);

    public static class NewsletterServer
    {
        public static WebApplication Create(string[] args)
        {
            var app = WebApplication.CreateBuilder(args).Build();
            var subscriptions = new ConcurrentDictionary<string, bool>();

            app.MapPut("/api/v2/users/{guid}/newsletter", (string guid, Subscription subscription) =>
            {
                subscriptions[guid] = subscription.Subscribed;
                return Results.Ok(new { guid, subscription.Subscribed });
            });

            return app;
        }
    }

    public static class Program
    {
        public static void Main(string[] args) => NewsletterServer.Create(args).Run();
    }
}
