/*
 * Declares GET operations that return a deserialized object or the raw JSON text, blocking or
 * task-based, each with extra headers and a timeout in seconds.
 */
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;

namespace Sitecore.ML.Extension.RestApi
{
    public interface IReader
    {
        Task<TR> ReadAsync<TR>(string url, IEnumerable<KeyValuePair<string, string>> headers, int timeoutInSeconds);
        Task<string> ReadJsonTextAsync(string url, IEnumerable<KeyValuePair<string, string>> headers, int timeoutInSeconds);
        T Read<T>(string url, IEnumerable<KeyValuePair<string, string>> headers, int timeoutInSeconds);
        string ReadJsonText(string url, IEnumerable<KeyValuePair<string, string>> headers, int timeoutInSeconds);
    }
}
