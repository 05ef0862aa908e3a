/*
 * Checks that telemetry items reach the logging service, and its failover when the main URL is
 * down. Also checks that component variations are posted to the AI service.
 */
using System;
using System.Collections.Generic;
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
            // Queues an Info item and blocks until the logging stub has received it.
            TelemetryQueue.Instance().QueueItem(new TelemetryItem { EventName = "Plugin", EventProperty = new EventProperty { Message = message, Severity = "Info" } });
            TestHost.WaitForLog(l => (string)l["EventProperty"]["Message"] == message);
        }

        [Fact]
        public void TelemetryReachesTheLoggingServiceOrItsFailover()
        {
            var host = TestHost.Started();
            // A GUID in the message keeps an earlier run's log entry from matching.
            Log("main " + Guid.NewGuid());

            var settings = new Dictionary<string, string> { [MLConfigSetting.KeyLoggingBaseUrl] = host.AIService.Url + "/down", [MLConfigSetting.KeyLoggingBaseUrlFailover] = host.AIService.Url };
            TestHost.WithSettings(settings, TelemetryQueue.UpdateConfigSetting, () =>
            {
                Log("failover " + Guid.NewGuid());
                // Proves the main logging URL was tried before the failover received the item.
                Assert.Contains("POST /down/api/postlog", host.AIService.Requests);
            });
        }

        [Fact]
        public void ComponentVariationsArePostedToTheService()
        {
            var host = TestHost.Started();
            var variation = new ComponentVariation { Type = "Scored", PageId = "p", ComponentId = "c", Selected = "v2", Variations = new[] { "v1", "v2" } };

            MLHelper.SendComponentVariationsAsync(variation, "p").Wait();

            // The test sets no Id, so the posted copy is found by the Id the object itself
            // carries.
            var posted = host.AIService.Variations.Single(v => (string)v["Id"] == variation.Id);
            Assert.Equal("v2", (string)posted["Selected"]);
        }
    }
}
