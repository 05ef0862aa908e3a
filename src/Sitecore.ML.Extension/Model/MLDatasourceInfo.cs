/*
 * Groups a datasource item with two ID lists, the original variations and the ML variations, and a
 * map from ID to Item. Both constructors start with all three collections empty, and the second
 * also sets DatasourceItem.
 */
using Sitecore.Data;
using Sitecore.Data.Items;
using System.Collections.Generic;

namespace Sitecore.ML.Extension
{
	public class MLDatasourceInfo
	{
		public Item DatasourceItem { get; set; }

		public List<ID> OriginalVariations { get; set; }

		public List<ID> MLVariations { get; set; }

		public Dictionary<ID, Item> MLItemMap { get; set; }

		public MLDatasourceInfo()
		{
			OriginalVariations = new List<ID>();
			MLVariations = new List<ID>();
			MLItemMap = new Dictionary<ID, Item>();
		}

		public MLDatasourceInfo(Item datasourceItem)
			: this()
		{
			DatasourceItem = datasourceItem;
		}
	}
}
