using System;
using System.Linq;
using GalsavanData.Care;
using GalsavanData.Care.Results;
using GalsavanData.Configuration;
using GalsavanData.DataService;
using GalsavanData.UserManagement.DataFlags;
using GalsavanData.UserManagement.Entities;
using GalsavanData.UserManagement.Results;
using GalsavanData.Vidal;
using GalsavanData.Vidal.Results;
using ValbeRia.IO;

namespace GalsavanData.UserManagement
{
    public sealed partial class UserManagementClient
    {
        /// <summary>
        /// Signs a user in by user name or e-mail. A doctor is checked against the account server; while the server
        /// cannot be reached, the last password it confirmed is accepted for OfflineDays days after that confirmation.
        /// A staff member needs the local password and, if doctors are assigned, one of them confirmed within OfflineDays.
        /// In the care edition (CareClient set) the facility account signs in through the care server, as LoginCare.
        /// </summary>
        public GalsavanLogin Login(VidalClient vidalClient, DataServiceClient dataServiceClient, string userName, string password, Action<bool> setMedicAvailability)
        {
            try
            {
                // An empty or blank name fails before any user is loaded.
                if (string.IsNullOrWhiteSpace(userName))
                {
                    return new GalsavanLogin(GalsavanLoginResult.InvalidCredentials);
                }
                var users = GetUsers();
                // A user name match wins over an e-mail match, both ignoring case. Care user
                // records are candidates only while CareClient is set.
                var user = users.FirstOrDefault(u => (CareClient != null || !u.IsCareUserRecord) && string.Equals(u.UserName, userName, StringComparison.OrdinalIgnoreCase))
                    ?? users.FirstOrDefault(u => (CareClient != null || !u.IsCareUserRecord) && string.Equals(u.Email, userName, StringComparison.OrdinalIgnoreCase));
                if (user == null)
                {
                    return new GalsavanLogin(GalsavanLoginResult.InvalidCredentials);
                }
                if (!user.IsActive)
                {
                    return new GalsavanLogin(GalsavanLoginResult.InactiveUser);
                }
                if (user.IsCareUserRecord)
                {
                    // CareClient is set here, since care records are filtered out otherwise. The
                    // stored e-mail is used, not the typed name.
                    return LoginCare(CareClient, dataServiceClient, user.Email, password, user.MedicSessionId, setMedicAvailability, CareClient.HardwareId, null);
                }

                var result = user.IsVidal ? LoginVidal(vidalClient, dataServiceClient, user, password) : LoginLocal(user, password);
                // VidalServerUnreachable signs the doctor in on the offline fallback, but Medic is
                // then reported unavailable.
                if (result != GalsavanLoginResult.Success && result != GalsavanLoginResult.VidalServerUnreachable)
                {
                    return new GalsavanLogin(result);
                }
                setMedicAvailability?.Invoke(result == GalsavanLoginResult.Success && user.EffectiveMedicSessionId != null && dataServiceClient?.TestConnection() == DataServiceClientAvailability.Available);
                return new GalsavanLogin(result, user);
            }
            catch (Exception)
            {
                // Any exception, including database errors, becomes Error instead of being thrown.
                return new GalsavanLogin(GalsavanLoginResult.Error);
            }
        }

        /// <summary>The care edition's care server client; null in the doc edition.</summary>
        public CareClient CareClient { get; set; }

        /// <summary>
        /// Signs in the care edition's facility account at the care server and stores it as the local care user.
        /// </summary>
        public GalsavanLogin LoginCare(CareClient careClient, DataServiceClient dataServiceClient, string email, string password, string medicSessionId,
            Action<bool> setMedicAvailability, string hardwareId, UiConfig uiConfig)
        {
            try
            {
                var careLogin = careClient.Login(email, password);
                if (careLogin.Status != CareResponseStatus.Success)
                {
                    return new GalsavanLogin(GalsavanLoginResult.InvalidCredentials);
                }
                // There is one local care user, created on the first successful care login with
                // the e-mail as user name.
                var user = GetCareUser() ?? new GalsavanUser { UserName = email, IsActive = true };
                user.Email = email;
                user.Password = PasswordEncryption.Encrypt(password);
                user.CareFacilityId = careLogin.FacilityId;
                user.MedicSessionId = medicSessionId;
                // A null uiConfig keeps the stored one.
                user.UiConfig = uiConfig ?? user.UiConfig;
                if (user.Id <= 0)
                {
                    CreateCareUser(user);
                }
                else
                {
                    UpdateCareUser(user, true);
                }
                // Without a matching workstation the refresh token is not stored anywhere.
                var workstation = GetWorkstations().FirstOrDefault(w => w.HardwareId == hardwareId);
                if (workstation != null)
                {
                    workstation.CareRefreshToken = careLogin.RefreshToken;
                    // false keeps the workstation's stored UiConfig.
                    UpdateWorkstation(workstation, false);
                }
                setMedicAvailability?.Invoke(medicSessionId != null && dataServiceClient?.TestConnection() == DataServiceClientAvailability.Available);
                // Read again so the returned user is the stored record with its id.
                return new GalsavanLogin(GalsavanLoginResult.Success, GetCareUser());
            }
            catch (Exception)
            {
                return new GalsavanLogin(GalsavanLoginResult.Error);
            }
        }

        private GalsavanLoginResult LoginVidal(VidalClient vidalClient, DataServiceClient dataServiceClient, GalsavanUser user, string password)
        {
            // A null client or null response falls to the default branch and is handled like an
            // unreachable server.
            var remote = vidalClient?.Login(user.Email ?? user.UserName, password);
            switch (remote?.Result)
            {
                case VidalLoginResult.Success:
                    if (!remote.User.IsActive)
                    {
                        return GalsavanLoginResult.InactiveRegistration;
                    }
                    if (!remote.User.IsRegistrationComplete)
                    {
                        return GalsavanLoginResult.NeedUnlock;
                    }
                    // The active and registration checks come first, so a refused remote account
                    // changes nothing locally.
                    remote.User.CopyTo(user);
                    user.VidalPassword = PasswordEncryption.Encrypt(password);
                    // This timestamp starts the OfflineDays period used while the server is
                    // unreachable.
                    user.VidalLoginTimeStamp = DateTime.Now;
                    user.MedicSessionId = OpenMedicSession(dataServiceClient, user.Email ?? user.UserName, password);
                    UpdateUser(user, GalsavanUserDataFlags.Credentials);
                    return GalsavanLoginResult.Success;

                case VidalLoginResult.WrongCredentials:
                    return GalsavanLoginResult.InvalidCredentials;

                default:
                    // The comparison relies on Encrypt giving the same output for the same
                    // password.
                    if (user.VidalPassword == null || user.VidalPassword != PasswordEncryption.Encrypt(password))
                    {
                        return GalsavanLoginResult.NoRemoteAccessAndLocalLoginFailed;
                    }
                    if (!IsWithinOfflinePeriod(user))
                    {
                        return GalsavanLoginResult.FallbackExpired;
                    }
                    return GalsavanLoginResult.VidalServerUnreachable;
            }
        }

        /// <summary>
        /// Opens the doctor's Medic session (interactions, documents, red-hand letters) with the account's
        /// credentials; null while the Medic server cannot be reached or refuses them.
        /// </summary>
        private static string OpenMedicSession(DataServiceClient dataServiceClient, string userName, string password)
        {
            try
            {
                return dataServiceClient?.CreateMedicSession(userName, password);
            }
            catch (Exception)
            {
                return null;
            }
        }

        private GalsavanLoginResult LoginLocal(GalsavanUser user, string password)
        {
            // A local account without a password is let in; the program then asks for one.
            if (user.Password != null && user.Password != PasswordEncryption.Encrypt(password ?? string.Empty))
            {
                return GalsavanLoginResult.InvalidCredentials;
            }
            var doctors = user.AssignedUsers.Where(assigned => assigned.IsVidal).ToList();
            // Without assigned doctors no check is made. With doctors, one confirmation within
            // OfflineDays is enough.
            if (doctors.Count > 0 && !doctors.Any(IsWithinOfflinePeriod))
            {
                return GalsavanLoginResult.NeedAssignedMedic;
            }
            return GalsavanLoginResult.Success;
        }

        private bool IsWithinOfflinePeriod(GalsavanUser user)
        {
            // A doctor never confirmed is outside. With OfflineDays 7, a confirmation exactly 7
            // days ago still counts, and one 8 days ago does not.
            return user.VidalLoginTimeStamp != null && DateTime.Now - user.VidalLoginTimeStamp.Value <= TimeSpan.FromDays(OfflineDays);
        }
    }
}
