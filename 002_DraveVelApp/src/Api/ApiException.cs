/*
 * Carries an API failure message and, when known, its HTTP status; the unauthorized subtype always
 * sets status 401 with a preset user-facing message.
 */
using System.Net;

namespace DraveVel.App.Api;

public class ApiException : Exception
{
    public ApiException(string message, HttpStatusCode? status = null) : base(message)
    {
        Status = status;
    }

    public HttpStatusCode? Status { get; }
}

/// <summary>Session is no longer valid — caller should sign out.</summary>
public sealed class UnauthorizedApiException : ApiException
{
    public UnauthorizedApiException() : base("กรุณาเข้าสู่ระบบอีกครั้ง", HttpStatusCode.Unauthorized)
    {
    }
}
