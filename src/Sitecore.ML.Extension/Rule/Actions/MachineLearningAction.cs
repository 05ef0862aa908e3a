/*
 * Works as a rendering rule action: it swaps the rendering's datasource for what
 * MLHelper.ApplyRule returns, starting from DataSource when that is non-empty and otherwise from
 * the rendering's current datasource.
 */
using Sitecore.Rules.Actions;
using Sitecore.Rules.ConditionalRenderings;

namespace Sitecore.ML.Extension.Rule.Actions
{
    public class MachineLearningAction<T> : RuleAction<T> where T : ConditionalRenderingsRuleContext
    {
        public string DataSource { get; set; }

        public override void Apply(T ruleContext)
        {
            string datasource = string.IsNullOrEmpty(DataSource) ? ruleContext.Reference.Settings.DataSource : DataSource;
            ruleContext.Reference.Settings.DataSource = MLHelper.ApplyRule(ruleContext, datasource, UniqueId);
        }
    }
}
