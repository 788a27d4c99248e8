using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace SDK.Backend.Extensions;

/// <summary>
/// Query-string helpers: each value is URL-encoded and appended to any query the address has.
/// </summary>
public static class UriExtensions
{
    public static Uri AddParameter(this Uri uri, string name, string value)
    {
        var builder = new UriBuilder(uri);
        var pair = Uri.EscapeDataString(name) + "=" + Uri.EscapeDataString(value);
        var query = builder.Query.TrimStart('?');
        builder.Query = query.Length == 0 ? pair : query + "&" + pair;
        return builder.Uri;
    }

    /// <summary>
    /// Null values are left out of the query.
    /// </summary>
    public static Uri BuildUrlParameters(this Uri uri, IDictionary<string, object?> parameters)
    {
        return parameters
            .Where(parameter => parameter.Value != null)
            .Aggregate(uri, (current, parameter) => current.AddParameter(
                parameter.Key,
                Convert.ToString(parameter.Value, CultureInfo.InvariantCulture) ?? string.Empty));
    }
}
