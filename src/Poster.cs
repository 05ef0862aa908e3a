/*
 * Sends JSON requests over HttpClient and turns failures into the RestApi exception types.
 * PostAsync and DeleteAsync each build a fresh HttpClient with the given timeout and headers. The
 * two PostStreamAsync overloads reuse a caller's client and send a body that CreateHttpContent
 * buffers in memory. The blocking methods run the async ones on the thread pool and unwrap the
 * exception. Every path maps a cancelled task to RestServiceTimeoutException, an inner message
 * containing RestApiException.NoRemoteServer to ServiceNotFoundException, and a non-success status
 * to the exception from RestApiException.CreateRestApiException.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using Sitecore.ML.Extension.RestApi.Ex;

namespace Sitecore.ML.Extension.RestApi
{
    [ExcludeFromCodeCoverage]
    public class Poster : IPoster
    {
        /// <summary>
        /// Used only when writing request bodies: null properties are left out, and dates get a
        /// fixed pattern with milliseconds in which T and Z are literal characters.
        /// </summary>
        private static JsonSerializerSettings _jsonSettings = new JsonSerializerSettings { DateFormatString = "yyyy-MM-dd'T'HH:mm:ss.fff'Z'", NullValueHandling = NullValueHandling.Ignore};

        /// <summary>
        /// Asks PostAsync for bool so the response body is never read. Task.Run keeps PostAsync's
        /// awaits off the caller's blocked context, and the catch rethrows the inner exception of
        /// the AggregateException that .Result raises, so callers see the same types as the async
        /// method.
        /// </summary>
        public void Post<T>(string url, T obj, IEnumerable<KeyValuePair<string, string>> headers, int timeoutInSeconds)
        {
            try { var result = Task.Run(() => PostAsync<T, bool>(url, obj, headers, timeoutInSeconds)).Result; }
            catch (Exception ex) { throw ex.InnerException; }
        }

        /// <summary>
        /// Returns the deserialized response, or false for TR of bool without reading the body.
        /// </summary>
        public TR Post<T, TR>(string url, T obj, IEnumerable<KeyValuePair<string, string>> headers, int timeoutInSeconds)
        {
            try { return Task.Run(() => PostAsync<T, TR>(url, obj, headers, timeoutInSeconds)).Result; }
            catch (Exception ex) { throw ex.InnerException; }
        }

        /// <summary>
        /// Writes compact UTF-8 JSON without a byte order mark; leaveOpen is true, so disposing the
        /// writer flushes it but leaves stream open to be rewound and sent.
        /// </summary>
        static void SerializeJsonIntoStream(object value, Stream stream)
        {
            using (var sw = new StreamWriter(stream, new UTF8Encoding(false), 1024, true))
            using (var jtw = new JsonTextWriter(sw) { Formatting = Formatting.None })
            {
                var js = JsonSerializer.Create(_jsonSettings);
                js.Serialize(jtw, value);
                jtw.Flush();
            }
        }

        /// <summary>
        /// Returns null for null content, so the request carries no body; otherwise the returned
        /// StreamContent owns the MemoryStream and disposes it with itself.
        /// </summary>
        private static HttpContent CreateHttpContent(object content)
        {
            HttpContent httpContent = null;

            if (content != null)
            {
                var ms = new MemoryStream();
                SerializeJsonIntoStream(content, ms);
                // Serializing leaves the position at the end, and StreamContent sends from the
                // current position, so without this rewind the body would be empty.
                ms.Seek(0, SeekOrigin.Begin);
                httpContent = new StreamContent(ms);
                httpContent.Headers.ContentType = new MediaTypeHeaderValue("application/json");
            }

            return httpContent;
        }

        /// <summary>
        /// Headers go on this request only, not on the client's defaults, and the client is not
        /// disposed here. A null headers sequence fails in this loop, before the try, and is not
        /// mapped.
        /// </summary>
        public async Task<TR> PostStreamAsync<TR>(HttpClient client, string url, object obj, IEnumerable<KeyValuePair<string, string>> headers)
        {
            Exception exception = null;

            using (var request = new HttpRequestMessage(HttpMethod.Post, url))
            {
                foreach (var header in headers)
                {
                    request.Headers.Add(header.Key, header.Value);
                }

                using (var httpContent = CreateHttpContent(obj))
                {
                    request.Content = httpContent;

                    try
                    {
                        // ResponseHeadersRead returns once headers arrive, and the body is read
                        // only on success; disposing the response releases it otherwise.
                        using (var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead)
                            .ConfigureAwait(false))
                        {
                            if (response.IsSuccessStatusCode)
                            {
                                // For TR of bool the body is skipped and false is returned, so
                                // success is shown only by the absence of an exception.
                                return typeof(TR) == typeof(bool)? default(TR) : JsonConvert.DeserializeObject<TR>(await response.Content.ReadAsStringAsync());
                            }

                            // Only a non-success status gets here; the throw below runs after the
                            // response is disposed. A cancellation reports client.Timeout
                            // truncated to whole seconds, for example 90.5 s as 90.
                            exception = RestApiException.CreateRestApiException(response);
                        }
                    }
                    catch (TaskCanceledException) { exception = new RestServiceTimeoutException(url, (int)client.Timeout.TotalSeconds); }
                    catch (Exception ex)
                    {
                        // Anything without that inner message is rethrown unchanged.
                        if(ex.InnerException != null && ex.InnerException.Message.Contains(RestApiException.NoRemoteServer))
                        { exception = new ServiceNotFoundException(ex.InnerException.Message, ex.InnerException); }
                        else { exception = ex; }
                    }

                    throw exception;
                }
            }
        }

        /// <summary>
        /// Owns and disposes one HttpClient per call, so the timeout and headers affect only this
        /// request; the body is serialized with _jsonSettings into UTF-8 StringContent.
        /// </summary>
        public async Task<TR> PostAsync<T, TR>(string url, T obj, IEnumerable<KeyValuePair<string, string>> headers, int timeoutInSeconds)
        {
            Exception exception = null;

            using (var client = new HttpClient())
            {
                try
                {
                    client.DefaultRequestHeaders.Accept.Clear();
                    // A zero or negative timeoutInSeconds makes this setter throw
                    // ArgumentOutOfRangeException, which the general catch rethrows unchanged.
                    client.Timeout = TimeSpan.FromSeconds(timeoutInSeconds);

                    foreach (var header in headers)
                    {
                        client.DefaultRequestHeaders.Add(header.Key, header.Value);
                    }

                    // Added after the caller's headers, so application/json is always among the
                    // accepted types even when an Accept header was passed.
                    client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

                    var json = new StringContent(JsonConvert.SerializeObject(obj, _jsonSettings), Encoding.UTF8, "application/json");

                    var response = await client.PostAsync(new Uri(url), json);

                    if (response.IsSuccessStatusCode)
                    {
                        // Read with a default JsonSerializer, not _jsonSettings.
                        return typeof(TR) == typeof(bool) ? default(TR) : new JsonSerializer().Deserialize<TR>(new JsonTextReader(new StringReader(await response.Content.ReadAsStringAsync())));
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

                // Reached only after a non-success status or a caught exception; success has
                // already returned.
                throw exception;
            }
        }

        /// <summary>
        /// Blocking DELETE that ignores the body, through DeleteAsync&lt;bool&gt;, unwrapping the
        /// exception as Post does.
        /// </summary>
        public void Delete(string url, IEnumerable<KeyValuePair<string, string>> headers, int timeoutInSeconds)
        {
            try { var result = Task.Run(() => DeleteAsync<bool>(url, headers, timeoutInSeconds)).Result; }
            catch (Exception ex) { throw ex.InnerException; }
        }

        public TR Delete<TR>(string url, IEnumerable<KeyValuePair<string, string>> headers, int timeoutInSeconds)
        {
            try { return Task.Run(() => DeleteAsync<TR>(url, headers, timeoutInSeconds)).Result; }
            catch (Exception ex) { throw ex.InnerException; }
        }

        /// <summary>
        /// Same flow as PostAsync but with DELETE and no request body, including the bool shortcut
        /// and the failure mapping.
        /// </summary>
        public async Task<TR> DeleteAsync<TR>(string url, IEnumerable<KeyValuePair<string, string>> headers, int timeoutInSeconds)
        {
            Exception exception = null;

            using (var client = new HttpClient())
            {
                try
                {
                    client.DefaultRequestHeaders.Accept.Clear();
                    client.Timeout = TimeSpan.FromSeconds(timeoutInSeconds);

                    foreach (var header in headers)
                    {
                        client.DefaultRequestHeaders.Add(header.Key, header.Value);
                    }

                    client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

                    var response = await client.DeleteAsync(new Uri(url));

                    if (response.IsSuccessStatusCode)
                    {
                        return typeof(TR) == typeof(bool) ? default(TR) : new JsonSerializer().Deserialize<TR>(new JsonTextReader(new StringReader(await response.Content.ReadAsStringAsync())));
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
        }

        /// <summary>
        /// Same as PostStreamAsync&lt;TR&gt; but returns the body text without parsing it.
        /// </summary>
        public async Task<string> PostStreamAsync(HttpClient client, string url, object obj, IEnumerable<KeyValuePair<string, string>> headers)
        {
            Exception exception = null;

            using (var request = new HttpRequestMessage(HttpMethod.Post, url))
            {
                foreach (var header in headers)
                {
                    request.Headers.Add(header.Key, header.Value);
                }

                using (var httpContent = CreateHttpContent(obj))
                {
                    request.Content = httpContent;

                    try
                    {
                        using (var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false))
                        {
                            if (response.IsSuccessStatusCode)
                            {
                                return await response.Content.ReadAsStringAsync();
                            }

                            exception = RestApiException.CreateRestApiException(response);
                        }
                    }
                    catch (TaskCanceledException) { exception = new RestServiceTimeoutException(url, (int)client.Timeout.TotalSeconds); }
                    catch (Exception ex)
                    {
                        if (ex.InnerException != null && ex.InnerException.Message.Contains(RestApiException.NoRemoteServer))
                        { exception = new ServiceNotFoundException(ex.InnerException.Message, ex.InnerException); }
                        else { exception = ex; }
                    }

                    throw exception;
                }
            }
        }
    }
}
