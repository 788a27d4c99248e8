namespace SDK.Core.IPC;

/// <summary>
/// A message carried under a root message's property.
/// </summary>
public record Message
{
    public Guid Id { get; set; } = Guid.NewGuid();
}
