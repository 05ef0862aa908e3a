/*
 * Defines a serializable xConnect facet that holds a list of entries, each with a test id, a cell
 * number and an optional timestamp. The three string constants are keys for storing such facets.
 */
namespace Sitecore.ML.Extension.Collection.Model
{
	using System.Collections.Generic;

	[System.Serializable]
	public class MLInformation : Sitecore.XConnect.Facet
	{
		public const string DefaultFacetKey = "MLInformation";

		public const string ContactMergeInfoFacetKey = "MergeInfo";

		public const string ContactClassificationFacetKey = "Classification";

		public MLInformation() => Entries = new List<MLInformationEntry>();

		public List<MLInformationEntry> Entries { get; set; }
	}

	[System.Serializable]
	public class MLInformationEntry
	{
		public MLInformationEntry()
		{
			;
		}

		public string MLTestId { get; set; }

		public string MLCellNumber { get; set; }

		public System.DateTime? Timestamp { get; set; }
	}
}
