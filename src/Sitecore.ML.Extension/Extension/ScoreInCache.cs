/*
 * Serializable record of one item's score lookup. It holds the item's id, path, language and
 * version, the model id and version, and whether a service call was made and how long it took.
 * Every constructor chains down to the parameterless one, so EventDisposed and ApiCalled start
 * false and ApiDurationMS starts at 0 until a caller sets them.
 */
using System;

namespace Sitecore.ML.Extension
{
	[Serializable]
	public class ItemScore
	{
		public string ItemId { get; set; }

		public string ModelId { get; set; }

		public string ModelVersion { get; set; }

		public string ItemPath { get; set; }

		public string Language { get; set; }

		public int Version { get; set; }

		public bool ApiCalled { get; set; }

		public long ApiDurationMS { get; set; }

		public bool EventDisposed { get; set; }

		public ItemScore()
		{
			EventDisposed = false;
			ApiCalled = false;
			ApiDurationMS = 0L;
		}

		/// <summary>
		/// This overload leaves ModelId and ModelVersion null.
		/// </summary>
		public ItemScore(string itemId, string itemPath, string language, int version)
			: this()
		{
			ItemId = itemId;
			ItemPath = itemPath;
			Language = language;
			Version = version;
		}

		public ItemScore(string itemId, string modelId, string modelVersion)
			: this()
		{
			ItemId = itemId;
			ModelId = modelId;
			ModelVersion = modelVersion;
		}

		/// <summary>
		/// This overload chains through the three-string overload to the default one. If
		/// apiDurationMS is left out, the duration stays 0.
		/// </summary>
		public ItemScore(string itemId, string modelId, string modelVersion, string itemPath, string language, int version, bool apiCalled, long apiDurationMS = 0L)
			: this(itemId, modelId, modelVersion)
		{
			ItemPath = itemPath;
			ApiCalled = apiCalled;
			ApiDurationMS = apiDurationMS;
			Language = language;
			Version = version;
		}
	}
}
