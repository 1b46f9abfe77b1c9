// Stand-in for the practice system's (PVS) FHIR REST interface: it stores the bundles it is sent
// (POST /Bundle, or PUT /Bundle/{id} as the PVS does to leave a bundle for the program), returns
// them with their FHIR version in the media type (GET /Bundle/{id}; GET /Bundle lists all) and deletes them on request.
// With --user and --password set it requires that basic-auth login.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;

namespace GalsavanStubs.Fhir
{
    public static class Program
    {
        public static void Main(string[] args) => FhirServer.Create(args).Run();
    }

    public static class FhirServer
    {
        private record StoredBundle(string Json, string ContentType);

        public static WebApplication Create(string[] args)
        {
            var app = WebApplication.CreateBuilder(args).Build();
            var bundles = new ConcurrentDictionary<string, StoredBundle>();
            var user = app.Configuration["user"];
            var password = app.Configuration["password"];

            app.Use(async (context, next) =>
            {
                if (user != null)
                {
                    var expected = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(user + ":" + password));
                    if ((string)context.Request.Headers.Authorization != expected)
                    {
                        await Outcome(context.Response, 401, "security", "Anmeldung am Primärsystem fehlgeschlagen.");
                        return;
                    }
                }
                await next();
            });

            app.MapGet("/Bundle", () =>
            {
                var entries = new JsonArray();
                foreach (var pair in bundles)
                {
                    entries.Add(new JsonObject { ["fullUrl"] = "Bundle/" + pair.Key, ["resource"] = JsonNode.Parse(pair.Value.Json) });
                }
                var searchset = new JsonObject { ["resourceType"] = "Bundle", ["type"] = "searchset", ["total"] = entries.Count, ["entry"] = entries };
                return Results.Text(searchset.ToJsonString(), "application/fhir+json");
            });
            app.MapGet("/Bundle/{id}", async (string id, HttpResponse response) =>
            {
                if (!bundles.TryGetValue(id, out var stored))
                {
                    await Outcome(response, StatusCodes.Status404NotFound, "not-found", $"Bundle {id} ist nicht vorhanden.");
                    return;
                }
                response.ContentType = stored.ContentType;
                await response.WriteAsync(stored.Json);
            });
            app.MapPost("/Bundle", async (HttpRequest request, HttpResponse response) =>
            {
                await Store(request, response, bundles, Guid.NewGuid().ToString("N"));
            });
            app.MapPut("/Bundle/{id}", async (string id, HttpRequest request, HttpResponse response) =>
            {
                await Store(request, response, bundles, id);
            });
            app.MapDelete("/Bundle/{id}", async (string id, HttpResponse response) =>
            {
                if (bundles.TryRemove(id, out _))
                {
                    response.StatusCode = StatusCodes.Status204NoContent;
                    return;
                }
                await Outcome(response, StatusCodes.Status404NotFound, "not-found", $"Bundle {id} ist nicht vorhanden.");
            });
            return app;
        }

        private static async Task Store(HttpRequest request, HttpResponse response, ConcurrentDictionary<string, StoredBundle> bundles, string id)
        {
            var text = await new StreamReader(request.Body).ReadToEndAsync();
            JsonObject bundle;
            try
            {
                bundle = JsonNode.Parse(text) as JsonObject;
            }
            catch (System.Text.Json.JsonException)
            {
                bundle = null;
            }
            if (bundle == null)
            {
                await Outcome(response, StatusCodes.Status400BadRequest, "structure", "Der Inhalt ist kein JSON-Objekt.");
                return;
            }
            var resourceType = (string)bundle["resourceType"];
            if (resourceType != null && resourceType != "Bundle")
            {
                await Outcome(response, StatusCodes.Status400BadRequest, "invalid", $"Erwartet wurde ein Bundle, nicht {resourceType}.");
                return;
            }
            var contentType = request.ContentType ?? "application/fhir+json; fhirVersion=4.0";
            var created = !bundles.ContainsKey(id);
            bundles[id] = new StoredBundle(text, contentType);
            response.StatusCode = created ? StatusCodes.Status201Created : StatusCodes.Status200OK;
            response.Headers.Location = "Bundle/" + id;
            response.ContentType = contentType;
            await response.WriteAsync(text);
        }

        private static Task Outcome(HttpResponse response, int status, string code, string text)
        {
            response.StatusCode = status;
            response.ContentType = "application/fhir+json";
            var outcome = new JsonObject
            {
                ["resourceType"] = "OperationOutcome",
                ["issue"] = new JsonArray(new JsonObject { ["severity"] = "error", ["code"] = code, ["diagnostics"] = text })
            };
            return response.WriteAsync(outcome.ToJsonString());
        }
    }
}
