using System.Collections.Generic;

namespace SDK.Backend.Responses
{
    /// <summary>
    /// A reply whose body is a bare JSON array; the parser adds the items after construction.
    /// </summary>
    public interface ICollectionResponse<T>
    {
        void AddRange(IEnumerable<T> items);
    }
}
