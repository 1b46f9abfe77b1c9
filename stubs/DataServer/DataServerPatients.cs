// Stand-in part of the drug-data service "Pro": the patients and billing methods of practice-system
// bundles. A patient's insurer is looked up in the insurance catalogue of dataserver.json by the IKNR
// asked for; a BSNR's billing method is the KV region of its first two digits.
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
            app.MapGet("/patient", (HttpRequest r) =>
            {
                var iknr = r.Query["iknr"].ToString();
                var group = data["InsuranceCompanyGroups"].AsArray().FirstOrDefault(g => g["InsuranceCompanies"].AsArray().Any(c => (string)c["Iknr"] == iknr));
                return Json(new JsonObject { ["InsuranceCompanyName"] = (string)group?["Name"] });
            });
            app.MapPost("/billing-methods", async (HttpRequest r) =>
            {
                var body = (await JsonNode.ParseAsync(r.Body)).AsObject();
                var bsnr = (string)body["Bsnr"];
                return Json(new JsonObject { ["BillingMethod"] = bsnr == null || bsnr.Length < 2 ? null : "KV-Bereich " + bsnr.Substring(0, 2) });
            });
        }
    }
}
