/*
 * Tests how ML-driven components choose a datasource variation when rendered through the shared
 * host. They also check how often the score service is called and which custom values the
 * MLComponentViewedEvent page event records. Each test starts a visit, renders a rendering ID, and
 * then inspects the latest viewed event or the requests the AI service stub recorded. Tests that
 * swap plug-in settings pass MLHelper.UpdateConfigSetting to TestHost.WithSettings, so the helper
 * re-reads the settings both before and after the body. Test cells and load status persist in
 * MLHelper between tests, and the assembly runs its tests one at a time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Sitecore.Analytics;
using Sitecore.Configuration;
using Sitecore.Data;
using Sitecore.ML.Extension.ConfigMgmt;
using Sitecore.ML.Extension.Event.Model;
using Sitecore.ML.Extension.Example;
using Sitecore.ML.Extension.Rule.Actions;
using Sitecore.ML.Extension.Rule.Conditions;
using Sitecore.Pipelines;
using Sitecore.Rules.ConditionalRenderings;
using Sitecore.Rules.Conditions;
using Xunit;

namespace Sitecore.ML.Extension.Tests
{
    public class MLRuleTests
    {
        /// <summary>
        /// Rendering whose test places the contact in a control cell; the test for it expects
        /// ActionType Random, MLTestId "2" and cell "1".
        /// </summary>
        private const string ControlRenderingId = "{C0000000-0000-0000-0000-000000000002}";
        /// <summary>
        /// Rendering with no ML test; its viewed event is expected to carry MLTestId "0".
        /// </summary>
        private const string UntestedRenderingId = "{C0000000-0000-0000-0000-000000000003}";
        /// <summary>
        /// Component key made of three lowercase GUIDs joined by underscores; the AND-rule test
        /// shows the second and third parts taking the rendering ID and rule ID.
        /// </summary>
        private const string MLKey = "a0000000-0000-0000-0000-000000000001_c0000000-0000-0000-0000-000000000001_11111111-1111-1111-1111-111111111111";
        /// <summary>
        /// Datasource variations in a fixed order. A scored contact expects index 1, the default
        /// score index 2 and the AND-rule case index 0; session end expects all three lowercased in
        /// this order.
        /// </summary>
        private static readonly string[] Variations = { "B0000000-0000-0000-0000-000000000011", "B0000000-0000-0000-0000-000000000012", "B0000000-0000-0000-0000-000000000013" };

        /// <summary>
        /// Always true, so an AND rule that pairs it with the ML condition still reaches the ML
        /// condition.
        /// </summary>
        private class TrueCondition : RuleCondition<ConditionalRenderingsRuleContext>
        {
            public override bool Evaluate(ConditionalRenderingsRuleContext ruleContext) { return true; }
        }

        /// <summary>
        /// Makes sure the host is started and loaded, then opens a visit on the home page; the
        /// default user agent is a desktop browser, so the visit is not handled as a bot.
        /// </summary>
        private static SitecoreHost Visit(string userAgent = "Mozilla/5.0 (X11; Linux x86_64) Firefox/120.0")
        {
            var host = TestHost.Started();
            host.StartVisit(SitecoreHost.HomeId, userAgent);
            return host;
        }

        /// <summary>
        /// Latest MLComponentViewedEvent across the current interaction's pages, that is, the one
        /// written by the most recent render.
        /// </summary>
        private static Analytics.Data.PageEventData ViewedEvent()
        {
            return TestHost.PageEvents("MLComponentViewedEvent").Last();
        }

        [Fact]
        public void AnMLCellContactGetsTheScoredVariationWithOneScoreCallPerSession()
        {
            var host = Visit();
            // Taken before rendering, so the later assertion counts only the calls these two
            // renders make.
            int scoreCalls = TestHost.Count("POST /api/getScore");

            Assert.Equal(new ID(Variations[1]), new ID(host.Render(SitecoreHost.MLRenderingId)));
            Assert.Equal(new ID(Variations[1]), new ID(host.Render(SitecoreHost.MLRenderingId)));

            // Two renders but only one more score POST, because the score is reused for the rest
            // of the session.
            Assert.Equal(scoreCalls + 1, TestHost.Count("POST /api/getScore"));
            var viewed = ViewedEvent().CustomValues;
            Assert.Equal(MLActionType.Scored, viewed["ActionType"]);
            // The custom values are strings: test 1, cell 2, model "sample-model".
            Assert.Equal(new object[] { "1", "2", "sample-model" }, new[] { viewed["MLTestId"], viewed["MLCellNumber"], viewed["MLModelId"] });
        }

        [Fact]
        public void AControlContactKeepsOneRandomVariation()
        {
            var host = Visit();
            string first = host.Render(ControlRenderingId);

            // The first render picks one of the three variations at random, and the second render
            // must return the same one.
            Assert.Contains(new ID(first), Variations.Select(v => new ID(v)));
            Assert.Equal(first, host.Render(ControlRenderingId));
            var viewed = ViewedEvent().CustomValues;
            Assert.Equal(MLActionType.Random, viewed["ActionType"]);
            Assert.Equal(new object[] { "2", "1" }, new[] { viewed["MLTestId"], viewed["MLCellNumber"] });
        }

        [Fact]
        public void AComponentWithoutATestGetsARandomVariation()
        {
            var host = Visit();

            Assert.Contains(new ID(host.Render(UntestedRenderingId)), Variations.Select(v => new ID(v)));
            Assert.Equal("0", ViewedEvent().CustomValues["MLTestId"]);
        }

        [Fact]
        public void ABotKeepsTheDatasource()
        {
            // The agent string contains bingbot, so the original BannersId datasource is kept and
            // no viewed event is logged.
            var host = Visit("Mozilla/5.0 (compatible; bingbot/2.0)");

            Assert.Equal(SitecoreHost.BannersId.ToString(), host.Render(SitecoreHost.MLRenderingId));
            Assert.Empty(TestHost.PageEvents("MLComponentViewedEvent"));
        }

        [Fact]
        public void TheDefaultScoreIsUsedWhenTheScoreServiceFails()
        {
            var host = Visit();
            // A wrong service token makes the score call fail, so the default variation (index 2)
            // is used and the model is reported as "Default".
            TestHost.WithSettings(new Dictionary<string, string> { [MLConfigSetting.KeyServiceToken] = "wrong-token" }, MLHelper.UpdateConfigSetting, () =>
            {
                Assert.Equal(new ID(Variations[2]), new ID(host.Render(SitecoreHost.MLRenderingId)));
                Assert.Equal("Default", ViewedEvent().CustomValues["MLModelId"]);
            });
        }

        [Fact]
        public void TheFailoverScoreServiceAnswersWhenTheMainOneIsDown()
        {
            var host = Visit();
            // The main base URL points at a "/down" path on the stub, while the failover URL
            // points at the working root.
            var settings = new Dictionary<string, string> { [MLConfigSetting.KeyServiceBaseUrl] = host.AIService.Url + "/down", [MLConfigSetting.KeyServiceBaseUrlFailover] = host.AIService.Url };
            TestHost.WithSettings(settings, MLHelper.UpdateConfigSetting, () =>
            {
                Assert.Equal(new ID(Variations[1]), new ID(host.Render(SitecoreHost.MLRenderingId)));
                // Proves the main URL was tried before the failover produced the scored variation.
                Assert.Contains("POST /down/api/getScore", host.AIService.Requests);
            });
        }

        [Fact]
        public void TheScoreRequestCarriesTheVisitorsIPv6Address()
        {
            var host = Visit();
            // Stored as raw address bytes; the score request is expected to carry the compressed
            // text form "2001:db8::1".
            Tracker.Current.Interaction.Ip = System.Net.IPAddress.Parse("2001:db8::1").GetAddressBytes();

            host.Render(SitecoreHost.MLRenderingId);

            Assert.Equal("2001:db8::1", (string)host.AIService.ScoreRequests.Last()["IP"]);
        }

        [Fact]
        public void AFailedReloadLongAfterTheLastSuccessWaitsBeforeTheNextCall()
        {
            var host = Visit();
            // The first render succeeds, so load status exists when the next line reads it.
            host.Render(SitecoreHost.MLRenderingId);
            var loadStatus = MLHelper.GetCurrentLoadStatus(1);
            // A last success a day old and a reload due now force the next render to try a reload,
            // which fails under the wrong token.
            loadStatus.RecentSuccess = DateTime.UtcNow.AddDays(-1);
            loadStatus.NextReload = DateTime.UtcNow;
            TestHost.WithSettings(new Dictionary<string, string> { [MLConfigSetting.KeyServiceToken] = "wrong-token" }, MLHelper.UpdateConfigSetting, () =>
            {
                host.Render(SitecoreHost.MLRenderingId);
                int scoreCalls = TestHost.Count("POST /api/getScore");

                host.Render(SitecoreHost.MLRenderingId);

                // After the failed reload, a further render makes no score call.
                Assert.Equal(scoreCalls, TestHost.Count("POST /api/getScore"));
            });
        }

        [Fact]
        public void ARuleOnAMissingDatasourceKeepsIt()
        {
            var host = Visit();
            string missing = new ID(Guid.NewGuid()).ToString();

            // The datasource is a fresh ID that no item has, and the rule must return it
            // unchanged.
            Assert.Equal(missing, host.Render("{C0000000-0000-0000-0000-000000000005}", datasource: missing));
        }

        [Fact]
        public void ARevokedCellIsDrawnAgain()
        {
            var host = Visit();
            // Stores cell 3 for the key; the test loaded for it revokes cell 3 and maps every coin
            // face to cell 2, so a redraw must give 2.
            MLHelper.AddOrUpdateCurrentTestCell(MLKey, new TestCell { TestId = 1, CellNumber = 3 });

            host.Render(SitecoreHost.MLRenderingId);

            Assert.Equal(2, MLHelper.GetCurrentTestCell(MLKey).CellNumber);
        }

        [Fact]
        public void AnMLConditionInAnAndRuleKeysTheComponentByTheRuleId()
        {
            var host = Visit();
            var ruleId = new ID("{D0000000-0000-0000-0000-000000000004}");

            // The ML condition is nested inside an AND with TrueCondition, and the rule ID is
            // passed in explicitly.
            string datasource = host.Render("{C0000000-0000-0000-0000-000000000004}", new AndCondition<ConditionalRenderingsRuleContext>(new TrueCondition(), new MachineLearningCondition<ConditionalRenderingsRuleContext>()), ruleId);

            Assert.Equal(new ID(Variations[0]), new ID(datasource));
            // The stored cell is keyed by the lowercase rule ID in the third part, not by the
            // 1111… part used in MLKey.
            Assert.Equal(2, MLHelper.GetCurrentTestCell("a0000000-0000-0000-0000-000000000001_c0000000-0000-0000-0000-000000000004_d0000000-0000-0000-0000-000000000004").CellNumber);
        }

        [Fact]
        public void SessionEndCountsTheClickOnTheShownVariation()
        {
            var host = Visit();
            string shown = host.Render(SitecoreHost.MLRenderingId);
            Tracker.Current.Interaction.NewPage(Guid.Empty);
            // A click through the link handler: the target URL is URL-encoded and iid is the shown
            // variation as a braced ID.
            host.Request("/Event/Handler/TrackedLinkHandler.ashx?url=http%3a%2f%2fwww.example.com%2fsummer%3fcampaign%3dsummer&iid=" + new ID(shown), new StringWriter());
            Tracker.Current.Interaction.NewPage(SitecoreHost.OffersId.Guid);

            // sessionEnd builds the interaction and writes it to Kinesis; the record's Data field
            // is a JSON string, which is why it is parsed again.
            host.RunPipeline("sessionEnd", new PipelineArgs());

            var interaction = JObject.Parse((string)host.AIService.KinesisRecords.Last()["Data"]);
            var component = interaction["MLPages"].Single()["Components"].Single();
            Assert.Equal("Scored", (string)component["Type"]);
            Assert.Equal(Variations.Select(v => v.ToLowerInvariant()), component["Variations"].Select(v => (string)v));
            // The single click is counted against the one ML component on the one ML page.
            Assert.Equal(1, (int)component["ClickCount"]);
        }
    }
}
