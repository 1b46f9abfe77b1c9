using GalsavanData.UserManagement.Entities;

namespace GalsavanData.UserManagement.Results
{
    public enum GalsavanLoginResult
    {
        Success,
        FallbackSuccess,
        InvalidCredentials,
        InactiveUser,
        InactiveRegistration,
        NeedUnlock,
        NoRemoteAccessAndLocalLoginFailed,
        FallbackExpired,
        NeedAssignedMedic,
        VidalReloginRequired,
        /// <summary>Offline login of an account-server user within the grace period.</summary>
        VidalServerUnreachable,
        Error,
        /// <summary>The same outcome as VidalServerUnreachable, under the name the Dalverex screens use.</summary>
        SuccessWithoutRemoteAccess = VidalServerUnreachable
    }

    /// <summary>The outcome of a login and the local user it signed in (null unless it succeeded).</summary>
    public sealed class GalsavanLogin
    {
        public GalsavanLogin(GalsavanLoginResult result, GalsavanUser user = null)
        {
            Result = result;
            User = user;
        }

        public GalsavanLoginResult Result { get; }

        public GalsavanUser User { get; }
    }

    public enum SqlConnectionTestResult
    {
        Success,
        /// <summary>The settings are incomplete or refused (no password, wrong login or database).</summary>
        ServerOrPortWrong,
        ServerNotAvailable
    }

    public enum MigrationState
    {
        /// <summary>No former MSSQL database is configured.</summary>
        NotRequired,
        Pending,
        MigrationFailed,
        MigrationCompleted,
        MigrationCompletedAndServiceStopped
    }

    public enum DataMigrationResult
    {
        NotRequired,
        AlreadyCompleted,
        Completed,
        Failed
    }
}
