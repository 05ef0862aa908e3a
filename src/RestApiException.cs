/*
 * Defines RestApiException subtypes that callers can catch by kind; every constructor here is
 * internal, so only this assembly creates them.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Net.Http;
using Sitecore.ML.Extension.RestApi.Ex;

namespace Sitecore.ML.Extension.RestApi.Ex
{
    [ExcludeFromCodeCoverage]
    public class DataNotFoundException : RestApiException { internal DataNotFoundException() { } }
    /// <summary>
    /// Poster, Reader and ScoreReader use the message and inner constructor, which also stores the
    /// message in the inherited _message field.
    /// </summary>
    [ExcludeFromCodeCoverage]
    public class ServiceNotFoundException : RestApiException { internal ServiceNotFoundException() { } internal ServiceNotFoundException(string message, Exception inner) : base(message, inner) { _message = message; } }
    [ExcludeFromCodeCoverage]
    public class UnauthorizedException : RestApiException { internal UnauthorizedException() { } }
    [ExcludeFromCodeCoverage]
    public class BadRequestException : RestApiException { internal BadRequestException() { } }
}
