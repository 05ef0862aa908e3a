/*
 * Distinguishes random from scored actions. Random is 0, the enum's default value.
 */
namespace Sitecore.ML.Extension.Event.Model
{
	public enum MLActionType
	{
		Random = 0,

		Scored,
	}
}
