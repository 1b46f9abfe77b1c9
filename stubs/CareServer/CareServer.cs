// Stand-in for the care licence server. It registers facilities with their account, logs in
// (checking the stored password, or again with the refresh token of a login) and keeps facility
// data; it lists the partners and the licence offers of careserver.json. As a licence server
// stand-in it refuses every licence, order, cancellation and system activation.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;

namespace GalsavanStubs.Care
{
    public static class Program
    {
        public static void Main(string[] args) => CareServer.Create(args).Run();
    }

    public static class CareServer
    {
        private class Account
        {
            public string Email;
            public string Password;
            public string FacilityId;
        }

        public static WebApplication Create(string[] args)
        {
            var app = WebApplication.CreateBuilder(args).Build();
            var file = app.Configuration["data"] ?? Path.Combine(AppContext.BaseDirectory, "careserver.json");
            var data = JsonNode.Parse(File.ReadAllText(file)).AsObject();
            var accounts = new Dictionary<string, Account>(StringComparer.OrdinalIgnoreCase);
            var facilities = new Dictionary<string, JsonNode>();
            var tokens = new Dictionary<string, string>();
            var refreshTokens = new Dictionary<string, string>();

            string FacilityOf(HttpRequest request)
            {
                var header = (string)request.Headers.Authorization;
                lock (accounts)
                {
                    return header != null && header.StartsWith("Bearer ") && tokens.TryGetValue(header.Substring(7), out var facilityId) ? facilityId : null;
                }
            }

            IResult Authorized(HttpRequest request, string facilityId, Func<IResult> answer)
            {
                var own = FacilityOf(request);
                if (own == null)
                {
                    return Answer(401, "Unauthorized", "Bitte melden Sie sich an.");
                }
                return own != facilityId ? Answer(400, "InvalidParameter", "Die Einrichtung gehört nicht zu diesem Konto.") : answer();
            }

            app.MapGet("/api/status", () => Results.Json(new { Status = "Success" }));
            app.MapPost("/api/registration", async (HttpRequest request) =>
            {
                var body = await JsonNode.ParseAsync(request.Body);
                var email = (string)body?["Account"]?["Email"];
                var password = (string)body?["Account"]?["Password"];
                if (body?["Facility"] == null || string.IsNullOrWhiteSpace(email))
                {
                    return Answer(400, "MissingParameter", "Einrichtung oder E-Mail-Adresse fehlt.");
                }
                if (!email.Contains('@'))
                {
                    return Answer(400, "EmailInvalid", "Die E-Mail-Adresse ist ungültig.");
                }
                if (string.IsNullOrEmpty(password))
                {
                    return Answer(400, "NoPassword", "Das Passwort fehlt.");
                }
                lock (accounts)
                {
                    if (accounts.ContainsKey(email))
                    {
                        return Answer(409, "UserAlreadyExists", "Zu dieser E-Mail-Adresse besteht bereits ein Konto.");
                    }
                    var facilityId = Guid.NewGuid().ToString("N");
                    facilities[facilityId] = body["Facility"].DeepClone();
                    accounts[email] = new Account { Email = email, Password = password, FacilityId = facilityId };
                    return Answer(200, "Success", null, new JsonObject { ["FacilityId"] = facilityId });
                }
            });
            app.MapPost("/api/login", async (HttpRequest request) =>
            {
                var body = await JsonNode.ParseAsync(request.Body);
                lock (accounts)
                {
                    if (!accounts.TryGetValue((string)body?["Email"] ?? string.Empty, out var account))
                    {
                        return Answer(401, "InvalidUser", "Unbekannter Benutzer.");
                    }
                    if (account.Password != (string)body["Password"])
                    {
                        return Answer(401, "PasswordInvalid", "Das Passwort ist falsch.");
                    }
                    var token = Guid.NewGuid().ToString("N");
                    var refreshToken = Guid.NewGuid().ToString("N");
                    tokens[token] = refreshTokens[refreshToken] = account.FacilityId;
                    return Answer(200, "Success", null, new JsonObject { ["FacilityId"] = account.FacilityId, ["AccessToken"] = token, ["RefreshToken"] = refreshToken });
                }
            });
            app.MapPost("/api/refresh", async (HttpRequest request) =>
            {
                var body = await JsonNode.ParseAsync(request.Body);
                lock (accounts)
                {
                    if (!refreshTokens.TryGetValue((string)body?["RefreshToken"] ?? string.Empty, out var facilityId))
                    {
                        return Answer(401, "InvalidRefreshToken", "Das Aktualisierungstoken ist ungültig.");
                    }
                    var token = Guid.NewGuid().ToString("N");
                    tokens[token] = facilityId;
                    return Answer(200, "Success", null, new JsonObject { ["FacilityId"] = facilityId, ["AccessToken"] = token, ["RefreshToken"] = (string)body["RefreshToken"] });
                }
            });
            app.MapGet("/api/partners", () => Answer(200, "Success", null, new JsonObject { ["Partners"] = data["Partners"].DeepClone() }));
            app.MapGet("/api/order/licenses", () => Answer(200, "Success", null, new JsonObject { ["Licenses"] = data["OrderLicenses"].DeepClone() }));
            app.MapGet("/api/order/modules", () => Answer(200, "Success", null, new JsonObject { ["Modules"] = data["OrderModules"].DeepClone() }));
            app.MapGet("/api/facilities/{id}", (string id, HttpRequest request) => Authorized(request, id, () =>
            {
                lock (accounts)
                {
                    return Answer(200, "Success", null, new JsonObject { ["Facility"] = facilities[id].DeepClone() });
                }
            }));
            app.MapPut("/api/facilities/{id}", async (string id, HttpRequest request) =>
            {
                var body = await JsonNode.ParseAsync(request.Body);
                return Authorized(request, id, () =>
                {
                    if (string.IsNullOrWhiteSpace((string)body?["Name"]))
                    {
                        return Answer(400, "ValidationFailed", "Der Name der Einrichtung fehlt.");
                    }
                    lock (accounts)
                    {
                        facilities[id] = body;
                    }
                    return Answer(200, "Success", null);
                });
            });
            app.MapGet("/api/facilities/{id}/systems", (string id, HttpRequest request) =>
                Authorized(request, id, () => Answer(200, "Success", null, new JsonObject { ["Systems"] = new JsonArray() })));

            // Licence, order, cancellation and activation: always refused.
            app.MapGet("/api/facilities/{id}/license", (string id, HttpRequest request) =>
                Authorized(request, id, () => Answer(404, "LicenseNotFound", "Für diese Einrichtung ist keine Lizenz freigeschaltet.")));
            app.MapPost("/api/facilities/{id}/systems", (string id, HttpRequest request) =>
                Authorized(request, id, () => Answer(403, "LicenseNotFound", "Ohne Lizenz kann kein System registriert werden.")));
            app.MapPut("/api/facilities/{id}/systems/{systemId}", (string id, string systemId, HttpRequest request) =>
                Authorized(request, id, () => Answer(404, "LicenseNotFound", $"System {systemId}: keine Lizenz vorhanden.")));
            app.MapDelete("/api/facilities/{id}/systems/{systemId}", (string id, string systemId, HttpRequest request) =>
                Authorized(request, id, () => Answer(404, "InvalidParameter", $"System {systemId} ist nicht registriert.")));
            app.MapPost("/api/orders", (HttpRequest request) =>
                FacilityOf(request) == null ? Answer(401, "Unauthorized", "Bitte melden Sie sich an.") : Answer(403, "OrderFailed", "Bestellungen werden nicht angenommen."));
            app.MapPost("/api/cancellations", (HttpRequest request) =>
                FacilityOf(request) == null ? Answer(401, "Unauthorized", "Bitte melden Sie sich an.") : Answer(404, "CancelFailed", "Es besteht keine Lizenz, die gekündigt werden könnte."));
            return app;
        }

        private static IResult Answer(int httpStatus, string status, string message, JsonObject fields = null)
        {
            var body = fields ?? new JsonObject();
            body["Status"] = status;
            body["ErrorCode"] = httpStatus == 200 ? 0 : httpStatus;
            body["Message"] = message;
            return Results.Json(body, statusCode: httpStatus);
        }
    }
}
