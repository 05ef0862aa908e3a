using System;
using System.Linq;
using Sitecore.ML.Extension.ConfigMgmt;
using Sitecore.ML.Extension.Rule.Actions;
using Sitecore.ML.Extension.Score.Model;
using Sitecore.ML.Extension.Telemetry;
using Xunit;

namespace Sitecore.ML.Extension.Tests
{
    public class ServiceTests
    {
        private static void Log(string message)
        {
            TelemetryQueue.Instance().QueueItem(new TelemetryItem { EventName = "Plugin", EventProperty = new EventProperty { Message = message, Severity = "Info" } });
            var logs = TestHost.Host.AIService.Logs;
            TestHost.WaitFor(() =>
            {
                TelemetryQueue.Instance().ProcessQueue().Wait(); // flushes once the service's flush interval of one second has passed
                lock (logs) { return logs.Any(l => (string)l["EventProperty"]["Message"] == message); }
            });
        }

        [Fact]
        public void TelemetryReachesTheLoggingServiceOrItsFailover()
        {
            var host = TestHost.Started();
            Log("main " + Guid.NewGuid());

            MLConfigSetting._MLConfigSetting.AddOrUpdateSetting(MLConfigSetting.KeyLoggingBaseUrl, host.AIService.Url + "/down");
            MLConfigSetting._MLConfigSetting.AddOrUpdateSetting(MLConfigSetting.KeyLoggingBaseUrlFailover, host.AIService.Url);
            TelemetryQueue.UpdateConfigSetting();
            try
            {
                Log("failover " + Guid.NewGuid());
                Assert.Contains("POST /down/api/postlog", host.AIService.Requests);
            }
            finally
            {
                MLConfigSetting._MLConfigSetting.AddOrUpdateSetting(MLConfigSetting.KeyLoggingBaseUrl, host.AIService.Url);
                MLConfigSetting._MLConfigSetting.AddOrUpdateSetting(MLConfigSetting.KeyLoggingBaseUrlFailover, "");
                TelemetryQueue.UpdateConfigSetting();
            }
        }

        [Fact]
        public void ComponentVariationsArePostedToTheService()
        {
            var host = TestHost.Started();
            var variation = new ComponentVariation { Type = "Scored", PageId = "p", ComponentId = "c", Selected = "v2", Variations = new[] { "v1", "v2" } };

            MLHelper.SendComponentVariationsAsync(variation, "p").Wait();

            var posted = host.AIService.Variations.Single(v => (string)v["Id"] == variation.Id);
            Assert.Equal("v2", (string)posted["Selected"]);
        }
    }
}
