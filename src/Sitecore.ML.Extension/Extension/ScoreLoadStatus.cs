/*
 * Serializable status of one score load. A new instance has not succeeded and has zero retries.
 */
using System;

namespace Sitecore.ML.Extension
{
	[Serializable]
	public class ScoreLoadStatus
	{
		public DateTime RecentSuccess { get; set; }

		public DateTime NextReload { get; set; }

		public bool Succeeded { get; set; }

		public int RetryCount { get; set; }

		public bool ApiCalled { get; set; }

		public long ApiDurationMS { get; set; }

		public ScoreLoadStatus()
		{
			RecentSuccess = DateTime.UtcNow;
			RetryCount = 0;
			Succeeded = false;
			// Copying the property gives both fields the same instant instead of two separate
			// UtcNow reads.
			NextReload = RecentSuccess;
			ApiCalled = false;
			ApiDurationMS = 0L;
		}
	}
}
