using System.Collections.Generic;
using Newtonsoft.Json;

namespace SDK.Backend.Model.Response
{
    /// <summary>
    /// A product on sale: its id, name, the protocols it entitles to and how many days it runs.
    /// </summary>
    public class Product
    {
        [JsonProperty("id")]
        public string Id { get; set; } = string.Empty;

        [JsonProperty("name")]
        public string Name { get; set; } = string.Empty;

        [JsonProperty("protocols")]
        public IList<string> Protocols { get; set; } = new List<string>();

        [JsonProperty("days")]
        public int Days { get; set; }
    }
}
