// Stand-in part of the drug-data service "Pro": the patients and billing methods of practice-system
// bundles. A patient's insurer is looked up in the insurance catalogue of dataserver.json by the IKNR
// asked for; a BSNR's billing method is the KV region of its first two digits, under which the LANRs
// posted for that BSNR are kept in memory.
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using static GalsavanStubs.Data.DataServer;

namespace GalsavanStubs.Data
{
    public static class DataServerPatients
    {
        public static void Map(WebApplication app, JsonObject data)
        {
            var billing = new Dictionary<string, SortedSet<string>>();
            app.MapGet("/patient", (HttpRequest r) =>
            {
                var iknr = r.Query["iknr"].ToString();
                var group = data["InsuranceCompanyGroups"].AsArray().FirstOrDefault(g => g["InsuranceCompanies"].AsArray().Any(c => (string)c["Iknr"] == iknr));
                return Json(new JsonObject { ["Iknr"] = iknr.Length == 0 ? null : iknr, ["InsuranceCompanyName"] = (string)group?["Name"] });
            });
            app.MapPost("/billing-methods", async (HttpRequest r) =>
            {
                var body = (await JsonNode.ParseAsync(r.Body)).AsObject();
                var bsnr = (string)body["Bsnr"];
                if (bsnr == null || bsnr.Length < 2)
                    return Json(new JsonObject { ["Bsnr"] = bsnr, ["BillingMethod"] = null });
                lock (billing)
                {
                    var lanrs = billing.TryGetValue(bsnr, out var known) ? known : billing[bsnr] = new SortedSet<string>();
                    lanrs.UnionWith(body["Lanrs"]?.AsArray().Select(lanr => (string)lanr) ?? Enumerable.Empty<string>());
                    return Json(new JsonObject { ["Bsnr"] = bsnr, ["BillingMethod"] = "KV-Bereich " + bsnr.Substring(0, 2), ["Lanrs"] = new JsonArray(lanrs.Select(lanr => (JsonNode)lanr).ToArray()) });
                }
            });
        }
    }
}
