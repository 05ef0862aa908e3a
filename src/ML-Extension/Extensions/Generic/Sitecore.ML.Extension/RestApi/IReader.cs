namespace Sitecore.ML.Extension.RestApi
{
	using System.Collections.Generic;

	public interface IReader
	{
		TR Read<TR>(string url, IEnumerable<KeyValuePair<string, string>> headers, int timeoutInSeconds);

		string ReadJsonText(string url, IEnumerable<KeyValuePair<string, string>> headers, int timeoutInSeconds);
	}
}
