namespace Sitecore.ML.Extension.RestApi
{
	using System.Collections.Generic;
	using System.Threading.Tasks;

	public interface IPoster
	{
		// Method for void return value
		void Post<T>(string url, T obj, IEnumerable<KeyValuePair<string, string>> headers, int timeoutInSeconds);

		// Method to return type TR and wait for response. Synccall
		TR Post<T, TR>(string url, T obj, IEnumerable<KeyValuePair<string, string>> headers, int timeoutInSeconds);

		// Method to return type TR and wait for response. Asynccall
		Task<TR> PostAsync<T, TR>(string url, T obj, IEnumerable<KeyValuePair<string, string>> headers, int timeoutInSeconds);

		// Method for void return value
		void Delete(string url, IEnumerable<KeyValuePair<string, string>> headers, int timeoutInSeconds);

		// Method to return type TR and wait for response. Synccall
		TR Delete<TR>(string url, IEnumerable<KeyValuePair<string, string>> headers, int timeoutInSeconds);

		// Method to return type TR and wait for response. Asynccall
		Task<TR> DeleteAsync<TR>(string url, IEnumerable<KeyValuePair<string, string>> headers, int timeoutInSeconds);
	}
}
