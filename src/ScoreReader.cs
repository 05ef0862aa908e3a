/*
 * Adds to Poster a POST of an already serialized JSON string that returns the response text, with
 * the same timeout, headers and failure mapping as Poster's methods.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using Sitecore.ML.Extension.RestApi.Ex;

namespace Sitecore.ML.Extension.RestApi
{
    [ExcludeFromCodeCoverage]
    public class ScoreReader : Poster
    {
        /// <summary>
        /// Runs PostJsonTextAsync on the thread pool and rethrows the inner exception of the
        /// AggregateException from .Result.
        /// </summary>
        public string PostJsonText(string url, IEnumerable<KeyValuePair<string, string>> headers, int timeoutInSeconds, string json)
        { try { return Task.Run(() => PostJsonTextAsync(url, headers, timeoutInSeconds, json)).Result; } catch (Exception ex) { throw ex.InnerException; } }

        /// <summary>
        /// Sends json exactly as given, with no serialization and no check that it is valid JSON.
        /// </summary>
        public async Task<string> PostJsonTextAsync(string url, IEnumerable<KeyValuePair<string, string>> headers, int timeoutInSeconds, string json)
        {
            // Built before the try, so a null json throws ArgumentNullException from StringContent
            // instead of being mapped.
            var content = new StringContent(json, Encoding.UTF8, "application/json");
            Exception exception = null;

            // The client lives only for this call and is disposed by the time the final throw
            // runs.
            using (var client = new HttpClient())
                try
                {
                    client.DefaultRequestHeaders.Accept.Clear();
                    client.Timeout = TimeSpan.FromSeconds(timeoutInSeconds);

                    foreach (var header in headers) { client.DefaultRequestHeaders.Add(header.Key, header.Value); }
                    client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

                    var response = await client.PostAsync(new Uri(url), content);

                    if (response.IsSuccessStatusCode)
                        return await response.Content.ReadAsStringAsync();
                    exception = RestApiException.CreateRestApiException(response);
                }
                catch (TaskCanceledException)
                {
                    exception = new RestServiceTimeoutException(url, timeoutInSeconds);
                }
                catch (Exception ex)
                {
                    if (ex.InnerException != null && ex.InnerException.Message.Contains(RestApiException.NoRemoteServer))
                        exception = new ServiceNotFoundException(ex.InnerException.Message, ex.InnerException);
                    else { exception = ex; }
                }

            // Reached only after a non-success status or a caught exception.
            throw exception;
        }
    }
}
