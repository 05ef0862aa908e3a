/*
 * Checks how sessionEnd streaming behaves when Azure Event Hub settings point to an unreachable
 * endpoint, and how the streamed partition key follows the tenant setting. Settings are swapped
 * with TestHost.WithSettings and re-read through the config refresh methods of DataStreamWriter,
 * together with MLHelper in the tenant test.
 */
using System;
using System.Collections.Generic;
using Sitecore.Analytics;
using Sitecore.ML.Extension.ConfigMgmt;
using Sitecore.ML.Extension.Example;
using Sitecore.ML.Extension.Rule.Actions;
using Sitecore.ML.Extension.Streaming;
using Sitecore.Pipelines;
using Xunit;

namespace Sitecore.ML.Extension.Tests
{
    public class StreamingTests
    {
        [Fact]
        public void AnUnreachableEventHubIsReportedAndKinesisStillGetsTheVisit()
        {
            var host = TestHost.Started();
            var settings = new Dictionary<string, string>
            {
                [MLConfigSetting.KeyAzureEventHubName] = "interactions",
                [MLConfigSetting.KeyAzureEventHubConnStr] = "Endpoint=sb://127.0.0.1:9/;SharedAccessKeyName=send;SharedAccessKey=c2VjcmV0"
            };
            TestHost.WithSettings(settings, DataStreamWriter.UpdateConfigSetting, () =>
            {
                host.StartVisit(SitecoreHost.HomeId);
                Tracker.Current.Interaction.NewPage(SitecoreHost.OffersId.Guid);
                int records = host.AIService.KinesisRecords.Count;
                host.RunPipeline("sessionEnd", new PipelineArgs());
                // Exactly one Kinesis record is still written despite the Event Hub failure.
                Assert.Equal(records + 1, host.AIService.KinesisRecords.Count);
                // The failure is reported as telemetry with code SC_PLG_6601.
                TestHost.WaitForLog(l => (string)l["EventProperty"]["UniqueCode"] == "SC_PLG_6601");
            });
        }

        private static string StreamedPartitionKey(SitecoreHost host)
        {
            host.StartVisit(SitecoreHost.HomeId);
            // Null when sessionEnd streamed nothing.
            return (string)PipelineTests.EndSession()?["PartitionKey"];
        }

        [Fact]
        public void TheStreamFollowsTheTenantSetting()
        {
            var host = TestHost.Started();
            // Both MLHelper and DataStreamWriter must re-read the tenant setting.
            Action refresh = () => { MLHelper.UpdateConfigSetting(); DataStreamWriter.UpdateConfigSetting(); };
            // An empty tenant ID means nothing is streamed; after the setting is restored, the key
            // again starts with the stub's tenant.
            TestHost.WithSettings(new Dictionary<string, string> { [MLConfigSetting.KeyTenantId] = "" }, refresh, () => Assert.Null(StreamedPartitionKey(host)));
            Assert.StartsWith(host.AIService.TenantId + "_", StreamedPartitionKey(host));

            TestHost.WithSettings(new Dictionary<string, string> { [MLConfigSetting.KeyTenantId] = "other-tenant" }, refresh, () => Assert.StartsWith("other-tenant_", StreamedPartitionKey(host)));
        }
    }
}
