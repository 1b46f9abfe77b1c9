// Stand-in for the vendor's order server behind OrderServerClient: takes order, cancellation and
// offer mails and order notices, keeps them in memory and lists them back. It knows no promo code,
// so no order gets a discount or instant access.
// Start: dotnet run --project stubs/OrderServer -- --urls http://127.0.0.1:5104
using System;
using System.Collections.Concurrent;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace GalsavanStubs.Order
{
    public static class OrderServer
    {
        public static WebApplication Create(string[] args)
        {
            var app = WebApplication.CreateBuilder(args).Build();
            var received = new ConcurrentDictionary<string, ConcurrentQueue<JsonObject>>();

            IResult Take(string kind, JsonObject message, params string[] required)
            {
                foreach (var field in required)
                {
                    if (string.IsNullOrWhiteSpace(message?[field]?.ToString()))
                    {
                        return Results.BadRequest($"{field} fehlt.");
                    }
                }
                message["received"] = DateTime.Now;
                var queue = received.GetOrAdd(kind, _ => new ConcurrentQueue<JsonObject>());
                queue.Enqueue(message);
                return Results.Ok(new { kind, number = queue.Count });
            }

            app.MapPost("/mail", (JsonObject mail) => Take("mail", mail, "subject", "body"));
            app.MapPost("/orderinfo", (JsonObject info) => Take("orderinfo", info, "email"));
            app.MapPost("/offer", (JsonObject offer) => Take("offer", offer, "email"));
            app.MapGet("/received/{kind}", (string kind) => received.TryGetValue(kind, out var queue) ? Results.Ok(queue.ToArray()) : Results.Ok(Array.Empty<JsonObject>()));
            app.MapGet("/promocodes", () => Results.Ok(Array.Empty<object>()));

            return app;
        }
    }

    public static class Program
    {
        public static void Main(string[] args) => OrderServer.Create(args).Run();
    }
}
