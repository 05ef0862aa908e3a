/*
 * Plain data classes for configuration: a component identified by page, component and rule ids,
 * readiness and mapping records built on it, and A/B test definitions linked to components by test
 * id.
 */
namespace Sitecore.ML.Extension.ConfigMgmt
{
	using System.Collections.Generic;

	public class Component
	{
		public string PageId { get; set; }

		public string ComponentId { get; set; }

		public string RuleId { get; set; }

		public string Datasource { get; set; }

		public Component() { }

		public Component(string pageId, string componentId, string ruleId, string datasource)
			: this(pageId, componentId, ruleId)
		{
			Datasource = datasource;
		}

		public Component(string pageId, string componentId, string ruleId)
			: this(pageId, componentId)
		{
			RuleId = ruleId;
		}

		/// <summary>
		/// The longer constructors chain down to this one, so RuleId starts as the component-level
		/// default and is replaced only by the overloads that take a rule id.
		/// </summary>
		public Component(string pageId, string componentId)
		{
			PageId = pageId;
			ComponentId = componentId;
			RuleId = Constants.ComponentLevelDefaultRuleId;
		}

		/// <summary>
		/// Joins the ids with underscores and lowercases the result, so ids that differ only in
		/// case produce the same key. For example, page "P1", component "C2" and rule "R" give
		/// "p1_c2_r". A null part adds nothing, leaving two underscores side by side.
		/// </summary>
		public string Key()
		{
			return (PageId + "_" + ComponentId + "_" + RuleId).ToLowerInvariant();
		}
	}

	internal class MLScoreReadyData : Component
	{
		public int ReadyPercentage { get; set; }

		public MLScoreReadyData()
		{
			;
		}
	}

	internal class MLComponentMappingData
	{
		public Component Component { get; set; }

		public Component MapTo { get; set; }

		public MLComponentMappingData()
		{
			;
		}
	}

	public class ABTest
	{
		public int TestId { get; set; }

		public bool Production { get; set; }

		public int CellCount { get; set; }

		public int MLPercentage { get; set; }

		public string CellDistribution { get; set; }

		public System.DateTime UtcStart { get; set; }

		public System.DateTime? UtcEnd { get; set; }

		public Dictionary<int, int> CoinFaceToCell { get; set; }

		public int TotalCoinFaces { get; set; }

		public HashSet<int> RevokedCells { get; set; }

		/// <summary>
		/// Starts with an empty face-to-cell dictionary, an empty revoked set and zero faces, so
		/// callers can add to the collections without creating them first.
		/// </summary>
		public ABTest()
		{
			CoinFaceToCell = new Dictionary<int, int>();
			TotalCoinFaces = 0;
			RevokedCells = new HashSet<int>();
		}
	}

	public class ComponentTest
	{
		public Component Component { get; set; }

		public int TestId { get; set; }

		public ComponentTest()
		{
			;
		}
	}

	internal class MLComponentTestData
	{
		public List<ABTest> Tests { get; set; }

		public List<ComponentTest> ComponentTests { get; set; }

		public MLComponentTestData()
		{
			;
		}
	}
}
