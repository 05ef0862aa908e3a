/*
 * Three severity levels with implicit values Info 0, Warn 1, Error 2.
 */
namespace Sitecore.ML.Extension.Telemetry
{
	public enum SeverityLevel
	{
		Info,
		Warn,
		Error
	}
}
