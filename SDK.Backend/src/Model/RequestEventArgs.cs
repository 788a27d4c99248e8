using System;
using System.Net.Http;

namespace SDK.Backend.Model;

/// <summary>
/// One backend request as it is about to be sent: the address and, for a POST, the body text.
/// </summary>
public class RequestEventArgs : EventArgs
{
    public RequestEventArgs(HttpRequestMessage request)
    {
        Address = request.RequestUri;
        // The request is disposed after sending, so the body is read now. The SDK only sends
        // in-memory string content, which reads without blocking.
        Body = request.Content?.ReadAsStringAsync().GetAwaiter().GetResult();
    }

    public Uri? Address { get; }

    public string? Body { get; }
}
