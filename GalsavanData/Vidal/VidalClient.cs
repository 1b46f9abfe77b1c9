using System;
using System.Net;
using System.Net.Http;
using System.Security;
using System.Threading.Tasks;
using GalsavanData.Dalverex.Entities;
using GalsavanData.Vidal.Entities;
using GalsavanData.Vidal.Results;

namespace GalsavanData.Vidal
{
    /// <summary>
    /// Client of the account and licence server (called Dalverex in older parts of the program):
    /// accounts, logins, passwords, salutations, titles and user licences. JSON over HTTP; the
    /// token authorises the program at the server.
    /// </summary>
    public sealed class VidalClient
    {
        private readonly JsonHttp _Http;

        public VidalClient(string url, string token)
        {
            _Http = new JsonHttp(url, token);
        }

        public VidalCreateUser CreateUser(VidalUser user, string password)
        {
            try
            {
                using var response = _Http.Send(HttpMethod.Post, "users", new { User = user, Password = password });
                if (response.IsSuccessStatusCode)
                {
                    return new VidalCreateUser(VidalCreateUserResult.Success, JsonHttp.Read<VidalUser>(response));
                }
                return new VidalCreateUser(response.StatusCode == HttpStatusCode.Conflict ? VidalCreateUserResult.ErrorEmailUnavailable : VidalCreateUserResult.Error, null);
            }
            catch (Exception ex) when (ex is HttpRequestException || ex is TaskCanceledException)
            {
                return new VidalCreateUser(VidalCreateUserResult.Error, null);
            }
        }

        /// <summary>A refused login gives WrongCredentials; an unreachable or failing server ConnectionError.</summary>
        public VidalLogin Login(string email, string password)
        {
            try
            {
                using var response = _Http.Send(HttpMethod.Post, "login", new { Email = email, Password = password });
                if (response.IsSuccessStatusCode)
                {
                    return new VidalLogin(VidalLoginResult.Success, JsonHttp.Read<VidalUser>(response));
                }
                bool refused = response.StatusCode == HttpStatusCode.Unauthorized || response.StatusCode == HttpStatusCode.BadRequest || response.StatusCode == HttpStatusCode.NotFound;
                return new VidalLogin(refused ? VidalLoginResult.WrongCredentials : VidalLoginResult.ConnectionError, null);
            }
            catch (Exception ex) when (ex is HttpRequestException || ex is TaskCanceledException)
            {
                return new VidalLogin(VidalLoginResult.ConnectionError, null);
            }
        }

        public VidalUpdateUserResult UpdateUser(VidalUser user)
        {
            try
            {
                using var response = _Http.Send(HttpMethod.Put, $"users/{user.Id}", user);
                return response.IsSuccessStatusCode ? VidalUpdateUserResult.Ok : VidalUpdateUserResult.Error;
            }
            catch (Exception ex) when (ex is HttpRequestException || ex is TaskCanceledException)
            {
                return VidalUpdateUserResult.Error;
            }
        }

        /// <summary>Asks the server to send the user an e-mail for a new password.</summary>
        public VidalResetPasswordResult ResetPassword(string email)
        {
            try
            {
                using var response = _Http.Send(HttpMethod.Post, "password/reset", new { Email = email });
                if (response.IsSuccessStatusCode)
                {
                    return VidalResetPasswordResult.Success;
                }
                return response.StatusCode == HttpStatusCode.NotFound ? VidalResetPasswordResult.EmailAddressNotFound : VidalResetPasswordResult.Error;
            }
            catch (Exception ex) when (ex is HttpRequestException || ex is TaskCanceledException)
            {
                return VidalResetPasswordResult.Error;
            }
        }

        /// <summary>Sets a new password for a user who has just logged in. Connection failures raise HttpRequestException.</summary>
        public bool ChangePassword(VidalUser user, string newPassword)
        {
            using var response = _Http.Send(HttpMethod.Put, $"users/{user.Id}/password", new { Password = newPassword });
            return response.IsSuccessStatusCode;
        }

        public VidalTitle[] GetSalutations() => _Http.Get<VidalTitle[]>("salutations");

        public VidalTitle[] GetTitles() => _Http.Get<VidalTitle[]>("titles");

        /// <summary>The user's licences; null when the server has or gives none.</summary>
        public VidalLicense[] GetUserLicenses(string userGuid)
        {
            using var response = _Http.Send(HttpMethod.Get, $"users/{userGuid}/licenses");
            if (response.StatusCode == HttpStatusCode.Forbidden || response.StatusCode == HttpStatusCode.NotFound)
            {
                return null;
            }
            response.EnsureSuccessStatusCode();
            return JsonHttp.Read<VidalLicense[]>(response);
        }

        /// <summary>Adds a licence. A refusal by the server raises SecurityException.</summary>
        public void CreateUserLicense(string userGuid, DalverexLicense license)
        {
            using var response = _Http.Send(HttpMethod.Post, $"users/{userGuid}/licenses", license);
            EnsureLicenseAccepted(response);
        }

        /// <summary>Changes a licence (e.g. its expiry date). A refusal by the server raises SecurityException.</summary>
        public void UpdateUserLicense(string userGuid, DalverexLicense license)
        {
            using var response = _Http.Send(HttpMethod.Put, $"users/{userGuid}/licenses/{license.Id}", license);
            EnsureLicenseAccepted(response);
        }

        private static void EnsureLicenseAccepted(HttpResponseMessage response)
        {
            if (response.StatusCode == HttpStatusCode.Forbidden || response.StatusCode == HttpStatusCode.Unauthorized)
            {
                throw new SecurityException("Der Lizenzserver hat die Lizenzanfrage abgelehnt.");
            }
            response.EnsureSuccessStatusCode();
        }
    }
}
