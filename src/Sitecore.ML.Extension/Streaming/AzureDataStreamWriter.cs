/*
 * Sends serialized change objects to one Azure Event Hub. The constructor writes the hub name into
 * the connection string as EntityPath and keeps the result. A malformed connection string logs an
 * error and disables the writer. Each SendAsync opens its own EventHubClient and sends the JSON as
 * one UTF-8 event. The event carries TenantId, Id and AiLite properties and uses the partition key
 * tenantId_partitionSubKey. The client is closed in a finally block. Send errors are not rethrown.
 * They are logged and also queued as an Error telemetry item with code SC_PLG_6601, which reaches
 * the logging service only when TelemetryQueue has a logging URL.
 */
using Microsoft.Azure.EventHubs;
using Newtonsoft.Json;
using Sitecore.Diagnostics;
using Sitecore.ML.Extension.Rule.Actions;
using Sitecore.ML.Extension.Telemetry;
using System;
using System.Net;
using System.Text;
using System.Threading.Tasks;

namespace Sitecore.ML.Extension.Streaming
{
	public class AzureDataStreamWriter : IDataStreamWriter
	{
		private bool _streamEnabled;

		private string _connectionString;

		private string _tenantId = "";

		public AzureDataStreamWriter(string tenantId, string azureEventHubName, string azureEventHubConnStr)
		{
			_tenantId = tenantId;
			try
			{
				EventHubsConnectionStringBuilder eventHubsConnectionStringBuilder = new EventHubsConnectionStringBuilder(azureEventHubConnStr);
				// EntityPath replaces any entity path already in the connection string, so the
				// named hub is the one used.
				eventHubsConnectionStringBuilder.EntityPath = azureEventHubName;
				_connectionString = eventHubsConnectionStringBuilder.ToString();
				_streamEnabled = true;
			}
			catch (Exception ex)
			{
				Log.Error("Unable to initiate Azure data stream: " + ex.ToString(), ex, "AzureDataStreamWriter");
				_streamEnabled = false;
			}
		}

		public async Task SendAsync(string id, object changes, string partitionSubKey)
		{
			if (!_streamEnabled)
			{
				return;
			}
			string partitionKey = _tenantId + "_" + partitionSubKey;
			// A null payload is dropped quietly here, whereas the Kinesis writer would send
			// "null".
			if (changes == null)
			{
				return;
			}
			EventHubClient eventHubClient = null;
			try
			{
				// Because a fresh client is made per call, no connection carries over between
				// sends, and the finally block closes it even when sending fails.
				eventHubClient = EventHubClient.CreateFromConnectionString(_connectionString);
				string json = JsonConvert.SerializeObject(changes);
				EventData eventData = new EventData(Encoding.UTF8.GetBytes(json));
				eventData.Properties["TenantId"] = _tenantId;
				eventData.Properties["Id"] = id;
				// The flag is sent as the number 1 or 0 rather than as a boolean.
				eventData.Properties["AiLite"] = (MLHelper._aiLiteVersion ? 1 : 0);
				await eventHubClient.SendAsync(eventData, partitionKey);
				Log.Info("Written to Azure event hub", "AzureDataStreamWriter");
			}
			catch (Exception ex)
			{
				string message = "Error writing to Azure event hub: " + ex.ToString();
				// The telemetry tenant is read from MLHelper._tenantId, not from this writer's own
				// _tenantId field.
				TelemetryItem telemetryItem = new TelemetryItem
				{
					EventName = "Plugin",
					EventProperty = new EventProperty
					{
						TenantId = MLHelper._tenantId,
						Timestamp = DateTime.UtcNow,
						Host = Dns.GetHostName(),
						Severity = "Error",
						Message = message,
						UniqueCode = "SC_PLG_6601"
					}
				};
				TelemetryQueue.Instance().QueueItem(telemetryItem);
				Log.Error(message, ex, "AzureDataStreamWriter");
			}
			finally
			{
				if (eventHubClient != null)
				{
					// An exception from CloseAsync is not caught here, so it goes to the caller,
					// where DataStreamWriter's catch logs it.
					await eventHubClient.CloseAsync();
				}
			}
		}
	}
}
