using System;
using GalsavanData.Ads;
using GalsavanData.OrderServer;
using GalsavanData.Update;
using Npgsql;
using ValbeRia.Sql;

namespace GalsavanData.Configuration
{
    /// <summary>
    /// Machine settings from config.ini beside the program: database, servers and options.
    /// A missing file gives the defaults; a malformed file throws.
    /// </summary>
    public sealed class ServerConfig
    {
        private readonly string _Path;

        /// <summary>
        /// This default applies when config.ini or a Database key is absent. The password has no
        /// default and stays null unless set.
        /// </summary>
        public SqlConnectionString ConnectionString { get; set; } = new SqlConnectionString("127.0.0.1", "galsavan", null, "galsavan", NpgsqlConnection.DefaultPort);
        public SqlConnectionString ConnectionStringMsSql { get; set; }
        public string ProUrl { get; set; }
        public int ProTimeout { get; set; } = 100;
        public string MedicUrl { get; set; }
        public string MedicPartnerId { get; set; }
        public string VidalUrl { get; set; }
        public string VidalToken { get; set; }
        public string CareUrl { get; set; }
        public string EasyTiUrl { get; set; }
        public string OrderServerUrl { get; set; }
        public string UpdateServerUrl { get; set; }
        public string AdServerUrl { get; set; }
        /// <summary>The newsletter server's users endpoint (GelbeListeClient).</summary>
        public string NewsletterUrl { get; set; }
        public bool ElectronicPrescriptionEnabled { get; set; }
        public bool DigaModeEnabled { get; set; }
        public bool FhirDoNotDeleteBundle { get; set; }
        public UpdateBranch UpdateBranch { get; set; } = UpdateBranch.Release;

        /// <summary>
        /// Loads immediately, which also sets the process-wide ConnectionEnvironment. Pass load
        /// false to keep the defaults without reading the file or touching ConnectionEnvironment.
        /// </summary>
        public ServerConfig(string path) : this(path, true)
        {
        }

        public ServerConfig(string path, bool load)
        {
            _Path = path;
            if (!load)
            {
                return;
            }

            var ini = IniFile.Load(path);
            // Each missing key falls back to the default above; a non-numeric Port throws
            // FormatException.
            ConnectionString = new SqlConnectionString(
                ini.Get("Database", "Host") ?? ConnectionString.Host,
                ini.Get("Database", "Username") ?? ConnectionString.Username,
                ini.Get("Database", "Password"),
                ini.Get("Database", "Database") ?? ConnectionString.Database,
                ini.GetInt("Database", "Port", ConnectionString.Port));
            // The SQL Server connection exists only when a Host is given; its port is neither read
            // nor saved here.
            if (ini.Get("DatabaseMsSql", "Host") != null)
            {
                ConnectionStringMsSql = new SqlConnectionString(ini.Get("DatabaseMsSql", "Host"), ini.Get("DatabaseMsSql", "Username"),
                    ini.Get("DatabaseMsSql", "Password"), ini.Get("DatabaseMsSql", "Database"));
            }
            ProUrl = ini.Get("Servers", "ProUrl");
            ProTimeout = ini.GetInt("Servers", "ProTimeout", ProTimeout);
            MedicUrl = ini.Get("Servers", "MedicUrl");
            MedicPartnerId = ini.Get("Servers", "MedicPartnerId");
            VidalUrl = ini.Get("Servers", "VidalUrl");
            VidalToken = ini.Get("Servers", "VidalToken");
            CareUrl = ini.Get("Servers", "CareUrl");
            EasyTiUrl = ini.Get("Servers", "EasyTiUrl");
            OrderServerUrl = ini.Get("Servers", "OrderServerUrl");
            UpdateServerUrl = ini.Get("Servers", "UpdateServerUrl");
            AdServerUrl = ini.Get("Servers", "AdServerUrl");
            NewsletterUrl = ini.Get("Servers", "NewsletterUrl");
            ElectronicPrescriptionEnabled = ini.GetBool("Options", "ElectronicPrescriptionEnabled");
            DigaModeEnabled = ini.GetBool("Options", "DigaModeEnabled");
            FhirDoNotDeleteBundle = ini.GetBool("Options", "FhirDoNotDeleteBundle");
            var branch = ini.Get("Options", "UpdateBranch");
            // Parsed by member name, ignoring case; an unknown name throws ArgumentException.
            UpdateBranch = branch == null ? UpdateBranch.Release : Enum.Parse<UpdateBranch>(branch, true);

            // The migration and the update service take the installation's connections from here.
            ConnectionEnvironment.Pgsql = ConnectionString;
            // Mssql is overwritten only when configured, so a value set earlier in the process
            // otherwise stays.
            if (ConnectionStringMsSql != null)
            {
                ConnectionEnvironment.Mssql = ConnectionStringMsSql;
            }
        }

        /// <summary>
        /// Points the order, update and ad clients at the servers named here (the program's start calls it).
        /// </summary>
        public ServerConfig ApplyServerUrls()
        {
            // A URL absent from config.ini keeps the client's current value. The method returns
            // this so it can be chained after the constructor.
            OrderServerClient.ServerUrl = OrderServerUrl ?? OrderServerClient.ServerUrl;
            GalsavanUpdate.ServerUrl = UpdateServerUrl ?? GalsavanUpdate.ServerUrl;
            AdServer.ServerUrl = AdServerUrl ?? AdServer.ServerUrl;
            return this;
        }

        public void Save()
        {
            Save(_Path);
        }

        /// <summary>
        /// Rewrites the whole file from these properties, so keys or sections not modelled here are
        /// dropped. Null values are written as empty and read back as absent.
        /// </summary>
        public void Save(string path)
        {
            var ini = new IniFile();
            ini.Set("Database", "Host", ConnectionString?.Host);
            ini.Set("Database", "Port", ConnectionString?.Port);
            ini.Set("Database", "Database", ConnectionString?.Database);
            ini.Set("Database", "Username", ConnectionString?.Username);
            ini.Set("Database", "Password", ConnectionString?.Password);
            if (ConnectionStringMsSql != null)
            {
                ini.Set("DatabaseMsSql", "Host", ConnectionStringMsSql.Host);
                ini.Set("DatabaseMsSql", "Database", ConnectionStringMsSql.Database);
                ini.Set("DatabaseMsSql", "Username", ConnectionStringMsSql.Username);
                ini.Set("DatabaseMsSql", "Password", ConnectionStringMsSql.Password);
            }
            ini.Set("Servers", "ProUrl", ProUrl);
            ini.Set("Servers", "ProTimeout", ProTimeout);
            ini.Set("Servers", "MedicUrl", MedicUrl);
            ini.Set("Servers", "MedicPartnerId", MedicPartnerId);
            ini.Set("Servers", "VidalUrl", VidalUrl);
            ini.Set("Servers", "VidalToken", VidalToken);
            ini.Set("Servers", "CareUrl", CareUrl);
            ini.Set("Servers", "EasyTiUrl", EasyTiUrl);
            ini.Set("Servers", "OrderServerUrl", OrderServerUrl);
            ini.Set("Servers", "UpdateServerUrl", UpdateServerUrl);
            ini.Set("Servers", "AdServerUrl", AdServerUrl);
            ini.Set("Servers", "NewsletterUrl", NewsletterUrl);
            ini.Set("Options", "ElectronicPrescriptionEnabled", ElectronicPrescriptionEnabled);
            ini.Set("Options", "DigaModeEnabled", DigaModeEnabled);
            ini.Set("Options", "FhirDoNotDeleteBundle", FhirDoNotDeleteBundle);
            ini.Set("Options", "UpdateBranch", UpdateBranch.ToString());
            ini.Save(path);
        }
    }
}
