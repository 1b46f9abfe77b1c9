using System;
using System.Collections.Generic;
using System.Linq;
using GalsavanData.UserManagement.Results;
using Microsoft.Data.SqlClient;
using Npgsql;
using ValbeRia.Sql;

namespace GalsavanData.UserManagement
{
    /// <summary>
    /// Moves the data of the former MSSQL database (same tables and columns) into the PostgreSQL database, once.
    /// </summary>
    public static class DataMigration
    {
        /// <summary>The tables in the order their references need.</summary>
        private static readonly string[] Tables =
        {
            "dictionary", "business_units", "users", "roles", "privileges", "role_privileges", "user_roles", "user_business_units",
            "user_assigned_users", "maintenance_windows", "workstations", "workstation_sessions"
        };

        /// <summary>
        /// Without a source host and database there is nothing to move. The state check comes
        /// before any copying, so a completed migration never runs twice.
        /// </summary>
        public static DataMigrationResult Migrate(SqlConnectionString source, SqlConnectionString target)
        {
            if (string.IsNullOrEmpty(source?.Host) || string.IsNullOrEmpty(source.Database))
            {
                return DataMigrationResult.NotRequired;
            }
            var client = new UserManagementClient(target, 90, true, false);
            var state = client.CheckMigration();
            if (state == MigrationState.MigrationCompleted || state == MigrationState.MigrationCompletedAndServiceStopped)
            {
                return DataMigrationResult.AlreadyCompleted;
            }

            try
            {
                using var sqlServer = new SqlConnection(source.ToSqlServerString());
                sqlServer.Open();
                using var postgres = client.Open();
                // One transaction covers all tables. A failure in any table leaves the target
                // without any copied rows, because the transaction is disposed without a commit.
                using var transaction = postgres.BeginTransaction();
                foreach (var table in Tables)
                {
                    CopyTable(sqlServer, postgres, transaction, table);
                }
                transaction.Commit();
                // The state is set only after the commit has succeeded.
                client.SetMigrationState(MigrationState.MigrationCompleted);
                return DataMigrationResult.Completed;
            }
            catch (Exception ex) when (ex is SqlException || ex is NpgsqlException || ex is InvalidOperationException)
            {
                client.SetMigrationState(MigrationState.MigrationFailed);
                return DataMigrationResult.Failed;
            }
        }

        private static void CopyTable(SqlConnection source, NpgsqlConnection target, NpgsqlTransaction transaction, string table)
        {
            // Matched case-insensitively, so a source column "UserName" finds a target column
            // "username".
            var targetColumns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            using (var columns = new NpgsqlCommand("SELECT column_name FROM information_schema.columns WHERE table_name = @table", target, transaction))
            {
                columns.Parameters.AddWithValue("table", table);
                using var reader = columns.ExecuteReader();
                while (reader.Read())
                {
                    targetColumns.Add(reader.GetString(0));
                }
            }

            // A table absent in the source is skipped entirely. Its seeded rows are then not
            // deleted either, because the return comes before the delete.
            using (var exists = new SqlCommand("SELECT OBJECT_ID(@table, 'U')", source))
            {
                exists.Parameters.AddWithValue("table", "dbo." + table);
                if (exists.ExecuteScalar() is DBNull or null)
                {
                    return;
                }
            }

            // The schema seeded a role and a unit for a new practice; the former practice's rows take their place.
            if (table is "roles" or "business_units")
            {
                using var seed = new NpgsqlCommand($"DELETE FROM {table}", target, transaction);
                seed.ExecuteNonQuery();
            }

            using (var select = new SqlCommand($"SELECT * FROM dbo.[{table}]", source))
            using (var reader = select.ExecuteReader())
            {
                // Only columns present on both sides are copied. Target-only columns get their
                // defaults, and source-only columns are dropped.
                var names = Enumerable.Range(0, reader.FieldCount).Select(reader.GetName).Where(targetColumns.Contains).ToList();
                // Rows that collide with an existing key are skipped silently, not reported.
                var sql = $"INSERT INTO {table} ({string.Join(", ", names)}) VALUES ({string.Join(", ", names.Select((_, i) => "@p" + i))}) ON CONFLICT DO NOTHING";
                while (reader.Read())
                {
                    using var insert = new NpgsqlCommand(sql, target, transaction);
                    for (var i = 0; i < names.Count; i++)
                    {
                        // A NULL in the source arrives as DBNull and is written as NULL.
                        insert.Parameters.AddWithValue("p" + i, reader[names[i]]);
                    }
                    insert.ExecuteNonQuery();
                }
            }

            // Ids were copied as they were; the sequence continues after the highest one.
            if (targetColumns.Contains("id"))
            {
                // With is_called false, the next id equals the value set. A maximum id of 41 makes
                // the next id 42, and an empty table starts at 1.
                using var sequence = new NpgsqlCommand($"SELECT setval(pg_get_serial_sequence('{table}', 'id'), COALESCE(MAX(id), 0) + 1, false) FROM {table}", target, transaction);
                sequence.ExecuteNonQuery();
            }
        }
    }
}
