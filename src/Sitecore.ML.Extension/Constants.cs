/*
 * Holds shared names and values for the extension: configuration keys, event and goal ids, names
 * such as LoadMLScore, a regex for spotting bots, and one process-wide cache. The service, logging
 * and config groups each have a URL or base-URL key and a token key, and each of those has a twin
 * key ending in ".Failover". Most members are constants. The Guid fields and MLCache are static
 * fields that are set once, when the class is first used.
 */
using System;

namespace Sitecore.ML.Extension
{
	public static class Constants
	{
		/// <summary>
		/// The goal is named here and identified by SitecoreAIClickedGoalId below.
		/// </summary>
		public const string SitecoreAIClickedGoalName = "SitecoreAIClicked";

		/// <summary>
		/// This id is kept as a string constant, unlike the Guid fields below, which are parsed at
		/// type initialisation.
		/// </summary>
		public const string ComponentLevelDefaultRuleId = "11111111-1111-1111-1111-111111111111";

		public static Guid InformationPageEventID = Guid.Parse("4fe4999a-f06d-4b02-9a5a-e4afa0957010");

		public static Guid MLComponentViewedEventId = Guid.Parse("7682F00D-04FA-49B2-A0A9-5D7DE940DCB8");

		public static Guid SitecoreAIClickedGoalId = Guid.Parse("7A65072C-9450-4FBB-B721-488809662428");

		public const int Zero = 0;

		public const int One = 1;

		public const string DashboardData = "DashboardData";

		public const string LoadMLScore = "LoadMLScore";

		public const string LoadMLConfig = "LoadMLConfig";

		public const string LoadMLScoreReadiness = "LoadMLScoreReadiness";

		public const string LoadMLComponentMapping = "LoadMLComponentMapping";

		public const string LoadMLComponentTest = "LoadMLComponentTest";

		public const string LoadMLDefaultScore = "LoadMLDefaultScore";

		/// <summary>
		/// Each alternative is tested as written, and whether case matters depends on the options
		/// the caller gives. For example, "examplebot/2.1" matches because "bot" is followed by
		/// "/", which falls outside [^a-z_0-9]. "robotics" also matches, through "robot".
		/// </summary>
		public const string DefaultBotPattern = "appinsights|http.*bot|crawler|robot|bot$|bot[^a-z_0-9]|validator|framework";

		/// <summary>
		/// Each setting key below is a literal string, so it has to equal the configured name
		/// character for character.
		/// </summary>
		public const string MLServiceUrlKey = "ML.Service.Url";

		public const string MLFailoverServiceUrlKey = "ML.Service.Url.Failover";

		public const string MLTokenKey = "ML.Service.Token";

		public const string MLFailoverTokenKey = "ML.Service.Token.Failover";

		public const string MLProductionEnabledKey = "ML.Procution.Enabled";

		public const string MLContactPercentageKey = "ML.ABTest.Contact.Percentage";

		public const string MLABTestIdKey = "ML.ABTest.Id";

		public const string MLABTestCellCountKey = "ML.ABTest.Cell.Count";

		public const string TimeoutSecKey = "ML.Service.API.TimeoutSec";

		public const string MLDisableScoreOptionKey = "ML.DisableScoreOption";

		public const string RetryMaxCountKey = "ML.Service.API.RetryMaxCount";

		public const string RetryWaitIntervalSecKey = "ML.Service.API.RetryWaitIntervalSec";

		public const string FailedReloadIntervalMinKey = "ML.Service.API.FailedReloadIntervalMin";

		public const string SuccessReloadIntervalMinKey = "ML.Service.API.SuccessReloadIntervalMin";

		public const string MLLoggingUrlKey = "ML.Logging.Url";

		public const string MLFailoverLoggingUrlKey = "ML.Logging.Url.Failover";

		public const string MLLoggingTokenKey = "ML.Logging.Token";

		public const string MLFailoverLoggingTokenKey = "ML.Logging.Token.Failover";

		public const string MLServiceBaseUrlKey = "ML.Service.BaseUrl";

		public const string MLLoggingBaseUrlKey = "ML.Logging.BaseUrl";

		public const string MLConfigBaseUrlKey = "ML.Config.BaseUrl";

		public const string MLFailoverServiceBaseUrlKey = "ML.Service.BaseUrl.Failover";

		public const string MLFailoverLoggingBaseUrlKey = "ML.Logging.BaseUrl.Failover";

		public const string MLFailoverConfigBaseUrlKey = "ML.Config.BaseUrl.Failover";

		public const string MLConfigTokenKey = "ML.Config.Token";

		public const string MLFailoverConfigTokenKey = "ML.Config.Token.Failover";

		/// <summary>
		/// These match the header names that TelemetryQueue writes as literals when it posts logs.
		/// </summary>
		public const string TenantIdKey = "TenantId";

		public const string AuthKey = "Authorization";

		public const string SitecoreAIConfigServiceURL = "SitecoreAIConfigServiceURL";

		public const string SitecoreAIConfigServiceJWT = "SitecoreAIConfigServiceJWT";

		public const string SitecoreAITenantID = "SitecoreAITenantID";

		public const string MLSession = "MLSession";

		/// <summary>
		/// There is one instance per AppDomain, created when Constants is first touched and shared
		/// by every request. It is named "MLCache" and passes 1024L as the size argument to
		/// Sitecore's Cache.
		/// </summary>
		public static Sitecore.Caching.Cache MLCache = new Sitecore.Caching.Cache("MLCache", 1024L);
	}
}
