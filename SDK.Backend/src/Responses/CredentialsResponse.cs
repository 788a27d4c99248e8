using System.Collections.Generic;
using SDK.Backend.Model.Response;

namespace SDK.Backend.Responses
{
    public record CredentialsResponse : BackendResponse, ICollectionResponse<Credentials>
    {
        private readonly List<Credentials> items = new();

        public IReadOnlyCollection<Credentials> Collection => this.items;

        public void AddRange(IEnumerable<Credentials> items)
        {
            this.items.AddRange(items);
        }
    }
}
