// Stand-in for the vendor's update server behind GalsavanData.Update.GalsavanUpdate: serves the
// current version, release date and download size of each part and branch from
// updateserver-files/versions.json, and the download from the same folder. A download is named by
// the version, or for the drug data by its cache key (MD5 of version and release date dd.MM.yyyy).
// Start: dotnet run --project stubs/UpdateServer -- --urls http://127.0.0.1:5105
// (optionally --files <folder> for another folder with a versions.json)
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;

namespace GalsavanStubs.Update
{
    public static class UpdateServer
    {
        public static WebApplication Create(string[] args)
        {
            var app = WebApplication.CreateBuilder(args).Build();
            string folder = app.Configuration["files"] ?? Path.Combine(AppContext.BaseDirectory, "updateserver-files");

            // Read per request, so a changed versions.json counts at once.
            JsonNode Release(string system, string branch)
                => JsonNode.Parse(File.ReadAllText(Path.Combine(folder, "versions.json")))[system]?[branch];

            app.MapGet("/{system}/{branch}", (string system, string branch) =>
            {
                var release = Release(system, branch);
                if (release == null)
                {
                    return Results.NotFound();
                }
                var file = new FileInfo(Path.Combine(folder, (string)release["file"]));
                return Results.Ok(new { version = (string)release["version"], releaseDate = (string)release["releaseDate"], size = file.Exists ? file.Length : 0 });
            });

            app.MapGet("/{system}/{branch}/download/{key}", (string system, string branch, string key) =>
            {
                var release = Release(system, branch);
                if (release == null)
                {
                    return Results.NotFound();
                }
                string version = (string)release["version"];
                string cacheText = version + DateTime.Parse((string)release["releaseDate"]).ToString("dd.MM.yyyy");
                string cacheKey = Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(cacheText)));
                string path = Path.Combine(folder, (string)release["file"]);
                if ((key != version && !key.Equals(cacheKey, StringComparison.OrdinalIgnoreCase)) || !File.Exists(path))
                {
                    return Results.NotFound();
                }
                return Results.File(path, "application/zip", Path.GetFileName(path));
            });

            return app;
        }
    }

    public static class Program
    {
        public static void Main(string[] args) => UpdateServer.Create(args).Run();
    }
}
