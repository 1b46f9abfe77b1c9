using GalsavanData.Vidal.Results;

namespace GalsavanData.Dalverex.Results
{
    /// <summary>The older names of the <see cref="VidalLoginResult"/> values.</summary>
    public static class DalverexLoginResult
    {
        public const VidalLoginResult Success = VidalLoginResult.Success;
        /// <summary>
        /// The older names differ: InvalidCredentials is WrongCredentials and Error is
        /// ConnectionError.
        /// </summary>
        public const VidalLoginResult InvalidCredentials = VidalLoginResult.WrongCredentials;
        public const VidalLoginResult Error = VidalLoginResult.ConnectionError;
    }
}
