/*
 * Declares the contract for sending JSON with POST and for DELETE requests, in blocking and
 * task-based forms, and Poster implements it. Each call takes extra request headers and, except
 * for the stream overloads, a timeout in seconds.
 */
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;

namespace Sitecore.ML.Extension.RestApi
{
    public interface IPoster
    {
        void Post<T>(string url, T obj, IEnumerable<KeyValuePair<string, string>> headers, int timeoutInSeconds);
        TR Post<T, TR>(string url, T obj, IEnumerable<KeyValuePair<string, string>> headers, int timeoutInSeconds);
        /// <summary>
        /// Sends through a caller-supplied HttpClient, so its timeout and lifetime belong to the
        /// caller.
        /// </summary>
        Task<string> PostStreamAsync(HttpClient client, string url, object obj, IEnumerable<KeyValuePair<string, string>> headers);
        Task<TR> PostStreamAsync<TR>(HttpClient client, string url, object obj, IEnumerable<KeyValuePair<string, string>> headers);
        Task<TR> PostAsync<T, TR>(string url, T obj, IEnumerable<KeyValuePair<string, string>> headers, int timeoutInSeconds);
        void Delete(string url, IEnumerable<KeyValuePair<string, string>> headers, int timeoutInSeconds);
        TR Delete<TR>(string url, IEnumerable<KeyValuePair<string, string>> headers, int timeoutInSeconds);
        Task<TR> DeleteAsync<TR>(string url, IEnumerable<KeyValuePair<string, string>> headers, int timeoutInSeconds);
    }
}
