using System.Net;
using System.Net.Http;
using System.Security;
using GalsavanData.Dalverex.Entities;
using GalsavanData.Vidal.Entities;
using GalsavanData.Vidal.Results;
using ValbeRia.Rest;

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
            _Http = new JsonHttp(url, token) { Name = nameof(VidalClient) };
        }

        public VidalCreateUser CreateUser(VidalUser user, string password)
        {
            try
            {
                return new VidalCreateUser(VidalCreateUserResult.Success, _Http.Send<VidalUser>(HttpMethod.Post, "users", new { User = user, Password = password }));
            }
            catch (RestException ex)
            {
                return new VidalCreateUser(ex.ResponseStatusCode == (int)HttpStatusCode.Conflict ? VidalCreateUserResult.ErrorEmailUnavailable : VidalCreateUserResult.Error, null);
            }
        }

        /// <summary>A refused login gives WrongCredentials; an unreachable or failing server ConnectionError.</summary>
        public VidalLogin Login(string email, string password)
        {
            try
            {
                return new VidalLogin(VidalLoginResult.Success, _Http.Send<VidalUser>(HttpMethod.Post, "login", new { Email = email, Password = password }));
            }
            catch (RestException ex)
            {
                bool refused = (HttpStatusCode)ex.ResponseStatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.BadRequest or HttpStatusCode.NotFound;
                return new VidalLogin(refused ? VidalLoginResult.WrongCredentials : VidalLoginResult.ConnectionError, null);
            }
        }

        public VidalUpdateUserResult UpdateUser(VidalUser user)
        {
            return _Http.TrySend(HttpMethod.Put, $"users/{user.Id}", user) ? VidalUpdateUserResult.Ok : VidalUpdateUserResult.Error;
        }

        /// <summary>Asks the server to send the user an e-mail for a new password.</summary>
        public VidalResetPasswordResult ResetPassword(string email)
        {
            try
            {
                _Http.Send(HttpMethod.Post, "password/reset", new { Email = email });
                return VidalResetPasswordResult.Success;
            }
            catch (RestException ex)
            {
                return ex.ResponseStatusCode == (int)HttpStatusCode.NotFound ? VidalResetPasswordResult.EmailAddressNotFound : VidalResetPasswordResult.Error;
            }
        }

        /// <summary>Sets a new password for a user who has just logged in. Connection failures raise RestException.</summary>
        public bool ChangePassword(VidalUser user, string newPassword)
        {
            try
            {
                _Http.Send(HttpMethod.Put, $"users/{user.Id}/password", new { Password = newPassword });
                return true;
            }
            catch (RestException ex) when (ex.ResponseStatusCode != 0)
            {
                return false;
            }
        }

        public VidalTitle[] GetSalutations() => _Http.Get<VidalTitle[]>("salutations");

        public VidalTitle[] GetTitles() => _Http.Get<VidalTitle[]>("titles");

        /// <summary>The user's licences; null when the server has or gives none.</summary>
        public VidalLicense[] GetUserLicenses(string userGuid)
        {
            try
            {
                return _Http.Get<VidalLicense[]>($"users/{userGuid}/licenses");
            }
            catch (RestException ex) when ((HttpStatusCode)ex.ResponseStatusCode is HttpStatusCode.Forbidden or HttpStatusCode.NotFound)
            {
                return null;
            }
        }

        /// <summary>Adds a licence. A refusal by the server raises SecurityException.</summary>
        public void CreateUserLicense(string userGuid, DalverexLicense license)
        {
            SendLicense(HttpMethod.Post, $"users/{userGuid}/licenses", license);
        }

        /// <summary>Changes a licence (e.g. its expiry date). A refusal by the server raises SecurityException.</summary>
        public void UpdateUserLicense(string userGuid, DalverexLicense license)
        {
            SendLicense(HttpMethod.Put, $"users/{userGuid}/licenses/{license.Id}", license);
        }

        private void SendLicense(HttpMethod method, string path, DalverexLicense license)
        {
            try
            {
                _Http.Send(method, path, license);
            }
            catch (RestException ex) when ((HttpStatusCode)ex.ResponseStatusCode is HttpStatusCode.Forbidden or HttpStatusCode.Unauthorized)
            {
                throw new SecurityException("Der Lizenzserver hat die Lizenzanfrage abgelehnt.");
            }
        }
    }
}
