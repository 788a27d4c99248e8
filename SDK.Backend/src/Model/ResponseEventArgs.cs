using System;
using System.Net;
using System.Net.Http;

namespace SDK.Backend.Model;

/// <summary>
/// One backend reply: the address it came from, its HTTP status and its body text.
/// </summary>
public class ResponseEventArgs : EventArgs
{
    public ResponseEventArgs(Uri address, HttpResponseMessage response)
    {
        Address = address;
        StatusCode = response.StatusCode;
        // HttpClient has buffered the content, so the parser can read it again afterwards.
        Body = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
    }

    public Uri Address { get; }

    public HttpStatusCode StatusCode { get; }

    public string? Body { get; }
}
