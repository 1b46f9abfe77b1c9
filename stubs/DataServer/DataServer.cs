// Stand-in for the drug-data service "Pro" and the Medic server that DataServiceClient talks to
// (both on one address, 127.0.0.1:5101 when started by hand). It searches and serves the small
// data file dataserver.json beside it, keeps the house lists and Medic sessions in memory (a
// session opens for any account with user name and password: the account server checked them at
// the program's login), and computes every answer per request (search, interactions between the
// products' molecules, price comparison, medication plan decoding; the HZV status from the settings in
// the service.conf beside it, or --serviceconf <file>). Errors: {"ErrorCode":8} with 404 when there is no
// data for a request, 401 for a missing or unknown Medic session where one is required.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Xml.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using static GalsavanStubs.StandInPdf;

namespace GalsavanStubs.Data
{
    public static class Program
    {
        public static void Main(string[] args) => DataServer.Create(args).Run();
    }

    public static class DataServer
    {
        private class State
        {
            public JsonObject Data;
            public readonly object Lock = new object();
            public readonly Dictionary<int, List<int>> HouseLists = new Dictionary<int, List<int>>();
            public readonly Dictionary<int, List<JsonObject>> ChangeLogs = new Dictionary<int, List<JsonObject>>();
            public readonly HashSet<string> Sessions = new HashSet<string>();
            public readonly Dictionary<string, int> HouseListUnits = new Dictionary<string, int>();
        }

        public static WebApplication Create(string[] args)
        {
            var builder = WebApplication.CreateBuilder(args);
            builder.Logging.SetMinimumLevel(LogLevel.Warning);
            var app = builder.Build();
            var file = app.Configuration["data"] ?? Path.Combine(AppContext.BaseDirectory, "dataserver.json");
            var s = new State { Data = JsonNode.Parse(File.ReadAllText(file)).AsObject() };

            // Status and meta data
            app.MapGet("/status", () => Json(new JsonObject { ["Status"] = (string)s.Data["Status"], ["Version"] = s.Data["MetaData"]["Version"].DeepClone() }));
            app.MapGet("/metadata", () => Json(s.Data["MetaData"].DeepClone()));
            // As the Pro service, the HZV part connects with the settings the program wrote into service.conf.
            var serviceConf = app.Configuration["serviceconf"] ?? Path.Combine(AppContext.BaseDirectory, "service.conf");
            app.MapGet("/haevg/status", () =>
            {
                var conf = File.Exists(serviceConf) ? File.ReadAllLines(serviceConf).Select(line => line.Split('=', 2)).Where(p => p.Length == 2).ToLookup(p => p[0].Trim().ToLowerInvariant(), p => p[1].Trim()) : null;
                string Conf(string key) => conf?[key.ToLowerInvariant()].FirstOrDefault();
                var online = !string.IsNullOrEmpty(Conf("haevg.url")) && s.Data["Haevg"]["Systems"].AsArray().Any(x => (string)x["SystemOid"] == Conf("haevg.systemOid") && (string)x["Secret"] == Conf("haevg.secret"));
                return Json(new JsonObject { ["Online"] = online });
            });

            // Products and packages
            app.MapGet("/products/search", (HttpRequest r) =>
            {
                var terms = r.Query["text"].ToString().Split(' ', StringSplitOptions.RemoveEmptyEntries);
                var atc = r.Query["atc"].ToString();
                var icd = r.Query["icd"].ToString();
                var found = Products(s).Where(p =>
                    terms.All(text => Has(p["Name"], text) || Packages(p).Any(k => (string)k["Pzn"] == text) || Molecules(p).Any(m => Has(m["Name"], text)))
                    && (atc.Length == 0 || Codes(p, "AtcCodes").Any(c => c.StartsWith(atc, StringComparison.OrdinalIgnoreCase)))
                    && (icd.Length == 0 || Codes(p, "IcdCodes").Any(c => c.StartsWith(icd, StringComparison.OrdinalIgnoreCase))));
                return Json(Array(found.Select(p => WithPackages(p, Samples(r)))));
            });
            app.MapGet("/products", (HttpRequest r) =>
            {
                var pzns = r.Query["pzn"].ToArray();
                return Json(Array(Products(s).Where(p => Packages(p).Any(k => pzns.Contains((string)k["Pzn"]))).Select(p => WithPackages(p, true))));
            });
            app.MapGet("/products/thin", (HttpRequest r) =>
            {
                var ids = Ints(r.Query["id"]);
                var pzns = r.Query["pzn"].ToArray();
                var found = Products(s).Where(p => ids.Contains((int)p["Id"]) || Packages(p).Any(k => pzns.Contains((string)k["Pzn"])));
                return Json(Array(found.Select(p => Thin(s, p, Samples(r), r.Query["bsnr"].ToString()))));
            });
            app.MapGet("/products/{id:int}/arv", (int id) => Product(s, id) is JsonObject p ? Json(Array(p["Arv"].AsArray().Select(arv => Arv(s, arv.AsObject())))) : NoData("Produkt " + id));
            app.MapGet("/packages", (HttpRequest r) =>
            {
                var ids = Ints(r.Query["id"]);
                var pzns = r.Query["pzn"].ToArray();
                var found = AllPackages(s).Where(k => ids.Contains((int)k["Id"]) || pzns.Contains((string)k["Pzn"])).Where(k => Samples(r) || !(bool)k["IsSample"]);
                var max = int.TryParse(r.Query["max"], out var m) ? m : int.MaxValue;
                return Json(Array(found.Take(max)));
            });
            app.MapGet("/packages/by-molecule", (HttpRequest r) =>
            {
                var single = Ints(r.Query["single"]);
                var multiple = Ints(r.Query["multiple"]);
                var found = Products(s).Where(p =>
                {
                    var ids = Molecules(p).Select(m => (int)m["MoleculeID"]).ToArray();
                    return (single.Length > 0 && single.Any(ids.Contains)) || (multiple.Length > 0 && multiple.All(ids.Contains));
                });
                return Json(Array(AllPackages(s, found).Where(k => Samples(r) || !(bool)k["IsSample"])));
            });
            app.MapGet("/packages/by-catalog", (HttpRequest r) =>
            {
                var atc = r.Query["atc"].ToString();
                var icd = r.Query["icd"].ToString();
                var found = Products(s).Where(p => (atc.Length > 0 && Codes(p, "AtcCodes").Any(c => c.StartsWith(atc))) || (icd.Length > 0 && Codes(p, "IcdCodes").Any(c => c.StartsWith(icd))));
                return Json(Array(AllPackages(s, found).Where(k => Samples(r) || !(bool)k["IsSample"])));
            });
            app.MapGet("/packages/price-comparison", (HttpRequest r) =>
            {
                var package = AllPackages(s).FirstOrDefault(k => (string)k["Pzn"] == r.Query["pzn"]);
                if (package == null) return NoData("PZN " + r.Query["pzn"]);
                return Json(Array(AllPackages(s).Where(k => (string)k["PriceComparisonGroup2"] == (string)package["PriceComparisonGroup2"] && !(bool)k["IsSample"]).OrderBy(k => (decimal)k["PricePharmacySale"])));
            });
            app.MapGet("/packages/{id:int}/rm-alternatives", (int id) =>
            {
                var package = AllPackages(s).FirstOrDefault(k => (int)k["Id"] == id);
                if (package == null) return NoData("Packung " + id);
                // A package the release management has not released gets the released packages of its group, any other the cheaper ones.
                var notReleased = Ints(s.Data["ReleaseManagement"]["NotReleasedPackageIds"]);
                var released = !notReleased.Contains(id);
                var alternatives = AllPackages(s).Where(k => (string)k["PriceComparisonGroup2"] == (string)package["PriceComparisonGroup2"] && !(bool)k["IsSample"] && (released ? (decimal)k["PricePharmacySale"] < (decimal)package["PricePharmacySale"] : !notReleased.Contains((int)k["Id"]))).OrderBy(k => (decimal)k["PricePharmacySale"]).ToList();
                return Json(new JsonObject { ["Status"] = !alternatives.Any() ? "None" : released ? "AlternateAvailable" : "NotReleased", ["Packages"] = Array(alternatives) });
            });
            app.MapGet("/molecules", (HttpRequest r) =>
            {
                var text = r.Query["text"].ToString();
                return Json(Array(s.Data["Molecules"].AsArray().Where(m => text.Length == 0 || Has(m["Name"], text)).Select(m => m.AsObject())));
            });
            app.MapGet("/autocomplete/products", () => Json(new JsonArray(Products(s).Select(p => (string)p["Name"]).Concat(s.Data["Molecules"].AsArray().Select(m => (string)m["Name"])).Distinct().OrderBy(n => n).Select(n => (JsonNode)n).ToArray())));
            app.MapGet("/autocomplete/{catalog}", (string catalog) => CatalogName(catalog) is string name
                ? Json(new JsonArray(Flatten(s.Data[name].AsArray()).Select(e => (JsonNode)((string)e["Code"] + " " + (string)e["Name"])).ToArray()))
                : NoData("Katalog " + catalog));
            app.MapGet("/product-subgroups", () => Json(s.Data["ProductSubGroups"].DeepClone()));
            app.MapGet("/insurance-groups", () => Json(s.Data["InsuranceCompanyGroups"].DeepClone()));
            DataServerPatients.Map(app, s.Data);

            // Catalogues and trees
            app.MapGet("/catalogs/{catalog}", (string catalog) => CatalogName(catalog) is string name ? Json(s.Data[name].DeepClone()) : NoData("Katalog " + catalog));
            app.MapGet("/digas", (HttpRequest r) =>
            {
                // The document links point back at this server, as the Vigie A links do.
                var digas = s.Data["Digas"].DeepClone().AsArray();
                foreach (var document in digas.SelectMany(d => d["Documents"].AsArray()))
                    document["Url"] = $"{r.Scheme}://{r.Host}/binaries/DIGA/{Uri.EscapeDataString((string)document["FileName"])}";
                return Json(digas);
            });
            app.MapGet("/hmv/tree", (HttpRequest r) =>
            {
                var groups = s.Data["Hmv"].AsArray().Select(g => g.AsObject());
                var start = int.TryParse(r.Query["start"], out var st) ? st : 0;
                var max = int.TryParse(r.Query["max"], out var mx) && mx > 0 ? mx : int.MaxValue;
                return Json(Array(groups.Skip(start).Take(max)));
            });
            app.MapGet("/iww/{bsnr}", (string bsnr) =>
            {
                // The KV region is the first two digits of the BSNR.
                var region = bsnr.Length >= 2 ? bsnr.Substring(0, 2) : bsnr;
                if (s.Data["Iww"][region] is not JsonArray tree) return NoData("IWW für BSNR " + bsnr);
                return Json(Array(tree.Select(node => Iww(s, node.AsObject()))));
            });

            // Documents
            app.MapGet("/documents/{id:int}", (int id, HttpRequest r) =>
            {
                var document = s.Data["Documents"].AsArray().FirstOrDefault(d => (int)d["Id"] == id);
                if (document == null) return Json(new JsonArray());
                if ((bool)document["NeedsSession"] && !ValidSession(s, r.Query["session"])) return Results.StatusCode(StatusCodes.Status401Unauthorized);
                var result = Clone(document.AsObject());
                result.Remove("NeedsSession");
                return Json(new JsonArray(result));
            });
            app.MapGet("/binaries/{type}/{fileName}", (string type, string fileName) =>
            {
                var binary = s.Data["Binaries"].AsArray().FirstOrDefault(b => (string)b["Type"] == type && (string)b["FileName"] == fileName);
                return binary == null ? NoData(type + "/" + fileName) : Results.Bytes(Pdf((string)binary["Text"]), "application/pdf");
            });

            // House list
            app.MapGet("/houselist/{unit:int}", (int unit) =>
            {
                var entries = HouseList(s, unit).Select(id => AllPackages(s).FirstOrDefault(k => (int)k["Id"] == id)).Where(k => k != null)
                    .Select(k => new JsonObject { ["Pzn"] = (string)k["Pzn"], ["Name"] = (string)k["Name"] });
                return Json(new JsonObject { ["Entries"] = Array(entries) });
            });
            app.MapGet("/houselist/{unit:int}/packages", (int unit, HttpRequest r) =>
            {
                // The program asks for the house list of its unit with the practice's BSNR; the thin products mark its packages.
                lock (s.Lock) s.HouseListUnits[r.Query["bsnr"].ToString()] = unit;
                var ids = HouseList(s, unit);
                return Json(Array(AllPackages(s).Where(k => ids.Contains((int)k["Id"])).Where(k => Samples(r) || !(bool)k["IsSample"])));
            });
            app.MapGet("/houselist/{unit:int}/changelog", (int unit) =>
            {
                lock (s.Lock)
                {
                    var log = s.ChangeLogs.TryGetValue(unit, out var entries) ? entries : new List<JsonObject>();
                    return Json(Array(log.GroupBy(entry => (string)entry["Date"]).Select(day => new JsonObject
                    {
                        ["Date"] = day.Key,
                        ["Entries"] = Array(day.Select(entry => { var e = Clone(entry); e.Remove("Date"); return e; }))
                    })));
                }
            });
            app.MapPost("/houselist/{unit:int}/packages", async (int unit, HttpRequest r) => ChangeHouseList(s, unit, Ints((await Body(r))["PackageIds"]), true));
            app.MapPost("/houselist/{unit:int}/packages/delete", async (int unit, HttpRequest r) => ChangeHouseList(s, unit, Ints((await Body(r))["PackageIds"]), false));
            app.MapPost("/houselist/{unit:int}/pzns", async (int unit, HttpRequest r) =>
            {
                var pzns = (await Body(r))["Pzns"].AsArray().Select(p => (string)p).ToArray();
                var ids = AllPackages(s).Where(k => pzns.Contains((string)k["Pzn"])).Select(k => (int)k["Id"]).ToArray();
                return ChangeHouseList(s, unit, ids, true);
            });
            app.MapDelete("/houselist/{unit:int}", (int unit) => ChangeHouseList(s, unit, HouseList(s, unit), false));

            // HZV (HÄVG)
            app.MapGet("/haevg/substitutions", (HttpRequest r) =>
            {
                var rule = s.Data["Haevg"]["Substitutions"].AsArray().FirstOrDefault(x => (string)x["Pzn"] == r.Query["pzn"] && (string)x["ContractId"] == r.Query["contract"]);
                var pzns = rule?["SubstitutePzns"].AsArray().Select(p => (string)p).ToArray() ?? new string[0];
                return Json(Array(AllPackages(s).Where(k => pzns.Contains((string)k["Pzn"])).Select(k => new JsonObject
                {
                    ["Pzn"] = (string)k["Pzn"],
                    ["Name"] = (string)k["Name"],
                    ["Category"] = Category(s, (int)k["Id"])
                })));
            });
            app.MapGet("/haevg/packages/{id:int}", (int id) => Json(new JsonObject { ["Category"] = Category(s, id) }));

            // Medication plan
            app.MapPost("/medplan/decode", async (HttpRequest r) =>
            {
                var body = await Body(r);
                try
                {
                    return Json(DecodeMedPlan(s, body["Codes"].AsArray().Select(c => (string)c).ToArray()));
                }
                catch (System.Xml.XmlException)
                {
                    return Results.Json(new JsonObject { ["ErrorCode"] = 5, ["Message"] = "Der Medikationsplan ist nicht lesbar." }, statusCode: StatusCodes.Status400BadRequest);
                }
            });

            app.MapPost("/medplan/encode", async (HttpRequest r) =>
            {
                var plan = (await Body(r))?.AsObject();
                var entries = plan?["Blocks"]?.AsArray().SelectMany(b => b["Entries"]?.AsArray() ?? new JsonArray()).ToList();
                if (entries == null || entries.Count == 0) return Results.Json(new JsonObject { ["ErrorCode"] = 5, ["Message"] = "Der Medikationsplan enthält keine Einträge." }, statusCode: StatusCodes.Status400BadRequest);
                return Json(EncodeMedPlan(plan));
            });

            // Medic
            app.MapPost("/sessions", async (HttpRequest r) =>
            {
                var body = await Body(r);
                // The accounts live at the account server, which has checked them at the program's login.
                if (string.IsNullOrEmpty((string)body?["UserName"]) || string.IsNullOrEmpty((string)body?["Password"])) return Results.StatusCode(StatusCodes.Status401Unauthorized);
                var id = Guid.NewGuid().ToString("N");
                lock (s.Lock) s.Sessions.Add(id);
                return Json(new JsonObject { ["SessionId"] = id });
            });
            app.MapPost("/interactions", async (HttpRequest r) =>
            {
                var body = await Body(r);
                if (!ValidSession(s, (string)body["SessionId"])) return Results.StatusCode(StatusCodes.Status401Unauthorized);
                var productIds = Ints(body["ProductIds"]);
                var minimum = Enum.Parse<Severity>(body["MinimumSeverity"]?.ToString() ?? "0");
                var products = Products(s).Where(p => productIds.Contains((int)p["Id"])).ToList();
                var result = new JsonArray();
                foreach (var interaction in s.Data["Interactions"].AsArray())
                {
                    var molecules = Ints(interaction["MoleculeIds"]);
                    if (Enum.Parse<Severity>((string)interaction["SeverityId"]) < minimum) continue;
                    foreach (var first in products.Where(p => Molecules(p).Any(m => (int)m["MoleculeID"] == molecules[0])))
                    {
                        foreach (var second in products.Where(p => p != first && Molecules(p).Any(m => (int)m["MoleculeID"] == molecules[1])))
                        {
                            result.Add(new JsonObject
                            {
                                ["Id"] = (int)interaction["Id"],
                                ["ProductId1"] = (int)first["Id"],
                                ["ProductId2"] = (int)second["Id"],
                                ["SeverityId"] = (string)interaction["SeverityId"],
                                ["Title"] = (string)interaction["Title"],
                                ["Text"] = (string)interaction["Text"]
                            });
                        }
                    }
                }
                return Json(result);
            });
            app.MapGet("/amts/metadata", (HttpRequest r) => ValidSession(s, r.Query["session"]) ? Json(s.Data["Amts"].DeepClone()) : Results.StatusCode(StatusCodes.Status401Unauthorized));
            app.MapGet("/vigiea", (HttpRequest r) =>
            {
                if (!ValidSession(s, r.Query["session"])) return Results.StatusCode(StatusCodes.Status401Unauthorized);
                var entry = s.Data["VigieA"].AsArray().FirstOrDefault(v => (string)v["Gtin"] == r.Query["gtin"]);
                var documents = entry?["Documents"].AsArray().Select((d, index) =>
                {
                    // The attachment link points back at this server, as the program opens it directly.
                    var document = Clone(d.AsObject());
                    document["Url"] = $"{r.Scheme}://{r.Host}/vigiea/pdf?gtin={Uri.EscapeDataString(r.Query["gtin"].ToString())}&index={index}";
                    return document;
                });
                return Json(new JsonObject { ["Gtin"] = r.Query["gtin"].ToString(), ["Documents"] = Array(documents ?? Enumerable.Empty<JsonObject>()) });
            });
            app.MapGet("/vigiea/pdf", (HttpRequest r) =>
            {
                var entry = s.Data["VigieA"].AsArray().FirstOrDefault(v => (string)v["Gtin"] == r.Query["gtin"]);
                var document = int.TryParse(r.Query["index"], out var index) ? entry?["Documents"].AsArray().ElementAtOrDefault(index) : null;
                return document == null ? Results.NotFound() : Results.Bytes(Pdf((string)document["Title"] + ": " + (string)document["Text"]), "application/pdf");
            });
            app.MapGet("/redhandletters", (HttpRequest r) => ValidSession(s, r.Query["session"])
                ? Json(Array(s.Data["RedHandLetters"].AsArray().Select(l => l.AsObject()).OrderByDescending(l => (string)l["Date"])))
                : Results.StatusCode(StatusCodes.Status401Unauthorized));
            app.MapGet("/dms/FileManager/{id:int}/{arguments}", (int id, string arguments) =>
            {
                var session = (string)JsonNode.Parse(arguments)?["sessionId"];
                if (!ValidSession(s, session)) return Results.StatusCode(StatusCodes.Status401Unauthorized);
                var letter = s.Data["RedHandLetters"].AsArray().FirstOrDefault(l => (int)l["Id"] == id);
                if (letter?["Document"] == null) return Results.NotFound();
                return Results.Bytes(Pdf((string)letter["Title"]), "application/pdf");
            });
            return app;
        }

        private enum Severity { NoInfo, Minor, Interaction, Severe, Contraindicated }

        internal static IResult Json(JsonNode node) => Results.Text(node.ToJsonString(), "application/json", Encoding.UTF8);

        private static IResult NoData(string what) => Results.Json(new JsonObject { ["ErrorCode"] = 8, ["Message"] = "Keine Daten: " + what }, statusCode: StatusCodes.Status404NotFound);

        private static JsonArray Array(IEnumerable<JsonObject> items) => new JsonArray(items.Select(i => (JsonNode)Clone(i)).ToArray());

        private static JsonObject Clone(JsonObject item) => item.DeepClone().AsObject();

        private static bool Has(JsonNode value, string text) => ((string)value ?? "").Contains(text, StringComparison.OrdinalIgnoreCase);

        private static bool Samples(HttpRequest r) => r.Query["samples"] == "True";

        private static int[] Ints(Microsoft.Extensions.Primitives.StringValues values) => values.Select(v => int.Parse(v)).ToArray();

        private static int[] Ints(JsonNode node) => node?.AsArray().Select(v => (int)v).ToArray() ?? new int[0];

        private static async System.Threading.Tasks.Task<JsonNode> Body(HttpRequest r) => await JsonNode.ParseAsync(r.Body);

        private static string CatalogName(string catalog) => catalog == "atc" ? "Atc" : catalog == "icd" ? "Icd" : null;

        private static IEnumerable<JsonObject> Flatten(JsonArray entries) => entries.Select(e => e.AsObject()).SelectMany(e => new[] { e }.Concat(Flatten(e["Children"].AsArray())));

        private static IEnumerable<JsonObject> Products(State s) => s.Data["Products"].AsArray().Select(p => p.AsObject());

        private static JsonObject Product(State s, int id) => Products(s).FirstOrDefault(p => (int)p["Id"] == id);

        private static IEnumerable<JsonObject> Packages(JsonObject product) => product["Packages"].AsArray().Select(k => k.AsObject());

        private static IEnumerable<JsonObject> AllPackages(State s, IEnumerable<JsonObject> products = null) => (products ?? Products(s)).SelectMany(p => Packages(p).Select(k =>
        {
            var package = Clone(k);
            package["Items"] = p["Items"].DeepClone();
            package["CompanyName"] = (string)p["CompanyName"];
            return package;
        }));

        private static IEnumerable<JsonObject> Molecules(JsonObject product) => product["Items"].AsArray().SelectMany(i => i["CompositionElements"].AsArray()).Select(m => m.AsObject());

        private static IEnumerable<string> Codes(JsonObject product, string name) => product[name].AsArray().Select(c => (string)c["Code"]);

        private static JsonObject WithPackages(JsonObject product, bool samples)
        {
            var result = Clone(product);
            result["Packages"] = Array(Packages(product).Where(k => samples || !(bool)k["IsSample"]));
            return result;
        }

        private static JsonObject Thin(State s, JsonObject product, bool samples, string bsnr)
        {
            List<int> houseList;
            lock (s.Lock) houseList = s.HouseListUnits.TryGetValue(bsnr, out var unit) ? HouseList(s, unit) : new List<int>();
            var amr = product["Amr"].AsArray().Select(a => (string)a["Type"]).ToArray();
            return new JsonObject
            {
                ["Id"] = (int)product["Id"],
                ["HasAmr1"] = amr.Contains("Amr1"),
                ["HasAmr3Exclusion"] = amr.Contains("Amr3Exclusion"),
                ["Packages"] = Array(Packages(product).Where(k => samples || !(bool)k["IsSample"]).Select(k => new JsonObject
                {
                    ["Id"] = (int)k["Id"],
                    ["Pzn"] = (string)k["Pzn"],
                    ["ComputedIsHouseList"] = houseList.Contains((int)k["Id"]),
                    ["HaevgCategory"] = Category(s, (int)k["Id"])
                }))
            };
        }

        private static string Category(State s, int packageId) => (string)s.Data["Haevg"]["Categories"][packageId.ToString()] ?? "None";

        private static JsonObject Arv(State s, JsonObject arv)
        {
            var ids = Ints(arv["AlternativePackageGroup"]["PackageIds"]);
            return new JsonObject
            {
                ["HintText"] = (string)arv["HintText"],
                ["AlternativePackageGroup"] = new JsonObject
                {
                    ["Name"] = (string)arv["AlternativePackageGroup"]["Name"],
                    ["PackageList"] = Array(AllPackages(s).Where(k => ids.Contains((int)k["Id"])).Select(k => new JsonObject { ["Package"] = k }))
                }
            };
        }

        private static JsonObject Iww(State s, JsonObject node)
        {
            var ids = Ints(node["MoleculeIds"]);
            return new JsonObject
            {
                ["Id"] = (int)node["Id"],
                ["Name"] = (string)node["Name"],
                ["Text"] = (string)node["Text"],
                ["Children"] = Array(node["Children"].AsArray().Select(child => Iww(s, child.AsObject()))),
                ["Molecules"] = Array(s.Data["Molecules"].AsArray().Select(m => m.AsObject()).Where(m => ids.Contains((int)m["Id"])))
            };
        }

        private static List<int> HouseList(State s, int unit)
        {
            lock (s.Lock) return s.HouseLists.TryGetValue(unit, out var list) ? list.ToList() : new List<int>();
        }

        private static IResult ChangeHouseList(State s, int unit, IEnumerable<int> packageIds, bool add)
        {
            lock (s.Lock)
            {
                if (!s.HouseLists.TryGetValue(unit, out var list)) s.HouseLists[unit] = list = new List<int>();
                if (!s.ChangeLogs.TryGetValue(unit, out var log)) s.ChangeLogs[unit] = log = new List<JsonObject>();
                foreach (var id in packageIds.ToList())
                {
                    var package = AllPackages(s).FirstOrDefault(k => (int)k["Id"] == id);
                    if (package == null || list.Contains(id) == add) continue;
                    if (add) list.Add(id); else list.Remove(id);
                    log.Add(new JsonObject
                    {
                        ["Date"] = DateTime.Today.ToString("s"),
                        ["Pzn"] = (string)package["Pzn"],
                        ["Name"] = (string)package["Name"],
                        ["ChangedProperty"] = "Hausliste",
                        ["OldValue"] = add ? "nicht enthalten" : "enthalten",
                        ["NewValue"] = add ? "enthalten" : "nicht enthalten"
                    });
                }
                return Json(new JsonObject { ["Count"] = list.Count });
            }
        }

        private static bool ValidSession(State s, string session)
        {
            lock (s.Lock) return session != null && s.Sessions.Contains(session);
        }

        /// <summary>
        /// Reads the XML of a medication plan barcode (root MP with U = plan id, a/z = page/pages; P = patient, A = author, S = block,
        /// M = medication with PZN p and doses m/d/v/h, X = free text) and fills in the drug data.
        /// </summary>
        private static JsonObject DecodeMedPlan(State s, string[] codes)
        {
            var unknown = new JsonArray();
            var plan = new JsonObject { ["Blocks"] = new JsonArray() };
            foreach (var code in codes)
            {
                var root = XDocument.Parse(code).Root;
                string AttributeValue(XElement e, string name) => e?.Attribute(name)?.Value;
                XElement First(string name) => root.Elements().FirstOrDefault(e => e.Name.LocalName == name);
                var patient = First("P");
                var author = First("A");
                plan["Identification"] = new JsonObject { ["IdentificationName"] = AttributeValue(root, "U") };
                plan["Patient"] = new JsonObject { ["FirstName"] = AttributeValue(patient, "g"), ["LastName"] = AttributeValue(patient, "f"), ["Birthday"] = Birthday(AttributeValue(patient, "b")), ["Title"] = AttributeValue(patient, "t") };
                plan["Author"] = new JsonObject { ["Name"] = AttributeValue(author, "n"), ["Lanr"] = AttributeValue(author, "lanr"), ["Street"] = AttributeValue(author, "s"), ["ZipCode"] = AttributeValue(author, "z"), ["City"] = AttributeValue(author, "c"), ["Phone"] = AttributeValue(author, "p"), ["Email"] = AttributeValue(author, "e") };
                foreach (var block in root.Elements().Where(e => e.Name.LocalName == "S"))
                {
                    var entries = new JsonArray();
                    foreach (var entry in block.Elements())
                    {
                        if (entry.Name.LocalName == "X")
                        {
                            entries.Add(new JsonObject { ["Type"] = "FreeText", ["AdditionalText"] = AttributeValue(entry, "t") });
                            continue;
                        }
                        var pzn = AttributeValue(entry, "p");
                        var product = Products(s).FirstOrDefault(p => Packages(p).Any(k => (string)k["Pzn"] == pzn));
                        if (product == null && pzn != null) unknown.Add(pzn);
                        var active = product == null ? null : Molecules(product).First();
                        entries.Add(new JsonObject
                        {
                            ["Type"] = "Single",
                            ["Pzn"] = pzn,
                            ["DrugName"] = (string)product?["Name"] ?? AttributeValue(entry, "a"),
                            ["ActiveSubstanceName"] = (string)active?["Name"],
                            ["Strength"] = active == null ? null : $"{active["MassFrom"]} {active["Unit"]}",
                            ["Dosage"] = new JsonObject
                            {
                                ["Mode"] = AttributeValue(entry, "t") == null ? "MedPlan" : "FreeText",
                                ["Dosage1"] = Dose(AttributeValue(entry, "m")),
                                ["Dosage2"] = Dose(AttributeValue(entry, "d")),
                                ["Dosage3"] = Dose(AttributeValue(entry, "v")),
                                ["Dosage4"] = Dose(AttributeValue(entry, "h")),
                                ["Text"] = AttributeValue(entry, "t")
                            },
                            ["AdditionalText"] = AttributeValue(entry, "i")
                        });
                    }
                    // The root's a and z give the page and the page count of a plan printed on several pages.
                    plan["Blocks"].AsArray().Add(new JsonObject { ["Title"] = AttributeValue(block, "t"), ["Entries"] = entries, ["Page"] = int.Parse(AttributeValue(root, "a") ?? "1"), ["PageCount"] = int.Parse(AttributeValue(root, "z") ?? "1") });
                }
            }
            return new JsonObject { ["MedPlan"] = plan, ["UnknownPzns"] = unknown };
        }

        /// <summary>
        /// Writes the plan as the decoder above reads it: one MP element per page (at most 15 entries of
        /// a block on a page), the eMP pages as the same content in the AMTS namespace, and a PDF.
        /// </summary>
        private static JsonObject EncodeMedPlan(JsonObject plan)
        {
            XNamespace amts = "urn:galsavan:amts";
            XAttribute Attr(string name, JsonNode value) => value == null || value.ToString().Length == 0 ? null : new XAttribute(name, value.ToString());
            var id = (string)plan["Identification"]?["IdentificationName"] ?? Guid.NewGuid().ToString("N").ToUpperInvariant();
            var patient = plan["Patient"];
            var author = plan["Author"];
            var birthday = patient?["Birthday"];
            // A free-text dosage (DosageMode.FreeText, e.g. "bei Bedarf") stands in t instead of the four doses.
            JsonNode DosageText(JsonNode e) => (int?)e["Dosage"]?["Mode"] == 3 ? e["Dosage"]["Text"] : null;
            var pages = plan["Blocks"].AsArray().SelectMany(b => b["Entries"].AsArray().Chunk(15).Select(c => (Title: b["Title"], Entries: c))).ToList();
            XElement Page(XNamespace ns, int index) => new XElement(ns + "MP", new XAttribute("v", "026"), new XAttribute("U", id), new XAttribute("a", index + 1), new XAttribute("z", pages.Count),
                new XElement(ns + "P", Attr("g", patient?["FirstName"]), Attr("f", patient?["LastName"]), Attr("t", patient?["Title"]),
                    birthday?["Year"] == null ? null : new XAttribute("b", $"{(int)birthday["Year"]:D4}{(int?)birthday["Month"] ?? 0:D2}{(int?)birthday["Day"] ?? 0:D2}")),
                new XElement(ns + "A", Attr("n", author?["Name"]), Attr("lanr", author?["Lanr"]), Attr("s", author?["Street"]), Attr("z", author?["ZipCode"]), Attr("c", author?["City"]), Attr("p", author?["Phone"]), Attr("e", author?["Email"])),
                new XElement(ns + "S", Attr("t", pages[index].Title), pages[index].Entries.Select(e => (int?)e["Type"] == 3
                    ? new XElement(ns + "X", Attr("t", e["AdditionalText"]))
                    : new XElement(ns + "M", Attr("p", e["Pzn"]), e["Pzn"] == null ? Attr("a", e["DrugName"]) : null,
                        Attr("m", Dose(e, 1)), Attr("d", Dose(e, 2)), Attr("v", Dose(e, 3)), Attr("h", Dose(e, 4)), Attr("t", DosageText(e)), Attr("i", e["AdditionalText"])))));
            var lines = new List<string> { "Medikationsplan", $"für {(string)patient?["FirstName"]} {(string)patient?["LastName"]}", $"ausgedruckt von {(string)author?["Name"]}", "" };
            lines.AddRange(pages.SelectMany(p => p.Entries).Select(e => (int?)e["Type"] == 3 ? (string)e["AdditionalText"]
                : $"{(string)e["DrugName"]} (PZN {(string)e["Pzn"]})  {(string)DosageText(e) ?? string.Join("-", Enumerable.Range(1, 4).Select(n => Dose(e, n) ?? "0"))}  {(string)e["AdditionalText"]}"));
            return new JsonObject
            {
                ["CarrierSegments"] = new JsonArray(pages.Select((p, i) => (JsonNode)Page(XNamespace.None, i).ToString(SaveOptions.DisableFormatting)).ToArray()),
                ["CarrierSegmentsEmp"] = new JsonArray(pages.Select((p, i) => (JsonNode)Page(amts, i).ToString(SaveOptions.DisableFormatting)).ToArray()),
                ["Pdf"] = Convert.ToBase64String(Pdf(lines.ToArray()))
            };
        }

        // A dose of the plan (number plus fraction, DosageFraction by its number) as the BMP writes it; null when empty.
        private static string Dose(JsonNode entry, int n)
        {
            var dose = entry["Dosage"]?["Dosage" + n];
            var fractions = new[] { 0m, 0.5m, 0.25m, 0.125m, 0.33m, 0.2m, 0.75m, 0.17m };
            var number = (decimal?)dose?["Number"];
            var fraction = (int?)dose?["Fraction"];
            return number == null && fraction == null ? null : ((number ?? 0) + (fraction == null ? 0 : fractions[fraction.Value])).ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
        }

        // A BMP birthday is YYYYMMDD; 00 stands for an unknown month or day.
        private static JsonObject Birthday(string value)
        {
            int? Part(int start, int length) => value?.Length >= start + length && int.TryParse(value.Substring(start, length), out var v) && v > 0 ? v : null;
            return new JsonObject { ["Year"] = Part(0, 4), ["Month"] = Part(4, 2), ["Day"] = Part(6, 2) };
        }

        private static JsonObject Dose(string value) =>
            decimal.TryParse(value, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out var number) ? new JsonObject { ["Number"] = number } : new JsonObject();
    }
}
