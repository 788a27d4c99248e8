using System.Collections.Generic;
using SDK.Backend.Model.Response;

namespace SDK.Backend.Responses
{
    public record LocationsResponse : BackendResponse, ICollectionResponse<Location>
    {
        private readonly List<Location> items = new();

        public IReadOnlyCollection<Location> Collection => this.items;

        public void AddRange(IEnumerable<Location> items)
        {
            this.items.AddRange(items);
        }
    }
}
