/*
 * Describes one component while a conditional-rendering rule runs. It resolves the datasource path
 * or id to an item through the rendering's database and takes that item's children. It records the
 * current tracker page id and the rendering's unique id, both passed through
 * MLHelper.TrimBraceNToLower, and it looks up the rule id that holds the given action.
 */
using Sitecore.Analytics;
using Sitecore.Data.Items;
using Sitecore.ML.Extension.ConfigMgmt;
using Sitecore.ML.Extension.Rule.Actions;
using Sitecore.Rules.ConditionalRenderings;
using System.Linq;

namespace Sitecore.ML.Extension
{
	public class ComponentItem : Component
	{
		public string ActionUniqueId { get; set; }

		public string Datasource { get; set; }

		public Item DatasourceItem { get; set; }

		public Item[] Children { get; set; }

		public ComponentItem(ConditionalRenderingsRuleContext conditionalRenderingsRuleContext, string datasource, string actionUniqueId)
		{
			Datasource = datasource;
			// GetItem returns null for a datasource that does not resolve, and the next line
			// handles that case.
			DatasourceItem = conditionalRenderingsRuleContext.Reference.Database.GetItem(datasource);
			// An unresolved datasource gives an empty Children array, never null.
			Children = DatasourceItem == null ? new Item[0] : DatasourceItem.GetChildren().ToArray();
			// This needs an active tracker with a current page item, because a null
			// Tracker.Current or CurrentPage would throw here.
			PageId = MLHelper.TrimBraceNToLower(Analytics.Tracker.Current.CurrentPage.Item.Id.ToString());
			ComponentId = MLHelper.TrimBraceNToLower(conditionalRenderingsRuleContext.Reference.UniqueId);
			RuleId = MLHelper.FindRuleIdInRuleContextByActionUid(conditionalRenderingsRuleContext, actionUniqueId);
			ActionUniqueId = actionUniqueId;
		}
	}
}
