/*
 * Opens a PostgreSQL connection that listens on the updateservicenotification channel and routes
 * notifications to OnMessageRecieved, and sends update-service commands through the session's user
 * management client.
 */
using System.Data;
using System.Media;
using System.Text.Json;
using System.Threading.Tasks;
using Npgsql;
using NpgsqlTypes;
using GalsavanData;
using GalsavanData.Update;
using ZalvoVel;
using ValbeRia.Data;

namespace Galsavan
{
	public sealed partial class UpdateServiceClient
	{
		public static string ProcessName => "GALRAVIO-data4doc-UpdateService";
		public NpgsqlConnection Connection { get; private set; }
		public bool IsInitialized { get; private set; } = false;

		public void Initialize()
		{
			Connection = new NpgsqlConnection(Config.ServerConfig.ConnectionString.AsString());
			Connection.Open();
			Connection.Notification += OnMessageRecieved;

			using (var command = new NpgsqlCommand("LISTEN updateservicenotification;", Connection))
			{
				command.ExecuteNonQuery();
			}

			// IsInitialized becomes true only if the connection is still open after LISTEN; an
			// exception earlier propagates and leaves it false.
			if (Connection.State == ConnectionState.Open)
			{
				IsInitialized = true;
			}
		}

		public async Task SendCommand(UpdateServiceCommand command)
		{
			// Each outgoing command is stamped as client-sent with the local time before it is
			// written.
			command.Sender = UpdateServiceSenderType.Client;
			command.ExecutionTime = System.DateTime.Now;

			await Singletons.Session.UserManagementClient.WriteServiceCommand(command);
		}

	}
}
