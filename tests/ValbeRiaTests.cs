using System.IO;
using Npgsql;
using ValbeRia.Data;
using ValbeRia.Json;
using ValbeRia.Logging;
using ValbeRia.Sql;
using Xunit;

namespace Galsavan.Tests
{
    /// <summary>
    /// The ValbeRia library: connection strings as the configuration stores them, JSON of
    /// entities, the log file.
    /// </summary>
    public class ValbeRiaTests
    {
        [Fact]
        public void ConnectionStringIsWrittenAndReadBack()
        {
            var written = new SqlConnectionString("127.0.0.1", "galsavan", "pa;ss\"word", "data4doc", 5432).ToString();

            // UserManagementClient hands this text to Npgsql.
            var read = new NpgsqlConnectionStringBuilder(written);

            Assert.Equal(("127.0.0.1", "galsavan", "pa;ss\"word", "data4doc", 5432), (read.Host, read.Username, read.Password, read.Database, read.Port));
        }

        [Fact]
        public void EntityRoundTripsThroughJson()
        {
            var json = JSerialize.Serialize(new PartialDate(1980, 3, null), true);

            var read = JSerialize.Deserialize<PartialDate>(json);

            Assert.Equal((1980, 3, (int?)null), (read.Year, read.Month, read.Day));
            Assert.Equal("19800300", read.AsString(PartialDateFormat.Number));
            Assert.True(read == new PartialDate(1980, 3, null) && read != new PartialDate(1980, 3, 1));
        }

        [Fact]
        public void LogWritesEntryToLogFile()
        {
            var message = "Testeintrag " + System.Guid.NewGuid();

            Log.Write(LogEntrySeverity.Warning, LogEntrySource.Application, LogEntryType.General, message);

            // Other tests log at the same time, so the entry is searched rather than taken as the last line.
            using var reader = new StreamReader(new FileStream(Log.LogFileFileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
            Assert.Contains("\tWarning\tApplication\tGeneral\t" + message + System.Environment.NewLine, reader.ReadToEnd());
            Assert.NotNull(Log.FirstEntryTimeStamp);
        }
    }
}
