/*
 * Static fan-out point for streamed changes. It keeps the list of configured writers and hands
 * each SendAsync to every writer in turn. The static constructor loads the settings once and
 * subscribes UpdateConfigSetting to config changes. The list is therefore rebuilt whenever the
 * tenant id, the AWS stream name or region, or the Azure hub name or connection string changes. An
 * empty tenant id clears the list and turns streaming off. Otherwise an AWS writer is added only
 * when both AWS settings are present, and the same holds for Azure, so zero, one or two writers
 * can be active.
 */
using Microsoft.Azure.EventHubs;
using Newtonsoft.Json;
using Sitecore.Diagnostics;
using Sitecore.ML.Extension.ConfigMgmt;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Sitecore.ML.Extension.Streaming
{
	public class DataStreamWriter
	{
		/// <summary>
		/// The list is replaced as a whole rather than edited, so a send already looping over the
		/// old list finishes on it.
		/// </summary>
		private static List<IDataStreamWriter> _streamWriters = new List<IDataStreamWriter>();

		private static string _tenantId = "";

		private static string _awsStreamName = "";

		private static string _awsRegionEndpoint = "";

		private static string _azureEventHubName = "";

		private static string _azureEventHubConnStr = "";

		static DataStreamWriter()
		{
			UpdateConfigSetting();
			SettingLoader.SubscribeConfigChange(UpdateConfigSetting);
		}

		public static void UpdateConfigSetting()
		{
			Log.Info("DataStreamWriter: UpdateConfigSetting", "DataStreamWriter");
			string tenantId = MLConfigSetting._MLConfigSetting.GetSetting(MLConfigSetting.KeyTenantId);
			if (string.IsNullOrEmpty(tenantId))
			{
				// Clearing _tenantId makes the next non-empty tenant count as a change, which
				// forces a rebuild.
				_streamWriters = new List<IDataStreamWriter>();
				_tenantId = "";
				return;
			}
			string awsStreamName = MLConfigSetting._MLConfigSetting.GetSetting(MLConfigSetting.KeyAwsStreamName);
			string awsRegionEndpoint = MLConfigSetting._MLConfigSetting.GetSetting(MLConfigSetting.KeyAwsRegionEndPoint);
			string azureEventHubName = MLConfigSetting._MLConfigSetting.GetSetting(MLConfigSetting.KeyAzureEventHubName);
			string azureEventHubConnStr = MLConfigSetting._MLConfigSetting.GetSetting(MLConfigSetting.KeyAzureEventHubConnStr);
			// When nothing has changed, the method returns early and the existing writers and
			// their clients are reused. Any single change rebuilds both writers. For example, a
			// new AWS region with the same Azure values still creates a fresh Azure writer.
			if (!(tenantId != _tenantId || awsStreamName != _awsStreamName || awsRegionEndpoint != _awsRegionEndpoint || azureEventHubName != _azureEventHubName || azureEventHubConnStr != _azureEventHubConnStr))
			{
				return;
			}
			List<IDataStreamWriter> streamWriters = new List<IDataStreamWriter>();
			if (!string.IsNullOrEmpty(awsStreamName) && !string.IsNullOrEmpty(awsRegionEndpoint))
			{
				streamWriters.Add(new AwsDataStreamWriter(tenantId, awsStreamName, awsRegionEndpoint));
			}
			if (!string.IsNullOrEmpty(azureEventHubName) && !string.IsNullOrEmpty(azureEventHubConnStr))
			{
				streamWriters.Add(new AzureDataStreamWriter(tenantId, azureEventHubName, azureEventHubConnStr));
			}
			_tenantId = tenantId;
			_awsStreamName = awsStreamName;
			_awsRegionEndpoint = awsRegionEndpoint;
			_azureEventHubName = azureEventHubName;
			_azureEventHubConnStr = azureEventHubConnStr;
			// The new list is assigned in one step after the cached values, so readers see either
			// the old list or the new one.
			_streamWriters = streamWriters;
		}

		public static async Task SendAsync(string id, object changes, string partitionSubKey)
		{
			try
			{
				foreach (IDataStreamWriter streamWriter in _streamWriters)
				{
					// Writers run one after another. An exception that escapes one writer ends the
					// loop, so the writers after it miss that send.
					await streamWriter.SendAsync(id, changes, partitionSubKey);
				}
			}
			catch (Exception exception)
			{
				Log.Error("Error streaming changes: " + exception.ToString(), exception, "DataStreamWriter");
			}
		}
	}
}
