/*
 * Holds plugin settings as a process-wide string map behind one shared instance, with typed
 * getters that fall back to false, 0 or DateTime.MinValue. BootStrapSetting seeds the map once,
 * from the ML include XML file if it exists and otherwise from Sitecore settings and environment
 * variables, then synchronously loads from the remote service. CheckSettingLoading is the periodic
 * path: once Expired has passed it moves the expiry forward and hands off to SettingLoader, which
 * runs in the background unless the load is on demand. Reads and writes of the map lock the map
 * itself, and _LockObj guards loading and expiry.
 */
namespace Sitecore.ML.Extension.ConfigMgmt
{
	using Sitecore.ML.Extension.Telemetry;
	using System;
	using System.Collections.Generic;
	using System.Globalization;
	using System.IO;
	using System.Xml;

	public delegate void UpdateConfig();

	public class MLConfigSetting
	{
		public const string KeyPrefix = "MLConfigSetting.";

		public const string KeyTenantId = KeyPrefix + "TenantId";

		public const string KeyAILiteVersion = KeyPrefix + "AILite";

		public const string KeyTopPageIdList = KeyPrefix + "TopWebPages";

		public const string KeyServiceBaseUrl = KeyPrefix + "Service.BaseUrl";

		public const string KeyServiceBaseUrlFailover = KeyPrefix + "Service.BaseUrl.Failover";

		public const string KeyLoggingBaseUrl = KeyPrefix + "Logging.BaseUrl";

		public const string KeyLoggingBaseUrlFailover = KeyPrefix + "Logging.BaseUrl.Failover";

		public const string KeyConfigBaseUrl = KeyPrefix + "Config.BaseUrl";

		public const string KeyConfigBaseUrlFailover = KeyPrefix + "Config.BaseUrl.Failover";

		public const string KeyConfigLoadIntervalInMinutes = KeyPrefix + "Config.LoadIntervalMin";

		public const string KeyComponentSettingLoadIntervalInMinutes = KeyPrefix + "ComponentSetting.LoadIntervalMin";

		public const string KeyServiceToken = KeyPrefix + "Service.Token";

		public const string KeyServiceTokenFailover = KeyPrefix + "Service.Token.Failover";

		public const string KeyLoggingToken = KeyPrefix + "Logging.Token";

		public const string KeyLoggingTokenFailover = KeyPrefix + "Logging.Token.Failover";

		public const string KeyConfigToken = KeyPrefix + "Config.Token";

		public const string KeyConfigTokenFailover = KeyPrefix + "Config.Token.Failover";

		public const string KeyLoggingServiceAPITimeoutSec = KeyPrefix + "Logging.API.TimeoutSec";

		public const string KeyTelemetryQueueBacklogSize = KeyPrefix + "Logging.Queue.BacklogSize";

		public const string KeyTelemetryQueueFlushIntervalSec = KeyPrefix + "Logging.Queue.FlushIntervalSec";

		public const string KeyServiceAPITimeoutSec = KeyPrefix + "Service.API.TimeoutSec";

		public const string KeyServiceAPIRetryMaxCount = KeyPrefix + "Service.API.RetryMaxCount";

		public const string KeyServiceAPIRetryWaitIntervalSec = KeyPrefix + "Service.API.RetryWaitIntervalSec";

		public const string KeyServiceAPIFailedReloadIntervalMin = KeyPrefix + "Service.API.FailedReloadIntervalMin";

		public const string KeyServiceAPISuccessReloadIntervalMin = KeyPrefix + "Service.API.SuccessReloadIntervalMin";

		public const string KeyServiceAPILoadSettingTimeoutSec = KeyPrefix + "Service.API.LoadSettingTimeoutSec";

		public const string KeyNumberInteractionToAlert = KeyPrefix + "KeyNumberInteractionToAlert";

		public const string KeyBotPattern = KeyPrefix + "BotPattern";

		public const string KeyEnabledRuleML = KeyPrefix + "EnabledRuleML";

		public const string KeyForTestData = KeyPrefix + "ForTestData";

		public const string KeyOpenRuleEditor = KeyPrefix + "OpenRuleEditor";

		public const string KeyAwsRegionEndPoint = KeyPrefix + "AWS.Region.Endpoint";

		public const string KeyAwsStreamName = KeyPrefix + "AWS.Stream.Name";

		public const string KeyAzureEventHubName = KeyPrefix + "Azure.EventHub.Name";

		public const string KeyAzureEventHubConnStr = KeyPrefix + "Azure.EventHub.ConnectionString";

		/// <summary>
		/// Has millisecond precision and is shared by the DateTime overload of AddOrUpdateSetting
		/// and by GetDateSetting, so a stored date reads back to the same millisecond.
		/// </summary>
		private static string DateTimeFormat = "yyyy-MM-dd HH:mm:ss.fff";

		/// <summary>
		/// The single instance used by every static method here and by SettingLoader. The private
		/// constructor keeps other code from creating a separate map.
		/// </summary>
		public static MLConfigSetting _MLConfigSetting = new MLConfigSetting();

		/// <summary>
		/// Relative to the application root. BootStrapSetting, CheckSettingLoading and
		/// CopySettingFromMLServiceSettingsConfig each prepend HttpRuntime.AppDomainAppPath to it.
		/// </summary>
		private const string IncludeConfigXMLFilepath = "App_Config\\Include\\ML\\MLServiceSettings.xml";

		private static object _LockObj = new object();

		private MLConfigSetting()
		{
			Loaded = false;
			SettingsMap = new Dictionary<string, string>();
		}

		public bool Loaded { get; set; }

		/// <summary>
		/// UTC time after which CheckSettingLoading triggers a non-forced reload.
		/// </summary>
		public DateTime Expired { get; set; }

		public Dictionary<string, string> SettingsMap { get; set; }

		/// <summary>
		/// Tries Add first. If the key is already present, Add throws ArgumentException, which is
		/// caught and turned into an overwrite, so a duplicate name keeps the last value written.
		/// </summary>
		public void AddOrUpdateSetting(string name, string value)
		{
			// GetSetting and SettingLoader.WriteSetting lock this same map object, so writes never
			// overlap a read or an enumeration.
			lock (SettingsMap)
			{
				try
				{
					SettingsMap.Add(name, value);
				}
				catch (ArgumentException)
				{
					SettingsMap[name] = value;
				}
			}
		}

		public void AddOrUpdateSetting(string name, int value)
		{
			AddOrUpdateSetting(name, value.ToString());
		}

		public void AddOrUpdateSetting(string name, bool value)
		{
			AddOrUpdateSetting(name, value.ToString());
		}

		/// <summary>
		/// Stored as text in DateTimeFormat. A value such as 2.5 seconds past a minute keeps its
		/// ".500" part.
		/// </summary>
		public void AddOrUpdateSetting(string name, DateTime value)
		{
			AddOrUpdateSetting(name, value.ToString(DateTimeFormat));
		}

		public string GetSetting(string name)
		{
			lock (SettingsMap)
			{
				SettingsMap.TryGetValue(name, out string val);

				return val;
			}
		}

		/// <summary>
		/// Only a case-insensitive "true" gives true. A missing value, "1", "yes" or any other text
		/// gives false.
		/// </summary>
		public bool GetBoolSetting(string name)
		{
			string val = GetSetting(name);
			if (string.IsNullOrEmpty(val))
			{
				return false;
			}

			return val.ToLowerInvariant().Equals("true");
		}

		/// <summary>
		/// A missing, empty or unparsable value gives 0. For example, "abc", or "99999999999",
		/// which overflows int.Parse, both return 0. Callers treat 0 as "not set".
		/// </summary>
		public int GetIntSetting(string name)
		{
			string val = GetSetting(name);
			if (string.IsNullOrEmpty(val))
			{
				return 0;
			}

			try
			{
				return int.Parse(val);
			}
			catch (Exception)
			{
				return 0;
			}
		}

		/// <summary>
		/// Parses only the exact DateTimeFormat layout with the invariant culture. Any other
		/// layout, or a missing value, gives DateTime.MinValue.
		/// </summary>
		public DateTime GetDateSetting(string name)
		{
			string val = GetSetting(name);
			if (string.IsNullOrEmpty(val))
			{
				return DateTime.MinValue;
			}

			try
			{
				return DateTime.ParseExact(val, DateTimeFormat, CultureInfo.InvariantCulture);
			}
			catch (Exception)
			{
				return DateTime.MinValue;
			}
		}

		/// <summary>
		/// Double-checked locking: the unlocked test skips the lock once loading is done, and the
		/// test inside the lock stops a second thread that was waiting from seeding the map again.
		/// </summary>
		internal static void BootStrapSetting()
		{
			if (_MLConfigSetting.Loaded)
			{
				return;
			}

			lock (_LockObj)
			{
				if (_MLConfigSetting.Loaded)
				{
					return;
				}

				// When the ML include file exists, it is the only seed source. Otherwise the
				// tenant id, config URL and token come from Sitecore settings or environment
				// variables.
				string settingFilepath = System.Web.HttpRuntime.AppDomainAppPath + IncludeConfigXMLFilepath;
				if (!File.Exists(settingFilepath))
				{
					CopySettingFromExtensionConfig();
				}
				else
				{
					CopySettingFromMLServiceSettingsConfig(settingFilepath);
				}

				// This provisional expiry does not last. The on-demand call below always sets
				// Expired again from the configured interval.
				_MLConfigSetting.Expired = DateTime.UtcNow.AddMinutes(5);
				// Loaded is set before the remote load runs. Later callers therefore return at
				// once, even while the load below is still in progress or if it fails.
				_MLConfigSetting.Loaded = true;
				var tenantId = _MLConfigSetting.GetSetting(KeyTenantId);
				var message = "Loaded config settings at startup";
				var telemetryItem = new TelemetryItem
				{
					EventName = "LoadMLConfig",
					EventProperty = new EventProperty
					{
						TenantId = tenantId,
						Timestamp = DateTime.UtcNow,
						Host = System.Net.Dns.GetHostName(),
						Severity = "Info",
						Message = message,
						UniqueCode = "SC_PLG_0501",
					},
				};

				TelemetryQueue.Instance().QueueItem(telemetryItem);
			}

			// Runs outside the lock and on demand, so the caller blocks until the remote fetch and
			// the file write finish.
			CheckSettingLoading(true);
		}

		/// <summary>
		/// Without onDemand, the call does nothing until Expired has passed. With onDemand, a load
		/// always starts.
		/// </summary>
		internal static void CheckSettingLoading(bool onDemand = false)
		{
			DateTime nowTime = DateTime.UtcNow;
			if (!onDemand && nowTime <= _MLConfigSetting.Expired)
			{
				return;
			}

			int loadIntervalInMinutes = _MLConfigSetting.GetIntSetting(KeyConfigLoadIntervalInMinutes);
			// Enforces a minimum of 5 minutes. A configured 2, or a missing value that reads as 0,
			// both become 5. A configured 30 stays 30.
			if (loadIntervalInMinutes < 5)
			{
				loadIntervalInMinutes = 5;
			}

			lock (_LockObj)
			{
				// Checked again under the lock, so among threads that saw an expired time, only
				// the first moves Expired forward and starts a load. The others return.
				if (!onDemand && nowTime <= _MLConfigSetting.Expired)
				{
					return;
				}

				// The expiry moves forward before the load runs, so a load that fails is not
				// retried until the full interval has passed.
				_MLConfigSetting.Expired = DateTime.UtcNow.AddMinutes(loadIntervalInMinutes);
			}

			// The lock is released before loading. The load runs synchronously only when onDemand
			// is set; otherwise SettingLoader starts it on a background task.
			Sitecore.Diagnostics.Log.Info(string.Format("MLConfigSetting: Load Setting onDemand = {0}", onDemand), "MLConfigSetting");
			SettingLoader.LoadSetting(System.Web.HttpRuntime.AppDomainAppPath + IncludeConfigXMLFilepath, onDemand);
		}

		/// <summary>
		/// Each of the three values is looked up in order: the extension's own Sitecore setting,
		/// then the alternate Sitecore setting, then the environment variable with the alternate
		/// name. Whatever is left, even empty or null, is stored.
		/// </summary>
		private static void CopySettingFromExtensionConfig()
		{
			Sitecore.Diagnostics.Log.Info("MLConfigSetting: CopySettingFromExtensionConfig", "MLConfigSetting");

			string val = Sitecore.Configuration.Settings.GetSetting(Constants.TenantIdKey);
			if (string.IsNullOrEmpty(val))
			{
				val = Sitecore.Configuration.Settings.GetSetting(Constants.SitecoreAITenantID);
			}

			if (string.IsNullOrEmpty(val))
			{
				val = System.Environment.GetEnvironmentVariable(Constants.SitecoreAITenantID);
			}

			_MLConfigSetting.AddOrUpdateSetting(MLConfigSetting.KeyTenantId, val);

			string baseUrl = Sitecore.Configuration.Settings.GetSetting(Constants.MLConfigBaseUrlKey);
			if (string.IsNullOrEmpty(baseUrl))
			{
				baseUrl = Sitecore.Configuration.Settings.GetSetting(Constants.SitecoreAIConfigServiceURL);
			}

			if (string.IsNullOrEmpty(baseUrl))
			{
				baseUrl = System.Environment.GetEnvironmentVariable(Constants.SitecoreAIConfigServiceURL);
			}

			_MLConfigSetting.AddOrUpdateSetting(MLConfigSetting.KeyConfigBaseUrl, baseUrl);

			string token = Sitecore.Configuration.Settings.GetSetting(Constants.MLConfigTokenKey);
			if (string.IsNullOrEmpty(token))
			{
				token = Sitecore.Configuration.Settings.GetSetting(Constants.SitecoreAIConfigServiceJWT);
			}

			if (string.IsNullOrEmpty(token))
			{
				token = System.Environment.GetEnvironmentVariable(Constants.SitecoreAIConfigServiceJWT);
			}

			_MLConfigSetting.AddOrUpdateSetting(MLConfigSetting.KeyConfigToken, token);
		}

		/// <summary>
		/// An empty filepath falls back to the default include file. Each setting element's name
		/// and value attributes are upserted, so a repeated name keeps its last value. A missing or
		/// unloadable file logs and leaves the map unchanged.
		/// </summary>
		public static void CopySettingFromMLServiceSettingsConfig(string filepath = "")
		{
			Sitecore.Diagnostics.Log.Info("MLConfigSetting: CopySettingFromMLServiceSettingsConfig", "MLConfigSetting");
			string cfgFile = filepath;
			if (string.IsNullOrEmpty(filepath))
			{
				cfgFile = System.Web.HttpRuntime.AppDomainAppPath + IncludeConfigXMLFilepath;
			}

			XmlDocument doc = new XmlDocument();
			XmlNodeList nodeList;

			try
			{
				doc.Load(cfgFile);
			}
			catch (FileNotFoundException)
			{
				Sitecore.Diagnostics.Log.Warn("MLConfigSetting: Config file " + cfgFile + " does not exist", "MLConfigSetting");
				return;
			}
			catch (Exception ex)
			{
				Sitecore.Diagnostics.Log.Error("MLConfigSetting: Unable to load config file " + cfgFile + " does not exist: " + ex.ToString(), "Startup");
				return;
			}

			nodeList = doc.SelectNodes("/configuration/sitecore/settings/setting");
			for (int i = 0; i < nodeList.Count; i++)
			{
				var node = nodeList[i];
				var name = node.Attributes.GetNamedItem("name").Value;
				var value = node.Attributes.GetNamedItem("value").Value;
				_MLConfigSetting.AddOrUpdateSetting(name, value);
			}
		}
	}
}
