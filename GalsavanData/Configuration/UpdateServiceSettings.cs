using System;
using GalsavanData.Update;
using ValbeRia.Sql;

namespace GalsavanData.Configuration
{
    /// <summary>
    /// Settings the program hands to the local update service (sent as JSON in a service command).
    /// </summary>
    public sealed class UpdateServiceSettings
    {
        public TimeSpan InstallTime { get; set; }
        public bool IsEnabled { get; set; }
        public GalsavanUpdateSystem AppSystem { get; set; }
        public string DownloadFolder { get; set; }
        public bool DirectDownload { get; set; }
        public SqlConnectionString DatabaseConnectionString { get; set; }
    }
}
