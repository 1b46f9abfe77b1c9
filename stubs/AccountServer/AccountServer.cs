// Stand-in for the account and licence server (called Vidal and Dalverex in the program): keeps
// accounts in memory, logs them in, resets and changes passwords and lists salutations and titles
// from accountserver-data.json. It refuses every licence request.
// Start: dotnet run --project stubs/AccountServer -- --urls http://127.0.0.1:5102
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;

using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace GalsavanStubs.Account
{
    public sealed class Account
    {
        public int Id { get; set; }
        public string Guid { get; set; }
        public string Email { get; set; }
        public int? SalutationId { get; set; }
        public string Salutation { get; set; }
        public int? TitleId { get; set; }
        public string Title { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Phone { get; set; }
        public string Street { get; set; }
        public string ZipCode { get; set; }
        public string City { get; set; }
        public string[] Lanrs { get; set; }
        public int? ProfessionId { get; set; }
        public int? DisciplineId { get; set; }
        public bool IsActive { get; set; }
        public bool IsRegistrationComplete { get; set; }
    }

    public sealed record Registration(Account User, string Password);
    public sealed record Credentials(string Email, string Password);
    public sealed record NewPassword(string Password);

    public static class AccountServer
    {
        public static WebApplication Create(string[] args)
        {
            var app = WebApplication.CreateBuilder(args).Build();
            var data = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "accountserver-data.json")));
            var accounts = new ConcurrentDictionary<string, Account>(StringComparer.OrdinalIgnoreCase);
            var passwords = new ConcurrentDictionary<int, string>();
            var resetRequests = new ConcurrentQueue<string>();
            int lastId = 0;

            string NameOf(string list, int? id) => id == null ? null
                : data[list].AsArray().FirstOrDefault(item => (int)item["id"] == id)?["name"]?.GetValue<string>();

            void FillNames(Account account)
            {
                account.Salutation = NameOf("salutations", account.SalutationId) ?? account.Salutation;
                account.Title = NameOf("titles", account.TitleId) ?? account.Title;
            }

            Account ById(int id) => accounts.Values.FirstOrDefault(account => account.Id == id);

            app.MapPost("/users", (Registration registration) =>
            {
                var account = registration.User;
                if (account?.Email == null || !account.Email.Contains('@') || string.IsNullOrEmpty(registration.Password))
                {
                    return Results.BadRequest("E-Mail-Adresse und Passwort sind Pflicht.");
                }
                account.Id = System.Threading.Interlocked.Increment(ref lastId);
                account.Guid = System.Guid.NewGuid().ToString();
                account.IsActive = true;
                account.IsRegistrationComplete = false;
                FillNames(account);
                if (!accounts.TryAdd(account.Email, account))
                {
                    return Results.Conflict("Die E-Mail-Adresse ist bereits registriert.");
                }
                passwords[account.Id] = registration.Password;
                return Results.Created($"/users/{account.Id}", account);
            });

            // The confirmation link of the registration e-mail.
            app.MapPost("/users/{id:int}/confirm", (int id) =>
            {
                var account = ById(id);
                if (account == null)
                {
                    return Results.NotFound();
                }
                account.IsRegistrationComplete = true;
                return Results.Ok(account);
            });

            app.MapPost("/login", (Credentials credentials) =>
            {
                if (credentials?.Email == null || !credentials.Email.Contains('@'))
                {
                    return Results.BadRequest("E-Mail-Adresse ist ungültig.");
                }
                if (!accounts.TryGetValue(credentials.Email, out var account) || passwords[account.Id] != credentials.Password)
                {
                    return Results.Unauthorized();
                }
                return Results.Ok(account);
            });

            app.MapPut("/users/{id:int}", (int id, Account changed) =>
            {
                var account = ById(id);
                if (account == null)
                {
                    return Results.NotFound();
                }
                if (!string.Equals(account.Email, changed.Email, StringComparison.OrdinalIgnoreCase))
                {
                    if (changed.Email == null || !accounts.TryAdd(changed.Email, account))
                    {
                        return Results.Conflict("Die E-Mail-Adresse ist bereits registriert.");
                    }
                    accounts.TryRemove(account.Email, out _);
                }
                account.Email = changed.Email;
                account.SalutationId = changed.SalutationId;
                account.TitleId = changed.TitleId;
                account.Salutation = changed.Salutation;
                account.Title = changed.Title;
                account.FirstName = changed.FirstName;
                account.LastName = changed.LastName;
                account.Phone = changed.Phone;
                account.Street = changed.Street;
                account.ZipCode = changed.ZipCode;
                account.City = changed.City;
                account.Lanrs = changed.Lanrs;
                account.ProfessionId = changed.ProfessionId;
                account.DisciplineId = changed.DisciplineId;
                FillNames(account);
                return Results.Ok(account);
            });

            app.MapPut("/users/{id:int}/password", (int id, NewPassword password) =>
            {
                if (ById(id) == null)
                {
                    return Results.NotFound();
                }
                if (string.IsNullOrEmpty(password?.Password))
                {
                    return Results.BadRequest();
                }
                passwords[id] = password.Password;
                return Results.NoContent();
            });

            // The real server mails a reset link; the stand-in notes the request.
            app.MapPost("/password/reset", (Credentials request) =>
            {
                if (request?.Email == null || !accounts.ContainsKey(request.Email))
                {
                    return Results.NotFound();
                }
                resetRequests.Enqueue(request.Email);
                return Results.Ok();
            });

            app.MapGet("/salutations", () => Results.Json(data["salutations"]));
            app.MapGet("/titles", () => Results.Json(data["titles"]));

            // Licences, activations and purchases are never granted here.
            IResult Refuse() => Results.Json(new { message = "Lizenzanfragen werden von diesem Server abgelehnt." }, statusCode: StatusCodes.Status403Forbidden);
            app.MapGet("/users/{guid}/licenses", (string guid) => Refuse());
            app.MapPost("/users/{guid}/licenses", (string guid) => Refuse());
            app.MapPut("/users/{guid}/licenses/{id}", (string guid, string id) => Refuse());

            return app;
        }
    }

    public static class Program
    {
        public static void Main(string[] args) => AccountServer.Create(args).Run();
    }
}
