/*
 * Reads REST resources with GET over a fresh HttpClient per call and returns either the body
 * deserialized into the requested type or the raw text. The blocking methods run the async ones on
 * the thread pool and rethrow the inner exception of the AggregateException from .Result. Failures
 * map as in Poster: cancellation to RestServiceTimeoutException, an inner message containing
 * RestApiException.NoRemoteServer to ServiceNotFoundException, and a non-success status to
 * RestApiException.CreateRestApiException's result.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using Sitecore.ML.Extension.RestApi.Ex;

namespace Sitecore.ML.Extension.RestApi
{
    [ExcludeFromCodeCoverage]
    public class Reader : IReader
    {
        /// <summary>
        /// Task.Run matters because the awaits in ReadAsync do not use ConfigureAwait(false) and
        /// would otherwise need the caller's blocked context.
        /// </summary>
        public T Read<T>(string url, IEnumerable<KeyValuePair<string, string>> headers, int timeoutInSeconds)
        { try { return Task.Run(() => ReadAsync<T>(url, headers, timeoutInSeconds)).Result; } catch (Exception ex) { throw ex.InnerException; } }
        public string ReadJsonText(string url, IEnumerable<KeyValuePair<string, string>> headers, int timeoutInSeconds)
        { try { return Task.Run(() => ReadJsonTextAsync(url, headers, timeoutInSeconds)).Result; } catch (Exception ex) { throw ex.InnerException; } }

        public async Task<TR> ReadAsync<TR>(string url, IEnumerable<KeyValuePair<string, string>> headers, int timeoutInSeconds)
        {
            Exception exception = null;

            // The using covers only the try statement, so the client is already disposed when the
            // final throw runs.
            using (var client = new HttpClient())
                try
                {
                    client.DefaultRequestHeaders.Accept.Clear();
                    // A zero or negative timeoutInSeconds throws ArgumentOutOfRangeException here,
                    // which is rethrown unchanged.
                    client.Timeout = TimeSpan.FromSeconds(timeoutInSeconds);

                    // A null headers sequence throws here inside the try and is rethrown
                    // unchanged, since it has no inner exception.
                    foreach (var header in headers)
                    {
                        client.DefaultRequestHeaders.Add(header.Key, header.Value);
                    }

                    client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

                    var response = await client.GetAsync(new Uri(url));

                    if (response.IsSuccessStatusCode)
                    {
                        var json = await response.Content.ReadAsStringAsync();
                        TextReader tr = new StringReader(json);
                        JsonSerializer serializer = new JsonSerializer();
                        // Uses a default JsonSerializer, so Poster's date and null settings play
                        // no part in reading.
                        return serializer.Deserialize<TR>(new JsonTextReader(tr));
                    }

                    exception = RestApiException.CreateRestApiException(response);
                }
                catch (TaskCanceledException) { exception = new RestServiceTimeoutException(url, timeoutInSeconds); }
                catch (Exception ex)
                {
                    if (ex.InnerException != null && ex.InnerException.Message.Contains(RestApiException.NoRemoteServer))
                    { exception = new ServiceNotFoundException(ex.InnerException.Message, ex.InnerException); }
                    else { exception = ex; }
                }

            throw exception;
        }

        /// <summary>
        /// Same request as ReadAsync but returns the body text untouched, leaving parsing to the
        /// caller.
        /// </summary>
        public async Task<string> ReadJsonTextAsync(string url, IEnumerable<KeyValuePair<string, string>> headers, int timeoutInSeconds)
        {
            Exception exception = null;

            using (var client = new HttpClient())
                try
                {
                    client.DefaultRequestHeaders.Accept.Clear();
                    client.Timeout = TimeSpan.FromSeconds(timeoutInSeconds);

                    foreach (var header in headers)
                    {
                        client.DefaultRequestHeaders.Add(header.Key, header.Value);
                    }

                    client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

                    var response = await client.GetAsync(new Uri(url));

                    if (response.IsSuccessStatusCode)
                    {
                        return await response.Content.ReadAsStringAsync();
                    }

                    exception = RestApiException.CreateRestApiException(response);
                }
                catch (TaskCanceledException) { exception = new RestServiceTimeoutException(url, timeoutInSeconds); }
                catch (Exception ex)
                {
                    if (ex.InnerException != null && ex.InnerException.Message.Contains(RestApiException.NoRemoteServer))
                    { exception = new ServiceNotFoundException(ex.InnerException.Message, ex.InnerException); }
                    else { exception = ex; }
                }

            // Reached only when the status was not a success or an exception was caught.
            throw exception;
        }
    }
}
