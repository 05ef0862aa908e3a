/*
 * Sends serialized change objects to one Amazon Kinesis stream. The constructor builds a Kinesis
 * client for the named region. If that throws, it logs the error and disables the writer, and
 * every later SendAsync returns at once. SendAsync serializes the object to JSON and puts it as a
 * single UTF-8 record under the partition key tenantId_partitionSubKey. It logs failures instead
 * of throwing them, so a caller's loop over writers carries on.
 */
using Amazon;
using Amazon.Kinesis;
using Amazon.Kinesis.Model;
using Newtonsoft.Json;
using Sitecore.Diagnostics;
using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;

namespace Sitecore.ML.Extension.Streaming
{
	public class AwsDataStreamWriter : IDataStreamWriter
	{
		private AmazonKinesisClient _kinesisClient;

		private bool _streamEnabled;

		/// <summary>
		/// The stream name is fixed at construction. DataStreamWriter replaces the whole writer
		/// when the name changes.
		/// </summary>
		private string _streamName = "";

		private string _tenantId = "";

		public AwsDataStreamWriter(string tenantId, string awsStreamName, string awsRegionEndpoint)
		{
			_tenantId = tenantId;
			_streamName = awsStreamName;
			try
			{
				// The region comes from its system name. Only an exception here, not an unknown
				// name, switches streaming off.
				RegionEndpoint regionEndpoint = RegionEndpoint.GetBySystemName(awsRegionEndpoint);
				_kinesisClient = new AmazonKinesisClient(regionEndpoint);
				_streamEnabled = true;
			}
			catch (Exception exception)
			{
				Log.Error("Unable to initiate AWS data stream", exception, "AwsDataStreamWriter");
				_streamEnabled = false;
			}
		}

		public async Task SendAsync(string id, object changes, string partitionSubKey)
		{
			// Example: tenant "t1" and sub key "c9" give the partition key "t1_c9", which Kinesis
			// uses to choose the shard.
			string partitionKey = string.Concat(_tenantId, "_", partitionSubKey);
			if (!_streamEnabled)
			{
				return;
			}
			try
			{
				// A null payload is not skipped here and serializes to the JSON text "null".
				string json = JsonConvert.SerializeObject(changes);
				PutRecordRequest request = new PutRecordRequest();
				request.Data = new MemoryStream(Encoding.UTF8.GetBytes(json));
				request.StreamName = _streamName;
				request.PartitionKey = partitionKey;
				// Any exception, including a service error, is caught below, so callers never see
				// it.
				await _kinesisClient.PutRecordAsync(request);
				Log.Info("Written to Amazon data stream", "AwsDataStreamWriter");
			}
			catch (Exception exception)
			{
				Log.Error("Error writing to Amazon data stream", exception, "AwsDataStreamWriter");
			}
		}
	}
}
