/*
 * Batches telemetry items in memory and posts each batch to a logging service, with a fallback to
 * a failover URL. Only one instance exists. QueueItem enqueues an item and starts ProcessQueue on
 * the thread pool. ProcessQueue sends only when the backlog is over its size or the flush time has
 * passed, and then drains the whole queue into one POST. The settings live in static fields filled
 * by UpdateConfigSetting, which runs in the static constructor and again on each config change. It
 * builds the URLs, clamps the timeout, backlog and interval to fixed ranges, and replaces the
 * HttpClient only when the timeout changes. Items are dropped when no logging URL is set, and a
 * batch whose primary and failover posts both fail is logged and then lost.
 */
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

		/// <summary>
		/// This queue is shared by all threads. Because it is a ConcurrentQueue, QueueItem can
		/// enqueue while ProcessQueue drains without taking the lock.
		/// </summary>
		private ConcurrentQueue<TelemetryItem> LiveQ = new ConcurrentQueue<TelemetryItem>();

		/// <summary>
		/// The lock guards only the flush decision and the _nextFlushTime update. Two callers can
		/// both pass while the backlog is over the limit, and their dequeue loops then split the
		/// items, with no item sent twice.
		/// </summary>
		private static object _lockObj = new object();

		private static string _tenantId = "";

		private static string _loggingUrl = "";

		private static string _failoverLoggingUrl = "";

		private static string _jwtToken = "";

		private static string _failoverJwtToken = "";

		/// <summary>
		/// This starting value only matters for the first comparison in UpdateConfigSetting, since
		/// the first run always creates a client because _httpClient is null.
		/// </summary>
		private static int _requestTimeout = 2;

		/// <summary>
		/// UpdateConfigSetting replaces this value on its first run, and an out-of-range setting
		/// gives 10, not 20.
		/// </summary>
		private static int _backLogSize = 20;

		private static HttpClient _httpClient = null;

		private static int _flushIntervalInSec = 60;

		/// <summary>
		/// Set at load time, so the first ProcessQueue after any delay flushes whatever the queue
		/// size.
		/// </summary>
		private static DateTime _nextFlushTime = DateTime.UtcNow;

		public static TelemetryQueue Instance()
		{
			return _instance;
		}

		public static void UpdateConfigSetting()
		{
			Log.Info("TelemetryQueue: UpdateConfigSetting", "TelemetryQueue");
			_tenantId = MLConfigSetting._MLConfigSetting.GetSetting(MLConfigSetting.KeyTenantId);
			string loggingBaseUrl = MLConfigSetting._MLConfigSetting.GetSetting(MLConfigSetting.KeyLoggingBaseUrl);
			// Example: a base of X gives X/api/postlog. An empty base leaves the URL empty, which
			// makes QueueItem drop every item.
			_loggingUrl = string.IsNullOrEmpty(loggingBaseUrl) ? "" : loggingBaseUrl + "/api/postlog";
			string failoverLoggingBaseUrl = MLConfigSetting._MLConfigSetting.GetSetting(MLConfigSetting.KeyLoggingBaseUrlFailover);
			if (string.IsNullOrEmpty(failoverLoggingBaseUrl))
			{
				_failoverLoggingUrl = "";
			}
			else
			{
				_failoverLoggingUrl = failoverLoggingBaseUrl + "/api/postlog";
			}
			_jwtToken = MLConfigSetting._MLConfigSetting.GetSetting(MLConfigSetting.KeyLoggingToken);
			_failoverJwtToken = MLConfigSetting._MLConfigSetting.GetSetting(MLConfigSetting.KeyLoggingTokenFailover);
			// A failover URL that has no token of its own reuses the primary token.
			if (string.IsNullOrEmpty(_failoverJwtToken) && !string.IsNullOrEmpty(_failoverLoggingUrl))
			{
				_failoverJwtToken = _jwtToken;
			}
			int requestTimeout = MLConfigSetting._MLConfigSetting.GetIntSetting(MLConfigSetting.KeyLoggingServiceAPITimeoutSec);
			// Zero or a negative value falls back to the general service API timeout, and anything
			// outside 1 to 60 seconds after that becomes 5. Example: logging 0 and service 90 give
			// 5.
			if (requestTimeout <= 0)
			{
				requestTimeout = MLConfigSetting._MLConfigSetting.GetIntSetting(MLConfigSetting.KeyServiceAPITimeoutSec);
			}
			if (requestTimeout < 1 || requestTimeout > 60)
			{
				requestTimeout = 5;
			}
			// The old value is read before it is overwritten. A changed timeout needs a new client
			// because HttpClient.Timeout cannot be changed once the client has sent a request.
			bool resetHttpClient = requestTimeout != _requestTimeout;
			_requestTimeout = requestTimeout;
			if (_httpClient == null)
			{
				_httpClient = new HttpClient();
				_httpClient.Timeout = TimeSpan.FromSeconds(_requestTimeout);
			}
			else if (resetHttpClient)
			{
				_httpClient = new HttpClient
				{
					Timeout = TimeSpan.FromSeconds(_requestTimeout)
				};
			}
			int backLogSize = MLConfigSetting._MLConfigSetting.GetIntSetting(MLConfigSetting.KeyTelemetryQueueBacklogSize);
			// Example: 0 or 500 gives 10, while 50 is kept.
			if (backLogSize < 1 || backLogSize > 200)
			{
				_backLogSize = 10;
			}
			else
			{
				_backLogSize = backLogSize;
			}
			int flushIntervalInSec = MLConfigSetting._MLConfigSetting.GetIntSetting(MLConfigSetting.KeyTelemetryQueueFlushIntervalSec);
			// A value outside 1 to 300 seconds falls back to 60.
			if (flushIntervalInSec < 1 || flushIntervalInSec > 300)
			{
				_flushIntervalInSec = 60;
			}
			else
			{
				_flushIntervalInSec = flushIntervalInSec;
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
			// With no primary URL, items are dropped even if a failover URL is set.
			if (string.IsNullOrEmpty(_loggingUrl))
			{
				return;
			}
			LiveQ.Enqueue(ti);
			// Each enqueue starts a check that is not awaited, and most checks return at once
			// because no flush is due. Nothing else in this class calls ProcessQueue, so a small
			// backlog waits for the next QueueItem after the flush time.
			Task.Run(() => ProcessQueue());
		}

		public async Task ProcessQueue()
		{
			TelemetryItem item;
			lock (_lockObj)
			{
				DateTime utcNow = DateTime.UtcNow;
				// A flush happens when the count is over the backlog size or the interval has
				// passed. Example: with a backlog of 10, 11 queued items are sent now, while 3
				// items are held if the flush time is still ahead.
				if (LiveQ.Count <= _backLogSize && !(utcNow > _nextFlushTime))
				{
					return;
				}
				// The next flush time moves forward even when the queue turns out to be empty.
				_nextFlushTime = utcNow.AddSeconds(_flushIntervalInSec);
				if (LiveQ.IsEmpty)
				{
					return;
				}
			}
			List<TelemetryItem> items = new List<TelemetryItem>();
			// The loop drains everything present at that moment, which may be more than the
			// backlog size, into one batch.
			while (true)
			{
				if (!LiveQ.TryDequeue(out item))
				{
					break;
				}
				items.Add(item);
			}
			try
			{
				List<KeyValuePair<string, string>> headers = new List<KeyValuePair<string, string>>
				{
					new KeyValuePair<string, string>("TenantId", _tenantId),
					new KeyValuePair<string, string>("Authorization", "Bearer " + _jwtToken)
				};
				// An exception from the primary post leads to a retry of the same batch against
				// the failover URL.
				await new Poster().PostStreamAsync<bool>(_httpClient, _loggingUrl, items, headers);
			}
			catch (Exception ex)
			{
				Log.Warn("Unable to send event to logging service " + _loggingUrl + ": " + ex.ToString(), "TelemetryQueue");
				// The failover is skipped when it is unset or is the same as the primary URL.
				if (!string.IsNullOrEmpty(_failoverLoggingUrl) && _failoverLoggingUrl != _loggingUrl)
				{
					try
					{
						List<KeyValuePair<string, string>> failoverHeaders = new List<KeyValuePair<string, string>>
						{
							new KeyValuePair<string, string>("TenantId", _tenantId),
							new KeyValuePair<string, string>("Authorization", "Bearer " + _failoverJwtToken)
						};
						await new Poster().PostStreamAsync<bool>(_httpClient, _failoverLoggingUrl, items, failoverHeaders);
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
