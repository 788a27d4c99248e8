using System.Net;

namespace SDK.Backend.Responses
{
    /// <summary>
    /// What the parsers set on every reply: the outcome and the HTTP status.
    /// </summary>
    public interface IBackendResponse
    {
        ResponseStatus ResponseStatus { get; set; }

        HttpStatusCode StatusCode { get; set; }
    }
}
