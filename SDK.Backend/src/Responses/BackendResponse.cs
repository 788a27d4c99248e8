/*
 * Base record for backend replies. Its constructor sets the four text fields to empty strings and
 * the HTTP, socket and response status to success. A reply read from JSON therefore keeps these
 * defaults for any member the JSON leaves out.
 */
using System.Net;
using System.Net.Sockets;
using Newtonsoft.Json;

namespace SDK.Backend.Responses
{
    public abstract record BackendResponse : IBackendResponse
    {
        /// <summary>
        /// Empty strings instead of null let callers read Details, Error, Result and Field without
        /// null checks, unless the JSON sets them to null.
        /// </summary>
        protected BackendResponse()
        {
            this.Details = string.Empty;
            this.Error = string.Empty;
            this.Result = string.Empty;
            this.Field = string.Empty;
            this.StatusCode = HttpStatusCode.OK;
            this.SocketCode = SocketError.Success;
            this.ResponseStatus = ResponseStatus.Ok;
        }

        public ResponseStatus ResponseStatus { get; set; }

        public HttpStatusCode StatusCode { get; set; }

        public SocketError SocketCode { get; set; }

        [JsonProperty("details")]
        public string Details { get; set; }

        [JsonProperty("error")]
        public string Error { get; set; }

        [JsonProperty("result")]
        public string Result { get; set; }

        [JsonProperty("field")]
        public string Field { get; set; }
    }
}
