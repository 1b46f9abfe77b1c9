using System;
using System.Diagnostics;
using System.IO;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using Microsoft.Win32;
using Npgsql;
using ValbeRia.Sql;
using GalsavanData.Update;

namespace Galsavan
{
    /// <summary>
    /// The local PostgreSQL server that the set-up dialogs install or register: its service,
    /// account and database, and the Windows settings made for it.
    /// </summary>
    public static class PostgreSqlDataSource
    {
        private static string _Password;

        public static string ServiceName => App.ProductName + "-postgresql";
        public static string Host => "127.0.0.1";
        public static string User => "galsavan";
        public static string Database => "galsavan";

        /// <summary>
        /// Password of the database account, made once per run; the set-up stores it in the
        /// connection string.
        /// </summary>
        public static string Password => _Password ??= Convert.ToHexString(RandomNumberGenerator.GetBytes(16));

        /// <summary>
        /// Creates the program's database on the new server: initdb and the installer make only
        /// postgres and the templates.
        /// </summary>
        public static void CreateDatabase(int port)
        {
            using var connection = new NpgsqlConnection(new SqlConnectionString(Host, User, Password, "postgres", port).ToString());
            connection.Open();
            using var command = new NpgsqlCommand("CREATE DATABASE " + Database, connection);
            command.ExecuteNonQuery();
        }

        public static void ChangeServiceDescription()
        {
            using var key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\" + ServiceName, true);
            key?.SetValue("Description", $"PostgreSQL-Datenbank von {App.ProductName}");
        }

        public static void AddPortParameterToServiceRegistry(int port)
        {
            using var key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\" + ServiceName, true);
            key?.SetValue("Port", port, RegistryValueKind.DWord);
        }

        /// <summary>
        /// Opens the TCP port in the Windows firewall (inbound or outbound).
        /// </summary>
        public static void AddFirewallRule(int port, bool inbound)
        {
            var startInfo = new ProcessStartInfo("netsh", $"advfirewall firewall add rule name=\"{ServiceName}\" dir={(inbound ? "in" : "out")} action=allow protocol=TCP localport={port}")
            {
                CreateNoWindow = true,
                UseShellExecute = false
            };
            using var process = Process.Start(startInfo);
            process?.WaitForExit();
        }
    }

    /// <summary>
    /// The Pro drug-data service's port, kept in its service key for the update service.
    /// </summary>
    public static class ProDataSource
    {
        public static int GetProPort()
        {
            return Uri.TryCreate(Config.Database.ProUrl, UriKind.Absolute, out var uri) ? uri.Port : 0;
        }

        public static void AddPortParameterToProServiceRegistry(int port)
        {
            using var key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\" + Singletons.Session.DataServiceClient.ProServiceName, true);
            key?.SetValue("Port", port, RegistryValueKind.DWord);
        }
    }

    /// <summary>
    /// File rights and client access of the local PostgreSQL installation.
    /// </summary>
    public static class PostgresSettings
    {
        /// <summary>
        /// Gives the service account (NetworkService) full control of the directory.
        /// </summary>
        public static void AddAccessRule(string path)
        {
            var directory = new DirectoryInfo(path);
            directory.Create();
            var security = directory.GetAccessControl();
            security.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(WellKnownSidType.NetworkServiceSid, null), FileSystemRights.FullControl,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None, AccessControlType.Allow));
            directory.SetAccessControl(security);
        }

        /// <summary>
        /// Lets the practice's other workstations connect with a password (pg_hba.conf).
        /// </summary>
        public static void AddHostConnection()
        {
            var hbaPath = Path.Combine(GalsavanUpdate.GetInstallationPathFromRegistry(), "postgresql", "data", "pg_hba.conf");
            const string line = "host    all             all             0.0.0.0/0               scram-sha-256";
            if (File.Exists(hbaPath) && !File.ReadAllText(hbaPath).Contains(line))
                File.AppendAllText(hbaPath, Environment.NewLine + line + Environment.NewLine);
        }
    }
}
