/*
 * Pulls plugin settings from a remote config service into the shared MLConfigSetting map, writes
 * the whole map back to the XML include file, and notifies subscribers when any value changed.
 * LoadSetting runs the fetch synchronously on demand and as a fire-and-forget task otherwise.
 * LoadSettingFromService tries the primary config URL and, only under set conditions, one failover
 * URL. Each attempt queues telemetry with its duration.
 */
namespace Sitecore.ML.Extension.ConfigMgmt
{
	using Newtonsoft.Json;
	using Sitecore.ML.Extension.RestApi;
	using System;
	using System.Collections.Generic;
	using System.IO;
	using System.Net.Http;
	using System.Text;
	using System.Threading.Tasks;
	using System.Xml;

	public class SettingLoader
	{
		/// <summary>
		/// A static multicast delegate. Subscriptions accumulate for the life of the process, and
		/// an action subscribed twice runs twice on each change.
		/// </summary>
		private static Action OnConfigChange { get; set; }

		public static void SubscribeConfigChange(Action configUpdater)
		{
			OnConfigChange += configUpdater;
		}

		/// <summary>
		/// On demand, the caller blocks on the result. Otherwise the task is started and not
		/// awaited, so the caller returns at once.
		/// </summary>
		public static void LoadSetting(string configFile, bool onDemand = false)
		{
			if (onDemand)
			{
				LoadSettingFromService(configFile).GetAwaiter().GetResult();
				return;
			}

			Task.Run(async () =>
			{
				await LoadSettingFromService(configFile).ConfigureAwait(continueOnCapturedContext: false);
			});
		}

		/// <summary>
		/// Reads the setting-load timeout first. If that reads as 0 (missing or unparsable), it
		/// uses the general service timeout. Anything outside 1 to 120 becomes 20: a general value
		/// of 300 gives 20, while 45 stays 45.
		/// </summary>
		public static int GetTimeoutSec()
		{
			int timeout = MLConfigSetting._MLConfigSetting.GetIntSetting(MLConfigSetting.KeyServiceAPILoadSettingTimeoutSec);
			if (timeout == 0)
			{
				timeout = MLConfigSetting._MLConfigSetting.GetIntSetting(MLConfigSetting.KeyServiceAPITimeoutSec);
			}

			if ((timeout <= 0) ||
				(timeout > 120))
			{
				timeout = 20;
			}

			return timeout;
		}

		/// <summary>
		/// Nothing is fetched unless the tenant id, config base URL and config token are all
		/// present.
		/// </summary>
		public static async Task LoadSettingFromService(string configFile)
		{
			string tenantId = MLConfigSetting._MLConfigSetting.GetSetting(MLConfigSetting.KeyTenantId);
			string baseUrl = MLConfigSetting._MLConfigSetting.GetSetting(MLConfigSetting.KeyConfigBaseUrl);
			string jwtToken = MLConfigSetting._MLConfigSetting.GetSetting(MLConfigSetting.KeyConfigToken);
			if (string.IsNullOrEmpty(tenantId) ||
				string.IsNullOrEmpty(baseUrl) ||
				string.IsNullOrEmpty(jwtToken))
			{
				Sitecore.Diagnostics.Log.Error("TenantId, ConfigBaseUrl, ConfigToken for Sitecore AI is missing, check config file Sitecore.ML.Extension.config or system environmental variables SitecoreAIxxxx", "SettingLoader");
				return;
			}

			int timeout = GetTimeoutSec();
			bool succeeded = await LoadOneTypeSettingFromOneService(configFile, baseUrl, tenantId, jwtToken, timeout);
			if (succeeded)
			{
				return;
			}

			// A non-empty service base URL setting stops any failover attempt after the primary
			// fails.
			if (!string.IsNullOrEmpty(MLConfigSetting._MLConfigSetting.GetSetting(MLConfigSetting.KeyServiceBaseUrl)))
			{
				return;
			}

			string baseUrlFailover = MLConfigSetting._MLConfigSetting.GetSetting(MLConfigSetting.KeyConfigBaseUrlFailover);
			if (string.IsNullOrEmpty(baseUrlFailover))
			{
				return;
			}

			// Skips the failover when it is the same URL as the primary, which just failed.
			if (baseUrlFailover == baseUrl)
			{
				return;
			}

			// If GetSetting(KeyConfigTokenFailover) is not provided, use config service token for failover url.
			string jwtTokenFailover = MLConfigSetting._MLConfigSetting.GetSetting(MLConfigSetting.KeyConfigTokenFailover);
			if (string.IsNullOrEmpty(jwtTokenFailover))
			{
				jwtTokenFailover = jwtToken;
			}

			await LoadOneTypeSettingFromOneService(configFile, baseUrlFailover, tenantId, jwtTokenFailover, timeout);
		}

		/// <summary>
		/// Wraps one fetch and reports success or failure through the return value. Exceptions are
		/// logged and queued as error telemetry instead of propagating. Both outcomes record the
		/// elapsed milliseconds.
		/// </summary>
		private static async Task<bool> LoadOneTypeSettingFromOneService(string configFile, string url, string tenantId, string jwtToken, int timeout)
		{
			DateTime started = DateTime.UtcNow;
			try
			{
				await LoadSettingInOneService(configFile, url, tenantId, jwtToken, timeout);
				long duration = (long)DateTime.UtcNow.Subtract(started).TotalMilliseconds;
				var telemetryItem = new Telemetry.TelemetryItem
				{
					EventName = "LoadMLConfig",
					EventProperty = new Telemetry.EventProperty
					{
						TenantId = tenantId,
						Timestamp = DateTime.UtcNow,
						Host = System.Net.Dns.GetHostName(),
						Severity = "Info",
						Message = "on " + url,
						UniqueCode = "SC_PLG_0401",
					},

					Metrics = new List<Telemetry.Metric>
					{
						new Telemetry.Metric
						{
							Name = "ApiDurationMS",
							Value = duration.ToString(),
							Type = "integer",
						},
					},
				};

				Telemetry.TelemetryQueue.Instance().QueueItem(telemetryItem);
				return true;
			}
			catch (Exception ex)
			{
				string errMsg = "Unable to load plugin settings from - " + url + ": " + ex.ToString();
				Sitecore.Diagnostics.Log.Error(errMsg, "SettingLoader");
				long duration = (long)DateTime.UtcNow.Subtract(started).TotalMilliseconds;
				var telemetryItem = new Telemetry.TelemetryItem
				{
					EventName = "LoadMLConfig",
					EventProperty = new Telemetry.EventProperty
					{
						TenantId = tenantId,
						Timestamp = DateTime.UtcNow,
						Host = System.Net.Dns.GetHostName(),
						Severity = "Error",
						Message = errMsg,
						UniqueCode = "SC_PLG_0402",
					},

					Metrics = new List<Telemetry.Metric>
					{
						new Telemetry.Metric
						{
							Name = "ApiDurationMS",
							Value = duration.ToString(),
							Type = "integer",
						},
					},
				};

				Telemetry.TelemetryQueue.Instance().QueueItem(telemetryItem);
				return false;
			}
		}

		private static async Task LoadSettingInOneService(string configFile, string baseUrl, string tenantId, string jwtToken, int timeout)
		{
			if (string.IsNullOrEmpty(baseUrl) ||
				string.IsNullOrEmpty(jwtToken) ||
				string.IsNullOrEmpty(tenantId))
			{
				return;
			}

			// A trailing slash is trimmed first, so both "base/" and "base" become
			// "base/api/getSettings/Plugin".
			string url = baseUrl.TrimEnd('/') + "/api/getSettings/Plugin";

			var headers = new List<KeyValuePair<string, string>>();
			headers.Add(new KeyValuePair<string, string>("TenantId", tenantId));
			headers.Add(new KeyValuePair<string, string>("Authorization", "Bearer " + jwtToken));

			var client = new Reader();

			var allSettings = await client.ReadAsync<List<SettingData>>(url, headers, timeout);
			bool changed = false;
			StringBuilder changedSettings = new StringBuilder();
			foreach (var sData in allSettings)
			{
				// Names from the service have no prefix. For example, "Config.LoadIntervalMin" is
				// stored under the key that CheckSettingLoading reads as its reload interval.
				string fullName = MLConfigSetting.KeyPrefix + sData.Name;
				// Only values that differ from the current map are written and counted.
				// changedSettings collects the unprefixed names for the log message.
				if (MLConfigSetting._MLConfigSetting.GetSetting(fullName) != sData.Value)
				{
					MLConfigSetting._MLConfigSetting.AddOrUpdateSetting(fullName, sData.Value);
					changed = true;
					changedSettings.Append(sData.Name).Append(",");
				}
			}

			// The timestamp is refreshed on every successful fetch but is not counted as a change.
			MLConfigSetting._MLConfigSetting.AddOrUpdateSetting(MLConfigSetting.KeyPrefix + "Timestamp", DateTime.UtcNow);
			// The file is rewritten on every fetch, whether or not anything changed.
			WriteSetting(configFile);

			if (changed)
			{
				// Subscribers run synchronously on the loading thread before the telemetry is
				// queued. For a scheduled reload, this is the background task.
				OnConfigChange?.Invoke();
				string message = "Loaded config setting changes for " + changedSettings.ToString().TrimEnd(',');
				var telemetryItem = new Telemetry.TelemetryItem
				{
					EventName = "LoadMLConfig",
					EventProperty = new Telemetry.EventProperty
					{
						TenantId = tenantId,
						Timestamp = DateTime.UtcNow,
						Host = System.Net.Dns.GetHostName(),
						Severity = "Info",
						Message = message,
						UniqueCode = "SC_PLG_0403",
					},
				};

				Telemetry.TelemetryQueue.Instance().QueueItem(telemetryItem);
			}
		}

		/// <summary>
		/// Updates the file in place: each map entry sets or adds a setting element, and elements
		/// not in the map are kept. If the file cannot be loaded, a skeleton document is used
		/// instead, so the saved file then holds only the map's settings.
		/// </summary>
		public static void WriteSetting(string configFile)
		{
			XmlDocument doc = new XmlDocument();
			try
			{
				doc.Load(configFile);
			}
			catch (FileNotFoundException)
			{
				Sitecore.Diagnostics.Log.Warn("SettingLoader: Could not find config file " + configFile, "SettingLoader");
				doc.LoadXml("<configuration xmlns:patch=\"http://www.sitecore.net/xmlconfig/\"><sitecore><settings></settings></sitecore></configuration>");
			}
			catch (Exception)
			{
				Sitecore.Diagnostics.Log.Error("SettingLoader: Unable to load config file " + configFile, "SettingLoader");
				doc.LoadXml("<configuration xmlns:patch=\"http://www.sitecore.net/xmlconfig/\"><sitecore><settings></settings></sitecore></configuration>");
			}

			XmlNode settingsNode = doc.SelectSingleNode("/configuration/sitecore/settings");
			// Enumerating a Dictionary while another thread changes it throws. Locking the map
			// blocks AddOrUpdateSetting until all entries have been written.
			lock (MLConfigSetting._MLConfigSetting.SettingsMap)
			{
				foreach (var name in MLConfigSetting._MLConfigSetting.SettingsMap.Keys)
				{
					var value = MLConfigSetting._MLConfigSetting.SettingsMap[name];
					XmlNode settingNode = settingsNode.SelectSingleNode("setting[@name='" + name + "']");
					if (settingNode == null)
					{
						settingNode = Sitecore.Xml.XmlUtil.AddElement("setting", settingsNode);
					}

					Sitecore.Xml.XmlUtil.SetAttribute("name", name, settingNode);
					Sitecore.Xml.XmlUtil.SetAttribute("value", value, settingNode);
				}
			}

			doc.Save(configFile);
		}
	}

	internal class SettingData
	{
		public string Name { get; set; }

		public string Value { get; set; }

		public SettingData()
		{
			;
		}
	}
}
