using System;
using System.Data.Common;
using System.Globalization;

namespace ValbeRia.Sql
{
    /// <summary>
    /// Connection data of a database server. Port 0 means SQL Server (default instance port),
    /// any other port PostgreSQL. ToString gives the text Npgsql reads:
    /// "Host=...;Port=...;Username=...;Password=...;Database=...".
    /// </summary>
    public sealed class SqlConnectionString
    {
        public SqlConnectionString(string host, string username, string password, string database, int port = 0)
        {
            Host = host;
            Username = username;
            Password = password;
            Database = database;
            Port = port;
        }

        public string Host { get; }

        public string Username { get; }

        public string Password { get; }

        public string Database { get; }

        public int Port { get; }

        /// <summary>
        /// Text for the configuration file; Npgsql reads it as it is.
        /// </summary>
        public override string ToString()
        {
            DbConnectionStringBuilder builder = new DbConnectionStringBuilder();
            builder["Host"] = Host ?? "";
            builder["Port"] = Port.ToString(CultureInfo.InvariantCulture);
            builder["Username"] = Username ?? "";
            builder["Password"] = Password ?? "";
            builder["Database"] = Database ?? "";
            return builder.ConnectionString;
        }

        /// <summary>
        /// The connection string for Npgsql (the same text as ToString).
        /// </summary>
        public string AsString() => ToString();

        /// <summary>
        /// Connection string in the form Microsoft.Data.SqlClient reads.
        /// </summary>
        public string ToSqlServerString()
        {
            DbConnectionStringBuilder builder = new DbConnectionStringBuilder();
            builder["Data Source"] = Port == 0 ? Host : $"{Host},{Port.ToString(CultureInfo.InvariantCulture)}";
            builder["Initial Catalog"] = Database ?? "";
            builder["User ID"] = Username ?? "";
            builder["Password"] = Password ?? "";
            builder["TrustServerCertificate"] = "True";
            return builder.ConnectionString;
        }
    }
}
