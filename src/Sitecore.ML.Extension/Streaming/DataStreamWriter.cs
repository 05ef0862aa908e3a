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
			string setting = MLConfigSetting._MLConfigSetting.GetSetting("MLConfigSetting.TenantId");
			if (string.IsNullOrEmpty(setting))
			{
				_streamWriters = new List<IDataStreamWriter>();
				_tenantId = "";
				return;
			}
			string setting2 = MLConfigSetting._MLConfigSetting.GetSetting("MLConfigSetting.AWS.Stream.Name");
			string setting3 = MLConfigSetting._MLConfigSetting.GetSetting("MLConfigSetting.AWS.Region.Endpoint");
			string setting4 = MLConfigSetting._MLConfigSetting.GetSetting("MLConfigSetting.Azure.EventHub.Name");
			string setting5 = MLConfigSetting._MLConfigSetting.GetSetting("MLConfigSetting.Azure.EventHub.ConnectionString");
			if (!(setting != _tenantId || setting2 != _awsStreamName || setting3 != _awsRegionEndpoint || setting4 != _azureEventHubName || setting5 != _azureEventHubConnStr))
			{
				return;
			}
			List<IDataStreamWriter> list = new List<IDataStreamWriter>();
			if (!string.IsNullOrEmpty(setting2) && !string.IsNullOrEmpty(setting3))
			{
				list.Add(new AwsDataStreamWriter(setting, setting2, setting3));
			}
			if (!string.IsNullOrEmpty(setting4) && !string.IsNullOrEmpty(setting5))
			{
				AzureDataStreamWriter item = new AzureDataStreamWriter(setting, setting4, setting5);
				list.Add(item);
			}
			_tenantId = setting;
			_awsStreamName = setting2;
			_awsRegionEndpoint = setting3;
			_azureEventHubName = setting4;
			_azureEventHubConnStr = setting5;
			_streamWriters = list;
		}

		public static async Task SendAsync(string id, object changes, string partitionSubKey)
		{
			try
			{
				foreach (IDataStreamWriter streamWriter in _streamWriters)
				{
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
