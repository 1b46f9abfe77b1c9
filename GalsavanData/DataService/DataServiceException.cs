using System;
using System.ComponentModel;

namespace GalsavanData.DataService
{
    /// <summary>
    /// Whether the data service answers. Available, Ready and Online are one state under the names
    /// the callers use: the service answered and its drug database is loaded.
    /// </summary>
    public enum DataServiceClientAvailability
    {
        [Description("Nicht erreichbar")]
        NotAvailable = 0,
        [Description("Verfügbar")]
        Available = 1,
        Ready = Available,
        Online = Available,
        [Description("Wird initialisiert")]
        Initializing = 2
    }

    /// <summary>
    /// An error the data service reported with its own code (8: no data for this request, e.g. no
    /// IWW view for the BSNR).
    /// </summary>
    public class DataServiceException : Exception
    {
        public const int NoDataErrorCode = 8;

        public int ErrorCode { get; }

        public DataServiceException(int errorCode, string message) : base(message)
        {
            ErrorCode = errorCode;
        }
    }
}
