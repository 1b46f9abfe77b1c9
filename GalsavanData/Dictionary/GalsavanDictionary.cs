using Npgsql;

namespace GalsavanData.Dictionary
{
    /// <summary>
    /// The key/value settings table of the program database (e.g. "Fhir.BaseUrl", "InstallDate").
    /// </summary>
    public static class GalsavanDictionary
    {
        /// <summary>The stored value, or null for an unknown key.</summary>
        public static string Get(NpgsqlConnection connection, string key)
        {
            using var command = new NpgsqlCommand("SELECT value FROM dictionary WHERE key = @key", connection);
            command.Parameters.AddWithValue("key", key);
            return command.ExecuteScalar() as string;
        }

        /// <summary>Stores the value; null removes the key.</summary>
        public static void Set(NpgsqlConnection connection, string key, string value)
        {
            var sql = value == null
                ? "DELETE FROM dictionary WHERE key = @key"
                : "INSERT INTO dictionary (key, value) VALUES (@key, @value) ON CONFLICT (key) DO UPDATE SET value = EXCLUDED.value";
            using var command = new NpgsqlCommand(sql, connection);
            command.Parameters.AddWithValue("key", key);
            if (value != null)
            {
                command.Parameters.AddWithValue("value", value);
            }
            command.ExecuteNonQuery();
        }
    }
}
