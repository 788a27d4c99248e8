using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using Newtonsoft.Json;

namespace SDK.Backend.Responses
{
    public record CollectionResponse<T>
        : BackendResponse
        where T : new()
    {
        private readonly IReadOnlyCollection<T> collection;

        /// <summary>
        /// This leaves Collection null. Only the other constructor sets it.
        /// </summary>
        public CollectionResponse()
            : base()
        {
        }

        /// <summary>
        /// The status fields are set to success here as well. The collection is stored as given,
        /// null included. A wrapped collection reply is read through this constructor, so its
        /// items reach Collection.
        /// </summary>
        [JsonConstructor]
        public CollectionResponse(IReadOnlyCollection<T> collection)
        {
            this.collection = collection;
            this.ResponseStatus = ResponseStatus.Ok;
            this.SocketCode = SocketError.Success;
            this.StatusCode = HttpStatusCode.OK;
        }

        public IReadOnlyCollection<T> Collection => this.collection;
    }
}
