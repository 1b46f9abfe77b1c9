using System.Net.NetworkInformation;

namespace ValbeRia.IO
{
    /// <summary>
    /// Queries of the operating system.
    /// </summary>
    public static class Interop
    {
        /// <summary>
        /// Whether a network connection is up; with skipOnlineCheck the check is left out and true returned.
        /// </summary>
        public static bool IsOnline(bool skipOnlineCheck = false)
        {
            return skipOnlineCheck || NetworkInterface.GetIsNetworkAvailable();
        }
    }
}
