using System;

namespace SDK.Backend.Attributes;

/// <summary>
/// Marks a parameter property that is sent as a query-string value under Name.
/// </summary>
[AttributeUsage(AttributeTargets.Property)]
public sealed class QueryParameterAttribute : Attribute
{
    public QueryParameterAttribute(string name)
    {
        Name = name;
    }

    public string Name { get; }
}
