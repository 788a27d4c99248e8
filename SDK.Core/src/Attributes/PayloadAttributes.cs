namespace SDK.Core.Attributes;

/// <summary>
/// Marks a class carried as a request payload.
/// </summary>
[AttributeUsage(AttributeTargets.Class)]
public sealed class PayloadRequestAttribute : Attribute
{
}

/// <summary>
/// Marks a class carried as a response payload.
/// </summary>
[AttributeUsage(AttributeTargets.Class)]
public sealed class PayloadResponseAttribute : Attribute
{
}
