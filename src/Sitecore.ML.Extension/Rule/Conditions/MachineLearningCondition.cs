/*
 * Decides, as a rule condition, whether a rendering's visitor takes part in an ML test and which
 * cell they get. Evaluate returns false only for a context that is not a
 * ConditionalRenderingsRuleContext, an inactive tracker or a user agent matching the bot pattern;
 * past those checks each path returns true. A cell comes from MLHelper.GetCurrentTestCell, else
 * from the contact's last facet entry for the test, else from a new draw.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using Sitecore.Analytics;
using Sitecore.ML.Extension.ConfigMgmt;
using Sitecore.ML.Extension.Rule.Actions;
using Sitecore.Rules;
using Sitecore.Rules.ConditionalRenderings;
using Sitecore.Rules.Conditions;

namespace Sitecore.ML.Extension.Rule.Conditions
{
    public class MachineLearningCondition<T> : RuleCondition<T> where T : RuleContext
    {
        private static readonly Random _random = new Random();

        public static string getMLBotPattern()
        {
            string pattern = MLConfigSetting._MLConfigSetting.GetSetting(MLConfigSetting.KeyBotPattern);
            return string.IsNullOrEmpty(pattern) ? Constants.DefaultBotPattern : pattern;
        }

        public override bool Evaluate(T ruleContext)
        {
            var conditionalRenderingsRuleContext = ruleContext as ConditionalRenderingsRuleContext;
            if (conditionalRenderingsRuleContext == null || !Tracker.IsActive)
            {
                return false;
            }
            string userAgent = Tracker.Current.Interaction.UserAgent;
            if (!string.IsNullOrEmpty(userAgent) && Regex.Match(userAgent, getMLBotPattern(), RegexOptions.IgnoreCase).Success)
            {
                return false;
            }

            MLHelper.ValidateContactMerge();
            if (Tracker.Current.Contact.IsNew)
            {
                MLHelper.SaveNewXdbContact();
            }

            var reference = conditionalRenderingsRuleContext.Reference;
            var renderingComponent = new Component(MLHelper.TrimBraceNToLower(Tracker.Current.CurrentPage.Item.Id.ToString()),
                MLHelper.TrimBraceNToLower(reference.UniqueId),
                MLHelper.FindRuleIdInRuleContextByConditionUid(conditionalRenderingsRuleContext, UniqueId), reference.Settings.DataSource);
            var component = MLComponentSetting.GetMappedComponent(renderingComponent);
            // A mapped component replaces the one built from the rendering only when its
            // datasource equals the rendering's current one.
            if (component == null || reference.Settings.DataSource != component.Datasource)
            {
                component = renderingComponent;
            }
            string componentKey = component.Key();

            ABTest test = MLComponentSetting.GetComponentTest(componentKey);
            DateTime now = DateTime.UtcNow;
            // No test, or now outside its window, yields true with no cell. A null UtcEnd leaves
            // the test open-ended, and now equal to UtcStart counts as started.
            if (test == null || now < test.UtcStart || (test.UtcEnd.HasValue && now > test.UtcEnd.Value))
            {
                return true;
            }

            TestCell testCell = MLHelper.GetCurrentTestCell(componentKey);
            if (testCell == null || testCell.TestId != test.TestId)
            {
                var entry = MLHelper.GetContactBrief().MLFacet?.Entries.LastOrDefault(e => e.MLTestId == test.TestId.ToString());
                testCell = entry == null ? null : new TestCell() { TestId = test.TestId, CellNumber = int.Parse(entry.MLCellNumber) };
            }
            // A cell kept from the session or the facet is reused unless the test has revoked it,
            // in which case a new one is drawn.
            if (testCell != null && !test.RevokedCells.Contains(testCell.CellNumber))
            {
                MLHelper.AddOrUpdateCurrentTestCell(componentKey, testCell);
                return true;
            }

            testCell = new TestCell() { TestId = test.TestId, CellNumber = 1 };
            lock (_random)
            {
                // Next(100) is 0 to 99, so an MLPercentage of 30 sends 30 in 100 visitors to a
                // coin face, with face i mapping to cell CoinFaceToCell[i]. The rest, or all
                // visitors when TotalCoinFaces is 0, keep cell 1.
                if (test.TotalCoinFaces > 0 && _random.Next(100) < test.MLPercentage)
                {
                    testCell.CellNumber = test.CoinFaceToCell[_random.Next(test.TotalCoinFaces)];
                }
            }
            MLHelper.AddOrUpdateCurrentTestCell(componentKey, testCell);
            MLHelper.AddInformationEvent(componentKey, testCell, testCell);
            return true;
        }
    }
}
