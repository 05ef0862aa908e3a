using System.Linq;
using Sitecore.Analytics;
using Sitecore.ML.Extension.ConfigMgmt;
using Sitecore.ML.Extension.Example;
using Sitecore.ML.Extension.Streaming;
using Sitecore.ML.Extension.Telemetry;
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
            MLConfigSetting._MLConfigSetting.AddOrUpdateSetting(MLConfigSetting.KeyAzureEventHubName, "interactions");
            MLConfigSetting._MLConfigSetting.AddOrUpdateSetting(MLConfigSetting.KeyAzureEventHubConnStr, "Endpoint=sb://127.0.0.1:9/;SharedAccessKeyName=send;SharedAccessKey=c2VjcmV0");
            DataStreamWriter.UpdateConfigSetting();
            try
            {
                host.StartVisit(SitecoreHost.HomeId);
                Tracker.Current.Interaction.NewPage(SitecoreHost.OffersId.Guid);
                int records = host.AIService.KinesisRecords.Count;
                host.RunPipeline("sessionEnd", new PipelineArgs());
                Assert.Equal(records + 1, host.AIService.KinesisRecords.Count);
                var logs = host.AIService.Logs;
                TestHost.WaitFor(() =>
                {
                    TelemetryQueue.Instance().ProcessQueue().Wait();
                    lock (logs) { return logs.Any(l => (string)l["EventProperty"]["UniqueCode"] == "SC_PLG_6601"); }
                });
            }
            finally
            {
                MLConfigSetting._MLConfigSetting.AddOrUpdateSetting(MLConfigSetting.KeyAzureEventHubName, "");
                DataStreamWriter.UpdateConfigSetting();
            }
        }
    }
}
