/*
 * Turns HTTP responses into typed exceptions. ParseResponse maps the status code to
 * RestApiException or one of its subclasses, and returns null for the listed success codes.
 * ParseHttpErrorObject reads the body and parses it as JSON or XML into an Error, whose fields are
 * copied into the exception's backing fields. The status code is set at the end for every branch.
 * RestServiceTimeoutException stands apart and formats its message from a timeout in seconds.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Xml.Linq;
using Sitecore.ML.Extension.Event.Model;

namespace Sitecore.ML.Extension.RestApi.Ex
{
    /// <summary>
    /// Message is overridden to return _message, so an instance built with the (message, inner)
    /// constructor reports "" as its Message unless _message is later assigned.
    /// </summary>
    [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
    public class RestApiException : Exception
    {
        internal RestApiException() { }

        internal RestApiException(string message, Exception inner) : base(message, inner) { }

        /// <summary>
        /// Callers get null for the success codes listed in ParseResponse, so they must check for
        /// null before throwing the result.
        /// </summary>
        public static RestApiException CreateRestApiException(HttpResponseMessage response)
        {
            return ParseResponse(response);
        }

        public HttpStatusCode HttpStatusCode
        {
            get
            {
                return _statusCode;
            }
        }


        public override string Message
        {
            get
            {
                return _message;
            }
        }

        public string ExceptionType
        {
            get { return _exceptionType; }
        }

        public string ExceptionStacktrace
        {
            get { return _exceptionStacktrace; }
        }

        public string MessageDetail
        {
            get { return _messageDetail; }
        }

        public Dictionary<string, string> ModelStateErrors
        {
            get { return _modelStateErrors; }
        }

        public const string NoRemoteServer = "Unable to connect to the remote server";

        private HttpStatusCode _statusCode;
        internal string _message = "";
        private string _exceptionType = "";
        private string _exceptionStacktrace = "";
        private string _messageDetail = "";
        private Dictionary<string, string> _modelStateErrors = new Dictionary<string, string>();

        /// <summary>
        /// A 404 whose parsed message contains any of these substrings becomes
        /// ServiceNotFoundException, marking an unreachable service rather than missing data.
        /// </summary>
        static string[] ServiceNotAvailableMessages = {
                "No HTTP resource was found that matches the request URI",
                "The requested URL was not found on the server",
                "Content is currently unavailable",
                "default backend - 404",
                NoRemoteServer
            };

        private static RestApiException ParseResponse(HttpResponseMessage response)
        {
            RestApiException e;

            switch (response.StatusCode)
            {
                // Only these 2xx codes count as success. Any other code, such as 207, falls
                // through to the default branch and yields a plain RestApiException.
                case HttpStatusCode.OK:
                case HttpStatusCode.Created:
                case HttpStatusCode.Accepted:
                case HttpStatusCode.NonAuthoritativeInformation:
                case HttpStatusCode.NoContent:
                case HttpStatusCode.ResetContent:
                case HttpStatusCode.PartialContent:

                    return null; // no exception

                // The body is parsed once into a DataNotFoundException and its message is checked
                // against the service-unavailable markers. On a match, every field is copied into
                // a new ServiceNotFoundException, because the type of an existing object cannot
                // change.
                case HttpStatusCode.NotFound:

                    DataNotFoundException exNotFound = new DataNotFoundException();
                    ParseHttpErrorObject(exNotFound, response);
                    if (ServiceNotAvailableMessages.Any(
                        r => exNotFound.Message.Contains(r)))
                    {

                        e = new ServiceNotFoundException()
                        {
                            // copy properties from base to over
                            _statusCode = exNotFound.HttpStatusCode,
                            _message = exNotFound.Message,
                            _exceptionType = exNotFound.ExceptionType,
                            _exceptionStacktrace = exNotFound.ExceptionStacktrace,
                            _messageDetail = exNotFound.MessageDetail,
                            _modelStateErrors = exNotFound.ModelStateErrors
                        };
                    }
                    else
                    {
                        e = exNotFound;
                    }
                    break;

                case HttpStatusCode.BadRequest:
                    e = new BadRequestException();
                    ParseHttpErrorObject(e, response);
                    break;

                case HttpStatusCode.Unauthorized:
                    e = new UnauthorizedException();
                    ParseHttpErrorObject(e, response);
                    break;

                // Forbidden, Conflict and InternalServerError share the default branch and produce
                // a plain RestApiException.
                case HttpStatusCode.Forbidden:
                case HttpStatusCode.Conflict:
                case HttpStatusCode.InternalServerError:

                default:
                    e = new RestApiException();
                    ParseHttpErrorObject(e, response);
                    break;
            }

            // Set here for every branch, because the parsing path only sets the status code when
            // the body is empty.
            e._statusCode = response.StatusCode; //important to capture but base message passed to concretes have no knowledge of status code

            return e;
        }

        /// <summary>
        /// Read failures are swallowed, which leaves the body empty. An empty body gives a message
        /// of response.ToString() and no further fields.
        /// </summary>
        private static void ParseHttpErrorObject(RestApiException ex, HttpResponseMessage response)
        {
            string body = "";
            try
            {
                body = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            }
            catch (Exception) { }

            if (string.IsNullOrEmpty(body))
            {
                ex._statusCode = response.StatusCode;
                ex._message = response.ToString(); //set eror message to status if body is empty
                return;
            }


            // MediaType excludes parameters, so "application/json; charset=utf-8" still goes to
            // the JSON parser. Any other type, or a missing Content-Type header, goes to the XML
            // parser.
            Error error = response.Content.Headers.ContentType?.MediaType == "application/json" ? ParseJsonResponse(body) : ParseXmlResponse(body);

            // Joined with one space. For example, Message "Bad input" and ExceptionMessage "Name
            // missing" give "Bad input Name missing".
            ex._message = error.Message + " " + error.ExceptionMessage;
            ex._exceptionType = error.ExceptionType;
            ex._exceptionStacktrace = error.StackTrace;
            ex._messageDetail = error.MessageDetail;

            ex._modelStateErrors = error.ModelState;
        }

        /// <summary>
        /// Missing JSON fields keep their template defaults. Msg, error, Message and message are
        /// appended in that order, joined by ": ". For example,
        /// {"error":"invalid_grant","message":"expired"} gives "invalid_grant: expired".
        /// </summary>
        public static Error ParseJsonResponse(string httpErrorObject)
        {

            var e = new Error() { Message = "", ModelState = new Dictionary<string, string>() };

            var arg = new
            {
                Msg = "",
                error = "",
                message = "",

                Message = "",
                error_description = "",
                ExceptionMessage = "",
                exception = "",
                MessageDetail = "",
                StackTrace = "",
                ExceptionType = "",
                ModelState = new Dictionary<string, string[]>()
            };

            // Any deserialization failure, such as a body that is not JSON, replaces Message with
            // the whole raw body.
            try
            {
                var error = JsonConvert.DeserializeAnonymousType(httpErrorObject, arg);
                if (!string.IsNullOrEmpty(error.Msg))
                {
                    e.Message = error.Msg;
                }

                if (!string.IsNullOrEmpty(error.error))
                {
                    e.Message = e.Message + (string.IsNullOrEmpty(e.Message) ? "" : ": ") + error.error;
                }

                if (!string.IsNullOrEmpty(error.Message))
                {
                    e.Message = e.Message + (string.IsNullOrEmpty(e.Message) ? "" : ": ") + error.Message;
                }

                if (!string.IsNullOrEmpty(error.message))
                {
                    e.Message = e.Message + (string.IsNullOrEmpty(e.Message) ? "" : ": ") + error.message;
                }

                // error_description wins over ExceptionMessage, and exception is then appended
                // with no separator.
                e.ExceptionMessage = (!string.IsNullOrEmpty(error.error_description) ? error.error_description : error.ExceptionMessage) + (!string.IsNullOrEmpty(error.exception) ? error.exception : "");

                // When ExceptionType is absent, the error code from the error field is used as the
                // type.
                e.ExceptionType = !string.IsNullOrEmpty(error.ExceptionType) ? error.ExceptionType : error.error;
                e.StackTrace = error.StackTrace;

                e.MessageDetail = error.MessageDetail;

                //When model state errors
                if (error.ModelState != null && error.ModelState.Any())
                {
                    // Each field's array of messages is joined with spaces. For example, "Name":
                    // ["required", "too long"] becomes "required too long".
                    foreach (var kvp in error.ModelState.Select(kvp => new { kvp.Key, Value = string.Join(" ", kvp.Value) }))
                        e.ModelState.Add(kvp.Key, kvp.Value);
                }
            }
            catch (Exception)
            {
                // general http error content is not in Rest API proper format
                e.Message = httpErrorObject;
            }

            return e;
        }

        /// <summary>
        /// Expects a root element named Error, and only its direct children are read. Without that
        /// root, or on unparsable XML, the raw body becomes Message.
        /// </summary>
        public static Error ParseXmlResponse(string httpErrorObject)
        {
            var e = new Error() { Message = "", ModelState = new Dictionary<string, string>() };

            try
            {
                XElement error = XDocument.Parse(httpErrorObject).Element(Error.ErrorElement);
                if (error == null)
                {
                    // general http error content is not in Rest API proper format
                    e.Message = httpErrorObject;
                    return e;
                }

                var modelState = error.Element(Error.ModelStateElement);
                if (modelState != null)
                {
                    // Each child element's name becomes the key and its text becomes the value. A
                    // repeated child name makes Add throw, and the catch then sets Message to the
                    // raw body.
                    foreach (var node in modelState.Elements())
                    {
                        string key = node.Name.ToString();
                        string value = node.Value;
                        e.ModelState.Add(key, value);
                    }
                }

                var exMessage = error.Element(Error.MessageElement);
                if (exMessage != null)
                {
                    e.Message = exMessage.Value;
                }

                var exExceptionMessage = error.Element(Error.ExceptionMessageElement);
                if (exExceptionMessage != null)
                {
                    e.ExceptionMessage = exExceptionMessage.Value;
                }

                var exType = error.Element(Error.ExceptionTypeElement);
                if (exType != null)
                {
                    e.ExceptionType = exType.Value;
                }

                var exStackTrace = error.Element(Error.StackTraceElement);
                if (exStackTrace != null)
                {
                    e.StackTrace = exStackTrace.Value;
                }

                var exMessageDetail = error.Element(Error.MessageDetailElement);
                if (exMessageDetail != null)
                {
                    e.MessageDetail = exMessageDetail.Value;
                }
            }
            catch (Exception)
            {
                // general http error content is not in Rest API proper format
                e.Message = httpErrorObject;
            }

            return e;
        }
    }


    /// <summary>
    /// The element-name constants drive ParseXmlResponse. Both parsers fill this class as their
    /// common result.
    /// </summary>
    public class Error
    {
        public const string ErrorElement = "Error";
        public const string MessageElement = "Message";
        public const string ExceptionMessageElement = "ExceptionMessage";
        public const string ExceptionTypeElement = "ExceptionType";
        public const string StackTraceElement = "StackTrace";
        public const string MessageDetailElement = "MessageDetail";
        public const string ModelStateElement = "ModelState";

        public string Message { get; set; }
        public string ExceptionMessage { get; set; }
        public string ExceptionType { get; set;}
        public string StackTrace { get; set; }
        public string MessageDetail { get; set; }

        public Dictionary<string, string> ModelState { get; set; }
    }

    /// <summary>
    /// The message depends only on the timeout seconds. For example, 30 yields "...took longer than
    /// 30 seconds. Check your result soon."
    /// </summary>
    [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
    public class RestServiceTimeoutException : Exception
    {
        private readonly int _seconds;
        private string _url;

        public RestServiceTimeoutException(string url, int timeoutSeconds)
        {
            _url = url;
            _seconds = timeoutSeconds;
        }

        public override string Message
        {
            get { return string.Format("The action may be still pending for completion in remote service as it took longer than {0} seconds. Check your result soon.", _seconds); }
        }
    }

}
