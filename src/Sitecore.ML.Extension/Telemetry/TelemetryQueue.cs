using Newtonsoft.Json;
using Sitecore.Diagnostics;
using Sitecore.ML.Extension.ConfigMgmt;
using Sitecore.ML.Extension.RestApi;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;

namespace Sitecore.ML.Extension.Telemetry
{
	public class TelemetryQueue
	{
		private static TelemetryQueue _instance = new TelemetryQueue();

		private ConcurrentQueue<TelemetryItem> LiveQ = new ConcurrentQueue<TelemetryItem>();

		private static object _lockObj = new object();

		private static string _tenantId = "";

		private static string _loggingUrl = "";

		private static string _failoverLoggingUrl = "";

		private static string _jwtToken = "";

		private static string _failoverJwtToken = "";

		private static int _requestTimeout = 2;

		private static int _backLogSize = 20;

		private static HttpClient _httpClient = null;

		private static int _flushIntervalInSec = 60;

		private static DateTime _nextFlushTime = DateTime.UtcNow;

		public static TelemetryQueue Instance()
		{
			return _instance;
		}

		public static void UpdateConfigSetting()
		{
			Log.Info("TelemetryQueue: UpdateConfigSetting", "TelemetryQueue");
			_tenantId = MLConfigSetting._MLConfigSetting.GetSetting("MLConfigSetting.TenantId");
			string loggingBaseUrl = MLConfigSetting._MLConfigSetting.GetSetting("MLConfigSetting.Logging.BaseUrl");
			_loggingUrl = string.IsNullOrEmpty(loggingBaseUrl) ? "" : loggingBaseUrl + "/api/postlog";
			string setting = MLConfigSetting._MLConfigSetting.GetSetting("MLConfigSetting.Logging.BaseUrl.Failover");
			if (string.IsNullOrEmpty(setting))
			{
				_failoverLoggingUrl = "";
			}
			else
			{
				_failoverLoggingUrl = setting + "/api/postlog";
			}
			_jwtToken = MLConfigSetting._MLConfigSetting.GetSetting("MLConfigSetting.Logging.Token");
			_failoverJwtToken = MLConfigSetting._MLConfigSetting.GetSetting("MLConfigSetting.Logging.Token.Failover");
			if (string.IsNullOrEmpty(_failoverJwtToken) && !string.IsNullOrEmpty(_failoverLoggingUrl))
			{
				_failoverJwtToken = _jwtToken;
			}
			int intSetting = MLConfigSetting._MLConfigSetting.GetIntSetting("MLConfigSetting.Logging.API.TimeoutSec");
			if (intSetting <= 0)
			{
				intSetting = MLConfigSetting._MLConfigSetting.GetIntSetting("MLConfigSetting.Service.API.TimeoutSec");
			}
			if (intSetting < 1 || intSetting > 60)
			{
				intSetting = 5;
			}
			bool flag = intSetting != _requestTimeout;
			_requestTimeout = intSetting;
			if (_httpClient == null)
			{
				_httpClient = new HttpClient();
				_httpClient.Timeout = TimeSpan.FromSeconds(_requestTimeout);
			}
			else if (flag)
			{
				_httpClient = new HttpClient
				{
					Timeout = TimeSpan.FromSeconds(_requestTimeout)
				};
			}
			int intSetting2 = MLConfigSetting._MLConfigSetting.GetIntSetting("MLConfigSetting.Logging.Queue.BacklogSize");
			if (intSetting2 < 1 || intSetting2 > 200)
			{
				_backLogSize = 10;
			}
			else
			{
				_backLogSize = intSetting2;
			}
			int intSetting3 = MLConfigSetting._MLConfigSetting.GetIntSetting("MLConfigSetting.Logging.Queue.FlushIntervalSec");
			if (intSetting3 < 1 || intSetting3 > 300)
			{
				_flushIntervalInSec = 60;
			}
			else
			{
				_flushIntervalInSec = intSetting3;
			}
		}

		static TelemetryQueue()
		{
			UpdateConfigSetting();
			SettingLoader.SubscribeConfigChange(UpdateConfigSetting);
		}

		private TelemetryQueue()
		{
		}

		public void QueueItem(TelemetryItem ti)
		{
			if (string.IsNullOrEmpty(_loggingUrl))
			{
				return;
			}
			LiveQ.Enqueue(ti);
			Task.Run(() => ProcessQueue());
		}

		public async Task ProcessQueue()
		{
			ConcurrentQueue<TelemetryItem> obj;
			TelemetryItem result;
			lock (_lockObj)
			{
				DateTime utcNow = DateTime.UtcNow;
				if (LiveQ.Count <= _backLogSize && !(utcNow > _nextFlushTime))
				{
					return;
				}
				_nextFlushTime = utcNow.AddSeconds(_flushIntervalInSec);
				if (LiveQ.IsEmpty)
				{
					return;
				}
				obj = LiveQ;
			}
			List<TelemetryItem> items = new List<TelemetryItem>();
			while (true)
			{
				if (!obj.TryDequeue(out result))
				{
					break;
				}
				items.Add(result);
			}
			obj = null;
			try
			{
				List<KeyValuePair<string, string>> request = new List<KeyValuePair<string, string>>
				{
					new KeyValuePair<string, string>("TenantId", _tenantId),
					new KeyValuePair<string, string>("Authorization", "Bearer " + _jwtToken)
				};
				await new Poster().PostStreamAsync<bool>(_httpClient, _loggingUrl, items, request);
			}
			catch (Exception ex)
			{
				Log.Warn("Unable to send event to logging service " + _loggingUrl + ": " + ex.ToString(), "TelemetryQueue");
				if (!string.IsNullOrEmpty(_failoverLoggingUrl) && _failoverLoggingUrl != _loggingUrl)
				{
					try
					{
						List<KeyValuePair<string, string>> request2 = new List<KeyValuePair<string, string>>
						{
							new KeyValuePair<string, string>("TenantId", _tenantId),
							new KeyValuePair<string, string>("Authorization", "Bearer " + _failoverJwtToken)
						};
						await new Poster().PostStreamAsync<bool>(_httpClient, _failoverLoggingUrl, items, request2);
					}
					catch (Exception ex2)
					{
						Log.Warn("Unable to send event to logging service " + _failoverLoggingUrl + ": " + ex2.ToString(), "TelemetryQueue");
					}
				}
			}
		}
	}
}
