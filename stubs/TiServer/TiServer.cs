// Stand-in for the easyTI service: the TI connector with its card terminal and the e-prescription
// server. It keeps cards, PINs, organisations, practitioners and documents from tiserver.json in
// memory, checks the PIN typed at the "terminal" (POST /terminal/cards/{handle}/input) against the
// card's PIN, and signs nothing for real. The patient PDF comes base64-encoded in JSON.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using static GalsavanStubs.StandInPdf;

namespace GalsavanStubs.Ti
{
    public static class Program
    {
        public static void Main(string[] args) => TiServer.Create(args).Run();
    }

    public static class TiServer
    {
        private class State
        {
            public JsonObject Data;
            public readonly Dictionary<string, string> TerminalInput = new Dictionary<string, string>();
            public readonly Dictionary<string, int> WrongPins = new Dictionary<string, int>();
            public readonly HashSet<string> ComfortSignature = new HashSet<string>();
            public readonly Dictionary<string, JsonObject> Documents = new Dictionary<string, JsonObject>();
        }

        public static WebApplication Create(string[] args)
        {
            var app = WebApplication.CreateBuilder(args).Build();
            var file = app.Configuration["data"] ?? Path.Combine(AppContext.BaseDirectory, "tiserver.json");
            var s = new State { Data = JsonNode.Parse(File.ReadAllText(file)).AsObject() };

            app.Use(async (context, next) =>
            {
                if (context.Request.Path.StartsWithSegments("/api") && !IsAuthorized(s, context.Request))
                {
                    context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                    await context.Response.WriteAsJsonAsync(Errors(Error("401", "Nicht autorisiert", "Benutzername oder Passwort sind falsch.")));
                    return;
                }
                await next();
            });

            app.MapGet("/api/v1/version", () => Results.Json(new { version = (string)s.Data["Version"] }));
            app.MapGet("/api/v1/connector/status", () => Ok(new JsonObject
            {
                ["Connector"] = new JsonObject
                {
                    ["Name"] = (string)s.Data["Connector"]["Name"],
                    ["VpnTiStatus"] = new JsonObject { ["ConnectionStatus"] = (string)s.Data["Connector"]["ConnectionStatus"] }
                }
            }));
            app.MapGet("/api/v1/modules/{name}", (string name) =>
            {
                lock (s)
                {
                    var present = s.Data["Modules"].AsArray().Any(m => (string)m == name);
                    // easyTI answers "true" for a module that is present; the program parses it as a bool.
                    return present ? Ok(JsonValue.Create("true")) : Fail(404, Error("404", "Modul fehlt", $"Das Modul '{name}' ist nicht lizenziert."));
                }
            });
            app.MapGet("/api/v1/cards", () =>
            {
                lock (s)
                {
                    return Results.Json(new JsonObject { ["Data"] = new JsonArray(Cards(s).Select(c => (JsonNode)Strip(c)).ToArray()) });
                }
            });
            app.MapGet("/api/v1/cards/{handle}/pins/{pinType}", (string handle, string pinType) =>
            {
                lock (s)
                {
                    var card = Card(s, handle);
                    return card == null ? UnknownCard(handle) : Ok(JsonValue.Create((string)card["PinStatus"]));
                }
            });
            app.MapPost("/api/v1/cards/{handle}/pins/{pinType}/verify", (string handle, string pinType) =>
            {
                lock (s)
                {
                    var card = Card(s, handle);
                    if (card == null)
                    {
                        return UnknownCard(handle);
                    }
                    if ((string)card["PinStatus"] == "Blocked")
                    {
                        return Ok(JsonValue.Create("Blocked"));
                    }
                    if (!s.TerminalInput.Remove(handle, out var typed))
                    {
                        return Ok(JsonValue.Create("Error"));
                    }
                    if (typed == (string)card["Pin"])
                    {
                        card["PinStatus"] = "Verified";
                        s.WrongPins.Remove(handle);
                        return Ok(JsonValue.Create("Success"));
                    }
                    var wrong = s.WrongPins.GetValueOrDefault(handle) + 1;
                    s.WrongPins[handle] = wrong;
                    if (wrong >= 3)
                    {
                        card["PinStatus"] = "Blocked";
                        return Ok(JsonValue.Create("Blocked"));
                    }
                    return Ok(JsonValue.Create("Rejected"));
                }
            });
            app.MapGet("/api/v1/cards/{handle}/comfortsignature", (string handle) =>
            {
                lock (s)
                {
                    return Card(s, handle) == null ? UnknownCard(handle) : Ok(Comfort(handle, s.ComfortSignature.Contains(handle)));
                }
            });
            app.MapPost("/api/v1/cards/{handle}/comfortsignature/activate", (string handle) =>
            {
                lock (s)
                {
                    var card = Card(s, handle);
                    if (card == null)
                    {
                        return UnknownCard(handle);
                    }
                    if ((string)card["CardType"] == "HBACard" && (string)card["PinStatus"] == "Verified")
                    {
                        s.ComfortSignature.Add(handle);
                    }
                    return Ok(Comfort(handle, s.ComfortSignature.Contains(handle)));
                }
            });

            // A test types a PIN at the card terminal here.
            app.MapPost("/terminal/cards/{handle}/input", async (string handle, HttpRequest request) =>
            {
                var body = await JsonNode.ParseAsync(request.Body);
                lock (s)
                {
                    if (Card(s, handle) == null)
                    {
                        return UnknownCard(handle);
                    }
                    s.TerminalInput[handle] = (string)body?["Pin"];
                    return Results.NoContent();
                }
            });

            MapDirectory(app, s, "organizations", "Organizations", "bsnr");
            MapDirectory(app, s, "practitioners", "Practitioners", "lanr");

            app.MapPost("/api/v1/erp/documents", async (HttpRequest request) =>
            {
                var document = (await JsonNode.ParseAsync(request.Body))?.AsObject();
                var errors = ValidateErpDocument(document);
                if (errors.Count > 0)
                {
                    return Results.Json(new JsonObject { ["Errors"] = errors }, statusCode: StatusCodes.Status400BadRequest);
                }
                lock (s)
                {
                    var uuid = Guid.NewGuid().ToString();
                    var stored = new JsonObject
                    {
                        ["EasytiDocumentUUID"] = uuid,
                        ["Filename"] = uuid + ".xml",
                        ["DocType"] = "KBV_ERPBundle",
                        ["DocState"] = "Created",
                        ["Content"] = document.ToJsonString(),
                        ["Json"] = document.ToJsonString()
                    };
                    s.Documents[uuid] = stored;
                    return Ok(stored.DeepClone());
                }
            });
            app.MapPost("/api/v1/erp/documents/sign", async (HttpRequest request) =>
            {
                var documents = await ReadDocuments(request);
                lock (s)
                {
                    var hba = Cards(s).FirstOrDefault(c => (string)c["CardType"] == "HBACard" && ((string)c["PinStatus"] == "Verified" || s.ComfortSignature.Contains((string)c["CardHandle"])));
                    if (hba == null)
                    {
                        return Many(null, Error("409", "Signatur nicht möglich", "Die PIN des HBA ist nicht verifiziert."));
                    }
                    return Step(s, documents, "Created", doc =>
                    {
                        doc["DocState"] = "Signed";
                        doc["Content"] = SignedEnvelope((string)doc["Json"], (string)hba["TelematikId"]);
                    });
                }
            });
            app.MapPost("/api/v1/erp/documents/transmit", async (HttpRequest request) =>
            {
                var documents = await ReadDocuments(request);
                lock (s)
                {
                    return Step(s, documents, "Signed", doc =>
                    {
                        doc["DocState"] = "KBV_ERP_OUTCOME_BUNDLE";
                        doc["Filename"] = "160." + Random.Shared.Next(100000, 999999) + "." + Random.Shared.Next(100000, 999999);
                    });
                }
            });
            app.MapPost("/api/v1/erp/documents/revoke", async (HttpRequest request) =>
            {
                var documents = await ReadDocuments(request);
                lock (s)
                {
                    var errors = new JsonArray();
                    var revoked = new JsonArray();
                    foreach (var document in documents)
                    {
                        var uuid = (string)document["EasytiDocumentUUID"];
                        if (uuid != null && s.Documents.Remove(uuid, out var stored))
                        {
                            stored["DocState"] = "Revoked";
                            revoked.Add(stored);
                        }
                        else
                        {
                            errors.Add(Error("404", "Task not found", $"Task {(string)document["Filename"]} not found."));
                        }
                    }
                    return Results.Json(new JsonObject { ["Data"] = revoked, ["Errors"] = errors });
                }
            });
            app.MapPost("/api/v1/erp/documents/preview", async (HttpRequest request) =>
            {
                var document = await JsonNode.ParseAsync(request.Body);
                lock (s)
                {
                    var uuid = (string)document?["EasytiDocumentUUID"];
                    if (uuid == null || !s.Documents.TryGetValue(uuid, out var stored))
                    {
                        return Fail(StatusCodes.Status404NotFound, Error("404", "Dokument nicht gefunden", $"Kein Dokument mit der Kennung {uuid}."));
                    }
                    var content = JsonNode.Parse((string)stored["Json"]);
                    var patient = content?["Patient"];
                    var medication = content?["MedicationRequest"]?["Medication"];
                    var html = $"<html><body><h1>E-Rezept (Vorschau)</h1><p>Patient: {Html(patient?["FirstName"])} {Html(patient?["LastName"])}</p>"
                        + $"<p>Verordnung: {Html(medication?["Text"])}</p><p>Dosierung: {Html(content?["MedicationRequest"]?["DosageInstruction"])}</p></body></html>";
                    return Results.Content(html, "text/html", Encoding.UTF8);
                }
            });
            app.MapPost("/api/v1/erp/documents/pdf", async (HttpRequest request) =>
            {
                var documents = await ReadDocuments(request);
                var tasks = documents.Select(d => (string)d["Filename"]).ToList();
                if (tasks.Count == 0 || tasks.Any(t => t == null))
                {
                    return Fail(StatusCodes.Status400BadRequest, Error("400", "Keine Dokumente", "Für den Patientenausdruck fehlen die Rezept-IDs."));
                }
                return Ok(JsonValue.Create(Convert.ToBase64String(Pdf("E-Rezept Patientenausdruck (Stand-in)", "Rezept-IDs: " + string.Join(", ", tasks)))));
            });
            return app;
        }

        private static void MapDirectory(WebApplication app, State s, string path, string key, string identifierQuery)
        {
            app.MapGet("/api/v1/" + path, (HttpRequest request) =>
            {
                lock (s)
                {
                    var telematikId = (string)request.Query["telematikId"];
                    var identifier = (string)request.Query[identifierQuery];
                    var found = s.Data[key].AsArray().FirstOrDefault(o =>
                        (telematikId != null && (string)o["TelematikId"] == telematikId) || (identifier != null && (string)o["Identifier"] == identifier));
                    return found == null ? Fail(StatusCodes.Status404NotFound, Error("404", "Nicht gefunden", "Kein Eintrag zu dieser Kennung.")) : Ok(found.DeepClone());
                }
            });
            app.MapPost("/api/v1/" + path, async (HttpRequest request) =>
            {
                var entry = (await JsonNode.ParseAsync(request.Body))?.AsObject();
                if (string.IsNullOrEmpty((string)entry?["TelematikId"]) && string.IsNullOrEmpty((string)entry?["Identifier"]))
                {
                    return Fail(StatusCodes.Status400BadRequest, Error("400", "Ungültige Daten", "Telematik-ID oder Kennung fehlt.", "/Identifier"));
                }
                lock (s)
                {
                    entry["Guid"] = Guid.NewGuid().ToString();
                    s.Data[key].AsArray().Add(entry);
                    return Ok(entry.DeepClone());
                }
            });
            app.MapPut("/api/v1/" + path + "/{guid}", async (string guid, HttpRequest request) =>
            {
                var entry = (await JsonNode.ParseAsync(request.Body))?.AsObject();
                lock (s)
                {
                    var list = s.Data[key].AsArray();
                    var index = list.ToList().FindIndex(o => (string)o["Guid"] == guid);
                    if (index < 0)
                    {
                        return Fail(StatusCodes.Status404NotFound, Error("404", "Nicht gefunden", $"Kein Eintrag mit der Guid {guid}."));
                    }
                    entry["Guid"] = guid;
                    list[index] = entry;
                    return Ok(entry.DeepClone());
                }
            });
        }

        /// <summary>
        /// The signed document as easyTI hands it out: Base64 of an XML envelope whose unsignedBundle
        /// holds the FHIR bundle (XML, Base64) built from the document; the signature is a marker only.
        /// </summary>
        private static string SignedEnvelope(string json, string telematikId)
        {
            var document = JsonNode.Parse(json);
            System.Xml.Linq.XNamespace f = "http://hl7.org/fhir";
            System.Xml.Linq.XElement Value(string name, JsonNode value) => new System.Xml.Linq.XElement(f + name, new System.Xml.Linq.XAttribute("value", value?.ToString() ?? ""));
            var bundle = new System.Xml.Linq.XElement(f + "Bundle",
                new System.Xml.Linq.XElement(f + "entry", new System.Xml.Linq.XElement(f + "resource", new System.Xml.Linq.XElement(f + "Organization",
                    new System.Xml.Linq.XElement(f + "identifier",
                        new System.Xml.Linq.XElement(f + "type", new System.Xml.Linq.XElement(f + "coding", Value("code", "BSNR"))),
                        Value("system", "https://fhir.kbv.de/NamingSystem/KBV_NS_Base_BSNR"), Value("value", document?["Organization"]?["Identifier"])),
                    Value("name", document?["Organization"]?["Name"])))),
                new System.Xml.Linq.XElement(f + "entry", new System.Xml.Linq.XElement(f + "resource", new System.Xml.Linq.XElement(f + "Patient",
                    new System.Xml.Linq.XElement(f + "name", Value("family", document?["Patient"]?["LastName"]), Value("given", document?["Patient"]?["FirstName"]))))),
                new System.Xml.Linq.XElement(f + "entry", new System.Xml.Linq.XElement(f + "resource", new System.Xml.Linq.XElement(f + "Medication",
                    new System.Xml.Linq.XElement(f + "code", Value("text", document?["MedicationRequest"]?["Medication"]?["Text"]))))));
            string Base64(string text) => Convert.ToBase64String(Encoding.UTF8.GetBytes(text));
            var envelope = new System.Xml.Linq.XElement("SignedDocument",
                new System.Xml.Linq.XElement("unsignedBundle", Base64(bundle.ToString())),
                new System.Xml.Linq.XElement("signature", Base64("Signiert (Stand-in) durch " + telematikId)));
            return Base64(envelope.ToString());
        }

        private static JsonArray ValidateErpDocument(JsonObject document)
        {
            var errors = new JsonArray();
            void Require(JsonNode node, string pointer, string title)
            {
                if (node == null || (node is JsonValue && string.IsNullOrWhiteSpace(node.ToString())))
                {
                    errors.Add(Error("400", title, null, pointer));
                }
            }
            Require(document?["Patient"]?["InsurantId"], "/Patient/InsurantId", "Versichertennummer fehlt");
            Require(document?["Practitioner"]?["Identifier"], "/Practitioner/Identifier", "Arztnummer fehlt");
            Require(document?["Organization"]?["Identifier"], "/Organization/Identifier", "Betriebsstättennummer fehlt");
            Require(document?["MedicationRequest"]?["Medication"], "/MedicationRequest/Medication", "Verordnung fehlt");
            return errors;
        }

        private static IResult Step(State s, List<JsonObject> documents, string requiredState, Action<JsonObject> change)
        {
            var data = new JsonArray();
            var errors = new JsonArray();
            foreach (var document in documents)
            {
                var uuid = (string)document["EasytiDocumentUUID"];
                if (uuid == null || !s.Documents.TryGetValue(uuid, out var stored))
                {
                    errors.Add(Error("404", "Dokument nicht gefunden", $"Kein Dokument mit der Kennung {uuid}."));
                }
                else if ((string)stored["DocState"] != requiredState)
                {
                    errors.Add(Error("409", "Falscher Dokumentstatus", $"Das Dokument {uuid} hat den Status {(string)stored["DocState"]}."));
                }
                else
                {
                    change(stored);
                    data.Add(stored.DeepClone());
                }
            }
            return Results.Json(new JsonObject { ["Data"] = data, ["Errors"] = errors });
        }

        private static async System.Threading.Tasks.Task<List<JsonObject>> ReadDocuments(HttpRequest request)
        {
            var node = await JsonNode.ParseAsync(request.Body);
            return node is JsonArray array ? array.Where(n => n != null).Select(n => n.AsObject()).ToList() : new List<JsonObject>();
        }

        private static bool IsAuthorized(State s, HttpRequest request)
        {
            var header = (string)request.Headers.Authorization;
            if (header == null || !header.StartsWith("Basic "))
            {
                return false;
            }
            string login;
            try
            {
                login = Encoding.UTF8.GetString(Convert.FromBase64String(header.Substring(6)));
            }
            catch (FormatException)
            {
                return false;
            }
            lock (s)
            {
                return s.Data["Users"].AsArray().Any(u => login == (string)u["Username"] + ":" + (string)u["Password"]);
            }
        }

        private static IEnumerable<JsonObject> Cards(State s) => s.Data["Cards"].AsArray().Select(c => c.AsObject());

        private static JsonObject Card(State s, string handle) => Cards(s).FirstOrDefault(c => (string)c["CardHandle"] == handle);

        private static JsonObject Strip(JsonObject card)
        {
            var copy = card.DeepClone().AsObject();
            copy.Remove("Pin");
            copy["PinStatus"] = new JsonObject { ["Status"] = (string)card["PinStatus"] };
            return copy;
        }

        private static JsonObject Comfort(string handle, bool active) => new JsonObject { ["CardHandle"] = handle, ["Active"] = active };

        private static JsonObject Error(string status, string title, string detail, string pointer = null) => new JsonObject
        {
            ["Status"] = status,
            ["Title"] = title,
            ["Detail"] = detail,
            ["IssueComponent"] = "EasyTi",
            ["Source"] = pointer == null ? null : new JsonObject { ["Pointer"] = pointer }
        };

        private static JsonObject Errors(params JsonObject[] errors) => new JsonObject { ["Errors"] = new JsonArray(errors) };

        private static IResult Ok(JsonNode data) => Results.Json(new JsonObject { ["Data"] = data, ["Errors"] = new JsonArray() });

        private static IResult Many(JsonArray data, params JsonObject[] errors) => Results.Json(new JsonObject { ["Data"] = data ?? new JsonArray(), ["Errors"] = new JsonArray(errors) });

        private static IResult Fail(int status, JsonObject error) => Results.Json(Errors(error), statusCode: status);

        private static IResult UnknownCard(string handle) => Fail(StatusCodes.Status404NotFound, Error("404", "Karte nicht gefunden", $"Keine Karte mit dem Handle {handle}."));

        private static string Html(JsonNode node) => System.Net.WebUtility.HtmlEncode(node?.ToString() ?? string.Empty);
    }
}
