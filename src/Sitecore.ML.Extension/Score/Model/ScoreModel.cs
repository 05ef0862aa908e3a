/*
 * Data classes for a scoring exchange, with no logic of their own beyond one conversion.
 * ScoreRequest gathers a visitor's tenant, contact, page, component, test cell, browser, geo,
 * operating system and referrer details. ScoreResponse returns a model ID, version and expiry with
 * a list of PageData, each naming a datasource, rule and items and nesting ComponentData of the
 * same shape. MLPage and EvtComponent hold per-page view counts and float totals, plus
 * per-component click counts and variations. Constructors start every list empty so a fresh object
 * can be filled with Add, though setters can still replace a list with null.
 */
using Sitecore.Analytics.Model;
using System;
using System.Collections.Generic;

namespace Sitecore.ML.Extension.Score.Model
{
	public class ScoreRequest
	{
		public string TenantId { get; set; }

		public bool AiLite { get; set; }

		public string ContactId { get; set; }

		public string DeviceProfileId { get; set; }

		public string PageId { get; set; }

		public string CompId { get; set; }

		public string TestId { get; set; }

		public string CellNumber { get; set; }

		public BrowserInformation BrowserInfo { get; set; }

		public WhoIsInformation GeoData { get; set; }

		public string IP { get; set; }

		public string Language { get; set; }

		public OperatingSystemData OS { get; set; }

		public string DeviceId { get; set; }

		public string Sitename { get; set; }

		public string Referrer { get; set; }

		public string ReferringSite { get; set; }

		public string UserAgent { get; set; }

		public bool LatestVisitsAttached { get; set; }

		public string ChannelId { get; set; }

		public string CampaignId { get; set; }

		public bool ForTestData { get; set; }
	}
	public class BrowserInformation
	{
		public string BrowserMajorName { get; set; }

		public string BrowserMinorName { get; set; }

		public string BrowserVersion { get; set; }

		/// <summary>
		/// Copies the three name and version strings into a new object; a null browserData throws
		/// NullReferenceException, because its properties are read directly.
		/// </summary>
		public static explicit operator BrowserInformation(BrowserData browserData)
		{
			return new BrowserInformation
			{
				BrowserMajorName = browserData.BrowserMajorName,
				BrowserMinorName = browserData.BrowserMinorName,
				BrowserVersion = browserData.BrowserVersion
			};
		}
	}
	public class ScoreResponse
	{
		public string ModelId { get; set; }

		public string ModelVersion { get; set; }

		public DateTime Expired { get; set; }

		public List<PageData> ComponentData { get; set; }

		public ScoreResponse()
		{
			ComponentData = new List<PageData>();
		}
	}
	public class PageData
	{
		public string PageId { get; set; }

		public string Ctw { get; set; }

		public string ComponentId { get; set; }

		public string RuleId { get; set; }

		public string Datasource { get; set; }

		public List<string> Items { get; set; }

		public List<ComponentData> Components { get; set; }

		public PageData()
		{
			Items = new List<string>();
			Components = new List<ComponentData>();
		}
	}
	public class ComponentData
	{
		public string ComponentId { get; set; }

		public string Datasource { get; set; }

		public string RuleId { get; set; }

		public List<string> Items { get; set; }

		public ComponentData()
		{
			Items = new List<string>();
		}
	}
	public class MLPage
	{
		public string Pid { get; set; }

		public int ViewCount { get; set; }

		public float TDuration { get; set; }

		public float TrEV { get; set; }

		public float TDirectEV { get; set; }

		public List<EvtComponent> Components { get; set; }

		public bool Exited { get; set; }

		public MLPage()
		{
			Components = new List<EvtComponent>();
		}
	}
	public class EvtComponent
	{
		public string Cid { get; set; }

		public string Rid { get; set; }

		public string Iid { get; set; }

		public string Type { get; set; }

		public string Datasource { get; set; }

		public string Ctw { get; set; }

		public string Model { get; set; }

		public string Version { get; set; }

		public string TestId { get; set; }

		public string CellNumber { get; set; }

		public int ClickCount { get; set; }

		/// <summary>
		/// Unlike the other collections, Variations gets no constructor default and stays null
		/// until it is set.
		/// </summary>
		public IEnumerable<string> Variations { get; set; }
	}
	public class ItemName
	{
		public string Id { get; set; }

		public string Name { get; set; }
	}
	public class CustomField
	{
		public string Name { get; set; }

		public object Value { get; set; }
	}
}
