using System;
using System.Net;

namespace Cyritor.Shared.Classes;

/// <summary>
/// The service answered a call with an error; Message is the service's own text.
/// </summary>
public class ApiRequestException : Exception
{
    public HttpStatusCode StatusCode { get; }

    public ApiRequestException(HttpStatusCode statusCode, string message)
        : base(message)
    {
        StatusCode = statusCode;
    }
}
