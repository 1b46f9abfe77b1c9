using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Threading.Tasks;
using GalsavanData.Dictionary;
using GalsavanData.Update;
using GalsavanData.UserManagement.Results;
using GalsavanData.UserManagement.Sql;
using Newtonsoft.Json;
using Npgsql;
using ValbeRia.Sql;

namespace GalsavanData.UserManagement
{
    /// <summary>
    /// Access to the program database (PostgreSQL): users, roles, business units, settings dictionary,
    /// maintenance windows, workstations and the commands for the update service.
    /// </summary>
    public sealed partial class UserManagementClient
    {
        /// <summary>
        /// Must match the channel the update service listens on.
        /// </summary>
        public const string ServiceNotificationChannel = "updateservicenotification";
        private const string MigrationStateKey = "MigrationState";

        private readonly string _ConnectionString;
        private readonly bool _CreateSchema;
        /// <summary>
        /// Set only after EnsureSchema succeeded, so a failed check is retried on the next Open.
        /// </summary>
        private bool _SchemaChecked;

        /// <param name="connectionString">The PostgreSQL connection.</param>
        /// <param name="offlineDays">Days an account-server user may log in without reaching the server.</param>
        /// <param name="createSchema">Create the tables on the first connection to an empty database.</param>
        public UserManagementClient(SqlConnectionString connectionString, int offlineDays, bool createSchema) : this(connectionString, offlineDays, createSchema, true)
        {
        }

        /// <param name="register">Make this the client the session reloads its user through.</param>
        internal UserManagementClient(SqlConnectionString connectionString, int offlineDays, bool createSchema, bool register)
        {
            ConnectionString = connectionString ?? throw new ArgumentNullException(nameof(connectionString));
            _ConnectionString = connectionString.ToString();
            OfflineDays = offlineDays;
            _CreateSchema = createSchema;
            if (register)
            {
                // Current is the last registering client; a newer one replaces it.
                Current = this;
            }
        }

        /// <summary>The client of this program instance (the last one created); the session reloads its user through it.</summary>
        public static UserManagementClient Current { get; private set; }

        public SqlConnectionString ConnectionString { get; }

        public int OfflineDays { get; }

        public SqlConnectionTestResult TestConnection()
        {
            // A missing password or host is reported as a wrong server without trying to connect.
            if (string.IsNullOrEmpty(ConnectionString.Password) || string.IsNullOrEmpty(ConnectionString.Host))
            {
                return SqlConnectionTestResult.ServerOrPortWrong;
            }
            try
            {
                using var connection = Open();
                return SqlConnectionTestResult.Success;
            }
            catch (PostgresException)
            {
                // PostgresException derives from NpgsqlException, so this catch must stay before
                // the general one.
                return SqlConnectionTestResult.ServerOrPortWrong;
            }
            catch (Exception ex) when (ex is NpgsqlException || ex is SocketException || ex is TimeoutException)
            {
                return SqlConnectionTestResult.ServerNotAvailable;
            }
        }

        /// <summary>True while no user was created yet (first start).</summary>
        public bool IsDatabaseEmpty()
        {
            using var connection = Open();
            using var command = new NpgsqlCommand("SELECT NOT EXISTS (SELECT 1 FROM users)", connection);
            return (bool)command.ExecuteScalar();
        }

        public string GetDictionaryValue(string key)
        {
            using var connection = Open();
            return GalsavanDictionary.Get(connection, key);
        }

        public void SetDictionaryValue(string key, string value)
        {
            using var connection = Open();
            GalsavanDictionary.Set(connection, key, value);
        }

        public MigrationState CheckMigration()
        {
            var state = GetDictionaryValue(MigrationStateKey);
            if (state != null)
            {
                // Throws if the stored text is not a MigrationState member name.
                return Enum.Parse<MigrationState>(state);
            }
            // With no stored state, migration is pending only when an MSSQL database is
            // configured.
            return string.IsNullOrEmpty(ConnectionEnvironment.Mssql?.Database) ? MigrationState.NotRequired : MigrationState.Pending;
        }

        public void SetMigrationState(MigrationState state)
        {
            SetDictionaryValue(MigrationStateKey, state.ToString());
        }

        /// <summary>Records that the data was moved and the former MSSQL service has been stopped.</summary>
        public void MarkMigrationCompleteAndServiceStopped()
        {
            SetMigrationState(MigrationState.MigrationCompletedAndServiceStopped);
        }

        /// <summary>
        /// Stores the command and announces it on the notification channel the update service listens to;
        /// the payload is the stored command as JSON.
        /// </summary>
        public async Task WriteServiceCommand(UpdateServiceCommand command)
        {
            await using var connection = Open();
            // PostgreSQL delivers NOTIFY only at commit, so the service never hears of a command
            // that was not stored, and a rollback sends nothing.
            await using var transaction = await connection.BeginTransactionAsync();
            await using (var insert = new NpgsqlCommand(
                "INSERT INTO service_commands (type, sender, execution_time, time, content) VALUES (@type, @sender, @execution_time, @time, @content) RETURNING id",
                connection, transaction))
            {
                insert.Parameters.AddWithValue("type", command.Type.ToString());
                insert.Parameters.AddWithValue("sender", command.Sender.ToString());
                insert.Parameters.AddWithValue("execution_time", command.ExecutionTime);
                insert.Parameters.AddWithValue("time", command.Time);
                insert.Parameters.AddWithValue("content", (object)command.Content ?? DBNull.Value);
                // The id is set before serializing, so the payload carries the stored id.
                command.Id = (long)await insert.ExecuteScalarAsync();
            }
            await using (var notify = new NpgsqlCommand("SELECT pg_notify(@channel, @payload)", connection, transaction))
            {
                notify.Parameters.AddWithValue("channel", ServiceNotificationChannel);
                // PostgreSQL limits a payload to under 8000 bytes by default. A larger Content
                // makes the notify, and with it the whole insert, fail.
                notify.Parameters.AddWithValue("payload", JsonConvert.SerializeObject(command));
                await notify.ExecuteNonQueryAsync();
            }
            await transaction.CommitAsync();
        }

        /// <summary>Opens a connection; the first one creates the schema on an empty database.</summary>
        internal NpgsqlConnection Open()
        {
            var connection = new NpgsqlConnection(_ConnectionString);
            try
            {
                connection.Open();
                // The schema check runs once per client, on the first connection that opens.
                if (_CreateSchema && !_SchemaChecked)
                {
                    EnsureSchema(connection);
                    _SchemaChecked = true;
                }
                return connection;
            }
            catch
            {
                // On a failed open or schema step, the connection is disposed here because the
                // caller never receives it.
                connection.Dispose();
                throw;
            }
        }

        private static void EnsureSchema(NpgsqlConnection connection)
        {
            // to_regclass yields null rather than an error when the table is missing.
            using (var check = new NpgsqlCommand("SELECT to_regclass('public.users') IS NOT NULL", connection))
            {
                if ((bool)check.ExecuteScalar())
                {
                    // An existing database only gets the upgrade script, outside a transaction.
                    using var upgrade = new NpgsqlCommand(Schema.Upgrade, connection);
                    upgrade.ExecuteNonQuery();
                    return;
                }
            }
            // A new database is created in one transaction, so a failure leaves no partial schema.
            using var transaction = connection.BeginTransaction();
            using (var create = new NpgsqlCommand(Schema.Create, connection, transaction))
            {
                create.ExecuteNonQuery();
            }
            transaction.Commit();
        }

        /// <summary>
        /// Parameters need DBNull.Value for SQL NULL.
        /// </summary>
        private static object Db(object value) => value ?? DBNull.Value;

        private static T Read<T>(NpgsqlDataReader reader, string column)
        {
            var value = reader[column];
            // NULL becomes default(T): 0 for int, false for bool, null for int?. The cast unboxes,
            // so T must match the column's provider type.
            return value is DBNull ? default : (T)value;
        }

        private static int Execute(NpgsqlConnection connection, NpgsqlTransaction transaction, string sql, params (string Name, object Value)[] parameters)
        {
            using var command = new NpgsqlCommand(sql, connection, transaction);
            foreach (var (name, value) in parameters)
            {
                command.Parameters.AddWithValue(name, Db(value));
            }
            return command.ExecuteNonQuery();
        }

        private static void ReplaceLinks(NpgsqlConnection connection, NpgsqlTransaction transaction, string table, string ownerColumn, int ownerId, string otherColumn, IEnumerable<int> otherIds)
        {
            // All of the owner's rows are deleted first; an empty otherIds therefore leaves none.
            Execute(connection, transaction, $"DELETE FROM {table} WHERE {ownerColumn} = @owner", ("owner", ownerId));
            // Duplicate ids are inserted once: {2, 2, 5} gives two rows.
            foreach (var otherId in new HashSet<int>(otherIds))
            {
                Execute(connection, transaction, $"INSERT INTO {table} ({ownerColumn}, {otherColumn}) VALUES (@owner, @other)", ("owner", ownerId), ("other", otherId));
            }
        }
    }
}
