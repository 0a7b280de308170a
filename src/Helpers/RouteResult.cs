/*
 * Describes an HTTP response to send: the body, content type and status code, which default to
 * JSON and 200. Three extra properties can be set by the code that builds the response. The
 * factory methods build error bodies through Utils.CreateHttpResponseString, with messages passed
 * through Translate, and set the matching status code.
 */
using rkeeper.Helpers;

namespace NorbeRex.Helpers;

using global::MXIKService.Helpers;
using System;

public class RouteResult(string content, string contentType = "application/json", int statusCode = 200)
{
    public string Content { get; set; } = content;

    public string ContentType { get; set; } = contentType;

    public int StatusCode { get; set; } = statusCode;

    public object MultibankReceipt { get; set; } = null;
        
    public Action AfterResponse { get; set; }
    
    public string TagForLog { get; set; }
    
    /// <summary>
    /// The status code is given both in the body and as the response status, so the two stay the
    /// same.
    /// </summary>
    public static RouteResult MethodNotAllowed()
    {
        return new RouteResult(Utils.CreateHttpResponseString(false, 405, errorText: "Метод HTTP должен быть POST".Translate()), statusCode: 405);
    }

    public static RouteResult BadRequest(string message = "Неизвестный запрос")
    {
        return new RouteResult(Utils.CreateHttpResponseString(false, 400, errorText: message.Translate()), statusCode: 400);
    }

    /// <summary>
    /// No message is passed here, unlike the other error factories.
    /// </summary>
    public static RouteResult Forbidden()
    {
        return new RouteResult(Utils.CreateHttpResponseString(false, 403), statusCode: 403);
    }

    /// <summary>
    /// The same as the constructor, but with the status left at its default of 200.
    /// </summary>
    public static RouteResult Ok(string content, string contentType = "application/json")
    {
        return new RouteResult(content, contentType);
    }
}
