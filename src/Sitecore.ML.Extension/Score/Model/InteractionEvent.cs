/*
 * Plain data classes describing a visitor interaction and its parts. ComponentVariation records
 * which option was selected for a component and rule on a page. InteractionEvent gathers
 * visit-level attributes such as geography, device, campaign, timing, value and bounce, along with
 * lists of ML pages, web pages, item names and custom fields. WebPage holds per-page view counts,
 * durations and values, and SimpleResponse carries a single message. The constructors only create
 * the collections and, for ComponentVariation, a fresh id, so a newly built instance has no null
 * lists.
 */
using System;
using System.Collections.Generic;

namespace Sitecore.ML.Extension.Score.Model
{
	public class ComponentVariation
	{
		public string Type { get; set; }

		public string Id { get; set; }

		public string TenantId { get; set; }

		public string PageId { get; set; }

		public string ComponentId { get; set; }

		public string RuleId { get; set; }

		public string DataSource { get; set; }

		public string Selected { get; set; }

		public IEnumerable<string> Variations { get; set; }

		public DateTime Timestamp { get; set; }

		public ComponentVariation()
		{
			Variations = new List<string>();
			// Each instance gets a new random GUID string as its Id, so two variations built from
			// the same data still differ. Assign Id afterwards to keep a known value.
			Id = Guid.NewGuid().ToString();
		}
	}
	public class SimpleResponse
	{
		public string Message { get; set; }
	}
	public class InteractionEvent
	{
		/// <summary>
		/// Unlike ComponentVariation, InteractionEvent leaves Id null until a caller sets it.
		/// </summary>
		public string Id { get; set; }

		public string TenantId { get; set; }

		public string SiteName { get; set; }

		public string ContactId { get; set; }

		public string Country { get; set; }

		public string Region { get; set; }

		public string Language { get; set; }

		public string OS { get; set; }

		public string Browser { get; set; }

		public string CampaignId { get; set; }

		public string ChannelId { get; set; }

		public string Referrer { get; set; }

		public string Device { get; set; }

		/// <summary>
		/// Started and Ended are value types, so they stay DateTime.MinValue if never assigned.
		/// </summary>
		public DateTime Started { get; set; }

		public DateTime Ended { get; set; }

		public int TEV { get; set; }

		public string UserAgent { get; set; }

		public string StartPageId { get; set; }

		public string EndPageId { get; set; }

		public bool Bounced { get; set; }

		public List<MLPage> MLPages { get; set; }

		public List<WebPage> WebPages { get; set; }

		public List<ItemName> ItemNames { get; set; }

		public List<CustomField> CustomFields { get; set; }

		public string DeviceProfileId { get; set; }

		public string ContactIdentifierId { get; set; }

		public string KnownContact { get; set; }

		public string ContactFacetClassificationLevel { get; set; }

		public InteractionEvent()
		{
			MLPages = new List<MLPage>();
			WebPages = new List<WebPage>();
			ItemNames = new List<ItemName>();
			CustomFields = new List<CustomField>();
		}
	}
	public class WebPage
	{
		public string Pid { get; set; }

		public int ViewCount { get; set; }

		public float TDuration { get; set; }

		public float TrEV { get; set; }

		public float TDirectEV { get; set; }
	}
}
