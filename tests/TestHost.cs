using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Sitecore.Analytics;
using Sitecore.Analytics.Data;
using Sitecore.Configuration;
using Sitecore.ML.Extension.ConfigMgmt;
using Newtonsoft.Json.Linq;
using Sitecore.ML.Extension.Example;
using Sitecore.ML.Extension.Telemetry;
using Sitecore.Pipelines;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Sitecore.ML.Extension.Tests
{
    // One Sitecore host for the test process, as the plug-in keeps its settings in static state.
    public static class TestHost
    {
        /// <summary>
        /// Lazy builds the host once, on first use. Sitecore's log writer is silenced before the
        /// host starts.
        /// </summary>
        private static readonly Lazy<SitecoreHost> _host = new Lazy<SitecoreHost>(() =>
        {
            Sitecore.Diagnostics.Log.Writer = TextWriter.Null;
            string baseDir = AppDomain.CurrentDomain.BaseDirectory;
            return new SitecoreHost(Path.Combine(baseDir, "webroot"), Path.Combine(baseDir, "sample-data.json"));
        });

        public static SitecoreHost Host => _host.Value;

        public static string SettingsFile => Path.Combine(Host.WebRoot, "App_Config\\Include\\ML\\MLServiceSettings.xml");

        // Runs the initialize pipeline from a plug-in that has loaded nothing yet, with the given config service token.
        public static void Initialize(string configToken)
        {
            Thread.Sleep(300); // lets a component settings load that an earlier start left running end first
            // Clearing these flags and the file makes the initialize pipeline behave as a first
            // start, so tests can see what it writes.
            MLConfigSetting._MLConfigSetting.Loaded = false;
            MLConfigSetting._MLConfigSetting.SettingsMap = new Dictionary<string, string>();
            MLComponentSetting._MLComponentSetting.Loaded = false;
            File.Delete(SettingsFile);
            Settings.SetSetting("ML.Config.Token", configToken);
            Host.RunPipeline("initialize", new PipelineArgs());
        }

        public static SitecoreHost Started()
        {
            // Reinitialize only when an earlier test left other settings or no component settings,
            // then wait for the load so tests can rely on them.
            if (MLConfigSetting._MLConfigSetting.GetSetting(MLConfigSetting.KeyServiceBaseUrl) != Host.AIService.Url || !MLComponentSetting._MLComponentSetting.Loaded)
            {
                Initialize(Host.AIService.Token);
                MLComponentSetting.LoadSettingsFromService().Wait();
            }
            return Host;
        }

        public static int Count(string request)
        {
            // Requests is locked because the service adds to it from other threads.
            lock (Host.AIService.Requests) { return Host.AIService.Requests.Count(r => r == request); }
        }

        public static IEnumerable<PageEventData> PageEvents(string name)
        {
            return Tracker.Current.Interaction.GetPages().SelectMany(p => p.PageEvents).Where(e => e.Name == name).ToList();
        }

        // Runs the body with the given plug-in settings, read anew by refresh, then puts the earlier values back.
        public static void WithSettings(Dictionary<string, string> settings, Action refresh, Action body)
        {
            // Earlier values are captured before any overwrite so that finally can restore them
            // even if body throws.
            var earlier = settings.Keys.ToDictionary(k => k, k => MLConfigSetting._MLConfigSetting.GetSetting(k));
            foreach (var setting in settings) { MLConfigSetting._MLConfigSetting.AddOrUpdateSetting(setting.Key, setting.Value); }
            refresh();
            try { body(); }
            finally
            {
                foreach (var setting in earlier) { MLConfigSetting._MLConfigSetting.AddOrUpdateSetting(setting.Key, setting.Value); }
                refresh();
            }
        }

        // Waits for a telemetry item to reach the logging service, flushing the queue once its interval has passed.
        public static void WaitForLog(Func<JToken, bool> match)
        {
            var logs = Host.AIService.Logs;
            WaitFor(() =>
            {
                TelemetryQueue.Instance().ProcessQueue().Wait();
                lock (logs) { return logs.Any(match); }
            });
        }

        public static void WaitFor(Func<bool> condition)
        {
            // Polls up to 100 times at 100 ms intervals, about 10 s in all. The final check fails
            // the test if the condition never held.
            for (int i = 0; i < 100 && !condition(); i++)
            {
                Thread.Sleep(100);
            }
            Assert.True(condition());
        }
    }
}
