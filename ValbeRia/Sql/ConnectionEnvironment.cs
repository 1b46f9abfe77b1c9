namespace ValbeRia.Sql
{
    /// <summary>
    /// The database connections of the running installation: the old SQL Server database and the
    /// PostgreSQL database that replaces it. Set by whoever reads the configuration.
    /// </summary>
    public static class ConnectionEnvironment
    {
        public static SqlConnectionString Mssql { get; set; } = new SqlConnectionString(@".\SQLEXPD4D14", null, null, null);

        public static SqlConnectionString Pgsql { get; set; } = new SqlConnectionString("127.0.0.1", null, null, null, 5432);
    }
}
