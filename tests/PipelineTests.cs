/*
 * Runs plug-in pipelines and loaders on the shared host. Covered here are link rewriting in
 * renderField, the mapping from the tracked ML action to an xConnect event, and the xConnect
 * model. Also covered are loading settings from the config service in initialize (including
 * failover and a wrong token), writing the settings file during concurrent updates, and sessionEnd
 * streaming to Kinesis. EndSession is shared with StreamingTests and returns null when sessionEnd
 * added no record. Tests that call TestHost.Initialize clear the plug-in's static settings and
 * settings file first; the later tests restore them through TestHost.Started.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Newtonsoft.Json.Linq;
using Sitecore.Analytics;
using Sitecore.Analytics.XConnect.DataAccess.Pipelines.ConvertToXConnectEventPipeline;
using Sitecore.Data;
using Sitecore.ML.Extension.Collection.Model;
using Sitecore.ML.Extension.ConfigMgmt;
using Sitecore.ML.Extension.Event.Model;
using Sitecore.ML.Extension.Example;
using Sitecore.ML.Extension.Rule.Actions;
using Sitecore.ML.Extension.XConnect.Model;
using Sitecore.Pipelines;
using Sitecore.Pipelines.RenderField;
using Sitecore.Xdb.Configuration;
using Sitecore.XConnect.Collection.Model;
using Xunit;

namespace Sitecore.ML.Extension.Tests
{
    public class PipelineTests
    {
        /// <summary>
        /// Runs renderField for the Summer banner item and returns only the first part of the
        /// result, which holds the opening tag and link text.
        /// </summary>
        private static string RenderField(string fieldValue)
        {
            var args = new RenderFieldArgs(TestHost.Host.Web.GetItem("/sitecore/content/Data/Banners/Summer"), fieldValue);
            TestHost.Host.RunPipeline("renderField", args);
            return args.Result.FirstPart;
        }

        [Fact]
        public void RenderFieldSendsATrackedExternalLinkThroughTheClickHandler()
        {
            // The sc_ai_trk marker is removed from href, and an onclick handler is added that
            // routes through the click handler with the encoded URL and iid
            // {B0000000-…-000000000012}.
            string html = RenderField("<link linktype=\"external\" url=\"http://x.test/a?sc_ai_trk&amp;b=1\" text=\"Go\" />");
            Assert.Equal("<a href=\"http://x.test/a?b=1\" onclick=\"location.href='/Event/Handler/TrackedLinkHandler.ashx?url=http%3a%2f%2fx.test%2fa%3fb%3d1&iid={B0000000-0000-0000-0000-000000000012}'; return false;\">Go", html);

            // Internal links keep the marker and get no handler, and external links without the
            // marker are left as they are.
            Assert.Equal("<a href=\"/offers?sc_ai_trk\">", RenderField("<link linktype=\"internal\" url=\"/offers?sc_ai_trk\" />"));
            Assert.Equal("<a href=\"http://x.test/a\">", RenderField("<link linktype=\"external\" url=\"http://x.test/a\" />"));
        }

        [Fact]
        public void ConvertToXConnectEventTurnsTheTrackedMLActionIntoAnMLComponentViewedEvent()
        {
            TestHost.Host.StartVisit(SitecoreHost.HomeId);
            // Writes one viewed page event on a fresh visit; the first Component supplies the ML
            // page and component IDs, and the second supplies the component and rule IDs.
            MLHelper.TrackMLAction(new MLEventContentToTrack
            {
                MLTestId = "4", MLCellNumber = "2", ItemId = "{B0000000-0000-0000-0000-000000000011}", ItemPath = "/sitecore/content/Data/Banners/Spring",
                ActionType = MLActionType.Scored, OrgDatasource = "{B0000000-0000-0000-0000-000000000010}", StartedUtc = DateTime.UtcNow,
                MLModelId = "m", MLModelVersion = "2", ApiCalled = true, Language = "en", Version = 3
            }, new Component("p1", "c1", "r1", "{B0000000-0000-0000-0000-000000000010}"), new Component("p0", "c0", "r0"), "main");
            var pageEvent = TestHost.PageEvents("MLComponentViewedEvent").Single();

            var args = new ConvertToXConnectEventArgs(pageEvent);
            TestHost.Host.RunPipeline("convertToXConnectEvent", args);

            var viewed = Assert.IsType<MLComponentViewedEvent>(args.Result);
            Assert.Equal(MLComponentViewedEvent.EventDefinitionId, viewed.DefinitionId);
            Assert.Equal(MLActionType.Scored, viewed.ActionType);
            Assert.Equal(3, viewed.Version);
            // Every remaining custom value must equal the same-named property, read by reflection;
            // ActionType and Version are checked above.
            foreach (var name in pageEvent.CustomValues.Keys.Except(new[] { "ActionType", "Version" }))
            {
                Assert.Equal(pageEvent.CustomValues[name], typeof(MLComponentViewedEvent).GetProperty(name).GetValue(viewed));
            }
            // CompItemId is the item ID lowercased without braces, and MLApiCalled is "1" for
            // ApiCalled true.
            Assert.Equal(new[] { "c0", "r0", "b0000000-0000-0000-0000-000000000011", "1", "4", "m", "p1", "c1" },
                new[] { viewed.CompId, viewed.RuleId, viewed.CompItemId, viewed.MLApiCalled, viewed.MLTestId, viewed.MLModelId, viewed.MLPageId, viewed.MLCompId });

            // Events of any other definition convert to null.
            var other = new ConvertToXConnectEventArgs(new Analytics.Data.PageEventData("SitecoreAIClicked", Constants.SitecoreAIClickedGoalId));
            TestHost.Host.RunPipeline("convertToXConnectEvent", other);
            Assert.Null(other.Result);
        }

        [Fact]
        public void TheXConnectModelHoldsTheMLEventAndFacet()
        {
            Assert.Equal("Sitecore.ML.Extension.XConnect.Model", MLXdbModel.Model.Name);
            Assert.Contains(CollectionModel.Model, MLXdbModel.Model.ReferencedModels);
            Assert.Contains(typeof(MLComponentViewedEvent), MLXdbModel.Model.EventTypes);
            Assert.Equal(typeof(MLInformation), MLXdbModel.Model.Facets["MLInformation"]);
        }

        [Fact]
        public void InitializeLoadsThePluginSettingsAndComponentSettingsFromTheServices()
        {
            var host = TestHost.Host;
            int testsRequests = TestHost.Count("GET /api/getComponentTests"), mappingRequests = TestHost.Count("GET /api/getComponentMapping");
            // Resets the plug-in and runs initialize with the stub's valid token.
            TestHost.Initialize(host.AIService.Token);

            Assert.Equal(host.AIService.Url, MLConfigSetting._MLConfigSetting.GetSetting(MLConfigSetting.KeyServiceBaseUrl));
            Assert.True(MLConfigSetting._MLConfigSetting.GetBoolSetting(MLConfigSetting.KeyAILiteVersion));
            Assert.Contains("name=\"MLConfigSetting.Service.BaseUrl\" value=\"" + host.AIService.Url + "\"", File.ReadAllText(TestHost.SettingsFile));
            // The component mapping loads in the background, so the test polls for it.
            TestHost.WaitFor(() => TestHost.Count("GET /api/getComponentMapping") > mappingRequests && MLComponentSetting._MLComponentSetting.Loaded);
            Assert.Equal(testsRequests + 1, TestHost.Count("GET /api/getComponentTests"));
            TestHost.WaitFor(() => MLComponentSetting.GetMappedComponent("a0000000-0000-0000-0000-000000000002_c0000000-0000-0000-0000-000000000001_11111111-1111-1111-1111-111111111111") != null);

            string key = "a0000000-0000-0000-0000-000000000001_c0000000-0000-0000-0000-000000000001_11111111-1111-1111-1111-111111111111";
            ABTest test = MLComponentSetting.GetComponentTest(key);
            Assert.Equal(1, test.TestId);
            // All 50 coin faces map to cell 2, and cell 3 is revoked.
            Assert.Equal(50, test.TotalCoinFaces);
            Assert.All(test.CoinFaceToCell.Values, cell => Assert.Equal(2, cell));
            Assert.Equal(new[] { 3 }, test.RevokedCells);
            // The default score is the third variation, lowercased.
            Assert.Equal("b0000000-0000-0000-0000-000000000013", MLComponentSetting.GetDefaultScore(key));
            Assert.Equal("{B0000000-0000-0000-0000-000000000010}", MLComponentSetting.GetMappedComponent("a0000000-0000-0000-0000-000000000002_c0000000-0000-0000-0000-000000000001_11111111-1111-1111-1111-111111111111").Datasource);
        }

        [Fact]
        public void InitializeWithAWrongTokenLoadsNothing()
        {
            int settingsRequests = TestHost.Count("GET /api/getSettings/Plugin"), testsRequests = TestHost.Count("GET /api/getComponentTests");
            // With the wrong token only the plugin-settings request is made, nothing is stored, no
            // file is written, and component tests are never fetched.
            TestHost.Initialize("wrong-token");
            // Gives any background load time to show up in the counts before they are checked.
            Thread.Sleep(500);

            Assert.Equal(settingsRequests + 1, TestHost.Count("GET /api/getSettings/Plugin"));
            Assert.Null(MLConfigSetting._MLConfigSetting.GetSetting(MLConfigSetting.KeyServiceBaseUrl));
            Assert.False(File.Exists(TestHost.SettingsFile));
            Assert.False(MLComponentSetting._MLComponentSetting.Loaded);
            Assert.Equal(testsRequests, TestHost.Count("GET /api/getComponentTests"));
        }

        [Fact]
        public void SettingsAreSavedWhileABackgroundLoadChangesThem()
        {
            TestHost.Started();
            string file = Path.GetTempFileName();
            bool done = false;
            // Keeps changing one setting from another thread while the file is written 50 times;
            // the test passes if no write throws.
            var loader = System.Threading.Tasks.Task.Run(() =>
            {
                // Volatile read so the loop sees the stop flag set by the other thread.
                for (int i = 0; !Volatile.Read(ref done); i++) { MLConfigSetting._MLConfigSetting.AddOrUpdateSetting(MLConfigSetting.KeyPrefix + "Timestamp", i); }
            });
            try
            {
                for (int i = 0; i < 50; i++) { SettingLoader.WriteSetting(file); }
            }
            finally
            {
                Volatile.Write(ref done, true);
                loader.Wait();
                File.Delete(file);
            }
        }

        [Fact]
        public void ComponentSettingsComeFromTheFailoverServiceWhenTheMainOneIsDown()
        {
            var host = TestHost.Started();
            int testsRequests = TestHost.Count("GET /api/getComponentTests");
            var settings = new Dictionary<string, string> { [MLConfigSetting.KeyServiceBaseUrl] = host.AIService.Url + "/down", [MLConfigSetting.KeyServiceBaseUrlFailover] = host.AIService.Url };
            // The refresh action is empty and the load runs inside the body, so it sees the
            // swapped URLs.
            TestHost.WithSettings(settings, () => { }, () => MLComponentSetting.LoadSettingsFromService().Wait());

            Assert.Contains("GET /down/api/getComponentTests", host.AIService.Requests);
            Assert.Equal(testsRequests + 1, TestHost.Count("GET /api/getComponentTests"));
        }

        internal static JObject EndSession()
        {
            var host = TestHost.Host;
            int records = host.AIService.KinesisRecords.Count;
            host.RunPipeline("sessionEnd", new PipelineArgs());
            // Null means sessionEnd streamed nothing.
            return host.AIService.KinesisRecords.Count == records ? null : host.AIService.KinesisRecords.Last();
        }

        [Fact]
        public void SessionEndStreamsTheVisitToKinesis()
        {
            var host = TestHost.Started();
            host.StartVisit(SitecoreHost.HomeId);
            Tracker.Current.Interaction.NewPage(SitecoreHost.OffersId.Guid);
            Tracker.Current.Session.CustomData["ML_Segment"] = "gold";
            Tracker.Current.Session.CustomData["Other"] = "left out";

            var record = EndSession();

            string interactionId = Tracker.Current.Interaction.InteractionId.ToString();
            Assert.Equal("sitecore-ai-interactions", (string)record["StreamName"]);
            // The partition key is the tenant ID, an underscore, and the first two characters of
            // the interaction ID.
            Assert.Equal(host.AIService.TenantId + "_" + interactionId.Substring(0, 2), (string)record["PartitionKey"]);
            var interaction = JObject.Parse((string)record["Data"]);
            Assert.Equal(interactionId, (string)interaction["Id"]);
            Assert.Equal(new[] { "a0000000-0000-0000-0000-000000000001", "a0000000-0000-0000-0000-000000000002" }, interaction["WebPages"].Select(p => (string)p["Pid"]));
            // Only the "ML_"-prefixed custom data entry is expected; "Other" is left out.
            Assert.Equal("ML_Segment=gold", string.Join(";", interaction["CustomFields"].Select(f => f["Name"] + "=" + f["Value"])));
            // Two pages were visited, so the visit is not a bounce.
            Assert.False((bool)interaction["Bounced"]);
        }

        [Fact]
        public void SessionEndStreamsAnMLPageThatIsNotInTheDatabase()
        {
            var host = TestHost.Started();
            var pageId = new ID(Guid.NewGuid());
            // A random page ID with no item behind it; the ML page is still streamed, with its
            // GUID as Pid.
            host.StartVisit(pageId);
            host.Render(SitecoreHost.MLRenderingId);

            var interaction = JObject.Parse((string)EndSession()["Data"]);

            Assert.Equal(pageId.Guid.ToString(), (string)interaction["MLPages"].Single()["Pid"]);
        }

        [Fact]
        public void SessionEndSendsNothingForABotOrWithXdbDisabled()
        {
            var host = TestHost.Started();
            host.StartVisit(SitecoreHost.HomeId, "Mozilla/5.0 (compatible; Googlebot/2.1; +http://www.google.com/bot.html)");
            Assert.Null(EndSession());

            host.StartVisit(SitecoreHost.HomeId);
            // Static setting; the finally block restores it for later tests.
            XdbSettings.Enabled = false;
            try { Assert.Null(EndSession()); }
            finally { XdbSettings.Enabled = true; }
        }
    }
}
