using GalsavanData.Vidal.Entities;

namespace GalsavanData.Vidal.Results
{
    /// <summary>
    /// Result of a login at the account server. The older callers name some values differently
    /// (Ok, EmailIsInvalid, Failure); these are the same values.
    /// </summary>
    public enum VidalLoginResult
    {
        Success = 0,
        Ok = Success,
        WrongCredentials = 1,
        EmailIsInvalid = WrongCredentials,
        ConnectionError = 2,
        Failure = ConnectionError,
    }

    /// <summary>UserAlreadyExists and SamlError are the names one caller uses for ErrorEmailUnavailable and Error.</summary>
    public enum VidalCreateUserResult
    {
        Success = 0,
        ErrorEmailUnavailable = 1,
        UserAlreadyExists = ErrorEmailUnavailable,
        Error = 2,
        SamlError = Error,
    }

    public enum VidalUpdateUserResult
    {
        Ok = 0,
        Error = 1,
    }

    public enum VidalResetPasswordResult
    {
        Success = 0,
        EmailAddressNotFound = 1,
        Error = 2,
    }

    public sealed class VidalLogin
    {
        public VidalLogin(VidalLoginResult result, VidalUser user)
        {
            Result = result;
            User = user;
        }

        public VidalLoginResult Result { get; }

        /// <summary>The remote account; null unless Result is Success.</summary>
        public VidalUser User { get; }
    }

    public sealed class VidalCreateUser
    {
        public VidalCreateUser(VidalCreateUserResult result, VidalUser user)
        {
            Result = result;
            User = user;
        }

        public VidalCreateUserResult Result { get; }

        /// <summary>The created account with its Id and Guid; null unless Result is Success.</summary>
        public VidalUser User { get; }
    }
}
