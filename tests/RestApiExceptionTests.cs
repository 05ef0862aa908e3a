/*
 * Checks that RestApiException.CreateRestApiException turns an HTTP response into an exception
 * subtype chosen by status code. For 404, the body message decides between
 * ServiceNotFoundException and DataNotFoundException. The message and model-state errors are read
 * from either a JSON or an XML body.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Text;
using Sitecore.ML.Extension.RestApi.Ex;
using Xunit;

namespace Sitecore.ML.Extension.Tests
{
    public class RestApiExceptionTests
    {
        private static RestApiException Create(HttpStatusCode status, string body, string mediaType = "application/json")
        {
            // Builds a response whose body has the given media type, so both JSON and XML parsing
            // can be exercised.
            return RestApiException.CreateRestApiException(new HttpResponseMessage(status) { Content = new StringContent(body, Encoding.UTF8, mediaType) });
        }

        [Theory]
        [InlineData(HttpStatusCode.NotFound, "{\"Message\":\"No HTTP resource was found that matches the request URI\"}", typeof(ServiceNotFoundException))]
        [InlineData(HttpStatusCode.NotFound, "{\"Message\":\"No score\"}", typeof(DataNotFoundException))]
        [InlineData(HttpStatusCode.BadRequest, "{\"Message\":\"Bad\"}", typeof(BadRequestException))]
        [InlineData(HttpStatusCode.Unauthorized, "{\"Message\":\"Denied\"}", typeof(UnauthorizedException))]
        [InlineData(HttpStatusCode.InternalServerError, "{\"Message\":\"Failed\"}", typeof(RestApiException))]
        public void TheStatusCodeChoosesTheException(HttpStatusCode status, string body, Type expected)
        {
            var exception = Create(status, body);
            Assert.IsType(expected, exception);
            Assert.Equal(status, exception.HttpStatusCode);
        }

        [Fact]
        public void MessageAndModelStateComeFromAJsonOrXmlBody()
        {
            var json = Create(HttpStatusCode.BadRequest, "{\"Message\":\"Invalid\",\"ExceptionMessage\":\"TestId missing\",\"ModelState\":{\"TestId\":[\"required\",\"numeric\"]}}");
            // Message and ExceptionMessage are joined with a space.
            Assert.Equal("Invalid TestId missing", json.Message);
            // The entries of a model-state array are joined with spaces.
            Assert.Equal("required numeric", json.ModelStateErrors["TestId"]);

            var xml = Create(HttpStatusCode.BadRequest, "<Error><Message>Invalid</Message><ExceptionMessage>TestId missing</ExceptionMessage><ModelState><TestId>required</TestId></ModelState></Error>", "application/xml");
            Assert.Equal("Invalid TestId missing", xml.Message);
            Assert.Equal("required", xml.ModelStateErrors["TestId"]);
        }
    }
}
