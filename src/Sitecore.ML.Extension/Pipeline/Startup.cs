/*
 * Runs at pipeline start. It bootstraps ML configuration and checks component settings once; a
 * failure there is only logged, and startup continues. It then starts two static repeating timers
 * that, every 60000 ms (one minute), recheck setting loading and component score readiness with a
 * false flag. System.Timers.Timer raises Elapsed on thread-pool threads, so these checks run
 * alongside request handling.
 */
using Sitecore.ML.Extension.ConfigMgmt;
using Sitecore.Pipelines;
using System;
using System.Timers;

namespace Sitecore.ML.Extension.Pipeline
{
    public class Startup
    {
        private static System.Timers.Timer _SettingLoaderTimer = new System.Timers.Timer();
        private static System.Timers.Timer _UseMLScoreTimer = new System.Timers.Timer();

        public void Process(PipelineArgs args)
        {
            Sitecore.Diagnostics.Log.Info("Startup: Bootstraping Sitecore Machine Learning configuration", "Startup");

            try
            {
                MLConfigSetting.BootStrapSetting();
                MLComponentSetting.CheckMLComponentSettings(true);

            }
            catch (Exception e)
            {
                Sitecore.Diagnostics.Log.Error($"Startup: Unable to boostrap Sitecore Machine Learning configuration: " + e.ToString(), "Startup");
            }

            _SettingLoaderTimer.Interval = 60000;
            _SettingLoaderTimer.Elapsed += OnTimedEvent;
            _SettingLoaderTimer.AutoReset = true;
            _SettingLoaderTimer.Enabled = true;

            //Use Machine Learning Score Timer
            _UseMLScoreTimer.Interval = 60000;
            _UseMLScoreTimer.Elapsed += OnMLScoreReadinessTimedEvent;
            _UseMLScoreTimer.AutoReset = true;
            _UseMLScoreTimer.Enabled = true;
        }


        private static void OnTimedEvent(System.Object source, System.Timers.ElapsedEventArgs e)
        {
            MLConfigSetting.CheckSettingLoading(false);
        }

        private static void OnMLScoreReadinessTimedEvent(System.Object source, System.Timers.ElapsedEventArgs e)
        {
            MLComponentSetting.CheckMLComponentSettings(false);
        }
    }
}
